/*
 * Tests a debug switch that follows flag files in a shared folder. Creating a file named after the
 * test assembly, or one with the default name, turns debugging on, and deleting it turns debugging
 * off. Each test writes and deletes a flag and then polls with Until until isOn follows. It then
 * checks the changes the switch reported and the log lines that reached the display.
 */
using System.Collections.Concurrent;
using System.IO;
using SOLNOTEC.License;
using Xunit;
using static Vantage.Tests.Live;

namespace Vantage.Tests;

public class DebugSwitchTests
{
	static readonly System.Reflection.Assembly assembly = typeof(DebugSwitchTests).Assembly;
	/// <summary>
	/// CreateDirectory returns the folder even when it already exists, so the tests can write flags
	/// into it without a setup step.
	/// </summary>
	static readonly string folder = Directory.CreateDirectory(SOLNOTECLicenseFiles.cOnSOLNOTECDebugging).FullName;

	[Fact]
	public void FlagFiles_OfTheDriverAndTheDefaultTurnDebuggingOnAndOff()
	{
		var changes = new ConcurrentQueue<bool>();
		var shown = new ConcurrentQueue<string>();
		using var debug = new SOLNOTECDebugSwitch(assembly, "Test", false) { onChanged = changes.Enqueue };
		debug.Logger.displayMessage = shown.Enqueue;
		debug.Start();

		foreach (string name in new[] { assembly.GetName().Name, SOLNOTECLicenseFiles.cSOLNOTECDefault })
		{
			string flag = Path.Combine(folder, name);
			File.WriteAllText(flag, "");
			Assert.True(Until(() => debug.isOn));
			debug.Log("on by " + name);
			File.Delete(flag);
			Assert.True(Until(() => !debug.isOn));
		}

		// Two on/off cycles give four reported changes in order, and each Log call made while a
		// flag was present reaches the display once.
		Assert.Equal(new[] { true, false, true, false }, changes);
		Assert.Equal(new[] { "on by " + assembly.GetName().Name, "on by " + SOLNOTECLicenseFiles.cSOLNOTECDefault }, shown);
	}

	[Fact]
	public void AtStartAndAlsoOn_KeepDebuggingOnWhenTheFlagGoes()
	{
		using var atStart = new SOLNOTECDebugSwitch(assembly, "Test", true);
		using var alsoOn = new SOLNOTECDebugSwitch(assembly, "Test", false) { alsoOn = () => true };
		using var plain = new SOLNOTECDebugSwitch(assembly, "Test", false);
		atStart.Start();
		alsoOn.Start();
		plain.Start();
		// Only the plain switch starts off: the true constructor argument holds one switch on and
		// the alsoOn callback holds the other, even after the flag goes.
		Assert.True(atStart.isOn && alsoOn.isOn && !plain.isOn);

		string flag = Path.Combine(folder, assembly.GetName().Name);
		File.WriteAllText(flag, "");
		Assert.True(Until(() => plain.isOn));
		File.Delete(flag);
		Assert.True(Until(() => !plain.isOn));

		Assert.True(atStart.isOn && alsoOn.isOn);
	}
}
