/*
 * Thread-safe linked list usable as a queue or deque: every operation holds the same lock, so each
 * call is atomic.
 */
using System.Collections.Generic;

namespace Toasts.Utilities
{
	public class SynchronizedList<T>
	{
		public void PushFront(T item)
		{
			lock (_syncLock)
			{
				_list.AddFirst(item);
			}
		}

		public void PushBack(T item)
		{
			lock (_syncLock)
			{
				_list.AddLast(item);
			}
		}

		public bool TryPopFront(out T item)
		{
			lock (_syncLock)
			{
				// On an empty list it returns false with the default value.
				if (_list.First == null)
				{
					item = default(T);
					return false;
				}

				item = _list.First.Value;
				_list.RemoveFirst();
				return true;
			}
		}

		public List<T> ToList()
		{
			lock (_syncLock)
			{
				// Returns a copy, so callers can iterate it without holding the lock.
				return new List<T>(_list);
			}
		}

		public bool Remove(T item)
		{
			lock (_syncLock)
			{
				// Removes only the first matching item.
				return _list.Remove(item);
			}
		}

		private readonly LinkedList<T> _list = new LinkedList<T>();
		private readonly object _syncLock = new object();
	}
}
