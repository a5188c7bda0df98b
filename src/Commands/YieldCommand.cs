/*
 * Obtain captures three or four arguments along with a routine delegate. Each Execute calls the
 * delegate again and returns a fresh enumerator, so one command can be started more than once.
 */
using System;
using System.Collections;

namespace LANNOLIX.Commands
{
	public class YieldCommand
	{
		Func<IEnumerator> _routine;

		YieldCommand(Func<IEnumerator> routine)
		{
			_routine = routine;
		}

		public static YieldCommand Obtain<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3, YieldCommandDelegate<T1, T2, T3> routine)
		{
			return new YieldCommand(() => routine(arg1, arg2, arg3));
		}

		public static YieldCommand Obtain<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, YieldCommandDelegate<T1, T2, T3, T4> routine)
		{
			return new YieldCommand(() => routine(arg1, arg2, arg3, arg4));
		}

		public IEnumerator Execute()
		{
			return _routine();
		}
	}
}
