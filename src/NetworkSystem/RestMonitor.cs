using System.Collections.Generic;

namespace LANNOLIX.NetworkSystem
{
	/// <summary>
	/// Keeps a record of each request until they are taken with GetRequests.
	/// </summary>
	public class RestMonitor
	{
		public static readonly RestMonitor Instance = new RestMonitor();

		public int capacity = 100;
		List<RestRequestData> _requests = new List<RestRequestData>();

		public bool isFull
		{
			get
			{
				return _requests.Count >= capacity;
			}
		}

		public void Add(RestRequestData requestData)
		{
			_requests.Add(requestData);
		}

		public void GetRequests(List<RestRequestData> requests)
		{
			requests.Clear();
			requests.AddRange(_requests);
			_requests.Clear();
		}
	}
}
