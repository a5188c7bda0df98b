/*
 * Obtain pairs a fixed first value with a two-argument action. Execute then passes that value and
 * its own argument, in that order. Each call makes a new Bound.
 */
using System;

namespace LANNOLIX.Commands
{
	public static class ParamCommand
	{
		public static IParamCommand<TArg> Obtain<TParam, TArg>(TParam param, Action<TParam, TArg> action)
		{
			return new Bound<TParam, TArg>(param, action);
		}

		private class Bound<TParam, TArg> : IParamCommand<TArg>
		{
			TParam _param;
			Action<TParam, TArg> _action;

			public Bound(TParam param, Action<TParam, TArg> action)
			{
				_param = param;
				_action = action;
			}

			public void Execute(TArg arg)
			{
				_action(_param, arg);
			}
		}
	}
}
