using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A client socket, plain or TLS (any server certificate is accepted, as the controller's is
	/// self-signed). Each Link starts a thread that connects, raises onConnected, reads until the
	/// connection drops and, with autoReconnect, tries again every cRetrySeconds until UnLink.
	/// Callbacks run on that thread (onHeartbeat on a timer). UnLink never waits for it, so it may
	/// be called from any callback, and a link's callbacks stop once it is unlinked.
	/// </summary>
	public class SOLNOTECTcp : IDisposable
	{
		public bool useTls;
		public bool autoReconnect;
		public bool traceRx;
		public int connectTimeout = 10;			// s, for the connect and for the TLS handshake
		public int heartbeatInterval;			// s; 0: no heartbeat
		public int heartbeatTimeout;			// s with nothing received after a heartbeat before a drop; 0: never

		public Action onConnected;				// every connection
		public Action onReconnected;			// every connection after a link's first
		public Action onDisconnected;			// an established connection dropped (not after UnLink)
		public Action<Exception> onInvalidAddress;	// the host does not resolve; no retry follows
		public Action<byte[]> onRx;
		public Action onHeartbeat;
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		private const int cRetrySeconds = 5;

		private readonly object linkLock = new object();
		private readonly object writeLock = new object();
		private volatile Session session;
		private bool disposed;

		/// <summary>One Link: its current connection and its stop signal.</summary>
		private sealed class Session
		{
			public string host;
			public int port;
			public volatile bool stopped;
			public volatile bool connected;
			public volatile bool rxSinceBeat;
			public volatile Stream stream;
			public TcpClient client;
			public bool firstOk;
			public int beatAt;
			public int beating;
			public readonly ManualResetEvent stop = new ManualResetEvent(false);
			public readonly ManualResetEvent firstTry = new ManualResetEvent(false);
		}

		public bool isConnected
		{
			get
			{
				Session s = session;
				return s != null && s.connected;
			}
		}

		/// <summary>
		/// Drops any earlier link and links to host:port. With wait, returns whether the first
		/// attempt connected; without, returns true at once and connects in the background.
		/// </summary>
		public bool Link(string host, int port, bool wait)
		{
			Session s;
			lock (linkLock)
			{
				if (disposed)
				{
					return false;
				}

				UnLinkLocked();
				s = session = new Session { host = host ?? string.Empty, port = port };
			}

			new Thread(() => Run(s)) { IsBackground = true, Name = "SOLNOTECTcp " + host + ":" + port }.Start();
			if (!wait)
			{
				return true;
			}

			s.firstTry.WaitOne();
			return s.firstOk;
		}

		/// <summary>Closes the connection and stops reconnecting.</summary>
		public void UnLink()
		{
			lock (linkLock)
			{
				UnLinkLocked();
			}
		}

		public void Dispose()
		{
			lock (linkLock)
			{
				disposed = true;
				UnLinkLocked();
			}
		}

		private void UnLinkLocked()
		{
			Session s = session;
			session = null;
			if (s != null)
			{
				s.stopped = true;
				s.stop.Set();
				Close(s, null);
			}
		}

		/// <summary>Sends text and terminator at once, UTF-8.</summary>
		public bool TxAppend(string text, string terminator)
		{
			return TxSend(text + terminator);
		}

		/// <summary>Sends text, UTF-8. False when not connected or the write fails (which drops the connection).</summary>
		public bool TxSend(string text)
		{
			Session s = session;
			Stream stream = s?.stream;
			if (stream == null || !s.connected)
			{
				Trace("SOLNOTECTcp.TxSend not connected");
				return false;
			}

			byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
			try
			{
				lock (writeLock)
				{
					stream.Write(data, 0, data.Length);
				}

				return true;
			}
			catch (Exception e)
			{
				if (!s.stopped)
				{
					onException?.Invoke("SOLNOTECTcp.TxSend", e);
					Close(s, stream);
				}

				return false;
			}
		}

		private void Run(Session s)
		{
			int connections = 0;
			try
			{
				while (!s.stopped)
				{
					IPAddress[] addresses;
					try
					{
						addresses = Dns.GetHostAddresses(s.host);
						if (addresses.Length == 0)
						{
							throw new SocketException((int)SocketError.HostNotFound);
						}
					}
					catch (Exception e) when (e is SocketException || e is ArgumentException)
					{
						Trace("SOLNOTECTcp invalid address " + s.host + ": " + e.Message);
						Raise(s, () => onInvalidAddress?.Invoke(e), "onInvalidAddress");
						return;
					}

					Stream stream = Connect(s, addresses);
					if (stream != null)
					{
						s.firstOk = true;
						Raise(s, onConnected, "onConnected");
						if (++connections > 1)
						{
							Raise(s, onReconnected, "onReconnected");
						}
					}

					s.firstTry.Set();
					if (stream != null)
					{
						Read(s, stream);
						Close(s, stream);
						if (!s.stopped)
						{
							Trace("SOLNOTECTcp disconnected from " + s.host + ":" + s.port);
						}

						Raise(s, onDisconnected, "onDisconnected");
					}

					if (!autoReconnect)
					{
						return;
					}

					s.stop.WaitOne(cRetrySeconds * 1000);
				}
			}
			catch (Exception e)
			{
				onException?.Invoke("SOLNOTECTcp.Run", e);
			}
			finally
			{
				s.firstTry.Set();
			}
		}

		/// <summary>Connects (preferring IPv4) and, with useTls, authenticates. Null on failure.</summary>
		private Stream Connect(Session s, IPAddress[] addresses)
		{
			IPAddress address = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
			TcpClient client = new TcpClient(address.AddressFamily);
			int timeout = Math.Max(1, connectTimeout) * 1000;
			lock (s)
			{
				if (s.stopped)
				{
					client.Dispose();
					return null;
				}

				s.client = client;
			}

			try
			{
				Trace("SOLNOTECTcp connecting to " + address + ":" + s.port + (useTls ? " TLS" : string.Empty));
				if (!client.ConnectAsync(address, s.port).Wait(timeout))
				{
					throw new TimeoutException("Connect timed out");
				}

				Stream stream = client.GetStream();
				if (useTls)
				{
					client.ReceiveTimeout = client.SendTimeout = timeout;
					SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => true);
					stream = ssl;
					ssl.AuthenticateAsClient(s.host, null, SslProtocols.Tls12, false);
					client.ReceiveTimeout = client.SendTimeout = 0;
				}

				lock (s)
				{
					if (s.stopped)
					{
						stream.Dispose();
						return null;
					}

					s.stream = stream;
					s.rxSinceBeat = true;
					s.beatAt = Environment.TickCount;
					s.connected = true;
				}

				return stream;
			}
			catch (Exception e)
			{
				if (!s.stopped)
				{
					Trace("SOLNOTECTcp connect to " + s.host + ":" + s.port + " failed: " + e.GetBaseException().Message);
				}

				Close(s, null);
				return null;
			}
		}

		private void Read(Session s, Stream stream)
		{
			byte[] buffer = new byte[4096];
			using (heartbeatInterval > 0 ? new Timer(o => Beat(s, stream), null, 1000, 1000) : null)
			{
				try
				{
					int count;
					while (!s.stopped && (count = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						s.rxSinceBeat = true;
						byte[] data = new byte[count];
						Array.Copy(buffer, data, count);
						if (traceRx)
						{
							Trace("SOLNOTECTcp Rx: " + Encoding.UTF8.GetString(data));
						}

						Raise(s, () => onRx?.Invoke(data), "onRx");
					}
				}
				catch (Exception e)
				{
					if (!s.stopped)
					{
						Trace("SOLNOTECTcp read ended: " + e.GetBaseException().Message);
					}
				}
			}
		}

		/// <summary>Each second: a heartbeat when due, or a drop when the last one got nothing back in time.</summary>
		private void Beat(Session s, Stream stream)
		{
			if (s.stopped || s.stream != stream || Interlocked.Exchange(ref s.beating, 1) == 1)
			{
				return;
			}

			try
			{
				int elapsed = unchecked(Environment.TickCount - s.beatAt);
				if (heartbeatTimeout > 0 && !s.rxSinceBeat)
				{
					if (elapsed >= heartbeatTimeout * 1000)
					{
						Trace("SOLNOTECTcp no reply to heartbeat, dropping " + s.host + ":" + s.port);
						Close(s, stream);
					}
				}
				else if (elapsed >= heartbeatInterval * 1000)
				{
					s.beatAt = Environment.TickCount;
					s.rxSinceBeat = false;
					Raise(s, onHeartbeat, "onHeartbeat");
				}
			}
			finally
			{
				s.beating = 0;
			}
		}

		/// <summary>Closes the session's connection; with only set, just when it is still that one.</summary>
		private static void Close(Session s, Stream only)
		{
			Stream stream;
			TcpClient client;
			lock (s)
			{
				if (only != null && s.stream != only)
				{
					return;
				}

				s.connected = false;
				stream = s.stream;
				client = s.client;
				s.stream = null;
				s.client = null;
			}

			try
			{
				stream?.Dispose();
				client?.Dispose();
			}
			catch (Exception)
			{
				// Closing a broken connection may throw; it is closed either way.
			}
		}

		private void Raise(Session s, Action action, string name)
		{
			if (action == null || s.stopped)
			{
				return;
			}

			try
			{
				action();
			}
			catch (Exception e)
			{
				onException?.Invoke("SOLNOTECTcp." + name, e);
			}
		}

		private void Trace(string text)
		{
			try
			{
				onConsole?.Invoke(text);
			}
			catch (Exception)
			{
				// Tracing must not break the link.
			}
		}
	}
}
