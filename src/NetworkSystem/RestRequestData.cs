/*
 * The record of one finished request: target, verb, status (0 when none came) and seconds taken.
 */
namespace LANNOLIX.NetworkSystem
{
	public class RestRequestData
	{
		public string uri;
		public string method;
		public long responseCode;
		public float duration;
	}
}
