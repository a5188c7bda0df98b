// Stand-in for the hosted Insights event collector: takes events posted with the insert key,
// gzipped or not, as one JSON object or an array of them; keeps each and prints it as a JSON line.
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Collector
{
	public class EventCollector
	{
		HttpListener _listener = new HttpListener();
		string _key;
		List<JObject> _events = new List<JObject>();

		public EventCollector(int port, string key)
		{
			_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			_key = key;
		}

		public void Start()
		{
			_listener.Start();
			Task.Run(Listen);
		}

		public void Stop()
		{
			_listener.Close();
		}

		public List<JObject> GetEvents()
		{
			lock (_events)
			{
				return new List<JObject>(_events);
			}
		}

		async Task Listen()
		{
			while (_listener.IsListening)
			{
				var context = await _listener.GetContextAsync();
				int status = context.Request.HttpMethod == "POST" ? Receive(context.Request) : 200;
				context.Response.StatusCode = status;
				context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"success\":" + (status == 200 ? "true}" : "false}")));
				context.Response.Close();
			}
		}

		int Receive(HttpListenerRequest request)
		{
			if (request.Headers["X-Insert-Key"] != _key)
			{
				return 403;
			}
			var body = request.InputStream;
			if (request.Headers["Content-Encoding"] == "gzip")
			{
				body = new GZipStream(body, CompressionMode.Decompress);
			}
			JToken json;
			try
			{
				json = JToken.Parse(new StreamReader(body).ReadToEnd());
			}
			catch (Exception)
			{
				return 400;
			}
			var events = json is JArray ? json.Children().ToList() : new List<JToken> { json };
			if (!events.All(evt => evt is JObject && evt["eventType"] != null))
			{
				return 400;
			}
			lock (_events)
			{
				foreach (JObject evt in events)
				{
					_events.Add(evt);
					Console.WriteLine(evt.ToString(Formatting.None));
				}
			}
			return 200;
		}
	}
}
