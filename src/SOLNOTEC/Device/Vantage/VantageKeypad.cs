/*
 * Groups the buttons of one Vantage keypad station into a list-buttons device whose entries are
 * addressed by index. Configure sets the names, merges a new button set into myButtons and links
 * each button back to this keypad. Items reports one label per button in list order. setPress maps
 * an index to a button and calls its setPress, and NotifyButtonPressed maps a pressed button back
 * to its index for onPressed. All access to myButtons takes buttonslock, and Buttons hands out a
 * copy so callers can enumerate it without the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Crestron.SimplSharp;
using Crestron.SimplSharp.Reflection;									// For Assembly
using Crestron.SimplSharpPro;											// For Generic Device Support
using Crestron.SimplSharpPro.DeviceSupport;
using Crestron.SimplSharpPro.CrestronThread;

using SOLNOTEC.BaseClass;


namespace SOLNOTEC.Device.Vantage
{
	public class VantageKeypad : SOLNOTECListButtonsDevice
	{
        public const string cIcon		= "icRemoteButtonYellow";

		// API

		public Action<VantageKeypad,int>	onPressed;

        // Private/Internal properties and methods

		private int						myVID;									// Vantage master ID (don't confuse with .ID, which must be string)

		private string					myStationName				= String.Empty;
		private string					myArea						= String.Empty;
		private bool					myListed					= true;

		/// <summary>
		/// The order of this list defines every button index.
		/// </summary>
		private List<VantageButton>		myButtons					= new List<VantageButton>();
		private readonly object			buttonslock					= new object();

		internal VantageKeypad( int vid ) : base()
		{
			SetVID ( vid );
			
			ID			= string.Format ( "keypad.{0}", vid );
			Address		= string.Format ( "load.{0}", vid );
			Manufacturer= SOLNOTECVantage.cManufacturer;
			Model		= SOLNOTECVantage.cMKEYPAD;

			isAvailable	= false;
			isInitialized = true;
		}

		public int VID { get { return myVID; } }

		private void SetVID( int vid )
		{
			myVID = vid;
		}

		public string StationName { get { return myStationName; } }

		private void SetStationName( string value )
		{
			myStationName = value;
		}

		public string Area { get { return myArea; } }

		private void SetArea( string area )
		{
			myArea = area;
		}

		public bool isListed { get { return myListed; } }

		internal void SetListed( bool listed )
		{
			myListed = listed;
		}
		
        public List<VantageButton> Buttons
		{
			// The copy is taken under the lock, and changes to the returned list do not affect the
			// keypad.
			get { lock ( buttonslock ) { return myButtons.ToList(); } }
		}
        
        public override string ToString()
		{
			return String.Format ( "keypad;vid={0};name={1};buttons={2};{3}",
									VID, Name, Buttons.Count,
									isAvailable ? "ok" : "off-line" );
		}
        
        // Updated from definition lines

		internal void Configure( string name, string area, IEnumerable<VantageButton> newButtons )
		{
			onConsole?.Invoke ( String.Format ( "VantageKeypad.Define for VID {0}, name={1}, area={2}", VID, name,  area ) );

			SetStationName	( ( name ?? String.Empty ).Trim() );							// station
			SetArea			( ( area ?? String.Empty ).Trim() );

			Name = SOLNOTECVantage.JoinName ( StationName, Area, String.Format ( SOLNOTECVantage.cKEYPADn, VID ) );

			// The new set is sorted by Number and then by VID; null is treated as empty.
			List<VantageButton> ordered		= ( newButtons ?? Enumerable.Empty<VantageButton>() ).OrderBy ( x => x.Number ).ThenBy ( x => x.VID ).ToList();

			lock ( buttonslock )
			{
				// Keep the buttons that are staying here (and whose order might change)

				myButtons	= myButtons.Where ( b => ordered.Contains ( b ) ).Concat ( ordered.Where ( x => !myButtons.Contains ( x ) ) ).ToList();

				// The merged list is reused so that SetKeypad can run outside the lock.
				ordered		= myButtons;
			}

			foreach( VantageButton b in ordered )
			{
				b.SetKeypad ( this );
			}
		} 
        
        // Return list of button labels; repeated labels get "(n)" appended

        public override List<string[]> Items()
		{
			onConsole?.Invoke ( "VantageKeypad.Items for '" + Name + "'" );

			int count;
			// Labels are counted case-insensitively, so "Up", "up", "Down" become "Up", "up (2)",
			// "Down".
			Dictionary<string,int> namecount = new Dictionary<string, int>( StringComparer.OrdinalIgnoreCase );
			List<string[]> results = new List<string[]>();

			foreach ( VantageButton b in Buttons )
			{
				namecount.TryGetValue ( b.Label, out count );
				namecount[b.Label] = ++count;

				// The second element of every entry is the constant cOCCUPANCYBTN.
				results.Add ( new string[] { count > 1 ? String.Format ( "{0} ({1})", b.Label, count ) : b.Label, SOLNOTECVantage.cOCCUPANCYBTN } );
			}
			return results;
		}
		

		// Updated from button press feedback

		internal void NotifyButtonPressed( VantageButton button )
		{
			onConsole?.Invoke ( String.Format ( "VantageKeypad.Pressed for '{0}' on VID {1}", Name, button.VID ) );

			int idx;

			lock ( buttonslock )
			{
				idx = myButtons.IndexOf ( button );
			}

			// A button that is no longer in the list raises no event.
			if ( idx >= 0 )
				onPressed?.Invoke ( this, idx );
		}

		internal bool UpdateAvailable( bool available )
		{
			onConsole?.Invoke ( String.Format ( "VantageKeypad.available for '{0}' available={1}", Name, available ) );

			bool change		= available != this.isAvailable;

			isAvailable		= available;

			return change;
		}


		// External driver API

		public override void setPress( int index, string[] values )
		{
			onConsole?.Invoke ( String.Format ( "VantageKeypad.setPress for '{0}' index={1}", Name, index ) );

			VantageButton button	= null;

			lock ( buttonslock  )
			{
				// An index outside the list is ignored. The button's setPress is called after the
				// lock is released.
				if ( index >= 0 && index < myButtons.Count )
					button	= myButtons[index];
			}

			button?.setPress();
		}
	}
}
