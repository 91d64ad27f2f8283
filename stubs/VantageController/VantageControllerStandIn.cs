// Stand-in for the Vantage controller: serves project.xml on the configuration port (XML requests)
// and the host command port (lines), keeps load, colour and blind state, and reports changes.
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace VantageController;

/// <summary>What the controller keeps for one load. Kind is the colour channel kind key, or null.</summary>
sealed class Load
{
	public double Level;
	public readonly int[] Ch = new int[4];
	public int Channels, Kelvin;
	public string Kind;
	public bool Cct;
}

/// <summary>One connection; Send writes a line to the driver.</summary>
sealed class Session
{
	public TcpClient Client;
	public Stream Stream;
	public bool Host, LoggedIn, StatusOn;
	public readonly Dictionary<int, Queue<XmlElement>> Finds = new();

	public void Send(string line)
	{
		byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
		try { lock (this) Stream.Write(bytes); } catch (Exception) { }
	}
}

public sealed class VantageControllerStandIn : IDisposable
{
	/// <summary>The key of an id, without the format slots that some ids carry.</summary>
	static string K(int id) => StringCache.kb(id).Split(' ')[0];

	static readonly string Ack = K(751697290), Eol = K(751697313), Err = K(751690622), Quote = K(751697260),
		KLevel = K(751690353), KBlind = K(751690317), KCct = K(751690469), Result = K(751690689), Status = K(751690710),
		Status2 = K(751690279), Button = K(751690749), VidAttr = K(751695126), MasterAttr = K(751696092);
	static readonly string[] LoadKeys = { K(751695210), K(751695231), K(751695185) };
	static readonly string[] BlindKeys = { K(751695336), K(751695353), K(751695305), K(751695320), K(751694905) };
	static readonly Dictionary<string, (string Kind, int Channels)> ColorTypes = new()
	{
		["RGB"] = (K(751690405), 3), ["RGBW"] = (K(751690416), 4), ["HSL"] = (K(751690382), 3)
	};
	static readonly Dictionary<string, string> SetCommands = new()
	{
		["SETRGB"] = K(751690405), ["SETRGBW"] = K(751690416), ["SETHSL"] = K(751690382)
	};
	static readonly Regex RequestPair = new(@"^\s*(?:<Var[^>]*>\s*(\d*)\s*</Var>)?\s*(<IIntegrationRequest>.*?</IIntegrationRequest>)\s*(<IIntegrationRequest>.*?</IIntegrationRequest>)", RegexOptions.Singleline);

	readonly XmlElement root;
	readonly string serial, user, password;
	readonly int master;
	readonly int[] peers, ports;
	readonly IPAddress bind;
	readonly Dictionary<int, Load> loads = new();
	readonly Dictionary<int, double> blinds = new();
	readonly HashSet<int> buttons = new();
	readonly List<Session> sessions = new();
	readonly List<TcpListener> listeners = new();
	readonly CancellationTokenSource cts = new();
	readonly object state = new();
	X509Certificate2 certificate;
	int nextHandle;

	/// <summary>Reads the project; the ports are the configuration port (plain, TLS) and the host command port (plain, TLS).</summary>
	public VantageControllerStandIn(string projectPath, int configPort = 2001, int configTlsPort = 2010, int hostPort = 3001, int hostTlsPort = 3010)
	{
		var doc = new XmlDocument();
		doc.Load(projectPath);
		root = doc.DocumentElement;
		serial = root.GetAttribute("Serial");
		user = root.GetAttribute("User");
		password = root.GetAttribute("Password");
		master = int.Parse(root.GetAttribute("Master"));
		peers = root.GetAttribute("Peers").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
		bind = IPAddress.Parse(root.GetAttribute("Bind") is { Length: > 0 } b ? b : "127.0.0.1");
		ports = new[] { configPort, configTlsPort, hostPort, hostTlsPort };
		foreach (XmlElement e in root.ChildNodes.OfType<XmlElement>())
		{
			int vid = int.Parse(e.GetAttribute(VidAttr));
			if (LoadKeys.Contains(e.Name))
			{
				string type = e[K(751696340)]?.InnerText.Trim().ToUpperInvariant() ?? "";
				var load = new Load { Cct = type == "CCT" };
				int.TryParse(e[K(751695908)]?.InnerText, out load.Kelvin);
				if (ColorTypes.TryGetValue(type, out var c)) (load.Kind, load.Channels) = c;
				loads[vid] = load;
			}
			else if (BlindKeys.Contains(e.Name)) blinds[vid] = 0;
			else if (e.Name == K(751696304)) buttons.Add(vid);
		}
	}

