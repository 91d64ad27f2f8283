using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

// ReSharper disable InconsistentNaming
namespace SOLNOTEC.Device.Vantage
{
	public partial class SOLNOTECVantage
	{
		// Names and models shown for the devices

		public const string cManufacturer = "Vantage";
		public const string cMRELAY = "Relay";
		public const string cMDIMMER = "Dimmer";
		public const string cMSWITCH = "Switch";
		/// <summary>
		/// This begins with a space because it is appended to a kind. For example, "RGBW" +
		/// cMCOLORATTACH gives "RGBW Light".
		/// </summary>
		public const string cMCOLORATTACH = " Light";
		public const string cMWCCT = "Tunable White Light";
		public const string cMBLIND = "Blind";
		public const string cMBLINDW = "Blind without position";
		public const string cMVERTICALBLIND = "Vertical Blind";
		public const string cMSHADE = "Shade";
		public const string cMBUTTON = "Button";
		public const string cMKEYPAD = "Keypad";
		/// <summary>
		/// The slot takes the number that makes a default name: "Load {0}" with 20 gives "Load 20".
		/// </summary>
		public const string cLOADn = "Load {0}";
		public const string cBLINDn = "Blind {0}";
		public const string cBTNDEFn = "Button {0}";
		public const string cKEYPADn = "Keypad {0}";
		public const string cOCCUPANCYBTN = "icOccupancyButton";

		// Control commands: {0} is the VID

		public const string cSETLEVEL = "LOAD {0} {1}";							// level 0..100
		/// <summary>
		/// The slots are out of order, so the format arguments stay (VID, seconds, level). For
		/// example, (20, 2, 42) gives "RAMPLOAD 20 42 2".
		/// </summary>
		public const string cRAMPLEVEL = "RAMPLOAD {0} {2} {1}";				// {1} seconds, {2} level
		public const string cSETHSL = "SETHSL {0} {1} {2} {3}";				// hue, saturation, lightness
		public const string cSETRGB = "SETRGB {0} {1} {2} {3}";
		public const string cSETRGBW = "SETRGBW {0} {1} {2} {3}";
		public const string cSETCCT = "SETCCT {0} {1} {2}";					// kelvin, seconds
		public const string cBLINDOPEN = "BLIND {0} OPEN";
		public const string cBLINDCLOSE = "BLIND {0} CLOSE";
		public const string cBLINDSTOP = "BLIND {0} STOP";
		public const string cBLINDPOSITION = "BLIND {0} POS {1}";
		public const string cBUTTONPRESS = "BTNPRESS {0}";
		public const string cBUTTONRELEASE = "BTNRELEASE {0}";

		// Type names compared with the controller's data

		public static readonly string cBLIND = StringCache.kb(751695336);
		public static readonly string cBLINDW = StringCache.kb(751695353);
		public static readonly string cVERTICALBLIND = StringCache.kb(751695305);
		public static readonly string cVENETIAN = StringCache.kb(751695320);
		public static readonly string cRGBWKIND = StringCache.kb(751690416);
		public static readonly string cHSLKIND = StringCache.kb(751690382);

		private sealed partial class ControllerSession
		{
			/// <summary>
			/// Asks controller 0 (the one connected to) and then each peer for every keyword. The
			/// first element of each VID is kept. Null when any query fails.
			/// </summary>
			public List<XmlElement> QueryElements(string[] keywords)
			{
				List<XmlElement> found = new List<XmlElement>();
				foreach (string keyword in keywords)
				{
					foreach (int controller in peerIds)
					{
						List<XmlElement> items = client.QueryItems(keyword, controller);
						if (items == null)
						{
							// One failed query throws away the whole list, including elements
							// already found in this call.
							return null;
						}

						foreach (XmlElement item in items)
						{
							int vid = GetVid(item);
							// elementsById outlives this call. A VID reported by an earlier
							// keyword, peer or call is skipped, so the first report of a VID wins.
							if (!elementsById.ContainsKey(vid))
							{
								elementsById[vid] = item;
								found.Add(item);
							}
						}
					}
				}

				return found;
			}
		}

		private sealed partial class LoginTranscript
		{
			public void OnException(string message, Exception e)
			{
				owner.onException?.Invoke(message, e);
			}
		}

		private sealed partial class LoginWaitState
		{
			public void OnRx(byte[] data)
			{
				// The transcript's buffer is shared with its reader, so the append is made under
				// the buffer's lock.
				lock (transcript.buffer)
				{
					transcript.buffer.Append(Encoding.UTF8.GetString(data));
				}

				// The signal is set only after the text is appended, so a waiter it wakes finds
				// the new text in the buffer.
				responseSignal.Set();
			}
		}
	}
}
