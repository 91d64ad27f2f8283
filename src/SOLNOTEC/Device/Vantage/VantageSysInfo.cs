/*
 * Plain holder for controller system details: a serial number, a master number that defaults to 1,
 * and a list of peer numbers. The Peers getter returns the stored list itself and the setter
 * replaces it, so callers share that list and can change it.
 */
using System.Collections.Generic;

using Crestron.SimplSharp;
using Crestron.SimplSharp.Reflection;									// For Assembly
using Crestron.SimplSharpPro;											// For Generic Device Support
using Crestron.SimplSharpPro.DeviceSupport;
using Crestron.SimplSharpPro.CrestronThread;

using SOLNOTEC.BaseClass;


namespace SOLNOTEC.Device.Vantage
{
	public class VantageSysInfo
	{
		string						mySerialNumber			= string.Empty;
		int							myMasterNumber			= 1;
		List<int>					myPeers					= new List<int>();
		
        public VantageSysInfo() {}

		public string				SerialNumber	{ get { return mySerialNumber; } set { mySerialNumber = value; } }
		public int					MasterNumber	{ get { return myMasterNumber; } set { myMasterNumber = value; } }
		public List<int>			Peers			{ get { return myPeers; } set { myPeers = value; } }
	}
}
