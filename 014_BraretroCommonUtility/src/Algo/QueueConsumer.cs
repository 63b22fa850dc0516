/*
 * Runs a callback on items taken from a shared IQueue, either inline on one dedicated worker
 * thread or as thread-pool work items capped by a semaphore. Enqueue calls and the worker share
 * the queue, the active-item list and the waiter table under one lock. An auto-reset event wakes
 * the idle worker. Start must be called before any item is processed, and PrepareShutdown or
 * Dispose stops the loop and releases waiters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Braretro.Common.Utility.Algo
{
	public class QueueConsumer<T>
	{
		public delegate void DequeueDelegate(T item);

		private const int DefaultMaxThreads = 10;
		private const int MaxQueueSize = 100;

		private DequeueDelegate _funDequeue;
		private object _oLock;
		private int _iMaxQueueSize;
		private IQueue<T> _q;
		private Thread _thread;
		private bool _fRunning;
		private Semaphore _semaphore;
		private AutoResetEvent _evtRequest;
		private ManualResetEvent _evtShutdown;

		private List<T> _aActiveItems;
		private Dictionary<T, ManualResetEvent> _tblWaitingThreads;

		public event Action<T> OnItemStarted;
		public event Action<T> OnItemFinished;
		public event Action OnIdle;

		public int Count { get { lock (_oLock) { return ((IEnumerable<T>)_q).Count(); } } }

		public IEnumerable<T> QueuedItemSnapshot { get { lock (_oLock) { return ((IEnumerable<T>)_q).ToArray(); } } }
		public IEnumerable<T> ActiveItemSnapshot { get { lock (_oLock) { return _aActiveItems.ToArray(); } } }


		public static QueueConsumer<T> CreateThreadBacked(IQueue<T> q, DequeueDelegate funDequeue, int iMaxQueueSize)
		{
			// Zero threads leaves the semaphore unset, so each item runs inline on the worker
			// thread, one at a time.
			return new QueueConsumer<T>(q, funDequeue, iMaxQueueSize, 0);
		}

		public static QueueConsumer<T> CreateThreadPoolBacked(IQueue<T> q, DequeueDelegate funDequeue, int iMaxQueueSize, int iMaxThreads)
		{
			return new QueueConsumer<T>(q, funDequeue, iMaxQueueSize, iMaxThreads);
		}

		public void Start()
		{
			lock (_oLock) {
				// Once PrepareShutdown or Dispose has run, this leaves the worker unstarted.
				if (_fRunning) {
					_thread.Start();
				}
			}
		}

		public EnqueueResult Enqueue(T item)
		{
			lock (_oLock) {
				return _lokEnqueueCommon(item);
			}
		}

		public EnqueueResult EnqueueAndWait(T item)
		{
			EnqueueResult res = EnqueueResult.Error;
			using (ManualResetEvent evtDone = new ManualResetEvent(false)) {
				lock (_oLock) {
					res = _lokEnqueueCommon(item);
					if (res == EnqueueResult.Success) {
						// The event is registered in the same lock as the enqueue, so the worker
						// cannot finish the item before its event is in the table. Dictionary.Add
						// throws if the same item is already being awaited.
						_tblWaitingThreads.Add(item, evtDone);
					}
				}

				if (res == EnqueueResult.Success) {
					// Index 1 means the shutdown event fired; after shutdown _EndTrackItemIf no
					// longer signals waiters, so this is how they are released.
					var iWait = WaitHandle.WaitAny(new WaitHandle[] { evtDone, _evtShutdown });
					if (iWait == 1) {
						// we received shutdown
						res = EnqueueResult.ErrorDisposed;
					}
				}
			}
			return res;
		}

		public IEnumerable<T> PrepareShutdown()
		{
			lock (_oLock) {
				_fRunning = false;
				_evtShutdown.Set();
				// Wakes a worker blocked on the request event so it rechecks the running flag and
				// leaves its loop.
				_evtRequest.Set();
				return this.ActiveItemSnapshot;
			}
		}

		public void Dispose()
		{
			bool fIsAlive = false;
			lock (_oLock) {
				this.PrepareShutdown();
				fIsAlive = _thread.IsAlive;
			}
			if (fIsAlive) {
				// Joins only the dedicated worker, so in inline mode it waits for the current
				// item, but pool items still running are not waited for.
				_thread.Join();
			}
		}

		public void Clear()
		{
			lock (_oLock) {
				_q.Clear();
			}
		}

		private QueueConsumer(IQueue<T> q, DequeueDelegate funDequeue, int iMaxQueueSize, int iMaxThreads)
		{
			_oLock = new object();
			_q = q;
			_fRunning = true;
			_funDequeue = funDequeue;
			_iMaxQueueSize = iMaxQueueSize;
			_aActiveItems = new List<T>();
			_tblWaitingThreads = new Dictionary<T, ManualResetEvent>();

			// A non-positive count selects inline mode; otherwise at most iMaxThreads callbacks
			// run on the pool at once.
			if (iMaxThreads > 0) {
				_semaphore = new Semaphore(iMaxThreads, iMaxThreads);
			}
			_evtRequest = new AutoResetEvent(false);
			_evtShutdown = new ManualResetEvent(false);
			_thread = new Thread(_ThreadWorker);
		}

		private EnqueueResult _lokEnqueueCommon(T item)
		{
			if (!_fRunning) {
				return EnqueueResult.ErrorDisposed;
			}
			// Greater-than means that with a limit of 100, an item is still accepted when 100 are
			// queued, allowing 101.
			if (_q.Count > _iMaxQueueSize) {
				return EnqueueResult.QueueFull;
			}

			_q.Enqueue(item);
			// Several enqueues during busy work collapse into one auto-reset signal, which is
			// enough because the worker drains the queue before it waits again.
			_evtRequest.Set();
			return EnqueueResult.Success;
		}

		private void _ThreadWorker()
		{
			while (_fRunning) {
				T item = default(T);
				bool fItemAvail = false;
				lock (_oLock) {
					// Only the dequeue is locked; the callback runs outside the lock so enqueuers
					// are not blocked.
					if (_q.Count > 0) {
						item = _q.Dequeue();
						fItemAvail = true;
					}
				}
				if (fItemAvail) {
					if (_semaphore != null) {
						// While iMaxThreads pool items run, this blocks the worker and all further
						// dequeuing until _WaitCallback releases a slot.
						_semaphore.WaitOne();
						ThreadPool.QueueUserWorkItem(_WaitCallback, item);
					} else {
						_StartTrackItemIf(item);
						try {
							_funDequeue(item);
						} catch (Exception ex) {
							Trace.WriteLine($"Exception in QueueConsumer _funDeqeueue: {ex.Message}\n{ex.StackTrace}");
						}
						_EndTrackItemIf(item);
					}
				} else {
					// Fires on the worker thread each time the queue is found empty, just before
					// it blocks.
					OnIdle?.Invoke();
					_evtRequest.WaitOne();
				}
			}
		}

		private void _StartTrackItemIf(T item)
		{
			lock (_oLock) {
				_aActiveItems.Add(item);
			}

			if (this.OnItemStarted != null) {
				try {
					this.OnItemStarted(item);
				} catch (Exception ex) {
					Trace.WriteLine($"Exception in QueueConsumer OnItemStarted: {ex.Message}\n{ex.StackTrace}");
				}
			}
		}

		private void _EndTrackItemIf(T item)
		{
			lock (_oLock) {
				_aActiveItems.Remove(item);
				if (_fRunning && _tblWaitingThreads.ContainsKey(item)) {
					_tblWaitingThreads[item].Set();
					_tblWaitingThreads.Remove(item);
				}
			}

			if (this.OnItemFinished != null) {
				try {
					this.OnItemFinished(item);
				} catch (Exception ex) {
					Trace.WriteLine($"Exception in QueueConsumer OnItemFinished: {ex.Message}\n{ex.StackTrace}");
				}
			}
		}

		private void _WaitCallback(object state)
		{
			T item = (T)state;
			_StartTrackItemIf(item);
			try {
				_funDequeue(item);
			}
			catch (Exception ex){
				Trace.WriteLine($"Exception in QueueConsumer _funDeqeueue: {ex.Message}\n{ex.StackTrace}");
			}
			
			_EndTrackItemIf(item);
			_semaphore.Release();
		}
	}
}
