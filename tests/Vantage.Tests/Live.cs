using System;
using System.IO;
using System.Linq;
using System.Threading;
using SOLNOTEC.Device.Vantage;
using VantageController;
using Xunit;

// The tests share one controller stand-in on the fixed ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vantage.Tests;

/// <summary>The controller stand-in, started once in-process, and what the tests do with it.</summary>
internal static class Live
{
	public const string User = "admin", Password = "vantage";

	static readonly Lazy<VantageControllerStandIn> controller = new(() =>
	{
		var c = new VantageControllerStandIn(Path.Combine(AppContext.BaseDirectory, "project.xml"));
		c.Start();
		return c;
	});

	public static VantageControllerStandIn Controller => controller.Value;

	/// <summary>The key of an id, without its format slots.</summary>
	public static string K(int id) => StringCache.kb(id).Split(' ')[0];

	public static bool Until(Func<bool> condition, int ms = 10000)
	{
		for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(50))
		{
			if (condition()) return true;
		}
		return condition();
	}

	/// <summary>
	/// A driver linked and logged in, with every device available and every level and position
	/// read (the blinds' positions are asked for last).
	/// </summary>
	public static SOLNOTECVantage Link(int port = 3001)
	{
		_ = Controller;
		var driver = new SOLNOTECVantage();
		Assert.True(driver.Link("127.0.0.1", port, User, Password));
		Assert.True(Until(() => driver.isLoggedIn && driver.Loads.All(l => l.isAvailable && l.isInitialized)
			&& driver.Blinds.All(b => b.isAvailable && b.isInitialized) && driver.Keypads.All(k => k.isAvailable)));
		return driver;
	}

	public static VantagePlatform Platform()
	{
		_ = Controller;
		var platform = new VantagePlatform();
		Assert.True(platform.Connect("127.0.0.1", 3001, User, Password));
		Assert.True(Until(() => platform.Tile("load.21")?.Actions.ContainsKey("On") == true && platform.Tile("keypad.41")?.Properties["Online"] is true));
		return platform;
	}

	public static VantageLoad Load(this SOLNOTECVantage driver, int vid) => driver.Loads.Single(l => l.VID == vid);
	public static VantageBlind Blind(this SOLNOTECVantage driver, int vid) => driver.Blinds.Single(b => b.VID == vid);
	public static VantageKeypad Keypad(this SOLNOTECVantage driver, int vid) => driver.Keypads.Single(k => k.VID == vid);
}
