/*
 * A worker's request takes two calls. Send, a routine, posts CreateRequest's message through one
 * HttpClient shared by all workers and stores the code and timing. Handle reads what Send stored,
 * so it must come after Send has ended; it classes the code, records the request in RestMonitor
 * and runs the callbacks.
 */
using System.Collections;
using System.Net.Http;
using System.Threading.Tasks;
using LANNOLIX.Commands;
using UnityEngine;

namespace LANNOLIX.NetworkSystem
{
	public abstract class RestWorkerBase
	{
		public enum ResponseCodeType
		{
			Failure,
			Success
		}

		internal static readonly HttpClient httpClient = new HttpClient();

		IParamCommand<RestWorkerBase> _onMonitorFull;
		IParamCommand<RestWorkerBase> _onComplete;
		RestRequestData _requestData;

		public long responseCode { get; private set; }
		public ResponseCodeType responseCodeType { get; private set; }

		protected RestWorkerBase(IParamCommand<RestWorkerBase> onMonitorFull, IParamCommand<RestWorkerBase> onComplete)
		{
			_onMonitorFull = onMonitorFull;
			_onComplete = onComplete;
		}

		protected abstract HttpRequestMessage CreateRequest();

		/// <summary>
		/// Sends the request, yielding a frame at a time until the answer is in; responseCode
		/// stays 0 when none came.
		/// </summary>
		public IEnumerator Send()
		{
			var request = CreateRequest();
			float startTime = Time.realtimeSinceStartup;
			var task = httpClient.SendAsync(request);
			yield return WaitFor(task);

			// A faulted or cancelled task, such as a refused connection, gives 0, which Handle
			// counts as a failure.
			responseCode = task.Status == TaskStatus.RanToCompletion ? (long)task.Result.StatusCode : 0;
			_requestData = new RestRequestData
			{
				uri = request.RequestUri.ToString(),
				method = request.Method.Method,
				responseCode = responseCode,
				duration = Time.realtimeSinceStartup - startTime
			};
		}

		/// <summary>
		/// Polls once per frame, so a routine can wait on a task without blocking the thread.
		/// </summary>
		internal static IEnumerator WaitFor(Task task)
		{
			while (!task.IsCompleted)
			{
				yield return null;
			}
		}

		public void Handle()
		{
			// Only 200 to 299 succeed; 0, 304 and 500 are all failures.
			responseCodeType = responseCode >= 200 && responseCode < 300 ? ResponseCodeType.Success : ResponseCodeType.Failure;
			RestMonitor.Instance.Add(_requestData);
			// onMonitorFull runs before onComplete, and it runs for failed requests too.
			if (RestMonitor.Instance.isFull && _onMonitorFull != null)
			{
				_onMonitorFull.Execute(this);
			}
			if (WasSuccessful() && _onComplete != null)
			{
				_onComplete.Execute(this);
			}
		}

		public bool WasSuccessful()
		{
			return responseCodeType == ResponseCodeType.Success;
		}
	}
}
