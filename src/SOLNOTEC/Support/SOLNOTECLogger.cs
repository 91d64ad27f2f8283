using System;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// While started, each message goes to displayMessage; otherwise it is dropped.
	/// </summary>
	public class SOLNOTECLogger
	{
		public Action<string> displayMessage;

		private volatile bool started;

		public void Start()
		{
			started = true;
		}

		public void Stop()
		{
			started = false;
		}

		public void Log(string message)
		{
			if (started)
			{
				displayMessage?.Invoke(message);
			}
		}
	}
}
