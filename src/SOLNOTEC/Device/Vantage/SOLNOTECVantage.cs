/*
 * Connects a host program to a lighting controller in two phases. Link first calls
 * LoadConfiguration, which opens a short-lived XML client on a derived configuration port, reads
 * system info and element lists, and reconciles the load, button, blind and keypad dictionaries.
 * It then opens a line-based TCP session whose OnConnected handler logs in and, after success,
 * subscribes and queries state. Incoming bytes go from OnRx to rxQueue to ProcessLine and then to
 * the update handlers, which raise onUpdate. Outgoing commands go from sendTx to txQueue to
 * TransmitQueued, which waits for an acknowledgement that OnRx signals; loginState and ackEvent
 * are the state that ties both paths together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

// ReSharper disable InconsistentNaming
// ReSharper disable MemberCanBePrivate.Global
namespace SOLNOTEC.Device.Vantage
{
	public partial class SOLNOTECVantage : SOLNOTECBaseActions
	{
		/// <summary>
		/// Default link port when the caller passes zero or less; configPort maps it to
		/// configuration port 2010, and it is treated as TLS.
		/// </summary>
		public const int cTlsPort = 3010;

		/// <summary>
		/// The only port isTls reports as non-TLS; configPort maps it to configuration port 2001.
		/// </summary>
		public const int cPlainPort = 3001;

		private bool isTesting;
		/// <summary>
		/// Login phase: 0 offline, 1 login sent and awaiting a reply, 3 logged in. No other value
		/// is assigned here, and every send and refresh path checks for 3. It is volatile because
		/// TCP callbacks and queue callbacks read and write it.
		/// </summary>
		private volatile int loginState;
		private VantageSysInfo sysInfo;
		/// <summary>
		/// Guards all four dictionaries; the public list properties and AllDevices return copies
		/// taken under it, so callers can enumerate them without holding the lock.
		/// </summary>
		private readonly object deviceLock = new object();
		private readonly SOLNOTECTcp tcp = new SOLNOTECTcp { autoReconnect = true };
		/// <summary>
		/// Holds complete, trimmed, non-empty lines produced by OnRx; ProcessLine consumes them in
		/// order.
		/// </summary>
		private readonly PCQueue<string> rxQueue = new PCQueue<string>(StringCache.kb(751695128), ThreadPriority.Normal, 100);
		/// <summary>
		/// Commands from sendTx are handled one at a time by TransmitQueued, so only one command
		/// waits for an acknowledgement at any moment.
		/// </summary>
		private readonly PCQueue<string> txQueue = new PCQueue<string>(StringCache.kb(751695203), ThreadPriority.Normal, 20000);
		/// <summary>
		/// Reset before each queued send and set by OnRx on an acknowledgement line. MarkOffline
		/// and Dispose also set it, so a blocked sender is released at once instead of waiting out
		/// its timeout.
		/// </summary>
		private readonly ManualResetEvent ackEvent = new ManualResetEvent(false);
		private readonly Dictionary<int, VantageLoad> loadsById = new Dictionary<int, VantageLoad>();
		private readonly Dictionary<int, VantageButton> buttonsById = new Dictionary<int, VantageButton>();
		private readonly Dictionary<int, VantageBlind> blindsById = new Dictionary<int, VantageBlind>();
		private readonly Dictionary<int, VantageKeypad> keypadsById = new Dictionary<int, VantageKeypad>();
		/// <summary>
		/// These three are stored only after LoadConfiguration succeeds, and OnConnected reuses
		/// them for the login on every connect or reconnect.
		/// </summary>
		private string linkHost = string.Empty;
		private string linkUser = string.Empty;
		private string linkPassword = string.Empty;
		private readonly object consoleLock = new object();
		/// <summary>
		/// Text after the last newline of the previous chunk, prepended to the next chunk so that a
		/// line split across reads is rebuilt.
		/// </summary>
		private string rxRemainder = string.Empty;
		/// <summary>
		/// A stateful decoder keeps an incomplete multi-byte UTF-8 sequence between chunks;
		/// OnConnected replaces it so bytes left from an old connection are not mixed into a new
		/// one.
		/// </summary>
		private Decoder rxDecoder = Encoding.UTF8.GetDecoder();

		public SOLNOTECVantage()
		{
			// Wires the TCP callbacks and the queue consumers; after this, all receive and
			// transmit work runs through these handlers.
			tcp.onException = OnTcpException;
			tcp.onInvalidAddress = OnInvalidAddress;
			tcp.onConnected = OnConnected;
			tcp.onReconnected = OnReconnected;
			tcp.onDisconnected = OnDisconnected;
			tcp.onRx = OnRx;
			tcp.traceRx = false;
			tcp.heartbeatInterval = 60;
			tcp.heartbeatTimeout = 10;
			tcp.onHeartbeat = OnHeartbeat;
			rxQueue.onDequeued = ProcessLine;
			txQueue.onDequeued = TransmitQueued;
		}

		/// <summary>
		/// Element type names for the configuration queries; each array is passed as one
		/// QueryElements call in LoadConfiguration.
		/// </summary>
		private static readonly string[] LoadTypes = new string[] { StringCache.kb(751695210) };
		private static readonly string[] ColorLoadTypes = new string[] { StringCache.kb(751695231), StringCache.kb(751695185) };
		private static readonly string[] ModuleTypes = new string[] { StringCache.kb(751695274), StringCache.kb(751695239), StringCache.kb(751695250) };
		private static readonly string[] BlindTypes = new string[] { StringCache.kb(751695336), StringCache.kb(751695353), StringCache.kb(751695305), StringCache.kb(751695320), StringCache.kb(751694905) };
		private static readonly string[] ButtonTypes = new string[]
		{
			StringCache.kb(751694873), StringCache.kb(751694956), StringCache.kb(751694963), StringCache.kb(751694918),
			StringCache.kb(751694923), StringCache.kb(751695008), StringCache.kb(751695038), StringCache.kb(751694979),
			StringCache.kb(751695073), StringCache.kb(751695044), StringCache.kb(751696679), StringCache.kb(751696647),
			StringCache.kb(751696656)
		};
		/// <summary>
		/// Load types that, compared case-insensitively, mark a dimmer as a relay when
		/// ConfigureDimmer is called.
		/// </summary>
		private static readonly HashSet<string> RelayRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			StringCache.kb(751696750), StringCache.kb(751696705), StringCache.kb(751696729)
		};

		public VantageSysInfo SysInfo => sysInfo;

		private void SetSysInfo(VantageSysInfo info)
		{
			sysInfo = info;
		}

		public List<VantageLoad> Loads
		{
			get
			{
				lock (deviceLock)
				{
					return loadsById.Values.ToList();
				}
			}
		}

		public List<VantageButton> Buttons
		{
			get
			{
				lock (deviceLock)
				{
					return buttonsById.Values.ToList();
				}
			}
		}

		public List<VantageBlind> Blinds
		{
			get
			{
				lock (deviceLock)
				{
					return blindsById.Values.ToList();
				}
			}
		}

		public List<VantageKeypad> Keypads
		{
			get
			{
				lock (deviceLock)
				{
					return keypadsById.Values.ToList();
				}
			}
		}

		/// <summary>
		/// True only in state 3, after the login reply or, with no username, straight after
		/// connect.
		/// </summary>
		public bool isLoggedIn => loginState == 3;

		List<SOLNOTECBaseDevice> AllDevices()
		{
			lock (deviceLock)
			{
				return loadsById.Values.Cast<SOLNOTECBaseDevice>()
					.Concat(buttonsById.Values)
					.Concat(blindsById.Values)
					.Concat(keypadsById.Values)
					.ToList();
			}
		}

		/// <summary>
		/// loginState goes to 0 first so that TransmitQueued drops anything still queued, and
		/// ackEvent is set so a sender blocked in WaitOne returns before the event and queues are
		/// disposed.
		/// </summary>
		public override void Dispose()
		{
			onConsole?.Invoke(StringCache.kb(751696811));

			loginState = 0;
			tcp.UnLink();
			ackEvent.Set();
			tcp.Dispose();
			rxQueue.Dispose();
			txQueue.Dispose();
			ackEvent.Dispose();
			base.Dispose();
		}

		public void setTesting(bool testing)
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751696780), testing));
			lock (consoleLock)
			{
				this.isTesting = testing;
				ApplyConsoleTrace();
			}
		}

		/// <summary>
		/// Routes TCP-layer tracing to the console only in testing mode. Callers already hold
		/// consoleLock, and re-entering it is allowed because Monitor locks are reentrant.
		/// </summary>
		private void ApplyConsoleTrace()
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751696878), isTesting));
			lock (consoleLock)
			{
				tcp.onConsole = isTesting ? onConsole : null;
			}
		}

		/// <summary>
		/// Takes consoleLock and then, through AllDevices, deviceLock, pushing the new console
		/// callback to every known device, including unlisted ones.
		/// </summary>
		public void setConsole(Action<string> console)
		{
			lock (consoleLock)
			{
				onConsole = console;
				foreach (SOLNOTECBaseDevice device in AllDevices())
				{
					device.onConsole = console;
				}

				ApplyConsoleTrace();
			}
		}

		/// <summary>
		/// Derives the XML configuration port from the link port. Examples: 3001 gives 2001, 3010
		/// gives 2010, 3500 gives 2500, 800 gives 2010, and 0 or below gives 2010.
		/// </summary>
		public static int configPort(int port)
		{
			if (port <= 0)
			{
				return 2010;
			}

			if (port == cPlainPort)
			{
				return 2001;
			}

			if (port == cTlsPort)
			{
				return 2010;
			}

			return port > 1000 ? port - 1000 : 2010;
		}

		/// <summary>
		/// Any port other than 3001 counts as TLS, including 0 and unusual ports.
		/// </summary>
		public static bool isTls(int port)
		{
			return port != cPlainPort;
		}

		/// <summary>
		/// Returns true once the configuration has loaded, even if tcp.Link then fails; the connect
		/// result is only logged, and reconnection and login continue through the TCP callbacks.
		/// Returns false when configuration fails or an exception is thrown, including
		/// duplicate-key errors from LoadConfiguration.
		/// </summary>
		public bool Link(string host, int port, string username, string password, bool testing = false)
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751696843), host, port, username));
			onBegin?.Invoke();

			lock (consoleLock)
			{
				this.isTesting = testing;
				ApplyConsoleTrace();
			}

			try
			{
				string trimmedHost = (host ?? string.Empty).Trim();
				// A port of zero or less falls back to the TLS port for both the configuration and
				// the TCP link.
				int linkPort = port <= 0 ? cTlsPort : port;
				if (!LoadConfiguration(trimmedHost, linkPort, username ?? string.Empty, password ?? string.Empty))
				{
					return false;
				}

				linkHost = trimmedHost;
				linkUser = username ?? string.Empty;
				linkPassword = password ?? string.Empty;
				Address = linkHost;

				// The old session is dropped and every device is marked unavailable before
				// relinking, so none appears available until the new login completes.
				tcp.UnLink();
				MarkOffline();

				// Only listed devices are announced, and onEnd marks the end of that batch before
				// the connection starts.
				foreach (SOLNOTECBaseDevice device in ListedDevices())
				{
					onAdd?.Invoke(device);
				}

				onEnd?.Invoke();

				tcp.useTls = isTls(linkPort);
				bool success = tcp.Link(linkHost, linkPort, false);
				onConsole?.Invoke(string.Format(StringCache.kb(751696439), success, tcp.useTls));

				return true;
			}
			catch (Exception e)
			{
				onException?.Invoke(StringCache.kb(751696411), e);
			}

			return false;
		}

		/// <summary>
		/// Buttons are left out; listed buttons reach the host through the keypads built from them
		/// in LoadConfiguration.
		/// </summary>
		List<SOLNOTECBaseDevice> ListedDevices()
		{
			onConsole?.Invoke(StringCache.kb(751696499));
			lock (this.deviceLock)
			{
				return loadsById.Values.Where(l => l.isListed).Cast<SOLNOTECBaseDevice>()
					.Concat(blindsById.Values.Where(l => l.isListed))
					.Concat(keypadsById.Values.Where(l => l.isListed))
					.ToList();
			}
		}

		/// <summary>
		/// The seven element queries run in a fixed order, and each runs only if the previous one
		/// returned a list. Results are turned into lookup maps, existing device objects are reused
		/// by VID, and isListed is recomputed. Devices missing from this configuration stay in the
		/// dictionaries but become unlisted, so references held elsewhere remain valid.
		/// </summary>
		bool LoadConfiguration(string host, int port, string username, string password)
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751696469), host, port));

			int configurationPort = configPort(port);
			ControllerSession session = new ControllerSession();
			session.client = new VantageXmlClient(host, configurationPort, isTls(port), 30, isTesting, onConsole, onException);

			try
			{
				if (!session.client.Connect())
				{
					onError?.Invoke(string.Format(StringCache.kb(751696562), host, configurationPort));
					onInvalidIP?.Invoke();
					return false; // unreachable host
				}

				// Login is skipped for an empty username. A null result means the request did not
				// complete, which is reported like an unreachable host; false is reported as bad
				// credentials.
				if (username.Length > 0)
				{
					bool? loginOk = session.client.Login(username, password);
					if (loginOk == null)
					{
						onError?.Invoke(StringCache.kb(751696627) + host + StringCache.kb(751696594));
						onInvalidIP?.Invoke();
						return false; // login request couldn't complete (not an auth result)
					}
					else if (loginOk == false)
					{
						onError?.Invoke(StringCache.kb(751696627) + host + StringCache.kb(751696178) + username);
						onInvalidLogin?.Invoke();
						return false; // login failed
					}
				}

				VantageSysInfo sys = session.client.GetSysInfo();

				if (sys == null)
				{
					// With no username, a missing system info is treated as a login problem
					// through onInvalidLogin; with a username, only onError is raised.
					onError?.Invoke(username.Length == 0
						? StringCache.kb(751696627) + host + StringCache.kb(751696246)
						: StringCache.kb(751696627) + host + StringCache.kb(751696148));

					if (username.Length == 0)
					{
						onInvalidLogin?.Invoke();
					}

					return false; // failed to get sys info
				}

				SetSysInfo(sys);

				SerialNumber = sys.SerialNumber;
				// The peer list always starts with 0, followed by the controller's reported peers.
				session.peerIds = new List<int>() { 0 }.Concat(sys.Peers).ToList();
				session.elementsById = new Dictionary<int, XmlElement>();

				// Each query runs only if the one before returned a list. A null at any step
				// leaves blindList null and fails the whole load.
				List<XmlElement> areaList = session.QueryElements(new string[] { StringCache.kb(751696303) });
				List<XmlElement> moduleList = areaList != null ? session.QueryElements(ModuleTypes) : null;
				List<XmlElement> stationList = moduleList != null ? session.QueryElements(ButtonTypes) : null;
				List<XmlElement> loadList = stationList != null ? session.QueryElements(LoadTypes) : null;
				List<XmlElement> colorLoadList = loadList != null ? session.QueryElements(ColorLoadTypes) : null;
				List<XmlElement> buttonList = colorLoadList != null ? session.QueryElements(new string[] { StringCache.kb(751696304) }) : null;
				List<XmlElement> blindList = buttonList != null ? session.QueryElements(BlindTypes) : null;
				if (blindList == null)
				{
					onError?.Invoke(StringCache.kb(751696627) + host + StringCache.kb(751696263));
					return false;
				}

				// ToDictionary throws on a repeated VID; elements without a VID attribute all
				// parse to 0, so two of them in one list also throw. The exception propagates to
				// Link's catch.
				Dictionary<int, string> areaNames = areaList.ToDictionary(
					keySelector: o => GetVid(o),
					elementSelector: o => ChildText(o, StringCache.kb(751695117)));

				Dictionary<int, bool> moduleActive = moduleList.ToDictionary(
					keySelector: o => GetVid(o),
					elementSelector: o => IsActive(o));

				Dictionary<int, XmlElement> stationsById = stationList
					.ToDictionary(keySelector: n => GetVid(n), elementSelector: o => o);

				// VIDs seen in this load; after the loops they decide which existing objects are
				// listed.
				HashSet<int> loads = new HashSet<int>();
				HashSet<int> buttons = new HashSet<int>();
				HashSet<int> blinds = new HashSet<int>();

				int skippedLoads = 0;

				lock (deviceLock)
				{
					foreach (XmlElement load in loadList)
					{
						string loadType = ChildText(load, StringCache.kb(751696371));
						// Loads with this role are only counted in skippedLoads and are never registered.
						if (loadType.Equals(StringCache.kb(751696320), StringComparison.OrdinalIgnoreCase))
						{
							skippedLoads++;
							continue;
						}

						VantageLoad cLoad = GetOrCreateLoad(GetVid(load), load);
						// A load whose module child is missing or unparsable gets module 0. A
						// module not found in moduleActive is assumed active.
						int module = VantageXmlClient.ParseIntOrDefault(ChildText(load, StringCache.kb(751695274)), 0);
						if (!moduleActive.TryGetValue(module, out bool status))
						{
							status = true;
						}
						cLoad.ConfigureDimmer(ChildText(load, StringCache.kb(751695117)),
							AreaName(load, areaNames),
							loadType,
							status,
							RelayRoles.Contains(loadType)
						);
						loads.Add(cLoad.VID);
					}

					// Colour loads share loadsById with dimmers; if one VID appears in both lists,
					// ConfigureColor runs last and its settings apply.
					foreach (XmlElement load in colorLoadList)
					{
						VantageLoad cLoad = GetOrCreateLoad(GetVid(load), load);
						cLoad.ConfigureColor(
							ChildText(load, StringCache.kb(751695117)),
							AreaName(load, areaNames),
							load.Name,
							ChildText(load, StringCache.kb(751696340)),
							VantageXmlClient.ParseIntOrDefault(ChildText(load, StringCache.kb(751695908)), 0),
							VantageXmlClient.ParseIntOrDefault(ChildText(load, StringCache.kb(751695914)), 0)
						);
						loads.Add(cLoad.VID);
					}

					foreach (XmlElement btn in buttonList)
					{
						int btnId = GetVid(btn);
						// The station reference's text gives the station VID and one of its
						// attributes gives the button position; if the child is missing, both
						// become 0.
						XmlElement stationRef = btn[StringCache.kb(751695928)];
						int station = VantageXmlClient.ParseIntOrDefault(stationRef?.InnerText, 0);
						int position = VantageXmlClient.ParseIntOrDefault(stationRef?.GetAttribute(StringCache.kb(751695887)), 0);
						stationsById.TryGetValue(station, out XmlElement stationElement);
						string text = (ChildText(btn, StringCache.kb(751695900)) + StringCache.kb(751694394) + ChildText(btn, StringCache.kb(751695968))).Trim();
						// The area comes from the station when the station is known, otherwise
						// from the button's own area child.
						string area = stationElement != null
							? AreaName(stationElement, areaNames)
							: AreaName(btn, areaNames);

						if (!buttonsById.TryGetValue(btnId, out VantageButton vBtn))
						{
							vBtn = new VantageButton(this, btnId);
							buttonsById[btnId] = vBtn;
						}
						vBtn.onConsole = onConsole;
						vBtn.onException = onException;
						vBtn.SetMaster(GetMaster(btn));
						vBtn.Configure(text, position, station, stationElement != null ? ChildText(stationElement, StringCache.kb(751695117)) : string.Empty, area);
						buttons.Add(btnId);
					}

					foreach (XmlElement blind in blindList)
					{
						int blindId = GetVid(blind);
						if (!blindsById.TryGetValue(blindId, out VantageBlind vBlind))
						{
							vBlind = new VantageBlind(this, blindId);
							blindsById[blindId] = vBlind;
						}
						vBlind.onConsole = onConsole;
						vBlind.onException = onException;
						vBlind.SetMaster(GetMaster(blind));
						vBlind.Configure(ChildText(blind, StringCache.kb(751695117)), AreaName(blind, areaNames), blind.Name);
						blinds.Add(blindId);
					}

					// Runs over all dictionary entries, not just those configured above, so
					// devices from an earlier configuration are unlisted.
					foreach (VantageLoad vLoad in loadsById.Values)
					{
						vLoad.SetListed(loads.Contains(vLoad.VID));
					}
					foreach (VantageButton vBtn in buttonsById.Values)
					{
						vBtn.SetListed(buttons.Contains(vBtn.VID));
					}
					foreach (VantageBlind vBlind in blindsById.Values)
					{
						vBlind.SetListed(blinds.Contains(vBlind.VID));
					}

					//remove stations not in this config
					HashSet<int> stations = new HashSet<int>();
					// Listed buttons are grouped by station number, one keypad per station.
					// Buttons with no station reference all fall under station 0 and form one
					// keypad. Name and area come from the first button in each group.
					foreach (IGrouping<int, VantageButton> vBtnsGroup in buttonsById.Values.Where(l => l.isListed).GroupBy(l => l.Station))
					{
						if (!keypadsById.TryGetValue(vBtnsGroup.Key, out VantageKeypad keypad))
						{
							keypad = new VantageKeypad(vBtnsGroup.Key);
							keypadsById[vBtnsGroup.Key] = keypad;
						}

						keypad.onConsole = onConsole;
						keypad.onException = onException;

						VantageButton vBtn = vBtnsGroup.First();

						keypad.Configure(vBtn.StationName, vBtn.Area, vBtnsGroup);
						stations.Add(vBtnsGroup.Key);
					}

					foreach (VantageKeypad vkeypad in keypadsById.Values)
					{
						vkeypad.SetListed(stations.Contains(vkeypad.VID));
					}
				}
				onConsole?.Invoke(string.Format(StringCache.kb(751695988), sys.SerialNumber,
					sys.MasterNumber, sys.Peers.Count, areaNames.Count, loads.Count, buttons.Count, blinds.Count, skippedLoads));
				return true;
			}
			finally
			{
				// The configuration client is disposed on every path, including early returns and
				// exceptions.
				session.client?.Dispose();
			}
		}

		/// <summary>
		/// The caller must hold deviceLock. Callbacks and master are refreshed every time, so a
		/// reused load picks up the current console and configuration.
		/// </summary>
		VantageLoad GetOrCreateLoad(int vid, XmlElement element)
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751696126), vid));
			if (!loadsById.TryGetValue(vid, out VantageLoad vLoad))
			{
				vLoad = new VantageLoad(this, vid);
				loadsById[vid] = vLoad;
			}

			vLoad.onConsole = onConsole;
			vLoad.onException = onException;
			vLoad.SetMaster(GetMaster(element));
			return vLoad;
		}

		/// <summary>
		/// A missing or unparsable VID attribute yields 0.
		/// </summary>
		static int GetVid(XmlElement o)
		{
			return VantageXmlClient.ParseIntOrDefault(o.GetAttribute(StringCache.kb(751695126)), 0);
		}

		static int GetMaster(XmlElement o)
		{
			return VantageXmlClient.ParseIntOrDefault(o.GetAttribute(StringCache.kb(751696092)), 0);
		}

		/// <summary>
		/// A missing child element gives an empty string, so callers never see null.
		/// </summary>
		static string ChildText(XmlElement element, string name)
		{
			return (element[name]?.InnerText ?? string.Empty).Trim();
		}

		/// <summary>
		/// The element's area child is parsed as an area VID; a missing, unparsable or unknown area
		/// gives an empty name.
		/// </summary>
		static string AreaName(XmlElement element, Dictionary<int, string> map)
		{
			return map.TryGetValue(VantageXmlClient.ParseIntOrDefault(ChildText(element, StringCache.kb(751696303)), 0), out string data) ? data ?? string.Empty : string.Empty;
		}

		/// <summary>
		/// A module is inactive only when both values parse and the current does not exceed the
		/// maximum. For example, max 10 with current 12 is active, current 5 is inactive, and an
		/// unparsable value is active.
		/// </summary>
		static bool IsActive(XmlElement module)
		{
			bool hasNum = double.TryParse(ChildText(module, StringCache.kb(751697699)), NumberStyles.Float,
				CultureInfo.InvariantCulture, out double motorMax);
			bool hasCur = double.TryParse(ChildText(module, StringCache.kb(751697717)), NumberStyles.Float,
				CultureInfo.InvariantCulture, out double current);
			return !hasNum || !hasCur || current > motorMax;
		}

		/// <summary>
		/// Prefixes the station name unless it is empty or the description already starts with it.
		/// Example: desc "Lamp", station "Hall" gives "Hall" plus separator plus "Lamp"; desc "Hall
		/// Lamp" stays as it is; a blank desc with an empty default gives "Hall".
		/// </summary>
		internal static string JoinName(string desc, string station, string def)
		{
			string final = string.IsNullOrWhiteSpace(desc) ? def : desc.Trim();
			string left = (station ?? string.Empty).Trim();
			if (left.Length == 0 || final.StartsWith(left, StringComparison.OrdinalIgnoreCase))
			{
				return final;
			}

			if (final.Length == 0)
			{
				return left;
			}

			return left + StringCache.kb(751694394) + final;
		}

		/// <summary>
		/// Runs on every connect and reconnect. It clears partial receive state and both queues,
		/// then either logs in immediately when there is no username or sends the login through
		/// TransmitRaw. TransmitRaw is needed because TransmitQueued discards everything until
		/// loginState is 3.
		/// </summary>
		private void OnConnected()
		{
			onConsole?.Invoke(StringCache.kb(751697727));
			rxRemainder = string.Empty;
			rxDecoder = Encoding.UTF8.GetDecoder();
			rxQueue.Clear();
			txQueue.Clear();

			if (linkUser.Length == 0)
			{
				loginState = 3;
				OnLoggedIn();
				return;
			}

			loginState = 1;
			TransmitRaw(StringCache.kb(751697682) + QuoteArg(linkUser) + StringCache.kb(751694394) + QuoteArg(linkPassword));
		}

		/// <summary>
		/// The setup and per-load commands go through txQueue, so each waits for its
		/// acknowledgement in turn. Listed devices are then marked available before refresh queues
		/// the state queries.
		/// </summary>
		private void OnLoggedIn()
		{
			onConsole?.Invoke(StringCache.kb(751697761));
			sendTx(StringCache.kb(751697729));
			sendTx(StringCache.kb(751697747));
			sendTx(StringCache.kb(751697826));

			foreach (VantageLoad listedLoad in Loads.Where(l => l.isListed))
			{
				sendTx(string.Format(StringCache.kb(751697855), listedLoad.VID));
			}

			foreach (SOLNOTECBaseDevice device in ListedDevices())
			{
				bool changed = false;
				if (device is VantageLoad vLoad)
				{
					changed = vLoad.UpdateAvailable(true);
				}
				else if (device is VantageButton vBtn)
				{
					changed = vBtn.UpdateAvailable(true);
				}
				else if (device is VantageBlind vBlind)
				{
					changed = vBlind.UpdateAvailable(true);
				}
				else if (device is VantageKeypad vKeypad)
				{
					changed = vKeypad.UpdateAvailable(true);
				}

				if (changed)
				{
					onUpdate?.Invoke(device);
				}
			}

			refresh();
		}

		/// <summary>
		/// Queues state queries only when logged in. Each listed load gets a level query plus
		/// channel queries that depend on its colour type: 3 channels, 4 channels, or 3 for any
		/// other colour type. CCT loads add one query and each listed blind adds one.
		/// </summary>
		public void refresh()
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751697803), loginState));
			if (loginState != 3)
			{
				return;
			}

			foreach (VantageLoad vLoad in Loads.Where(l => l.isListed))
			{
				sendTx(string.Format(StringCache.kb(751697896), vLoad.VID));
				if (vLoad.isColor && vLoad.ColorType == StringCache.kb(751697865))
				{
					for (int channel = 0; channel < 3; channel++)
					{
						sendTx(string.Format(StringCache.kb(751697875), vLoad.VID, channel));
					}
				}
				else if (vLoad.isColor && vLoad.ColorType == StringCache.kb(751697471))
				{
					for (int channel = 0; channel < 4; channel++)
					{
						sendTx(string.Format(StringCache.kb(751697408), vLoad.VID, channel));
					}
				}
				else if (vLoad.isColor)
				{
					for (int channel = 0; channel < 3; channel++)
					{
						sendTx(string.Format(StringCache.kb(751697519), vLoad.VID, channel));
					}
				}

				if (vLoad.isCCT)
				{
					sendTx(string.Format(StringCache.kb(751697483), vLoad.VID));
				}
			}

			foreach (VantageBlind vBlind in Blinds.Where(l => l.isListed))
			{
				sendTx(string.Format(StringCache.kb(751697585), vBlind.VID));
			}
		}

		/// <summary>
		/// Resetting loginState makes TransmitQueued drop queued commands, and setting ackEvent
		/// frees a sender that is waiting.
		/// </summary>
		private void MarkOffline()
		{
			onConsole?.Invoke(StringCache.kb(751697554));
			loginState = 0;
			ackEvent.Set();

			foreach (SOLNOTECBaseDevice device in AllDevices())
			{
				bool changed = false;
				if (device is VantageLoad vLoad)
				{
					changed = vLoad.UpdateAvailable(false);
				}
				else if (device is VantageButton vBtn)
				{
					changed = vBtn.UpdateAvailable(false);
				}
				else if (device is VantageBlind vBlind)
				{
					changed = vBlind.UpdateAvailable(false);
				}
				else if (device is VantageKeypad vKeypad)
				{
					changed = vKeypad.UpdateAvailable(false);
				}

				if (changed)
				{
					onUpdate?.Invoke(device);
				}
			}
		}

		/// <summary>
		/// Sends a keep-alive command only when logged in; in other states the heartbeat only logs.
		/// </summary>
		private void OnHeartbeat()
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751697649), loginState));
			if (loginState == 3)
			{
				sendTx(StringCache.kb(751697628));
			}
		}

		/// <summary>
		/// Unlinks and marks everything offline.
		/// </summary>
		private void OnLoginRejected(string reply)
		{
			onConsole?.Invoke(StringCache.kb(751697185) + reply + StringCache.kb(751697152));
			onError?.Invoke(StringCache.kb(751696627) + linkHost + StringCache.kb(751696178) + linkUser + StringCache.kb(751697181) + reply + StringCache.kb(751697252));
			onInvalidLogin?.Invoke();
			tcp.UnLink();
			MarkOffline();
		}

		/// <summary>
		/// Wraps the value in the cached quote string after replacing each occurrence inside it
		/// with the second cached string; null is treated as empty.
		/// </summary>
		internal static string QuoteArg(string value)
		{
			return StringCache.kb(751697260) + (value ?? string.Empty).Replace(StringCache.kb(751697260), StringCache.kb(751697268)) + StringCache.kb(751697260);
		}

		/// <summary>
		/// Uses a separate connection that does not reconnect and leaves the main session
		/// untouched. It sends the login command, or the keep-alive command when there is no
		/// username. It returns false on a rejection line, true on an acknowledgement line, and
		/// null on a failed connect, an exception, or no decisive reply within 5 seconds.
		/// </summary>
		public bool? checkLogin(string host, int port, string username, string password)
		{
			LoginTranscript transcript = new LoginTranscript();
			transcript.owner = this;
			onConsole?.Invoke(string.Format(StringCache.kb(751697279), host, port, username));
			int tcpPort = port <= 0 ? cTlsPort : port;
			transcript.buffer = new StringBuilder();

			LoginWaitState state = new LoginWaitState();
			state.transcript = transcript;
			state.responseSignal = new AutoResetEvent(false);
			try
			{
				using (SOLNOTECTcp probe = new SOLNOTECTcp { autoReconnect = false })
				{
					probe.useTls = isTls(tcpPort);
					probe.connectTimeout = 5;
					probe.traceRx = false;
					probe.onConsole = isTesting ? onConsole : null;
					probe.onException = state.transcript.OnException;
					probe.onRx = state.OnRx;
					try
					{
						if (!probe.Link((host ?? string.Empty).Trim(), tcpPort, true))
						{
							return null;
						}

						string user = username ?? string.Empty;
						probe.TxAppend(user.Length > 0
							? StringCache.kb(751697682) + QuoteArg(user) + StringCache.kb(751694394) + QuoteArg(password)
							: StringCache.kb(751697628), StringCache.kb(751697313));

						DateTime deadline = DateTime.UtcNow.AddSeconds(5d);
						while (DateTime.UtcNow < deadline)
						{
							string text;
							lock (state.transcript.buffer)
							{
								text = state.transcript.buffer.ToString();
							}

							// The whole transcript is rescanned on each pass. Lines are checked in
							// order and the first decisive line wins; within one line, rejection
							// prefixes are checked before the acknowledgement prefix.
							foreach (string line in text.Split('\n').Select(l => l.Trim()))
							{
								if (line.StartsWith(StringCache.kb(751697320)) || line.StartsWith(StringCache.kb(751697339)))
								{
									return false;
								}

								if (line.StartsWith(StringCache.kb(751697290)))
								{
									return true;
								}
							}

							// Wakes early when responseSignal is set, otherwise rescans every 250
							// ms until the deadline.
							state.responseSignal.WaitOne(250);
						}
					}
					catch (Exception e)
					{
						onException?.Invoke(StringCache.kb(751697309), e);
					}
					finally
					{
						probe.UnLink();
					}
				}
			}
			finally
			{
				state.responseSignal?.Dispose();
			}

			return null;
		}

		/// <summary>
		/// A command that txQueue refuses is dropped and only logged.
		/// </summary>
		public void sendTx(string command)
		{
			onConsole?.Invoke(StringCache.kb(751697395) + command);
			if (!txQueue.TryEnqueue(command))
			{
				onConsole?.Invoke(StringCache.kb(751697364) + command);
			}
		}

		internal void SendCommand(string command)
		{
			sendTx(command);
		}

		/// <summary>
		/// A command dequeued while not logged in is discarded, not re-queued. The event is reset
		/// before sending so that an earlier acknowledgement cannot count. After 5000 ms without
		/// one, the timeout is only logged and the queue moves on.
		/// </summary>
		private void TransmitQueued(string command)
		{
			onConsole?.Invoke(StringCache.kb(751696901) + command);
			try
			{
				if (loginState != 3)
				{
					return;
				}

				ackEvent.Reset();
				tcp.TxAppend(command, StringCache.kb(751697313));
				if (!ackEvent.WaitOne(5000))
				{
					onConsole?.Invoke(StringCache.kb(751696924) + command);
				}
			}
			catch (Exception e)
			{
				onException?.Invoke(StringCache.kb(751697018), e);
			}
		}

		private void TransmitRaw(string command)
		{
			// Commands starting with the cached prefix are logged as a fixed string instead of
			// their text.
			onConsole?.Invoke(StringCache.kb(751696978) + (command.StartsWith(StringCache.kb(751697078)) ? StringCache.kb(751697082) : command));
			try
			{
				tcp.TxAppend(command, StringCache.kb(751697313));
			}
			catch (Exception e)
			{
				onException?.Invoke(StringCache.kb(751697034), e);
			}
		}

		/// <summary>
		/// Example: remainder "" plus chunk "A 1\nB 2\nC" queues "A 1" and "B 2" and keeps "C". A
		/// chunk with no newline becomes the new remainder.
		/// </summary>
		private void OnRx(byte[] data)
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751697135), data?.Length));
			if (data == null || data.Length == 0)
			{
				return;
			}

			char[] chars = new char[rxDecoder.GetCharCount(data, 0, data.Length)];
			int count = rxDecoder.GetChars(data, 0, data.Length, chars, 0);
			string text = rxRemainder + new string(chars, 0, count);
			rxRemainder = string.Empty;

			int lastBreak = text.LastIndexOf('\n');
			string tail = text.Substring(lastBreak + 1);
			if (lastBreak >= 0)
			{
				foreach (string raw in text.Substring(0, lastBreak).Split('\n'))
				{
					string line = raw.Trim();
					if (line.Length == 0)
					{
						continue;
					}

					// The acknowledgement is signalled here, before queuing, so the waiting sender
					// is released without waiting for ProcessLine to reach this line.
					if (line.StartsWith(StringCache.kb(751697290)))
					{
						ackEvent.Set();
					}

					rxQueue.Enqueue(line);
				}
			}

			// A tail longer than 4096 characters is discarded and logged; rxRemainder stays empty,
			// so the next line starts fresh.
			if (tail.Length <= 4096)
			{
				rxRemainder = tail;
				return;
			}

			onConsole?.Invoke(string.Format(StringCache.kb(751697103), tail.Length));
		}

		/// <summary>
		/// In state 1 only the success and rejection replies matter and every other line is
		/// ignored. Once logged in, rejection lines still trigger OnLoginRejected. Other lines are
		/// split on spaces and dispatched by their first word, and lines with fewer than two words
		/// are dropped.
		/// </summary>
		private void ProcessLine(string line)
		{
			onConsole?.Invoke(StringCache.kb(751690510) + line + StringCache.kb(751690592));
			try
			{
				if (loginState == 1)
				{
					if (line.StartsWith(StringCache.kb(751690600)))
					{
						loginState = 3;
						OnLoggedIn();
					}
					else if (line.StartsWith(StringCache.kb(751690622)))
					{
						OnLoginRejected(line);
					}

					return;
				}

				if (line.StartsWith(StringCache.kb(751697320)) || line.StartsWith(StringCache.kb(751697339)))
				{
					OnLoginRejected(line);
					return;
				}

				if (line.StartsWith(StringCache.kb(751690622)))
				{
					onConsole?.Invoke(StringCache.kb(751690572) + line + StringCache.kb(751690592));
					return;
				}

				string[] parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length < 2)
				{
					return;
				}

				string verb = parts[0];
				if (verb == StringCache.kb(751690666) || verb == StringCache.kb(751690681) || verb == StringCache.kb(751690636))
				{
					if (parts.Length >= 3)
					{
						UpdateLoadLevel(ParseId(parts[1]), ParseValue(parts[2], false));
					}
				}
				else if (verb == StringCache.kb(751690652) || verb == StringCache.kb(751690722))
				{
					if (parts.Length >= 3)
					{
						UpdateBlindPosition(ParseId(parts[1]), ParseValue(parts[2], false));
					}
				}
				else if (verb == StringCache.kb(751690749))
				{
					if (parts.Length >= 3)
					{
						HandleButton(ParseId(parts[1]), parts[2]);
					}
				}
				else if (verb == StringCache.kb(751690689))
				{
					if (parts.Length >= 4)
					{
						// The argument positions differ by verb. Here the kind is the fourth word
						// and the value the third, and the value is parsed unscaled.
						HandleStatus(ParseId(parts[1]), parts[3], parts[2], parts.Skip(4).ToArray(), false);
					}
				}
				else if (verb == StringCache.kb(751690710) || verb == StringCache.kb(751690279))
				{
					if (parts.Length >= 4)
					{
						// Here the kind is the third word and the value the fourth, and
						// whole-number values are scaled down by 1000.
						HandleStatus(ParseId(parts[1]), parts[2], parts[3], parts.Skip(4).ToArray(), true);
					}
				}
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception e)
			{
				onException?.Invoke(StringCache.kb(751690281), e);
			}
		}

		private void HandleStatus(int id, string kind, string value, string[] args, bool scaled)
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751690241), id, kind, value, string.Join(StringCache.kb(751694394), args), scaled));

			if (kind == StringCache.kb(751690353))
			{
				UpdateLoadLevel(id, ParseValue(value, scaled));
				return;
			}

			if (kind == StringCache.kb(751690317))
			{
				UpdateBlindPosition(id, ParseValue(value, scaled));
				return;
			}

			// For these channel kinds, the first extra argument is the channel index, and the
			// value is always parsed unscaled.
			if (kind == StringCache.kb(751690405) || kind == StringCache.kb(751690416) || kind == StringCache.kb(751690382))
			{
				if (args.Length < 1)
				{
					return;
				}

				VantageLoad colorLoad = FindListedLoad(id);
				if (colorLoad != null && colorLoad.ApplyChannel(kind, ParseId(args[0]), ParseValue(value, false)))
				{
					onUpdate?.Invoke(colorLoad);
				}

				return;
			}

			if (kind == StringCache.kb(751690469))
			{
				VantageLoad cctLoad = FindListedLoad(id);
				if (cctLoad != null && cctLoad.SetTemperature(ParseValue(value, false)))
				{
					onUpdate?.Invoke(cctLoad);
				}
			}
		}

		private void UpdateLoadLevel(int id, double level)
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751690494), id, level));
			// NaN comes from an unparsable value in ParseValue and is ignored.
			if (double.IsNaN(level))
			{
				return;
			}

			VantageLoad vLoad = FindListedLoad(id);
			if (vLoad == null)
			{
				return;
			}

			bool availableChanged = vLoad.UpdateAvailable(true);
			bool levelChanged = vLoad.ApplyLevel(level);
			// The non-short-circuit | makes ApplyLevel run even when availability has already
			// changed, so both updates land before one onUpdate.
			if (availableChanged | levelChanged)
			{
				onUpdate?.Invoke(vLoad);
			}
		}

		private void UpdateBlindPosition(int id, double position)
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751690019), id, position));
			if (double.IsNaN(position))
			{
				return;
			}

			VantageBlind vBlind;
			lock (deviceLock)
			{
				blindsById.TryGetValue(id, out vBlind);
			}

			if (vBlind == null || !vBlind.isListed)
			{
				return;
			}

			bool availableChanged = vBlind.UpdateAvailable(true);
			bool positionChanged = vBlind.ApplyPosition(position);
			if (availableChanged | positionChanged)
			{
				onUpdate?.Invoke(vBlind);
			}
		}

		private void HandleButton(int id, string action)
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751690007), id, action));
			// Only one action, compared case-insensitively, is forwarded; every other button
			// action is ignored.
			if (!action.Equals(StringCache.kb(751690108), StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			VantageButton vBtn;
			lock (deviceLock)
			{
				buttonsById.TryGetValue(id, out vBtn);
			}

			if (vBtn != null && vBtn.isListed)
			{
				vBtn.HandleRelease();
			}
		}

		/// <summary>
		/// Returns null for unknown or unlisted loads, so updates for devices outside the current
		/// configuration are ignored.
		/// </summary>
		private VantageLoad FindListedLoad(int id)
		{
			onConsole?.Invoke(string.Format(StringCache.kb(751690048), id));
			VantageLoad vLoad;
			lock (deviceLock)
			{
				loadsById.TryGetValue(id, out vLoad);
			}

			if (vLoad == null || !vLoad.isListed)
			{
				return null;
			}

			return vLoad;
		}

		private static int ParseId(string text)
		{
			return VantageXmlClient.ParseIntOrDefault(text, 0);
		}

		/// <summary>
		/// Examples: scaled "75000" gives 75, scaled "75.5" gives 75.5 because a decimal point
		/// disables scaling, unscaled "75000" stays 75000, and "abc" gives NaN.
		/// </summary>
		private static double ParseValue(string text, bool scaled)
		{
			string trimmed = (text ?? string.Empty).Trim();
			if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
			{
				return double.NaN;
			}

			if (!scaled || trimmed.IndexOf('.') >= 0)
			{
				return value;
			}

			return value / 1000d;
		}

		private void OnTcpException(string message, Exception e)
		{
			onException?.Invoke(message, e);
		}

		private void OnInvalidAddress(Exception e)
		{
			onConsole?.Invoke(StringCache.kb(751690145) + e.Message);
			onInvalidIP?.Invoke();
		}

		private void OnReconnected()
		{
			onConsole?.Invoke(StringCache.kb(751690126));
		}

		/// <summary>
		/// Every disconnect marks all devices unavailable; they become available again only after
		/// OnLoggedIn or a later state update.
		/// </summary>
		private void OnDisconnected()
		{
			onConsole?.Invoke(StringCache.kb(751690223));
			MarkOffline();
		}

		private sealed partial class LoginWaitState
		{
			/// <summary>
			/// Lets checkLogin's polling loop wake before its 250 ms wait ends.
			/// </summary>
			public AutoResetEvent responseSignal;
			public LoginTranscript transcript;
		}

		private sealed partial class LoginTranscript
		{
			public SOLNOTECVantage owner;
			/// <summary>
			/// checkLogin reads this under a lock on the builder itself.
			/// </summary>
			public StringBuilder buffer;
		}

		private sealed partial class ControllerSession
		{
			public VantageXmlClient client;
			/// <summary>
			/// Built as 0 followed by the peers reported in the system info.
			/// </summary>
			public List<int> peerIds;
			public Dictionary<int, XmlElement> elementsById;
		}
	}
}
