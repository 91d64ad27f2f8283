using System.Reflection;

namespace SOLNOTEC.License
{
	/// <summary>
	/// Names of the debug flag files, and the driver's version. No licence is checked here.
	/// </summary>
	public static class SOLNOTECLicenseFiles
	{
		/// <summary>Folder of the debug flag files, relative to the working folder.</summary>
		public const string cOnSOLNOTECDebugging = "SOLNOTEC/Debug";

		/// <summary>Flag file that turns debugging on for every driver.</summary>
		public const string cSOLNOTECDefault = "SOLNOTEC";

		/// <summary>The assembly's version, or empty when it has none.</summary>
		public static string driverVersion(Assembly assembly)
		{
			return assembly?.GetName().Version?.ToString() ?? string.Empty;
		}
	}
}
