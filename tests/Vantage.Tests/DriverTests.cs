/*
 * Runs the Vantage driver against the shared in-process controller on ports 3001 and 3010. It
 * covers linking and login, device discovery and the first state reads, set commands that reach
 * other drivers, keypad echoes, login failures and parsing of report lines. Most tests link
 * through Live.Link and then poll with Until, because state arrives on the receive side after the
 * call returns. Two drivers are linked at once where a command's own echo must be told apart from
 * a report that every driver hears.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.Vantage;
using Xunit;
using static Vantage.Tests.Live;

namespace Vantage.Tests;

/// <summary>The driver's jobs against the controller stand-in.</summary>
public class DriverTests
{
	[Theory]
	[InlineData(3001)]
	[InlineData(3010)]
	public void Link_AnnouncesDevicesOfflineThenLogsInAndReadsTheirState(int port)
	{
		// The level is set before linking so that the first state read has a known value: 35 on
		// the controller arrives as I = 0.35.
		Controller.SetLevel(24, 35);
		var added = new List<SOLNOTECBaseDevice>();
		var availableWhenAdded = new List<bool>();
		using var driver = new SOLNOTECVantage { onAdd = d => { added.Add(d); availableWhenAdded.Add(d.isAvailable); } };

		Assert.True(driver.Link("127.0.0.1", port, User, Password));

		Assert.Equal(new[] { "blind.60", "blind.61", "keypad.40", "keypad.41", "load.20", "load.21", "load.23", "load.24", "load.25", "load.26", "load.27", "load.28" },
			added.Select(d => d.ID).OrderBy(id => id));
		// Devices are handed out before their state is read, so none is available at the moment it
		// is added.
		Assert.DoesNotContain(true, availableWhenAdded);
		Assert.True(Until(() => added.All(d => d.isAvailable) && driver.Load(24).isInitialized));
		Assert.Equal(0.35, driver.Load(24).I, 6);
		Assert.Equal("Garden" + StringCache.kb(751694394) + "Path", driver.Load(24).Name);
		Assert.Equal(SOLNOTECVantage.cMDIMMER, driver.Load(20).Model);
		Assert.Equal(SOLNOTECVantage.cMSWITCH, driver.Load(23).Model);
		Assert.True(driver.Load(21).isRelay);
		Assert.Equal("RGBW" + SOLNOTECVantage.cMCOLORATTACH, driver.Load(26).Model);
		Assert.True(driver.Load(28).isCCT);
		Assert.True(driver.Blind(60).hasPosition);
		Assert.False(driver.Blind(61).hasPosition);
		Assert.Equal(new[] { 50, 51, 52, 53 }, driver.Keypad(40).Buttons.Select(b => b.VID));
		Assert.Equal("Kitchen", driver.Keypad(41).Area);
		Assert.Equal("SN-0001-4711", driver.SerialNumber);
		Assert.Equal(new[] { 2 }, driver.SysInfo.Peers);
	}

	[Fact]
	public void SetMethods_ReachTheControllerWhoseReportsUpdateEveryDriver()
	{
		// The controller is shared, so load 21 is reset here because an earlier test may have left
		// it on.
		Assert.True(Controller.SetLevel(21, 0));
		using var sender = Link();
		using var observer = Link();
		var updated = new ConcurrentBag<string>();
		// Only the observer's updates are counted, and the observer hears the controller's
		// reports, not the sender's calls.
		observer.onUpdate = d => updated.Add(d.ID);

		sender.Load(21).setOn();
		var dimmer = sender.Load(20);
		dimmer.I = 0.42;
		dimmer.TT = 2000;
		dimmer.setI();
		var rgb = sender.Load(25);
		rgb.H = 0.5;
		rgb.S = 1;
		rgb.setHSV();
		var cct = sender.Load(28);
		cct.T = 3100;
		cct.setT();
		sender.Blind(60).setPosition(0.27);

		Assert.True(Until(() => observer.Load(21).isOn && Math.Abs(observer.Load(20).I - 0.42) < 1e-9
			&& Math.Abs(observer.Load(25).H - 0.5) < 0.01 && observer.Load(25).S > 0.99 && observer.Load(28).T == 3100
			&& Math.Abs(observer.Blind(60).position - 0.27) < 1e-9));
		Assert.Superset(new HashSet<string> { "load.20", "load.21", "load.25", "load.28", "blind.60" }, updated.ToHashSet());
	}

	[Fact]
	public void KeypadPress_EchoIsSwallowedBySenderOnly_AndAPressAtTheWallReachesIt()
	{
		using var sender = Link();
		using var observer = Link();
		var sent = new ConcurrentQueue<int>();
		var seen = new ConcurrentQueue<int>();
		sender.Keypad(40).onPressed = (k, i) => sent.Enqueue(i);
		observer.Keypad(40).onPressed = (k, i) => seen.Enqueue(i);

		// The sender's own press must not come back to its handler, while the observer sees it as
		// a press at index 1.
		sender.Keypad(40).setPress(1, null);
		Assert.True(Until(() => seen.Contains(1)));
		// Button 52 is pressed at the wall as index 2 of keypad 40, so the sender's queue ends up
		// holding only that press.
		Assert.True(Controller.Press(52));

		Assert.True(Until(() => sent.Contains(2)));
		Assert.Equal(new[] { 2 }, sent);
	}

	[Fact]
	public void Link_FailsWithInvalidLoginForAWrongPasswordAndInvalidIPForAClosedPort()
	{
		_ = Controller;
		int invalidLogin = 0, invalidIP = 0;
		using var driver = new SOLNOTECVantage { onInvalidLogin = () => invalidLogin++, onInvalidIP = () => invalidIP++ };

		Assert.False(driver.Link("127.0.0.1", 3001, User, "wrong"));
		// A wrong password raises only the invalid login callback, and a port with nothing
		// listening raises only the invalid IP callback.
		Assert.Equal((1, 0), (invalidLogin, invalidIP));
		Assert.False(driver.Link("127.0.0.1", 3999, User, Password));
		Assert.Equal((1, 1), (invalidLogin, invalidIP));
	}

	[Fact]
	public void CheckLogin_IsTrueFalseOrNullForNoAnswer()
	{
		_ = Controller;
		using var driver = new SOLNOTECVantage();

		Assert.True(driver.checkLogin("127.0.0.1", 3010, User, Password));
		Assert.False(driver.checkLogin("127.0.0.1", 3001, User, "wrong"));
		// Null stands for no answer on the port, which is kept apart from a refused login.
		Assert.Null(driver.checkLogin("127.0.0.1", 3999, User, Password));
	}

	[Fact]
	public void RejectionAfterLogin_MarksEveryDeviceOffline()
	{
		using var driver = Link();
		int invalidLogin = 0;
		driver.onInvalidLogin = () => invalidLogin++;

		Controller.Broadcast(K(751697339) + " session ended");

		Assert.True(Until(() => invalidLogin == 1 && !driver.isLoggedIn && driver.Loads.All(l => !l.isAvailable)
			&& driver.Blinds.All(b => !b.isAvailable) && driver.Keypads.All(k => !k.isAvailable)));
	}

	/// <summary>Status values without a point are thousandths; result lines carry the value before the kind.</summary>
	[Fact]
	public void Reports_FromTheWallAndEachLineFormUpdateTheLoad()
	{
		using var driver = Link();
		var load = driver.Load(24);
		string level = K(751690353);

		Assert.True(Controller.SetLevel(24, 25));
		Assert.True(Until(() => load.I == 0.25));
		// A value without a point is taken as thousandths: 75000 / 1000 = 75 percent, so I = 0.75.
		Controller.Broadcast($"{K(751690710)} 24 {level} 75000");
		Assert.True(Until(() => load.I == 0.75));
		Controller.Broadcast($"{K(751690279)} 24 {level} 62.5");
		Assert.True(Until(() => load.I == 0.625));
		// Here the value 12 comes before the level key, which gives I = 0.12.
		Controller.Broadcast($"{K(751690689)} 24 12 {level}");
		Assert.True(Until(() => load.I == 0.12));
		Controller.Broadcast($"{K(751690710)} 24 {level} 0.04");
		// 0.04 counts as off, so the load is not on and its level is reported as 0.
		Assert.True(Until(() => !load.isOn && load.I == 0));
	}

	/// <summary>Lines are split at breaks across buffers; a partial line waits for the rest.</summary>
	[Fact]
	public void OnRx_JoinsLinesSplitAcrossBuffers()
	{
		using var driver = Link();
		// The buffers below go in beside the socket's own, so the last ack is let in first.
		System.Threading.Thread.Sleep(300);
		var onRx = typeof(SOLNOTECVantage).GetMethod("OnRx", BindingFlags.NonPublic | BindingFlags.Instance)!;
		void Rx(string text) => onRx.Invoke(driver, new object[] { Encoding.UTF8.GetBytes(text) });
		string verb = K(751690666);

		// The first buffer has no line break, so nothing is applied yet. The second buffer ends
		// the line as "24 17" and starts another line that waits.
		Rx($"{verb} 24 1");
		Rx($"7\r\n{verb} 24 ");
		Assert.True(Until(() => driver.Load(24).I == 0.17));
		// A bare line feed also ends a line: 90 arrives as I = 0.9.
		Rx("90\n");
		Assert.True(Until(() => driver.Load(24).I == 0.9));
	}
}
