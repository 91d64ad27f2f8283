using System;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Raises onTimedout every Start(seconds) on its own background thread until Dispose. An
	/// exception from onTimedout goes to onException and polling goes on.
	/// </summary>
	public class SOLNOTECPolling : IDisposable
	{
		public bool lowPriority;
		public Action onTimedout;
		public Action<string, Exception> onException;

		private ManualResetEvent stop;

		public void Start(int seconds)
		{
			Dispose();
			ManualResetEvent halt = stop = new ManualResetEvent(false);
			int period = Math.Max(1, seconds) * 1000;
			new Thread(() => Run(halt, period))
			{
				IsBackground = true,
				Name = "SOLNOTECPolling",
				Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal
			}.Start();
		}

		private void Run(ManualResetEvent halt, int period)
		{
			while (!halt.WaitOne(period))
			{
				try
				{
					onTimedout?.Invoke();
				}
				catch (Exception e)
				{
					onException?.Invoke("SOLNOTECPolling.onTimedout", e);
				}
			}
		}

		/// <summary>Stops polling; a call in progress finishes.</summary>
		public void Dispose()
		{
			stop?.Set();
		}
	}
}
