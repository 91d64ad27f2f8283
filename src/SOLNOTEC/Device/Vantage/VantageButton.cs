/*
 * Represents one Vantage keypad button. The driver creates it by VID, Configure sets text, number,
 * station and area and derives Label and Name, and SetKeypad links it to its VantageKeypad.
 * setPress sends a press and a release through the driver and records that it did so.
 * HandleRelease runs when button feedback arrives and uses that record to swallow echoes of
 * presses sent here within two seconds. Any other press raises onPressed and is passed on to the
 * keypad. pressMs and pressOutstanding are the state shared between these two paths.
 */
using System;
using System.Linq;
using System.Threading;

using Crestron.SimplSharp;
using Crestron.SimplSharp.Reflection;									// For Assembly
using Crestron.SimplSharpPro;											// For Generic Device Support
using Crestron.SimplSharpPro.DeviceSupport;
using Crestron.SimplSharpPro.CrestronThread;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Device.Vantage
{
	public class VantageButton : SOLNOTECButtonDevice
	{
		// API

		public Action<VantageButton>	onPressed;

		// Private/Internal properties and methods

		private SOLNOTECVantage			drv;
		private int						pressMs;							// Controller (local .NET) tick count of last press action
		/// <summary>
		/// setPress increments this and HandleRelease decrements it, always through Interlocked
		/// operations.
		/// </summary>
		private int						pressOutstanding;					// Presses sent but not yet reported back

		private int						myVID;								// Vantage ID (don't confuse with .ID, which must be string)
		private int						myMaster;							// VantageVID for master
		private int						myStation;							// Which keypad station the button belongs to

		private string					myStationName		= String.Empty;
		private string					myButtonText		= String.Empty;
		private string					myArea				= String.Empty;
		private bool					myListed			= true;
        private string                  myLabel             = String.Empty;

		private VantageKeypad			myKeypad;

        internal VantageButton(SOLNOTECVantage drv, int vid ) : base()
		{
			this.drv = drv;

			SetVID ( vid );

			ID			= string.Format ( "button.{0}", vid );
			Address		= string.Format ( "load.{0}", vid );
			Manufacturer= SOLNOTECVantage.cManufacturer;
			Model		= SOLNOTECVantage.cMBUTTON;

			isAvailable = false;
			// The button is marked initialized at once; only availability waits for feedback.
			isInitialized = true;
		}

		public int VID { get { return myVID; } }

		private void SetVID( int vid )
		{
			myVID = vid;
		}

		public int Master { get { return myMaster; } }

		internal void SetMaster( int value )
		{
			myMaster = value;
		}

		public int Station { get { return myStation; } }

		internal void SetStation( int value )
		{
			myStation = value;
		}

		public string StationName { get { return myStationName; } }

		internal void SetStationName( string value )
		{
			myStationName = value;
		}

		public string Text { get { return myButtonText; } }

		internal void SetText( string text )
		{
			myButtonText = text;
		}
		
        public string Area { get { return myArea; } }

		internal void SetArea( string area )
		{
			myArea = area;
		}

		public bool isListed { get { return myListed; } }

		internal void SetListed( bool listed )
		{
			myListed = listed;
		}
		
        public string Label { get { return myLabel; } }

		private void SetLabel( string label )
		{
			myLabel = label;
		}

		public VantageKeypad Keypad { get { return myKeypad; } }

        internal void SetKeypad( VantageKeypad keypad )
		{
			myKeypad = keypad;
		}

		public override string ToString()
		{
			return String.Format ( "button;vid={0};name={1};{2}",
									VID, Name,
									isAvailable ? "ok" : "off-line" );
		}

		// Updated from definition line

		internal void Configure( string text, int number, int station, string stationName, string area )
		{
			onConsole?.Invoke ( String.Format ( "VantageButton.Define for VID {0};text={1},number={2},station={3},stationName={4},area={5}",
													VID, text, number, station, stationName, area ) );


			SetText			( ( text ?? String.Empty ).Trim() );
			Number			= number;
			SetStation		( station );
			SetStationName	( ( stationName ?? String.Empty ).Trim() );
			SetArea			( ( area ?? String.Empty ).Trim() );

			// The label is the trimmed text if there is any. Otherwise it is cBTNDEFn with the
			// button number, or with the VID when the number is 0 or less.
			SetLabel		( Text.Length > 0 ? Text : number > 0 ? String.Format ( SOLNOTECVantage.cBTNDEFn, number ) : String.Format ( SOLNOTECVantage.cBTNDEFn, VID ) );
			
			// The station label is the station name joined with the area, or just the area when
			// there is no station name.
			string stationLabel	= StationName.Length > 0 ? SOLNOTECVantage.JoinName ( StationName, Area, String.Empty ) : Area;

			// The name joins the label and the station label, with a VID-based fallback from
			// cBTNDEFn.
			Name			= SOLNOTECVantage.JoinName ( Label, stationLabel, String.Format ( SOLNOTECVantage.cBTNDEFn, VID ) );
		}

		internal void HandleRelease()
		{
			onConsole?.Invoke ( "VantageButton.Pressed for '" + Name + "'" );
			
			// A wrapped tick count gives a negative difference, which goes to the else branch.
			int msec = Environment.TickCount - pressMs;

			// For example, setPress raises the count to 1, and feedback arriving 300 ms later
			// takes it to 0, so the echo is suppressed. A physical press arriving with the count
			// at 0 takes it to -1 and fires.
			if ( msec >= 0 && msec < 2000 )
			{
				if ( Interlocked.Decrement ( ref pressOutstanding ) >= 0 )
				{
					onConsole?.Invoke ( "VantageButton.Pressed for '" + Name + "' not triggered" );
					return;
				}

				// The negative count is reset to 0 so that later echoes still pair with their
				// presses.
				Interlocked.Exchange( ref pressOutstanding, 0 );
			}
			else
				Interlocked.Exchange( ref pressOutstanding, 0 );		// Assume timeout (lost packet)

			onPressed?.Invoke ( this );

			// Keypad is null until SetKeypad has been called, and then nothing is forwarded.
			Keypad?.NotifyButtonPressed ( this );
		}

		internal bool UpdateAvailable( bool available )
		{
			onConsole?.Invoke ( String.Format ( "VantageButton.available for '{0}' available={1}", Name, available ) );

			bool change		= available != this.isAvailable;

			isAvailable		= available;

			return change;
		}

		// External driver API

		public override void setPress()
		{
			onConsole?.Invoke ( "VantageButton.setPress for '" + Name + "'" );

			// The timestamp and count are recorded before sending, so the feedback for this press
			// finds them.
			pressMs					= Environment.TickCount;
			Interlocked.Increment	( ref pressOutstanding );

			// The press and release go out back to back, with no hold time between them.
			drv.SendCommand ( string.Format ( SOLNOTECVantage.cBUTTONPRESS, VID ) );
			drv.SendCommand ( string.Format ( SOLNOTECVantage.cBUTTONRELEASE, VID ) );
		}
	}
}
