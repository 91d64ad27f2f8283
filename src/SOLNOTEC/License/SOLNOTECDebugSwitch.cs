/*
 * Decides whether debug logging is on for one driver module, and starts the logger when it turns
 * on. It combines four sources: atStart, which keeps debugging on permanently; two file flags
 * created in Start, one keyed by the assembly name and one by cSOLNOTECDefault; and the optional
 * alsoOn callback, which is polled. Every source change ends in TelemetrySwitchChanged, which
 * recomputes the combined state under thelock, prints it, starts logging when it turns on, and
 * raises onChanged. alsoOn must be assigned before Start, because polling is only set up when it
 * is non-null. Dispose stops the polling, the flags and the logger.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Crestron.SimplSharp;

using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
	public class SOLNOTECDebugSwitch : IDisposable
	{
		// API

		public Action<bool>					onChanged;				// State of debug switch after a change

		public Action<string,Exception>		onException;			// Called if an unhandled exception occurs
		public Action<string>				onConsole;				// Debugging logs

		/// <summary>
		/// This must be set before Start, or it is never polled.
		/// </summary>
		public Func<bool>					alsoOn;					// Telemetry funnel polls

		// Private/internal properties and methods

		private SOLNOTECLogger					log			= new SOLNOTECLogger();

		private bool						myDebugIsOn;
		private string						myDriverVersion		= "1.0.0.0";

		private Assembly					assembly;
		private string						module;
		/// <summary>
		/// When this is true, the combined state can never turn off.
		/// </summary>
		private bool						isAlways;

		private SOLNOTECFileFlag				driverFlag;
		private SOLNOTECFileFlag				defaultFlag;
		private SOLNOTECPolling				polling;

		private bool						isTelemetryOn;
		private bool						disposed;

		private object						thelock		= new object();

		public SOLNOTECDebugSwitch( Assembly assembly, string module, bool atStart )
		{
			this.assembly	= assembly;
			this.module		= module;
			this.isAlways	= atStart;

			// The initial state comes from atStart, and the logger starts at once when it is on.
			SetIsOn ( atStart );

			if ( isOn )
				LogAction();
		}

		public SOLNOTECLogger Logger
		{
			get { return log; }
		}

		private void SetLogger( SOLNOTECLogger logger ) { log = logger; }

		public bool isOn
		{
			get { return myDebugIsOn; }
		}

		private void SetIsOn( bool isOn ) { myDebugIsOn = isOn; }

		public string driverVersion
		{
			get { return myDriverVersion; }
		}

		private void SetVersion( string version ) { myDriverVersion = version; }

		public void Dispose()
		{
			onConsole?.Invoke ( "SOLNOTECDebugSwitch.Dispose" );

			// disposed is set first, so callbacks that arrive during teardown return early.
			disposed	= true;

			polling?.Dispose();
			driverFlag?.Dispose();
			defaultFlag?.Dispose();

			Logger?.Stop();
		}

		public void Start()
		{
			string driverName	= assembly.GetName().Name;
			
            SetVersion ( SOLNOTECLicenseFiles.driverVersion ( assembly ) );

			if ( driverVersion == String.Empty )
				SetVersion ( "1.0.0.0" );

			onConsole?.Invoke ( "SOLNOTECDebugSwitch.Start driver=" + driverName );

			if ( isAlways )
				CrestronConsole.PrintLine ( module + " " + driverVersion + " debugging is enabled" );

			driverFlag	= new SOLNOTECFileFlag ( SOLNOTECLicenseFiles.cOnSOLNOTECDebugging, driverName );
			// Either flag being set turns debugging on. This one watches cSOLNOTECDefault in place
			// of the driver name.
			defaultFlag	= new SOLNOTECFileFlag ( SOLNOTECLicenseFiles.cOnSOLNOTECDebugging, SOLNOTECLicenseFiles.cSOLNOTECDefault );

			// Both flags share the same handlers, and each change re-reads every source.
			foreach ( SOLNOTECFileFlag flag in new List<SOLNOTECFileFlag> { driverFlag, defaultFlag }  )
			{
				flag.onException	= HandleException;
				flag.onChanged		= TelemetrySwitchChanged;

				flag.Start();
			}

			if ( alsoOn == null )
				return;

			polling				= new SOLNOTECPolling();
			polling.lowPriority	= false;
			polling.onException	= HandlePollingException;
			polling.onTimedout	= TelemetryIsChanging;
			// TelemetryIsChanging is called once straight after polling starts, so the initial
			// alsoOn value does not wait for the first poll.
			polling.Start ( 30 );

			TelemetryIsChanging();
		}

		private void TelemetryIsChanging()
		{
			if ( disposed )
				return;

			bool newIsOn = false;

			try
			{
				// A throwing callback is reported through onException and then treated as off.
				newIsOn = alsoOn?.Invoke() ?? false;
			}
			catch ( Exception e )
			{
				onException?.Invoke ( "SOLNOTECDebugSwitch.TelemeteryIsChanging exception", e );
			}
			
            // Only transitions of the polled value go on to recompute the combined state.
            if ( newIsOn == isTelemetryOn )
				return;

			isTelemetryOn = newIsOn;

			TelemetrySwitchChanged();
		}

		public void Log( string message )
		{
			Logger.Log ( message );
		}

		// If the switch state changes, report it.  If it is turned on, start logging.

		private void TelemetrySwitchChanged()
		{
			onConsole?.Invoke ( "SOLNOTECDebugSwitch.TelemetrySwitchChanged" );

			if ( disposed )
				return;

			bool newIsOn;

			lock( thelock )
			{
				// For example, with atStart false, telemetry on and no flags set, debugging is on.
				// If telemetry later goes off, debugging turns off unless a flag is set.
				newIsOn		= isAlways || isTelemetryOn || ( driverFlag?.isSet ?? false ) || ( defaultFlag?.isSet ?? false );

				if ( newIsOn  == this.isOn )
					return;

				CrestronConsole.PrintLine ( module + " " + driverVersion + " debugging " + ( newIsOn ? "on" : "off" ) );

				SetIsOn ( newIsOn );

				// Turning on starts the logger, but turning off does not stop it; only Dispose
				// stops it.
				if ( newIsOn )
					LogAction();
			}

			// onChanged is raised outside the lock.
			onChanged?.Invoke ( newIsOn );
		}

		private void LogAction()
		{
			Logger.Start();

			// Console output is only installed when no display callback has been set.
			if ( Logger.displayMessage == null )
				Logger.displayMessage = ConsoleMessage;
		}

		private void HandleException( string where, Exception e )
		{
			onException?.Invoke ( where, e );
		}
        
		/// <summary>
		/// This adapts to the file-flag onChanged signature. The flag value is ignored because
		/// every source is read again.
		/// </summary>
		private void TelemetrySwitchChanged( bool ignore )
		{
			TelemetrySwitchChanged();
		}

		private void HandlePollingException( string where, Exception e )
		{
			onException?.Invoke ( where, e );
		}

		private void ConsoleMessage( string message )
		{
			CrestronConsole.PrintLine ( module + " " + message );
		}
	}
}
