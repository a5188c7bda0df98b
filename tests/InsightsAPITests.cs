using System.Net;
using System.Net.Sockets;
using System.Text;
using Collector;
using LANNOLIX.Commands;
using LANNOLIX.Coroutines;
using LANNOLIX.NetworkSystem;
using LANNOLIX.NewRelic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in's frames are global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class InsightsAPITests : IDisposable
{
	const string Key = "KEY";
	EventCollector collector;
	InsightsAPI api;

	public InsightsAPITests()
	{
		int port = FreePort();
		collector = new EventCollector(port, Key);
		collector.Start();
		api = new InsightsAPI(Key, Uri(port));
		NetworkHandler.instance.address = Uri(port);
		RestMonitor.Instance.GetRequests(new List<RestRequestData>());
	}

	public void Dispose()
	{
		api.Dispose();
		collector.Stop();
	}

	static int FreePort()
	{
		// Binding port 0 has the system choose an unused port, which is read and then released for
		// the caller.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	static string Uri(int port)
	{
		return "http://127.0.0.1:" + port + "/v1/accounts/1/events";
	}

	static InsightsEvent Event(string type)
	{
		return new InsightsEvent { { "eventType", type } };
	}

	/// <summary>
	/// done is checked before each frame, so a condition that is already true runs no frame; false
	/// means the time ran out.
	/// </summary>
	static bool Frames(Func<bool> done, double seconds = 5)
	{
		var end = DateTime.UtcNow.AddSeconds(seconds);
		while (DateTime.UtcNow < end)
		{
			if (done())
			{
				return true;
			}
			MonoBehaviour.RunFrame();
			Thread.Sleep(5);
		}
		return false;
	}

	static void Start(System.Collections.IEnumerator routine)
	{
		AnywhereCoroutine.Instance.unmanaged.StartCoroutine(routine);
	}

	string[] Received()
	{
		return collector.GetEvents().Select(evt => (string)evt["eventType"]).ToArray();
	}

	[Fact]
	public void RetriesAFailedSendAfterTheNetworkCheck()
	{
		// Nothing listens on this port yet, so the first send fails with response code 0.
		int port = FreePort();
		var offline = new InsightsAPI(Key, Uri(port));
		offline.AddToPostQueue(Event("A")).AddToPostQueue(Event("B"));
		Start(offline.SendPostQueueYield());
		offline.Post(Event("C"));
		var records = new List<RestRequestData>();
		// Waits until the failed send has left a record in RestMonitor, so one attempt ends before
		// the collector exists.
		Assert.True(Frames(() => { RestMonitor.Instance.GetRequests(records); return records.Count > 0; }));
		var late = new EventCollector(port, Key);
		late.Start();
		// The 8 seconds leave room for the network check and the retry. All three events, C
		// included, must arrive, and the byte count must fall to 0.
		bool emptied = Frames(() => offline.postQueueCount == 0, 8);
		late.Stop();
		offline.Dispose();
		Assert.True(emptied);
		Assert.Equal(3, late.GetEvents().Count);
		Assert.Equal(0, offline.bytesCount);
	}

	static IParamCommand<RestWorkerBase> Flag(bool[] done)
	{
		return ParamCommand.Obtain<bool[], RestWorkerBase>(done, (d, w) => d[0] = true);
	}

	[Fact]
	public void SendsTheQueuedEventsOfOnePriority()
	{
		var other = Event("C");
		// C has priority 2 and A and B the default. One send covers one priority, so C stays
		// queued and not sending, and it alone makes up bytesCount.
		api.AddToPostQueue(Event("A")).AddToPostQueue(Event("B")).AddToPostQueue(other, 2);
		var done = new bool[1];
		Start(api.SendPostQueueYield(Flag(done)));
		Assert.True(Frames(() => done[0]));
		Assert.Equal(new[] { "A", "B" }, Received());
		var left = api.GetPostQueueEnumerator();
		Assert.True(left.MoveNext());
		Assert.Same(other, left.Current.Key);
		Assert.Equal(2, left.Current.Value.priority);
		Assert.False(left.Current.Value.isSending);
		Assert.Equal(other.byteSize, api.bytesCount);
	}

	[Fact]
	public void SendsByItselfWhenFullOrStale()
	{
		// Sixteen events reach queueCountMax and go out with no SendPostQueueYield call. One
		// 8192-character type then reaches bytesMax. After 0.6 s idle with a 0.5 s limit, one more
		// event goes at once: 16 + 1 + 1 = 18.
		api.queueCountMax = 16;
		for (int i = 0; i < 16; i++)
		{
			api.AddToPostQueue(Event("Count"));
		}
		Assert.True(Frames(() => api.postQueueCount == 0));
		api.bytesMax = 8192;
		api.AddToPostQueue(Event(new string('b', 8192)));
		Assert.True(Frames(() => api.postQueueCount == 0));
		api.postImmediatelyAfterSeconds = 0.5f;
		Thread.Sleep(600);
		api.AddToPostQueue(Event("Stale"));
		Assert.True(Frames(() => api.postQueueCount == 0));
		Assert.Equal(18, collector.GetEvents().Count);
	}

	[Fact]
	public void ClampsTheLimits()
	{
		// Limits are clamped to 8192..786432 bytes and 16..750 events, so 1 becomes 8192 and
		// int.MaxValue becomes 786432.
		api.bytesMax = 1;
		api.queueCountMax = 1;
		Assert.Equal((8192, 16), (api.bytesMax, api.queueCountMax));
		api.bytesMax = int.MaxValue;
		api.queueCountMax = int.MaxValue;
		Assert.Equal((786432, 750), (api.bytesMax, api.queueCountMax));
	}

	[Fact]
	public void PostSendsTheEventWithTheQueue()
	{
		api.AddToPostQueue(Event("Queued"));
		var done = new bool[1];
		// Post sends the queued event along with its own, queued one first.
		api.Post(Event("Now"), Flag(done));
		Assert.True(Frames(() => done[0]));
		Assert.Equal(new[] { "Queued", "Now" }, Received());
		Assert.Equal(0, api.postQueueCount);
	}

	[Fact]
	public void PostYieldSendsAListWithoutQueueing()
	{
		Start(api.PostYield(new List<IInsightsEvent> { Event("A"), Event("B") }));
		Assert.True(Frames(() => collector.GetEvents().Count == 2));
		Assert.Equal(new[] { "A", "B" }, Received());
	}

	[Fact]
	public void AWrongKeyLeavesTheEventsQueued()
	{
		// The collector answers 403 to the wrong key, so after one second of frames the event is
		// still queued.
		var wrong = new InsightsAPI("WRONG", api.uri);
		wrong.AddToPostQueue(Event("A"));
		Start(wrong.SendPostQueueYield());
		Frames(() => false, 1);
		Assert.Equal(1, wrong.postQueueCount);
		Assert.Empty(collector.GetEvents());
	}

	[Fact]
	public void ForwardsLoggedExceptionsUntilDisposed()
	{
		// A plain log adds nothing; only a logged exception queues an SESException event, at once.
		Debug.Log("plain");
		Assert.Equal(0, api.postQueueCount);
		try
		{
			throw new InvalidOperationException("boom");
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
		Assert.Equal(1, api.postQueueCount);
		Assert.True(Frames(() => api.postQueueCount == 0));
		var evt = collector.GetEvents()[0];
		Assert.Equal("SESException", (string)evt["eventType"]);
		Assert.Equal("InvalidOperationException", (string)evt["type"]);
		Assert.Equal("InvalidOperationException: boom", (string)evt["message"]);
		Assert.Contains(nameof(ForwardsLoggedExceptionsUntilDisposed), (string)evt["stacktrace"]);
		api.Dispose();
		Debug.LogException(new Exception("after"));
		Assert.Equal(0, api.postQueueCount);
	}

	[Fact]
	public void ReportsRestCallsWhenTheMonitorIsFull()
	{
		// With capacity 1, the first request fills the monitor, and the API reports it as an
		// SESRest event. Capacity is restored before the assert, which would otherwise skip the
		// reset.
		RestMonitor.Instance.capacity = 1;
		api.AddToPostQueue(Event("A"));
		Start(api.SendPostQueueYield());
		bool reported = Frames(() => Received().Contains("SESRest"));
		RestMonitor.Instance.capacity = 100;
		Assert.True(reported);
		var rest = collector.GetEvents().First(evt => (string)evt["eventType"] == "SESRest");
		Assert.Equal(api.uri, (string)rest["uri"]);
		Assert.Equal("200", (string)rest["responseCode"]);
	}

	[Fact]
	public void EchoesThePostedJson()
	{
		string echoed = null;
		Application.LogCallback onLog = (condition, stackTrace, type) => echoed = condition;
		Application.logMessageReceived += onLog;
		var value = "say \"hi\"\nbye";
		api.AddToPostQueue(new InsightsEvent { { "eventType", "Echo" }, { "value", value } });
		// The handler is removed right away, so the echo must be logged before the routine's first
		// yield, which the stub runs immediately.
		Start(api.SendPostQueueYield(null, 1, PostOptions.EchoPostJson));
		Application.logMessageReceived -= onLog;
		Assert.True(Frames(() => api.postQueueCount == 0));
		Assert.StartsWith("Post : ", echoed);
		// Substring(7) strips "Post : ". The rest must parse to the array the collector stored,
		// with the quotes and newline kept through escaping.
		Assert.True(JToken.DeepEquals(JArray.Parse(echoed.Substring(7)), new JArray(collector.GetEvents())));
		Assert.Equal(value, (string)collector.GetEvents()[0]["value"]);
	}

	[Fact]
	public void ZipsAndUnzips()
	{
		var bytes = Encoding.UTF8.GetBytes("[{\"eventType\":\"A\"}]tail");
		Assert.Equal("[{\"eventType\":\"A\"}]tail", api.Unzip(api.Zip(bytes)));
		// Zipping 19 of the 23 bytes drops "tail".
		Assert.Equal("[{\"eventType\":\"A\"}]", api.Unzip(api.Zip(bytes, bytes.Length - 4)));
		var compressor = new InsightsCompressor();
		compressor.Zip(bytes);
		compressor.Dispose();
		Assert.Throws<NullReferenceException>(() => compressor.Zip(bytes));
	}
}
