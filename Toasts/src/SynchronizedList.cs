using System.Collections.Generic;

namespace Toasts
{
  public class SynchronizedList<T> : IEnumerable<T>
  {
    private readonly IList<T> list = new List<T>();
    /// <summary>
    /// Add, Prepend, Remove and the enumerator's copy all lock on this one object.
    /// </summary>
    private readonly object _syncLock = new object();

    public void Add(T item)
    {
      lock (_syncLock)
      {
        this.list.Add(item);
      }
    }

    /// <summary>
    /// Enumerates a copy taken under the lock, so others may change the list meanwhile.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
    {
      lock (_syncLock)
      {
        return new List<T>(this.list).GetEnumerator();
      }
    }

    public void Prepend(T item)
    {
      lock (_syncLock)
      {
        // Inserting at index 0 shifts every existing item up by one, so each prepend costs time
        // proportional to the list length.
        this.list.Insert(0, item);
      }
    }

    public bool Remove(T item)
    {
      lock (_syncLock)
      {
        // Removes only the first equal item; returns false when none matches.
        return this.list.Remove(item);
      }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
