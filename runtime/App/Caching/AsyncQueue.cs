using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace App.Caching
{
	/// <summary>
	/// Thread-safe FIFO where WaitForItemAsync completes once at least one item is present or the
	/// token is cancelled.
	/// </summary>
	class AsyncQueue<T>
	{
		private object monitor = new object();
		private LinkedList<T> entities = new LinkedList<T>();
		/// <summary>
		/// Pending while empty; completed by the Enqueue that makes the queue non-empty or by
		/// cancelling the token, and replaced when Dequeue empties it.
		/// </summary>
		private TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
		private CancellationToken cancellationToken;

		public AsyncQueue()
		{
			cancellationToken = new CancellationToken();
		}

		public AsyncQueue(CancellationToken cancellationToken)
		{
			this.cancellationToken = cancellationToken;
		}

		public async Task WaitForItemAsync()
		{
			TaskCompletionSource<bool> tcsLocal = null;
			lock (monitor)
			{
				tcsLocal = tcs;
			}
			if (tcsLocal != null)
				using (cancellationToken.Register(() => tcsLocal.TrySetResult(false)))
					await tcsLocal.Task;
		}

		public void Enqueue(T t)
		{
			TaskCompletionSource<bool> tcsLocal = null;
			lock (monitor)
			{
				// Only the empty-to-non-empty change completes the task, since it is already
				// completed otherwise.
				if (entities.Count == 0)
					tcsLocal = tcs;

				entities.AddLast(t);
			}
			// Completed outside the lock so continuations do not run while the monitor is held.
			if (tcsLocal != null)
				tcsLocal.TrySetResult(true);
		}

		public T Dequeue()
		{
			T t;
			lock (monitor)
			{
				// Throws on an empty queue; call after WaitForItemAsync or IsEmpty.
				t = entities.First.Value;
				entities.RemoveFirst();
				if (entities.Count == 0)
					tcs = new TaskCompletionSource<bool>(cancellationToken);
			}
			return t;
		}

		public bool IsEmpty()
		{
			bool isEmpty;
			lock (monitor)
			{
				isEmpty = entities.Count == 0;
			}
			return isEmpty;
		}

		public IEnumerable<T> Snapshot()
		{
			List<T> bucketSnapShot;
			lock (monitor)
			{   //a lock is needed to avoid collection being modified while creating the copy
				bucketSnapShot = new List<T>(entities); // copying here to give the caller a snapshot of the data while receiving request
			}
			return bucketSnapShot;
		}


	}
}
