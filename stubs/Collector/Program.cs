// Stand-in for the hosted Insights event collector: `dotnet run --project stubs/Collector -- PORT KEY`.
var collector = new Collector.EventCollector(int.Parse(args[0]), args[1]);
collector.Start();
Console.WriteLine("Collector listening on http://127.0.0.1:" + args[0] + "/");
Thread.Sleep(Timeout.Infinite);
