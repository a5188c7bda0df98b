// Game code that queues one event for each TYPE, sends them and turns the engine stand-in's frames.
using LANNOLIX.Coroutines;
using LANNOLIX.NetworkSystem;
using LANNOLIX.NewRelic;
using UnityEngine;

if (args.Length < 3)
{
	Console.WriteLine("Usage: dotnet run --project example -- URI KEY TYPE...");
	return 1;
}

NetworkHandler.instance.address = args[0];
var api = new InsightsAPI(args[1], args[0]);
foreach (var type in args.Skip(2))
{
	api.AddToPostQueue(new InsightsEvent { { "eventType", type }, { "source", "example" } });
}
AnywhereCoroutine.Instance.unmanaged.StartCoroutine(api.SendPostQueueYield(null, -1));

var end = DateTime.UtcNow.AddSeconds(10);
while (api.postQueueCount > 0 && DateTime.UtcNow < end)
{
	MonoBehaviour.RunFrame();
	Thread.Sleep(10);
}
int left = api.postQueueCount;
Console.WriteLine("Events left in the queue: " + left);
api.Dispose();
return left == 0 ? 0 : 1;
