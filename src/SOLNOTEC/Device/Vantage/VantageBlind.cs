/*
 * Represents one Vantage blind or shade as a cover device. The driver creates it by VID, and
 * Configure fills in type, area, model and name from definition lines. ApplyPosition and
 * UpdateAvailable fold controller feedback into the inherited cover state and return whether
 * anything changed. The set* overrides turn user commands into text sent through the owning
 * driver's SendCommand. Feedback and commands both use the Vantage 0..100 scale, which is
 * converted to and from the 0..1 position held here.
 */
using System;
using System.Globalization;
using System.Linq;

using Crestron.SimplSharp;
using Crestron.SimplSharp.Reflection;									// For Assembly
using Crestron.SimplSharpPro;											// For Generic Device Support
using Crestron.SimplSharpPro.DeviceSupport;
using Crestron.SimplSharpPro.CrestronThread;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Device.Vantage
{
	public class VantageBlind : SOLNOTECCoverDevice
	{
		// Private/Internal properties and methods

		private SOLNOTECVantage		drv;

		private int					myVID;										// Vantage ID (don't confuse with .ID, which must be string)
		private int					myMaster;

		private string				myBlindType				= String.Empty;
		private string				myArea					= String.Empty;
		private bool				myListed				= true;

		/// <summary>
		/// The blind starts off-line and only becomes available when UpdateAvailable(true) is
		/// called. ID and Address both come from the VID: vid 12 gives "blind.12" and "load.12".
		/// </summary>
		internal VantageBlind( SOLNOTECVantage drv, int vid ) : base()
		{
			this.drv = drv;

			SetVID ( vid );

			ID			= String.Format ( "blind.{0}", vid );
			Address		= String.Format ( "load.{0}", vid );
			Manufacturer= SOLNOTECVantage.cManufacturer;
			Category	= SOLNOTECCoverCat.shade;

			hasStop		= true;
			hasTransition = true;					// SetPosition accommodates a transition time

			isAvailable = false;
		}

		public int					VID				{ get { return myVID; } }

		private void SetVID( int vid )	{ myVID = vid; }

		public int					Master			{ get { return myMaster; } }
        
        internal void SetMaster( int value ) { myMaster = value; }

		public string				BlindType		{ get { return myBlindType; } }
        
        internal void SetBlindType( string type )
		{
			myBlindType = type;
		}

		public string				Area			{ get { return myArea; } }

		internal void SetArea( string area ) { myArea = area; }

		public bool					isListed		{ get { return myListed; } }

		internal void SetListed( bool listed )
		{
			myListed = listed;
		}

		public override string ToString()
		{
			return String.Format( "blind;vid={0};name={1};type={2};state={3};position={4};{5}",
						VID, Name, BlindType, state, position, isAvailable ? "ok" : "off-line" );
		}

		// Updated from definition lines

		internal void Configure( string name, string area, string type )
		{
			onConsole?.Invoke ( String.Format ( "VantageBlind.DefineBlind for VID {0};name={1};area={2};type={3}", VID, name, area, type ) );

			SetBlindType	( type ?? String.Empty );
			SetArea			( area ?? String.Empty );

			// Positioning is off for the cBLINDW type and for any type containing cVENETIAN in any
			// case. For those, setPosition sends nothing and only open, close and stop work.
			hasPosition = BlindType != SOLNOTECVantage.cBLINDW && BlindType.IndexOf ( SOLNOTECVantage.cVENETIAN, StringComparison.OrdinalIgnoreCase ) < 0;
			// The model is picked in order. Any type beginning with cBLIND, in any case, wins
			// first; then exact matches of cBLINDW and cVERTICALBLIND are tried; every other type
			// falls back to cMSHADE.
			Model	 	= BlindType.StartsWith ( SOLNOTECVantage.cBLIND, StringComparison.OrdinalIgnoreCase )
							? SOLNOTECVantage.cMBLIND
							: BlindType == SOLNOTECVantage.cBLINDW
								? SOLNOTECVantage.cMBLINDW
								: BlindType == SOLNOTECVantage.cVERTICALBLIND
									? SOLNOTECVantage.cMVERTICALBLIND
									: SOLNOTECVantage.cMSHADE;

			// JoinName gets the given name, the area and a VID-based default built from cBLINDn.
			Name = SOLNOTECVantage.JoinName ( name, Area, String.Format ( SOLNOTECVantage.cBLINDn, VID ) );
		}

		// Vantage position is 0..100; SOLNOTEC position is 0..1

		internal bool ApplyPosition( double position )
		{
			onConsole?.Invoke ( String.Format ( "VantageBlind.UpdateBlind for '{0}' position={1}", Name, position ) );

			// The value is clamped and then scaled: 37 gives 0.37, 150 gives 1, and -5 gives 0.
			double newPosition	= Math.Max ( 0, Math.Min ( 100, position ) ) / 100;
			// The first feedback always counts as a change. After that, only moves of at least
			// half a percent count, so 37 followed by 37.3 returns false.
			bool change			= !isInitialized || Math.Abs ( newPosition - this.position ) >= 0.005;

			this.position		= newPosition;
			// Feedback never produces a moving state. A value of 0.3 gives 0.003, which is closed;
			// 99.6 gives open; anything in between is stopped.
			state				= newPosition <= 0.005	? SOLNOTECMoveState.closed
								: newPosition >= 0.995	? SOLNOTECMoveState.open
														: SOLNOTECMoveState.stopped;

			// For a blind, isOn means fully closed.
			isOn				= ( state == SOLNOTECMoveState.closed );
			isInitialized		= true;

			return change;
		}

		internal bool UpdateAvailable( bool available )
		{
			onConsole?.Invoke ( String.Format ( "VantageBlind.SetAvailable for '{0}' available={1}", Name, available ) );

			// This returns true only when availability actually flips.
			bool change		= available != this.isAvailable;

			isAvailable		= available;

			return change;
		}

		// External driver API

		public override void setOpen()
		{
			onConsole?.Invoke( "VantageBlind.setOpen for '" + Name + "'" );

			drv.SendCommand ( String.Format ( SOLNOTECVantage.cBLINDOPEN, VID ) );
		}

		public override void setClose()
		{
			onConsole?.Invoke( "VantageBlind.setClose for '" + Name + "'" );

			drv.SendCommand ( String.Format ( SOLNOTECVantage.cBLINDCLOSE, VID ) );
		}

		public override void setStop()
		{
			onConsole?.Invoke( "VantageBlind.setStop for '" + Name + "'" );

			drv.SendCommand ( String.Format ( SOLNOTECVantage.cBLINDSTOP, VID ) );
		}

		public override void setPosition( double value )
		{
			onConsole?.Invoke( String.Format ( "VantageBlind.setPosition for '{0}' value={1} hasPosition={2}", Name, value, hasPosition ) );

			if ( !hasPosition )
				return;

			// The value is clamped to 0..1 and scaled to percent. The "0.#" format rounds to one
			// decimal, so 0.4567 becomes "45.7". The invariant culture keeps the decimal point a
			// dot.
			double setto	= Math.Max ( 0, Math.Min ( 1, value ) ) * 100;

			drv.SendCommand ( String.Format ( SOLNOTECVantage.cBLINDPOSITION, VID, setto.ToString ( "0.#", CultureInfo.InvariantCulture ) ) );
		}
	}
}
