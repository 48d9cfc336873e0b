/*
 * Guards one List with a lock on the list itself; ConcurrentFunc runs several steps as one under
 * that lock.
 */
namespace Lib.Framework.Conllection
{
using System;
using System.Collections.Generic;

	/// <summary>
	/// A list behind one lock.
	/// </summary>
	public class ConcurrentList<T>
	{
		private readonly List<T> m_List = new List<T>();

		public void Add(T item)
		{
			lock (m_List) m_List.Add(item);
		}

		public bool Remove(T item)
		{
			lock (m_List) return m_List.Remove(item);
		}

		public void Clear()
		{
			lock (m_List) m_List.Clear();
		}

		/// <summary>
		/// Func must not keep the list, since any later use would skip the lock.
		/// </summary>
		public TResult ConcurrentFunc<TResult>(Func<List<T>, TResult> func)
		{
			lock (m_List) return func(m_List);
		}
	}
}