	/// <summary>Where it listens, e.g. "127.0.0.1:2001 127.0.0.1:2010 ...".</summary>
	public string Endpoints => string.Join(" ", listeners.Select(l => l.LocalEndpoint));

	/// <summary>Makes the certificate and opens the four listeners; returns once they listen.</summary>
	public void Start()
	{
		using (RSA rsa = RSA.Create(2048))
		{
			var request = new CertificateRequest("CN=" + bind, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
			// Re-loaded from PFX so that SslStream on Linux can use the private key.
			certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
		}

		for (int i = 0; i < ports.Length; i++)
		{
			var listener = new TcpListener(bind, ports[i]);
			listener.Start();
			listeners.Add(listener);
			_ = Accept(listener, tls: i % 2 == 1, host: i >= 2);
		}
	}

	public void Stop()
	{
		cts.Cancel();
		listeners.ForEach(l => l.Stop());
		lock (sessions) sessions.ForEach(s => s.Client.Dispose());
	}

	public void Dispose() => Stop();

	/// <summary>A button pressed at the wall: a press line, then the release line.</summary>
	public bool Press(int vid)
	{
		lock (state)
		{
			if (!buttons.Contains(vid)) return false;
			Broadcast($"{Button} {vid} PRESS");
			Broadcast($"{Button} {vid} {K(751690108)}");
			return true;
		}
	}

	/// <summary>A load changed at the wall (0..100).</summary>
	public bool SetLevel(int vid, double level)
	{
		lock (state)
		{
			if (!loads.TryGetValue(vid, out Load load)) return false;
			ChangeLevel(vid, load, level, K(751690636));
			return true;
		}
	}

	/// <summary>Sends a line to every logged-in session of the host command port.</summary>
	public void Broadcast(string line) => SendAll(line, false);

	void SendAll(string line, bool statusOnly)
	{
		lock (sessions)
			foreach (Session s in sessions.Where(s => s.Host && s.LoggedIn && (s.StatusOn || !statusOnly)))
				s.Send(line);
	}

	async Task Accept(TcpListener listener, bool tls, bool host)
	{
		try
		{
			while (true) _ = Serve(await listener.AcceptTcpClientAsync(cts.Token), tls, host);
		}
		catch (Exception) { }
	}

	/// <summary>Reads one connection: host lines end with the key of 751697313, configuration requests come in pairs.</summary>
	async Task Serve(TcpClient client, bool tls, bool host)
	{
		var s = new Session { Client = client, Host = host, LoggedIn = user.Length == 0 };
		try
		{
			client.NoDelay = true;
			s.Stream = client.GetStream();
			if (tls)
			{
				var ssl = new SslStream(s.Stream);
				await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, cts.Token);
				s.Stream = ssl;
			}
			lock (sessions) sessions.Add(s);
			if (cts.IsCancellationRequested) return;

			var bytes = new byte[4096];
			var chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
			Decoder decoder = Encoding.UTF8.GetDecoder();
			var text = new StringBuilder();
			int n;
			while ((n = await s.Stream.ReadAsync(bytes, cts.Token)) > 0)
			{
				text.Append(chars, 0, decoder.GetChars(bytes, 0, n, chars, 0));
				if (host) HostInput(s, text);
				else ConfigInput(s, text);
			}
		}
		catch (Exception) { }
		finally
		{
			lock (sessions) sessions.Remove(s);
			client.Dispose();
		}
	}

	#region Configuration port

