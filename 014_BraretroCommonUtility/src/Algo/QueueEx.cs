/*
 * Extends the framework Queue to remember the most recently enqueued item for PeekEnd, and exposes
 * Count, Clear and Dequeue through IQueue.
 */
using System;
using System.Collections.Generic;

namespace Braretro.Common.Utility.Algo
{
	public class QueueEx<T> : Queue<T>, IQueue<T> 
	{
		T _lastQueued;

		public new int Count => base.Count;

		public T PeekEnd()
		{
			if( this.Count == 0 ) {
				throw new Exception("Illegal to call PeekEnd() on empty queue");
			}
			return _lastQueued;
		}

		public new void Enqueue(T item)
		{
			base.Enqueue(item);
			_lastQueued = item;
		}

		void IQueue<T>.Clear()
		{
			base.Clear();
		}

		T IQueue<T>.Dequeue()
		{
			return base.Dequeue();
		}
	}
}
