// Stand-in for the Unity engine's MonoBehaviour and its coroutines. A started routine runs at once
// up to its first yield; a yielded IEnumerator runs nested to its end; anything else waits one frame.
// RunFrame plays the engine's player loop: one frame of every routine. Its state is global.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class MonoBehaviour
	{
		static readonly List<Stack<IEnumerator>> _routines = new List<Stack<IEnumerator>>();

		public void StartCoroutine(IEnumerator routine)
		{
			var stack = new Stack<IEnumerator>();
			stack.Push(routine);
			if (Step(stack))
			{
				_routines.Add(stack);
			}
		}

		public static void RunFrame()
		{
			var frame = _routines.ToArray();
			_routines.Clear();
			foreach (var stack in frame)
			{
				if (Step(stack))
				{
					_routines.Add(stack);
				}
			}
		}

		static bool Step(Stack<IEnumerator> stack)
		{
			while (stack.Count > 0)
			{
				var routine = stack.Peek();
				if (!routine.MoveNext())
				{
					stack.Pop();
				}
				else if (routine.Current is IEnumerator nested)
				{
					stack.Push(nested);
				}
				else
				{
					return true;
				}
			}
			return false;
		}
	}
}
