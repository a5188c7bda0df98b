using System.Collections;
using System.Threading.Tasks;
using LANNOLIX.Commands;

namespace LANNOLIX.NetworkSystem
{
	public class NetworkHandler
	{
		public static readonly NetworkHandler instance = new NetworkHandler();

		public string address = "https://www.google.com/";

		/// <summary>
		/// Executes the command with true when any HTTP answer came back from address.
		/// </summary>
		public IEnumerator CheckInternetConnection(IParamCommand<bool> onChecked)
		{
			var task = RestWorkerBase.httpClient.GetAsync(address);
			yield return RestWorkerBase.WaitFor(task);
			onChecked.Execute(task.Status == TaskStatus.RanToCompletion);
		}
	}
}
