/*
 * Queues events for posting, keyed by event, with a priority and an in-flight flag for each, and
 * keeps a running byte total. When the count, the byte total or the time since the last successful
 * post passes its limit, a coroutine sends the queue. A send picks the queued events that are not
 * in flight and gzips them. On success it removes and recycles them. On failure it clears their
 * flags and either checks connectivity (first attempt) or schedules a retry with squared backoff.
 * Unity exception logs are also turned into events, and Dispose unhooks that and releases the
 * compressor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LANNOLIX;
using LANNOLIX.Coroutines;
using LANNOLIX.Commands;
using LANNOLIX.NetworkSystem;
using LANNOLIX.Pools;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace LANNOLIX.NewRelic
{
	public class InsightsAPI : IDisposable
	{
		/// <summary>
		/// The byte limit is clamped to the range from BYTES_MIN (786432 / 96 = 8192) to BYTES_MAX.
		/// </summary>
		const int BYTES_MAX = 786432;
		const int BYTES_MIN = BYTES_MAX / 96;
		const int EVENTS_MAX = 750;
		const int EVENTS_MIN = 16;
		/// <summary>
		/// Compared with worker.responseCode to log the rate-limit warning; retry timing is the
		/// same for every failure.
		/// </summary>
		static long INSIGHTS_RESPONSE_RATE_LIMIT_EXCEEDED = 429;

		/// <summary>
		/// A struct, so a change is made by reading a copy, editing it and writing it back into
		/// _postQueue.
		/// </summary>
		public struct PostQueueStatus
		{
			public int priority;
			public bool isSending;
		}

		/// <summary>
		/// Zero or negative turns the time trigger off; setting a value checks the triggers at
		/// once.
		/// </summary>
		float _postImmediatelyAfterSeconds = -1f;
		public float postImmediatelyAfterSeconds
		{
			get
			{
				return _postImmediatelyAfterSeconds;
			}
			set
			{
				_postImmediatelyAfterSeconds = value;
				ImmediatelyDispatchIfFull();
			}
		}

		InsightsCompressor _compressor = new InsightsCompressor();
		Dictionary<IInsightsEvent, PostQueueStatus> _postQueue = new Dictionary<IInsightsEvent, PostQueueStatus>();
		private Pool<List<IInsightsEvent>> _postListPool = new Pool<List<IInsightsEvent>>(4);
		private Pool<List<RestRequestData>> _requestDataListPool = new Pool<List<RestRequestData>>(0);
		private Pool<OnCheckInternetConnection> _onCheckInternetConnectionPool = new Pool<OnCheckInternetConnection>(0);

		float _timeAtLastPost;
		/// <summary>
		/// Any one of the three tests starts a send with priority -1, which takes every queued
		/// event not already in flight. _timeAtLastPost starts at 0 and is updated only on success,
		/// so with a 30-second threshold a check 40 seconds after startup posts.
		/// </summary>
		private void ImmediatelyDispatchIfFull()
		{
			bool needsToPost =
				postQueueCount >= queueCountMax ||
				bytesCount >= bytesMax ||
				(_postImmediatelyAfterSeconds > 0 && Time.realtimeSinceStartup - _timeAtLastPost > _postImmediatelyAfterSeconds);

			if (needsToPost)
			{
				YieldCommand cmd = YieldCommand.Obtain<IParamCommand<RestWorkerBase>, int, PostOptions>(
					ParamCommand.Obtain<InsightsAPI, RestWorkerBase>(
						this,
						(self, w) => Debug.Log("Sent Messages.")		
					),
					-1,
					PostOptions.None,
					SendPostQueueYield);

				AnywhereCoroutine.Instance.Run(cmd, true);
			}
		}

		int _bytesMax;
		public int bytesMax
		{
			get
			{
				return _bytesMax;
			}
			set
			{
				_bytesMax = Mathf.Clamp(value, BYTES_MIN, BYTES_MAX);
				ImmediatelyDispatchIfFull();
			}
		}

		public readonly string key;
		public readonly string uri;

		int _bytesCount;
		public int bytesCount
		{
			get
			{
				return _bytesCount;
			}
			// Throws below zero, so each subtraction on success must match the byteSize added in
			// AddToPostQueue.
			private set
			{
				_bytesCount = value;
				if (_bytesCount < 0)
				{
					throw new Exception("Bytes Count Set To Less Than 0");
				}
			}
		}

		public int postQueueCount
		{
			get
			{
				return _postQueue.Count;
			}
		}

		int _queueCountMax;
		public int queueCountMax
		{
			get
			{
				return _queueCountMax;
			}
			set
			{
				_queueCountMax = Mathf.Clamp(value, EVENTS_MIN, EVENTS_MAX);
				ImmediatelyDispatchIfFull();
			}
		}

		private int GetNumberOfPostsByPriority(int priority)
		{
			int count = 0;
			foreach (var item in _postQueue)
			{
				if (item.Value.priority == priority)
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// The event is built twice: the first dictionary is only read for its "type" value, used
		/// in the completion log. Post queues the second one at priority -1.
		/// </summary>
		private void OnLogMessageReceived(string message, string stacktrace, LogType logType)
		{
			if (logType == LogType.Exception && message != null)
			{
				var dictionary = InsightsEvent.GetSESExceptionEvent(message, stacktrace);
				string exceptionType;
				dictionary.TryGetValue("type", out exceptionType);
				Post(
					InsightsEvent.GetSESExceptionEvent(message, stacktrace),
					ParamCommand.Obtain<string, RestWorkerBase>(exceptionType, (c, w) => Debug.Log("Posted Exception type " + c)));
			}
		}

		public InsightsAPI(string key, string uri)
		{
			// queueCountMax is still 0 here, so the count test (0 >= 0) passes and a send starts;
			// with an empty queue it ends without a request.
			bytesMax = BYTES_MAX;
			queueCountMax = EVENTS_MAX;

			Application.logMessageReceived += OnLogMessageReceived;
			// Cached once and reused by every Post call instead of converting the method group
			// each time.
			_postYieldDelegate = PostYield;

			this.key = key;
			this.uri = uri;
		}

		public Dictionary<IInsightsEvent, PostQueueStatus>.Enumerator GetPostQueueEnumerator()
		{
			return _postQueue.GetEnumerator();
		}

		/// <summary>
		/// Dictionary.Add throws on an event already queued. Returns this so calls can be chained.
		/// </summary>
		public InsightsAPI AddToPostQueue(IInsightsEvent evt, int priority = 1)
		{
			_postQueue.Add(evt, new PostQueueStatus { priority = priority, isSending = false });
			bytesCount += evt.byteSize;
			ImmediatelyDispatchIfFull();
			return this;
		}

		public IEnumerator SendPostQueueYield(IParamCommand<RestWorkerBase> onComplete = null, int priority = 1, PostOptions postOptions = PostOptions.None)
		{
			yield return SendPostQueueYield_Impl(0, onComplete, priority, postOptions);
		}

		IEnumerator SendPostQueueYield_Impl(int retryCount = 0, IParamCommand<RestWorkerBase> onComplete = null, int priority = 1, PostOptions postOptions = PostOptions.None)
		{
			// Pooled lists can hold old items, hence the Clear.
			var postList = _postListPool.Obtain();
			postList.Clear();
			using (var enumerator = _postQueue.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					var pair = enumerator.Current;
					// A negative priority selects every event not in flight. Priority 2 selects
					// only the idle events queued at priority 2.
					if (!pair.Value.isSending && (pair.Value.priority == priority || priority < 0))
					{
						postList.Add(pair.Key);
					}
				}
			}

			if ((postOptions & PostOptions.EchoPostJson) == PostOptions.EchoPostJson)
			{
				Debug.Log("Post : " + InsightsEvent.EventsToJson(postList));
			}

			byte[] zipped = null;
			// Several events are serialized together before zipping. A single event is zipped from
			// its own buffer, using only its first item.length bytes.
			if (postList.Count > 1)
			{
				zipped = _compressor.Zip(InsightsEvent.EventsToBytes(postList));
			}
			else if (postList.Count == 1)
			{
				EventBytes item;
				postList[0].ToBytes(out item);
				zipped = _compressor.Zip(item.bytes, item.length);
			}

			// Nothing selected means no request is made.
			if (zipped == null)
			{
				yield break;
			}

			var worker = InsightsRestWorker.Obtain(
					this,
					zipped,
					ParamCommand.Obtain<InsightsAPI, RestWorkerBase>(
					this,
					(self, w) =>
					{
						self.OnMonitorFull(w);
					}),
					onComplete);

			// Mark each event as isSending so it won't
			// be sent in multiple packages, failing individually.
			foreach (var item in postList)
			{
				var tempPostStatus = _postQueue[item];
				tempPostStatus.isSending = true;
				_postQueue[item] = tempPostStatus;
			}

			yield return worker.Send();

			// On success each sent event's bytes leave the total before it is removed and
			// recycled, and the time trigger restarts from now.
			worker.Handle();
			if (worker.WasSuccessful())
			{
				foreach (var evt in postList)
				{
					bytesCount -= evt.byteSize;
					_postQueue.Remove(evt);
					evt.Recycle();
				}

				_postListPool.Recycle(postList);

				_timeAtLastPost = Time.realtimeSinceStartup;
			}

			// Events from a failed post are no longer in flight, so the retry chain, or any later
			// SendPostQueueYield call, takes them again.
			if (worker.responseCodeType != RestWorkerBase.ResponseCodeType.Success)
			{
				foreach (var item in postList)
				{
					var tempPostStatus = _postQueue[item];
					tempPostStatus.isSending = false;
					_postQueue[item] = tempPostStatus;
				}

				// The first failure makes no timed retry. It runs a connectivity check instead,
				// which restarts sending at retry count 1 when connected.
				if (retryCount == 0)
				{
					yield return ResumeRetriesIfInternetConnectivityCheckSucceeds(onComplete, priority);

					yield break;
				}

				// For retry count r the delay is min(r + 1, 5) squared seconds. Count 1 waits 4 s,
				// and count 4 or more waits 25 s. Only the delay is capped, not the number of
				// attempts.
				int nextRetry = retryCount + 1;
				nextRetry = Mathf.Clamp(nextRetry, 0, 5);
				float nextRetryDuration = Mathf.Pow(nextRetry, 2);

				if (worker.responseCode == INSIGHTS_RESPONSE_RATE_LIMIT_EXCEEDED)
				{
					Debug.LogWarning("Rate Limit Exceeded.  Try Again In " + nextRetryDuration + " seconds");
				}

				var cmd = YieldCommand.Obtain<int, IParamCommand<RestWorkerBase>, int, PostOptions>
				(
						nextRetry,
						onComplete,
						priority,
						postOptions,
						SendPostQueueYield_Impl
				);

				// This coroutine ends after scheduling; the retry runs later as its own
				// YieldCommand.
				AnywhereCoroutine.Instance.YieldForSeconds(nextRetryDuration, true).ThenExecuteForYield(cmd);
			}
		}

		/// <summary>
		/// Turns each request record from RestMonitor into an event at the default priority 1, then
		/// starts sending priority 1. Each AddToPostQueue here may also start a send of all
		/// priorities.
		/// </summary>
		private void OnMonitorFull(RestWorkerBase restWorker)
		{
			Debug.Log(this + ".OnMonitorFull Callback");
			var requestDataList = _requestDataListPool.Obtain();
			RestMonitor.Instance.GetRequests(requestDataList);

			foreach (var requestData in requestDataList)
			{
				AddToPostQueue(InsightsEvent.GetSESRestEvent(requestData));
			}

			_requestDataListPool.Recycle(requestDataList);

			AnywhereCoroutine.Instance.unmanaged.StartCoroutine(SendPostQueueYield());
		}

		/// <summary>
		/// The pooled holder carries api, onComplete and priority into the callback without
		/// capturing locals. It is recycled whether or not the check reports a connection.
		/// </summary>
		private IEnumerator ResumeRetriesIfInternetConnectivityCheckSucceeds(IParamCommand<RestWorkerBase> onComplete, int priority)
		{
			OnCheckInternetConnection param = _onCheckInternetConnectionPool.Obtain();
			param.api = this;
			param.onComplete = onComplete;
			param.priority = priority;

			var cmd = ParamCommand.Obtain<OnCheckInternetConnection, bool>(param, (p, isConnected) =>
			{
				if (isConnected)
				{
					// Retries start with a count of 1 and the original priority, with the default
					// options whatever the original call used.
					AnywhereCoroutine.Instance.unmanaged.StartCoroutine(p.api.SendPostQueueYield_Impl(1, p.onComplete, p.priority));
				}
				p.api._onCheckInternetConnectionPool.Recycle(p);
			});

			yield return NetworkHandler.instance.CheckInternetConnection(cmd);
		}

		/// <summary>
		/// Queues at priority -1 and sends with priority -1, so this event goes out together with
		/// every other idle queued event.
		/// </summary>
		public IEnumerator PostYield(IInsightsEvent evt, IParamCommand<RestWorkerBase> onComplete = null, PostOptions postOptions = PostOptions.None)
		{
			AddToPostQueue(evt, -1);
			yield return SendPostQueueYield(onComplete, -1, postOptions);
		}

		public IEnumerator PostYield(List<IInsightsEvent> evts, IParamCommand<RestWorkerBase> onComplete = null, PostOptions postOptions = PostOptions.None)
		{
			yield return PostYield_Impl(evts, 0, onComplete, postOptions);
		}

		/// <summary>
		/// Sends the given list directly. It bypasses the queue, byte total and connectivity check.
		/// Failures retry the same list with the same backoff, and the first retry waits 1 s (count
		/// 0 becomes 1).
		/// </summary>
		public IEnumerator PostYield_Impl(List<IInsightsEvent> evts, int retryCount = 0, IParamCommand<RestWorkerBase> onComplete = null, PostOptions postOptions = PostOptions.None)
		{
			if ((postOptions & PostOptions.EchoPostJson) == PostOptions.EchoPostJson)
			{
				Debug.Log("Post : " + InsightsEvent.EventsToJson(evts));
			}

			var worker = InsightsRestWorker.Obtain(
				this,
				evts,
				ParamCommand.Obtain<InsightsAPI, RestWorkerBase>(
				this,
				(self, w) =>
				{
					self.OnMonitorFull(w);
				}),
				onComplete);

			yield return worker.Send();

			worker.Handle();
			worker.WasSuccessful();

			if (worker.responseCodeType != RestWorkerBase.ResponseCodeType.Success)
			{
				int nextRetry = retryCount + 1;
				nextRetry = Mathf.Clamp(nextRetry, 0, 5);
				float nextRetryDuration = Mathf.Pow(nextRetry, 2);

				if (worker.responseCode == INSIGHTS_RESPONSE_RATE_LIMIT_EXCEEDED)
				{
					Debug.LogWarningFormat("Rate Limit Exceeded.  Try Again In {0} seconds", nextRetryDuration);
				}

				var cmd = YieldCommand.Obtain<List<IInsightsEvent>, int, IParamCommand<RestWorkerBase>, PostOptions>(
					evts,
					nextRetry,
					onComplete,
					postOptions,
					PostYield_Impl
					);

				AnywhereCoroutine.Instance.YieldForSeconds(nextRetryDuration, true).ThenExecuteForYield(cmd);
			}
		}

		YieldCommandDelegate<IInsightsEvent, IParamCommand<RestWorkerBase>, PostOptions> _postYieldDelegate;

		/// <summary>
		/// Runs PostYield as a YieldCommand on AnywhereCoroutine, so the caller does not wait for
		/// the post.
		/// </summary>
		public void Post(IInsightsEvent evt, IParamCommand<RestWorkerBase> onComplete = null, PostOptions postOptions = PostOptions.None)
		{
			AnywhereCoroutine.Instance.Run(YieldCommand.Obtain<IInsightsEvent, IParamCommand<RestWorkerBase>, PostOptions>(evt, onComplete, postOptions, _postYieldDelegate), true);
		}

		public byte[] Zip(byte[] evtBytes, int paramBytesLength = -1)
		{
			return _compressor.Zip(evtBytes, paramBytesLength);
		}

		public string Unzip(byte[] compressed)
		{
			return _compressor.Unzip(compressed);
		}

		/// <summary>
		/// Afterwards _compressor is null, so Zip, Unzip and queue sends can no longer run.
		/// </summary>
		public void Dispose()
		{
			if (_compressor != null)
			{
				_compressor.Dispose();
				_compressor = null;
			}

			Application.logMessageReceived -= OnLogMessageReceived;
		}

		/// <summary>
		/// Pooled state for one connectivity check, returned to the pool by the check's callback.
		/// </summary>
		private class OnCheckInternetConnection
		{
			public InsightsAPI api;
			public IParamCommand<RestWorkerBase> onComplete;
			public int priority;
		}
	}
}
