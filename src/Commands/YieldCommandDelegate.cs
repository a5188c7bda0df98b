/*
 * A routine of three arguments that returns an enumerator to run.
 */
using System.Collections;

namespace LANNOLIX.Commands
{
	public delegate IEnumerator YieldCommandDelegate<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);
}
