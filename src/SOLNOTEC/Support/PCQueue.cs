using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A bounded producer/consumer queue with one named worker thread that hands each item, in
	/// order, to onDequeued. An exception from onDequeued is swallowed so the worker goes on.
	/// </summary>
	public class PCQueue<T> : IDisposable
	{
		public Action<T> onDequeued;

		private readonly Queue<T> items = new Queue<T>();
		private readonly int capacity;
		private readonly Thread worker;
		private bool disposed;

		public PCQueue(string name, ThreadPriority priority, int capacity)
		{
			this.capacity = Math.Max(1, capacity);
			worker = new Thread(Run) { IsBackground = true, Name = name, Priority = priority };
			worker.Start();
		}

		/// <summary>Waits for room; the item is dropped when the queue is disposed meanwhile.</summary>
		public void Enqueue(T item)
		{
			lock (items)
			{
				while (items.Count >= capacity && !disposed)
				{
					Monitor.Wait(items);
				}

				Add(item);
			}
		}

		/// <summary>False, and nothing queued, when full or disposed.</summary>
		public bool TryEnqueue(T item)
		{
			lock (items)
			{
				return items.Count < capacity && Add(item);
			}
		}

		private bool Add(T item)
		{
			if (disposed)
			{
				return false;
			}

			items.Enqueue(item);
			Monitor.PulseAll(items);
			return true;
		}

		public void Clear()
		{
			lock (items)
			{
				items.Clear();
				Monitor.PulseAll(items);
			}
		}

		/// <summary>
		/// Drops queued items and stops the worker, waiting up to 2 s for an item in progress
		/// (not when called from the worker itself).
		/// </summary>
		public void Dispose()
		{
			lock (items)
			{
				disposed = true;
				items.Clear();
				Monitor.PulseAll(items);
			}

			if (Thread.CurrentThread != worker)
			{
				worker.Join(2000);
			}
		}

		private void Run()
		{
			while (true)
			{
				T item;
				lock (items)
				{
					while (items.Count == 0 && !disposed)
					{
						Monitor.Wait(items);
					}

					if (disposed)
					{
						return;
					}

					item = items.Dequeue();
					Monitor.PulseAll(items);
				}

				try
				{
					onDequeued?.Invoke(item);
				}
				catch (Exception)
				{
					// The worker outlives a failing item.
				}
			}
		}
	}
}
