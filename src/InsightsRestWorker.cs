/*
 * Posts one batch of events, already gzipped, to the API's uri with its insert key; the base class
 * sends the request and judges the reply. The list overload serializes the events to a JSON array
 * and passes its UTF-8 bytes to api.Zip. The events are therefore read at Obtain, and later
 * changes to them aren't sent.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using LANNOLIX.Commands;
using LANNOLIX.NetworkSystem;

namespace LANNOLIX.NewRelic
{
	public class InsightsRestWorker : RestWorkerBase
	{
		InsightsAPI _api;
		byte[] _zipped;

		InsightsRestWorker(InsightsAPI api, byte[] zipped, IParamCommand<RestWorkerBase> onMonitorFull, IParamCommand<RestWorkerBase> onComplete)
			: base(onMonitorFull, onComplete)
		{
			_api = api;
			_zipped = zipped;
		}

		public static InsightsRestWorker Obtain(InsightsAPI api, byte[] zipped, IParamCommand<RestWorkerBase> onMonitorFull, IParamCommand<RestWorkerBase> onComplete)
		{
			return new InsightsRestWorker(api, zipped, onMonitorFull, onComplete);
		}

		public static InsightsRestWorker Obtain(InsightsAPI api, List<IInsightsEvent> evts, IParamCommand<RestWorkerBase> onMonitorFull, IParamCommand<RestWorkerBase> onComplete)
		{
			return Obtain(api, api.Zip(InsightsEvent.EventsToBytes(evts)), onMonitorFull, onComplete);
		}

		protected override HttpRequestMessage CreateRequest()
		{
			var content = new ByteArrayContent(_zipped);
			content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
			// Content-Encoding gzip makes the receiver inflate the body, so the bytes must come
			// from Zip.
			content.Headers.ContentEncoding.Add("gzip");
			var request = new HttpRequestMessage(HttpMethod.Post, _api.uri) { Content = content };
			// The key goes on the request headers, not on the content headers.
			request.Headers.Add("X-Insert-Key", _api.key);
			return request;
		}
	}
}
