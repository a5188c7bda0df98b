/*
 * A command that is run with one argument given at each Execute.
 */
namespace LANNOLIX.Commands
{
	public interface IParamCommand<T>
	{
		void Execute(T arg);
	}
}
