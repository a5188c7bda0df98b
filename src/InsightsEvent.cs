/*
 * Events are string dictionaries serialized with Json.NET. The factory methods take instances from
 * a shared pool that starts empty, and Recycle clears an event and returns it there. byteSize and
 * ToBytes serialize afresh on each call, so they always follow the current entries. EventsToJson
 * builds a JSON array by writing each event's bytes raw, without parsing them again.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LANNOLIX.NetworkSystem;
using LANNOLIX.Pools;
using Newtonsoft.Json;

namespace LANNOLIX.NewRelic
{
	/// <summary>
	/// An event's attributes, "eventType" among them, written as one JSON object.
	/// </summary>
	public class InsightsEvent : Dictionary<string, string>, IInsightsEvent
	{
		static Pool<InsightsEvent> _pool = new Pool<InsightsEvent>(0);

		public int byteSize
		{
			get
			{
				return Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(this));
			}
		}

		public void ToBytes(out EventBytes eventBytes)
		{
			eventBytes.bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
			eventBytes.length = eventBytes.bytes.Length;
		}

		public void Recycle()
		{
			Clear();
			_pool.Recycle(this);
		}

		/// <summary>
		/// Reads the type from the engine's condition, "TypeName: message".
		/// </summary>
		public static InsightsEvent GetSESExceptionEvent(string message, string stacktrace)
		{
			// With "NullReferenceException: Object..." the type becomes "NullReferenceException".
			// A message without ": " becomes the type whole.
			int typeEnd = message.IndexOf(": ");
			var evt = _pool.Obtain();
			evt["eventType"] = "SESException";
			evt["type"] = typeEnd < 0 ? message : message.Substring(0, typeEnd);
			evt["message"] = message;
			evt["stacktrace"] = stacktrace;
			return evt;
		}

		public static InsightsEvent GetSESRestEvent(RestRequestData requestData)
		{
			var evt = _pool.Obtain();
			evt["eventType"] = "SESRest";
			evt["uri"] = requestData.uri;
			evt["method"] = requestData.method;
			evt["responseCode"] = requestData.responseCode.ToString(CultureInfo.InvariantCulture);
			// Invariant culture keeps a duration of 0.25 as "0.25" on any machine, never "0,25".
			evt["duration"] = requestData.duration.ToString(CultureInfo.InvariantCulture);
			return evt;
		}

		public static string EventsToJson(List<IInsightsEvent> evts)
		{
			var json = new StringWriter();
			using (var writer = new JsonTextWriter(json))
			{
				writer.WriteStartArray();
				foreach (var evt in evts)
				{
					EventBytes eventBytes;
					evt.ToBytes(out eventBytes);
					// Decoding only length bytes lets an event hand over a longer pooled buffer.
					writer.WriteRawValue(Encoding.UTF8.GetString(eventBytes.bytes, 0, eventBytes.length));
				}
				writer.WriteEndArray();
			}
			return json.ToString();
		}

		public static byte[] EventsToBytes(List<IInsightsEvent> evts)
		{
			return Encoding.UTF8.GetBytes(EventsToJson(evts));
		}
	}
}
