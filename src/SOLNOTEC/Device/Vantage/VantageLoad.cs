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
	public class VantageLoad : SOLNOTECLightDevice
	{
        /// <summary>
        /// These are compared with ColorType after ConfigureColor has trimmed and upper-cased it.
        /// </summary>
        public const string ColorRgb		= "RGB";				// ColorType values
		public const string ColorRgbw		= "RGBW";
		public const string ColorHsl		= "HSL";
		public const string ColorCct		= "CCT";

        // Private/Internal properties and methods

		private SOLNOTECVantage			drv;

		private int						myVID;										// Vantage ID (don't confuse with .ID, which must be string)
		private int						myMaster;
		
        /// <summary>
        /// This is the percent level that setOn restores. ApplyLevel updates it while the load is
        /// on, and Set updates it on any nonzero level. It starts at 100, so the first setOn goes
        /// to full.
        /// </summary>
        private double                  lastOnPercent		= 100;

		/// <summary>
		/// A value of -1 marks a channel that has not been received since the last complete set.
		/// </summary>
		private readonly int[]			rgbw				= new int[] { -1, -1, -1, -1 };		// How we gather preset RGB/HSL/CCT levels

		// Device definition

		private string					myLoadType			= String.Empty;
		private string					myColorType			= String.Empty;
		private string					myArea				= String.Empty;
		private bool					myRelay;
		private bool					myColorLoad;
		private bool					myListed			= true;

		internal VantageLoad( SOLNOTECVantage drv, int vid ) : base()
		{
			this.drv = drv;

			SetVID ( vid );

			ID			= string.Format ( "load.{0}", vid );
			Address		= string.Format ( "load.{0}", vid );
			Manufacturer= SOLNOTECVantage.cManufacturer;

			// Vantage levels are 0..100

			IScale.deviceMin	= 0;
			IScale.deviceMax	= 100;

			TTunitMs			= 1000;

			isAvailable			= false;
		}

		public int					VID				{ get { return myVID; } }

		private void SetVID( int vid )	{ myVID = vid; }

		public int					Master			{ get { return myMaster; } }

        internal void SetMaster( int value ) { myMaster = value; }

		public string				LoadType		{ get { return myLoadType; } }

        internal void SetLoadType( string type )
		{
			myLoadType = type;
		}

		public string				ColorType		{ get { return myColorType; } }
        
        internal void SetColorType( string type )
		{
			myColorType = type;
		}

		public string				Area			{ get { return myArea; } }

		internal void SetArea( string area ) { myArea = area; }

		public bool					isRelay			{ get { return myRelay; } }

		internal void SetRelay( bool relay )
		{
			myRelay = relay;
		}
        
		public bool					isColorLoad		{ get { return myColorLoad; } }

		internal void SetColorLoad( bool colors )
		{
			myColorLoad = colors;
		}

		public bool					isListed		{ get { return myListed; } }

		internal void SetListed( bool listed )
		{
			myListed = listed;
		}

		public override string ToString()
		{
			// Don't show color settings if the load has no color type

			return String.Format( "load;vid={0};name={1};type={2}{3};isOn={4};I={5};Mode={6};H={7};S={8};T={9};{10}",
						VID, Name, LoadType, ColorType == String.Empty ? String.Empty : ";color=" + ColorType,
						isOn ? "on" : "off", I, Mode, H, S, T,
						isAvailable ? "ok" : "off-line" );
		}

		// Updated from non-color definition lines

		internal void ConfigureDimmer( string name, string area, string type, bool isDimmable, bool isRelay )
		{
			onConsole?.Invoke ( String.Format ( "VantageLoad.DefineLoad for VID {0};name={1};area={2};type={3};isDimmable={4};isRelay={5}", VID, name, area, type, isDimmable, isRelay ) );

			SetLoadType	( type ?? String.Empty );
			SetArea		( area ?? String.Empty );
			SetRelay	( isRelay );

			// A relay is never dimmable, even when isDimmable is passed as true.
			this.isDimmable = isDimmable && !isRelay;

			// Not a color load

			SetColorLoad ( false );
			SetColorType ( String.Empty );
			isColor		= false;
			isCCT		= false;

			// Relay takes precedence over dimmer, and dimmer over switch.
			Model	 	= isRelay
							? SOLNOTECVantage.cMRELAY
							: this.isDimmable
								? SOLNOTECVantage.cMDIMMER
								: SOLNOTECVantage.cMSWITCH;

			Name = SOLNOTECVantage.JoinName ( name, Area, String.Format ( SOLNOTECVantage.cLOADn, VID ) );
		}

		// Updated from color load definition lines

		internal void ConfigureColor( string name, string area, string type, string color, int kelvinLow, int kelvinHigh )
		{
			onConsole?.Invoke ( String.Format ( "VantageLoad.DefineLoad for VID {0};name={1};area={2};type={3};color={4};kelvin={5}..{6}", VID, name, area, type, color, kelvinLow, kelvinHigh ) );

			SetLoadType	( type ?? String.Empty );
			SetArea		( area ?? String.Empty );
			SetRelay	( false );

			// Colour loads are always dimmable and never relays.
			isDimmable	= true;

			SetColorLoad ( true );
			// For example, " rgb " becomes "RGB".
			SetColorType ( ( color ?? String.Empty ).Trim().ToUpperInvariant() );
			isColor		= ColorType == ColorRgb || ColorType == ColorRgbw || ColorType == ColorHsl;
			isCCT		= ColorType == ColorCct;

			if ( isCCT )
			{
				// Kelvin values of 0 and 0 give 2700..6500 with T = 4600. Values of 3000 and 2000
				// also give 6500 as the high end, because 2000 is not above the low end.
				int low  = kelvinLow > 0		? kelvinLow : 2700;
				int high = kelvinHigh > low		? kelvinHigh : 6500;

				cct = new SOLNOTECRange { min = low, max = high };

				T	= ( low + high ) / 2;
			}

			// Every type except CCT uses hsv mode, including colour types that are not recognised.
			Mode 		= isCCT
							? SOLNOTECLightMode.cct
							: SOLNOTECLightMode.hsv;

			// For example, "RGB" gives "RGB" followed by cMCOLORATTACH.
			Model	 	= isColor
							? ColorType + SOLNOTECVantage.cMCOLORATTACH
							: isCCT
								? SOLNOTECVantage.cMWCCT
								: SOLNOTECVantage.cMDIMMER;

			Name = SOLNOTECVantage.JoinName ( name, Area, String.Format ( SOLNOTECVantage.cLOADn, VID ) );
		}

		// Vantage value is 0..100; SOLNOTEC value is 0..1

		internal bool ApplyLevel( double value )
		{
			onConsole?.Invoke ( String.Format ( "VantageLoad.UpdateLoad for '{0}' value={1}", Name, value ) );

			// The level is clamped and scaled, so 45 gives 0.45.
			double valueV			= Math.Max ( 0, Math.Min ( 100, value ) ) / 100;

			bool newOn			= valueV > 0.0005;						// 0.05%
			// A change is reported for the first feedback, for an on/off flip, or for a move of at
			// least 0.5%.
			bool change			= !isInitialized || newOn != isOn || Math.Abs ( valueV - I ) >= 0.005;

			// Only on-levels update lastOnPercent, so setOn after an off restores the previous
			// level.
			if ( newOn )
				lastOnPercent = valueV * 100;

			I					= newOn ? valueV : 0;
			isOn				= newOn;
			isInitialized		= true;

			return change;
		}

		// Updated RGB values in bulb structure

		internal bool ApplyChannel( string color, int index, double value )
		{
			onConsole?.Invoke ( String.Format ( "VantageLoad.UpdateColor for {0} color={1} index={2} value={3}", Name, color, index, value ) );

			// Each channel is stored as it arrives. Nothing is computed until the last channel
			// arrives with all earlier ones present: index 2, or index 3 when the colour name ends
			// in cRGBWKIND. Until then the method returns false.
			if ( index < 0 || index > 3 )
				return false;

			// The value is rounded, so 127.6 is stored as 128.
			rgbw[index]		= (int) Math.Round ( value );

			// The colour name's suffix decides how the channels are read: cHSLKIND means hue and
			// percentages, and cRGBWKIND adds a fourth channel.
			bool isHSL	= color.EndsWith( SOLNOTECVantage.cHSLKIND, StringComparison.OrdinalIgnoreCase );
			int lastChannel	= color.EndsWith( SOLNOTECVantage.cRGBWKIND, StringComparison.OrdinalIgnoreCase ) ? 3 : 2;

			if ( index != lastChannel )
				return false;

			// If an earlier channel is missing, the method keeps waiting. The buffer is not
			// cleared in that case, so a repeat of the last channel can still complete the set.
			for ( int i = 0; i <= lastChannel; i++ )
			{
				if ( rgbw[i] < 0 )
					return false;
			}

			double i0 = I;

			if ( isHSL )
			{
				double l = Math.Max ( 0, Math.Min ( 100, rgbw[1] ) ) / 100.0;
				double s = Math.Max ( 0, Math.Min ( 100, rgbw[2] ) ) / 100.0;
				double v = s + l * Math.Min ( s, 1 - s );

				// Hue in degrees is clamped and scaled, so 180 gives 0.5.
				H			= Math.Max ( 0, Math.Min ( 360, rgbw[0] ) ) / 360.0;
				S			= v > 0 ? ( 2 * ( 1 - s / v ) ) : 0;
			}
			else
			{
				R			= (short) Math.Max ( 0, Math.Min ( 255, rgbw[0] ) );
				G			= (short) Math.Max ( 0, Math.Min ( 255, rgbw[1] ) );
				B			= (short) Math.Max ( 0, Math.Min ( 255, rgbw[2] ) );
				W			= lastChannel == 3 ? (short) Math.Max ( 0, Math.Min ( 255, rgbw[3] ) ) : (short) 0;

				// Build new H/S values

				if ( R + G + B > 0 )
					RGBtoHSV ( this );
				else if ( W > 0 )
					S = 0;
			}

			I = i0;

			// Clear polled values for next query

			for ( int i = 0; i < rgbw.Length; i++ )
			{
				rgbw[i] = -1;
			}

			return true;
		}
		
		// Update from CCT feedback

		internal bool SetTemperature( double T )
		{
			onConsole?.Invoke ( String.Format ( "VantageLoad.UpdateCT for {0} T={1}", Name, T ) );

			if ( T <= 0 )												// Safety catch; attribute can't actually be 0
				return false;

			// The value is rounded, so 3999.6 becomes 4000. It counts as a change only if the
			// rounded value differs from the current T.
			int newT 	= (int) Math.Round ( T );
			bool change = newT != this.T;

			this.T 		= newT;

			return change;
		}

		internal bool UpdateAvailable( bool available )
		{
			onConsole?.Invoke ( String.Format ( "VantageLoad.available for '{0}' available={1}", Name, available ) );

			bool change		= available != this.isAvailable;

			isAvailable		= available;

			return change;
		}


		// External driver API

		public override void setOn()
		{
			onConsole?.Invoke( String.Format ( "VantageLoad.setOn for '{0}' lastOnPercent={1}", Name, lastOnPercent ) );

			// A load that is not dimmable always switches on at 100.
			Set ( isDimmable ? lastOnPercent : 100 );
		}

		public override void setOff()
		{
			onConsole?.Invoke( "VantageLoad.setOff for '" + Name + "'" );

			Set ( 0 );
		}

		public override void setI()
		{
			onConsole?.Invoke( String.Format ( "VantageLoad.setI for '{0}' I={1}", Name, I ) );

			Set ( isDimmable ? I * 100 : I > 0 ? 100 : 0 );
		}

		public override void setH()
		{
			onConsole?.Invoke( "VantageLoad.setH for '" + Name + "'" );

			Colors();
		}

		public override void setS()
		{
			onConsole?.Invoke( "VantageLoad.setS for '" + Name + "'" );

			Colors();
		}

		public override void setHSV()
		{
			onConsole?.Invoke( "VantageLoad.setHSV for '" + Name + "'" );

			Colors();
		}

		public override void setT()
		{
			onConsole?.Invoke( "VantageLoad.setT for '" + Name + "'" );

			WarmCool();
		}

		public override void setTV()
		{
			onConsole?.Invoke( "VantageLoad.setTV for '" + Name + "'" );

			WarmCool();
		}

		public override void setRGB()
		{
			onConsole?.Invoke( String.Format ( "VantageLoad.setTV for '{0}' R={1} G={2} B={3}", Name, R, G, B ) );
			double i0	= I;

			RGBtoHSV ( this );

			I			= i0;

			Colors();
		}

		private void Set( double value )
		{
			onConsole?.Invoke( String.Format ( "VantageLoad.Set for '{0}' value={1} tt={2}", Name, value, TT ) );

			// The value is clamped, so 120 is sent as 100. A value of 0 leaves lastOnPercent
			// unchanged.
			double setto	= Math.Max ( 0, Math.Min ( 100, value ) );

			if ( setto > 0 )
				lastOnPercent = setto;

			string level	= setto.ToString ( "0.#", CultureInfo.InvariantCulture );

			// With TT below 100 a plain set command is sent. Otherwise the ramp command gets TT
			// divided by 1000, so 2500 is sent as "2.5".
			if ( TT >= 100 )
				drv.SendCommand ( String.Format ( SOLNOTECVantage.cRAMPLEVEL, VID,  ( TT / 1000.0 ).ToString ( "0.#", CultureInfo.InvariantCulture ), level ) );
			else
				drv.SendCommand ( String.Format ( SOLNOTECVantage.cSETLEVEL,  VID,                                                                   level ) );
		}

		private void Colors()
		{
			onConsole?.Invoke( String.Format ( "VantageLoad.Colors for '{0}' color={1};H={2};S={3};I={4}", Name, ColorType, H, S, I ) );

			// Loads without RGB or HSL colour only have their current level sent again.
			if ( !isColor )
			{
				ResendLevel();
				return;
			}

			Mode	= SOLNOTECLightMode.hsv;

			// HSL commands use degrees 0..360, percent 0..100 and percent 0..100

			if ( ColorType == ColorHsl )
			{
				// The hue is sent in whole degrees, so H = 1.0 gives 360 % 360 = 0.
				int hue			= (int) Math.Round ( H * 360 ) % 360;
				// Saturation is sent as either 100 or 0, and lightness comes from S: S = 1 gives
				// 50, S = 0.5 gives 75, and S = 0 gives 100.
				int saturate	= S > 0 ? 100 : 0;
				int light		= (int) Math.Round ( ( 1 - S / 2 ) * 100 );

				drv.SendCommand ( string.Format ( SOLNOTECVantage.cSETHSL, VID, hue, saturate, light ) );
			}
			else
			{
				double i0	= I;

				// The channels are computed at I = 1, so the colour command carries
				// full-brightness values; the brightness follows separately through Set.
				I = 1;
				HSVtoRGB ( this );
						
				I = i0;

				if ( ColorType == ColorRgbw )
				{
					drv.SendCommand ( string.Format ( SOLNOTECVantage.cSETRGBW, VID, R, G, B ) );
				}
				else
				{
					drv.SendCommand ( string.Format ( SOLNOTECVantage.cSETRGB, VID, R, G, B ) );
				}
			}

			if ( I > 0 )
 				Set ( I * 100 );
		}

		private void WarmCool()
		{
			onConsole?.Invoke( String.Format ( "VantageLoad.WarmCool for '{0}' cct={1};I={2}", Name, T, I ) );

			if ( !isCCT )
			{
				ResendLevel();
				return;
			}

			// T is clamped to the configured range and written back. With a range of 2700..6500, T
			// = 7000 becomes 6500.
			int cct			= (int) Math.Max ( this.cct.min, Math.Min ( this.cct.max, T ) );

			T				= cct;

			// The fade time is sent in seconds, or as "0" when TT is under 100.
			string tSec		= ( TT >= 100 ? TT / 1000.0 : 0 ) .ToString ( "0.#", CultureInfo.InvariantCulture );

			drv.SendCommand ( string.Format ( SOLNOTECVantage.cSETCCT, VID, cct, tSec ) );

			if ( I > 0 )
 				Set ( I * 100 );
		}

		private void ResendLevel()
		{
			onConsole?.Invoke( String.Format ( "VantageLoad.CountLevel for '{0}' I={1}", Name, I ) );

			if ( I > 0 )
 				Set ( I * 100 );

		}
	}
}
