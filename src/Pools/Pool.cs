/*
 * A stack of idle instances. Obtain pops one, or makes a new one when the stack is empty. Recycle
 * pushes an item back as given, so callers reset it first.
 */
using System.Collections.Generic;

namespace LANNOLIX.Pools
{
	public class Pool<T> where T : new()
	{
		Stack<T> _idle = new Stack<T>();

		public Pool(int count)
		{
			for (int i = 0; i < count; i++)
			{
				_idle.Push(new T());
			}
		}

		public int Count
		{
			get
			{
				return _idle.Count;
			}
		}

		public T Obtain()
		{
			return _idle.Count > 0 ? _idle.Pop() : new T();
		}

		public void Recycle(T item)
		{
			_idle.Push(item);
		}
	}
}
