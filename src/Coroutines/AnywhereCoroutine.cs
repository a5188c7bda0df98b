/*
 * Lets code outside a MonoBehaviour start routines. The lazily made Instance is one runner, and a
 * second MonoBehaviour, unmanaged, lives on its own GameObject; each call's flag picks between the
 * two. Run starts a YieldCommand at once. YieldForSeconds returns a Delay whose
 * ThenExecuteForYield starts a routine that waits and then runs the command's enumerator nested.
 */
using System.Collections;
using LANNOLIX.Commands;
using UnityEngine;

namespace LANNOLIX.Coroutines
{
	/// <summary>
	/// Runs routines from code that is not a MonoBehaviour; an unmanaged routine runs on a
	/// GameObject of its own instead of this one.
	/// </summary>
	public class AnywhereCoroutine : MonoBehaviour
	{
		static AnywhereCoroutine _instance;
		public static AnywhereCoroutine Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new GameObject("AnywhereCoroutine").AddComponent<AnywhereCoroutine>();
					_instance.unmanaged = new GameObject("AnywhereCoroutine.unmanaged").AddComponent<MonoBehaviour>();
				}
				return _instance;
			}
		}

		public MonoBehaviour unmanaged { get; private set; }

		MonoBehaviour Runner(bool isUnmanaged)
		{
			return isUnmanaged ? unmanaged : this;
		}

		public void Run(YieldCommand command, bool isUnmanaged)
		{
			Runner(isUnmanaged).StartCoroutine(command.Execute());
		}

		public Delay YieldForSeconds(float seconds, bool isUnmanaged)
		{
			return new Delay(Runner(isUnmanaged), seconds);
		}

		public class Delay
		{
			MonoBehaviour _runner;
			float _seconds;

			public Delay(MonoBehaviour runner, float seconds)
			{
				_runner = runner;
				_seconds = seconds;
			}

			public void ThenExecuteForYield(YieldCommand command)
			{
				_runner.StartCoroutine(WaitThenExecute(command));
			}

			IEnumerator WaitThenExecute(YieldCommand command)
			{
				// Real time is used, so game time scaling doesn't stretch the wait; 2 seconds
				// started at 10.5 yield frames until 12.5.
				float end = Time.realtimeSinceStartup + _seconds;
				while (Time.realtimeSinceStartup < end)
				{
					yield return null;
				}
				yield return command.Execute();
			}
		}
	}
}