	void ConfigInput(Session s, StringBuilder text)
	{
		Match m;
		while ((m = RequestPair.Match(text.ToString())).Success)
		{
			text.Remove(0, m.Length);
			XmlElement first = Parse(m.Groups[2].Value), second = Parse(m.Groups[3].Value);
			int? target = m.Groups[1].Length > 0 ? int.Parse(m.Groups[1].Value) : null;
			s.Send(Reply(first["Call"]?.InnerText, Answer(s, target, first)) + Reply(second["Call"]?.InnerText, ""));
		}
	}

	static XmlElement Parse(string xml)
	{
		var doc = new XmlDocument();
		doc.LoadXml(xml);
		return doc.DocumentElement;
	}

	static string Reply(string kind, string result) =>
		$"<IIntegrationRequest><Call Targetted=\"TRUE\" VerifiedSend=\"TRUE\" Mode=\"READ\">{kind}</Call>{result}</IIntegrationRequest>";

	string Answer(Session s, int? target, XmlElement request)
	{
		string Text(string name) => request[name]?.InnerText.Trim() ?? "";
		switch (Text("Call"))
		{
			case "Login":
				s.LoggedIn = user.Length == 0 || Text("Username") == user && Text("Password") == password;
				return $"<Status>{(s.LoggedIn ? "success" : "failed")}</Status>";
			case "ExecCommand":
				if (!s.LoggedIn) return "";
				string members = string.Concat(peers.Prepend(master).Select(p => $"<ProjectSystemMember>{p}</ProjectSystemMember>"));
				return $"<Result><Serial>{SecurityElement.Escape(serial)}</Serial><SysMaster>{master}</SysMaster><SystemMembers>{members}</SystemMembers></Result>";
			case "FindInDatabaseAdvanced" when request["Keyword"] != null:
				int controller = target ?? master;
				var found = root.ChildNodes.OfType<XmlElement>()
					.Where(e => e.Name == Text("Keyword") && (int.TryParse(e.GetAttribute(MasterAttr), out int m) ? m : master) == controller)
					.Select(e => (XmlElement)e.Clone()).ToList();
				if (found.Count == 0) return "<Unique></Unique>";
				int handle = Interlocked.Increment(ref nextHandle);
				s.Finds[handle] = new Queue<XmlElement>(found);
				return $"<Unique>{handle}</Unique>";
			case "FindInDatabaseAdvanced":
				int.TryParse(Text("NextFindIndex"), out int h);
				int.TryParse(Text("NumResults"), out int count);
				if (!s.Finds.TryGetValue(h, out var queue)) return "";
				if (count <= 0)
				{
					s.Finds.Remove(h);
					return "";
				}
				var page = new StringBuilder("<SearchResults>");
				for (; count > 0 && queue.Count > 0; count--) page.Append("<KeywordResult>").Append(queue.Dequeue().OuterXml).Append("</KeywordResult>");
				return page.Append("</SearchResults>").ToString();
			default:
				return "";
		}
	}

	#endregion

	#region Host command port

	void HostInput(Session s, StringBuilder text)
	{
		int end;
		while ((end = text.ToString().IndexOf(Eol, StringComparison.Ordinal)) >= 0)
		{
			string line = text.ToString(0, end).Trim();
			text.Remove(0, end + Eol.Length);
			if (line.Length == 0) continue;
			lock (state) Command(s, line);
		}
	}

	/// <summary>Answers one line; the ack comes last.</summary>
	void Command(Session s, string line)
	{
		string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		string login = K(751697682);
		if (line.StartsWith(login, StringComparison.Ordinal))
		{
			// Quote user quote separator quote password quote; a quote inside a value came as 751697268.
			string[] p = line.Substring(login.Length).Split(Quote);
			s.LoggedIn = user.Length == 0 || p.Length == 5 && p[0] == "" && p[2] == K(751694394) && p[4] == ""
				&& p[1].Replace(K(751697268), Quote) == user && p[3].Replace(K(751697268), Quote) == password;
			if (s.LoggedIn) s.Send(K(751690600));
			else
			{
				s.Send(K(751697339));
				s.Send(Err + " " + line);
			}
		}
		else if (w[0] == K(751697628)) { }
		else if (!s.LoggedIn) s.Send(K(751697320));
		else
		{
			bool done;
			try { done = Run(s, w); }
			catch (Exception) { done = false; } // a missing or malformed argument
			if (!done) s.Send(Err + " " + line);
		}
		s.Send(Ack);
	}

