using System;
using System.IO;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Whether the file folder/name exists: read at Start, then about once a second. onChanged is
	/// raised on each change, including at Start when the file is already there.
	/// </summary>
	public class SOLNOTECFileFlag : IDisposable
	{
		public Action<bool> onChanged;
		public Action<string, Exception> onException;

		private readonly string path;
		private readonly SOLNOTECPolling polling = new SOLNOTECPolling();
		private readonly object checkLock = new object();
		private volatile bool set;
		private volatile bool disposed;

		public SOLNOTECFileFlag(string folder, string name)
		{
			path = Path.Combine(folder ?? string.Empty, name ?? string.Empty);
			polling.lowPriority = true;
			polling.onTimedout = Check;
			polling.onException = (where, e) => onException?.Invoke(where, e);
		}

		public bool isSet => set;

		public void Start()
		{
			Check();
			polling.Start(1);
		}

		private void Check()
		{
			bool now;
			lock (checkLock)
			{
				now = File.Exists(path);
				if (disposed || now == set)
				{
					return;
				}

				set = now;
			}

			try
			{
				onChanged?.Invoke(now);
			}
			catch (Exception e)
			{
				onException?.Invoke("SOLNOTECFileFlag.onChanged " + path, e);
			}
		}

		public void Dispose()
		{
			disposed = true;
			polling.Dispose();
		}
	}
}