	static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

	static string Plain(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

	static string Thousandths(double value) => Math.Round(value * 1000).ToString("0", CultureInfo.InvariantCulture);

	/// <summary>False for an unknown command, VID or channel.</summary>
	bool Run(Session s, string[] w)
	{
		string c = w[0];
		int vid = w.Length > 1 && int.TryParse(w[1], out int v) ? v : -1;
		loads.TryGetValue(vid, out Load load);
		bool isBlind = blinds.TryGetValue(vid, out double position);

		if (c == K(751697729) || c == K(751697747)) return true;
		if (c == K(751697826)) return s.StatusOn = true;
		if (load != null && c == K(751697855))
		{
			foreach (string line in StatusLines(vid, load)) s.Send(line);
			return true;
		}
		if (load != null && c == K(751697896)) s.Send($"{Result} {vid} {Plain(load.Level)} {KLevel}");
		else if (load?.Kind != null && (c == K(751697519) || c == K(751697875) || c == K(751697408)))
		{
			int ch = int.Parse(w[2]);
			if (ch < 0 || ch >= load.Channels) return false;
			s.Send($"{Result} {vid} {load.Ch[ch]} {load.Kind} {ch}");
		}
		else if (load is { Cct: true } && c == K(751697483)) s.Send($"{Result} {vid} {load.Kelvin} {KCct}");
		else if (isBlind && c == K(751697585)) s.Send($"{Result} {vid} {Plain(position)} {KBlind}");
		else if (load != null && c == "LOAD") ChangeLevel(vid, load, Number(w[2]), K(751690666));
		else if (load != null && c == "RAMPLOAD") ChangeLevel(vid, load, Number(w[2]), K(751690681));
		else if (load?.Kind != null && SetCommands.TryGetValue(c, out string kind) && kind == load.Kind)
		{
			for (int i = 0; i < load.Channels && i + 2 < w.Length; i++) load.Ch[i] = (int)Math.Round(Number(w[i + 2]));
			ColourStatus(vid, load);
		}
		else if (load is { Cct: true } && c == "SETCCT")
		{
			load.Kelvin = (int)Math.Round(Number(w[2]));
			ColourStatus(vid, load);
		}
		else if (isBlind && c == "BLIND")
		{
			string verb = w[2] == "POS" ? K(751690722) : K(751690652);
			position = w[2] switch { "OPEN" => 100, "CLOSE" => 0, "STOP" => position, "POS" => Math.Clamp(Number(w[3]), 0, 100), _ => throw new FormatException() };
			blinds[vid] = position;
			Broadcast($"{verb} {vid} {Plain(position)}");
			SendAll($"{Status} {vid} {KBlind} {Thousandths(position)}", true);
		}
		else if (buttons.Contains(vid) && (c == "BTNPRESS" || c == "BTNRELEASE"))
			Broadcast($"{Button} {vid} {(c == "BTNPRESS" ? "PRESS" : K(751690108))}");
		else return false;
		return true;
	}

	void ChangeLevel(int vid, Load load, double level, string verb)
	{
		load.Level = Math.Clamp(level, 0, 100);
		Broadcast($"{verb} {vid} {Plain(load.Level)}");
		SendAll($"{Status} {vid} {KLevel} {Thousandths(load.Level)}", true);
	}

	/// <summary>The colour channels or colour temperature, to the sessions that turned status on.</summary>
	void ColourStatus(int vid, Load load)
	{
		foreach (string line in StatusLines(vid, load).Skip(1)) SendAll(line, true);
	}

	/// <summary>Level in thousandths; colour channels and colour temperature as they are.</summary>
	IEnumerable<string> StatusLines(int vid, Load load)
	{
		yield return $"{Status} {vid} {KLevel} {Thousandths(load.Level)}";
		for (int i = 0; i < load.Channels; i++) yield return $"{Status2} {vid} {load.Kind} {load.Ch[i]} {i}";
		if (load.Cct) yield return $"{Status2} {vid} {KCct} {load.Kelvin}";
	}

	#endregion
}
