/*
 * Tests the platform layer that links the driver and gives each device a tile of properties and
 * actions, as the example host uses it. Actions called on a tile are checked through a second,
 * plain driver linked to the same controller. Going offline and a wrong password are checked from
 * the tile and from the driver's callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Platform;
using Xunit;
using static Vantage.Tests.Live;

namespace Vantage.Tests;

/// <summary>The start and the tiles that it gives the devices, as the example host uses them.</summary>
public class TileTests
{
	[Fact]
	public void Platform_GivesEachDeviceItsTileAndReportsAWrongPassword()
	{
		var tiles = new ConcurrentDictionary<string, CPLLCSDKPlatformExtension>();
		using (var platform = new VantagePlatform { onDevice = (d, tile) => tiles[d.ID] = tile })
		{
			Assert.True(platform.Connect("127.0.0.1", 3010, User, Password));
			Assert.True(Until(() => platform.Tile("load.21")?.Actions.ContainsKey("On") == true));
			Assert.Equal(SOLNOTEC.Device.Vantage.SOLNOTECVantage.cMRELAY, platform.Tile("load.21").Properties["DeviceVersion"]);
			Assert.Contains("Color", platform.Tile("load.25").Actions.Keys);
			Assert.Contains("ColorTemperature", platform.Tile("load.28").Actions.Keys);
			Assert.Contains("Press", platform.Tile("keypad.40").Actions.Keys);
			// Blind 60 is handed to onDevice with a null tile, while load 20 gets the same tile
			// that Tile returns.
			Assert.Null(tiles["blind.60"]);
			Assert.Same(platform.Tile("load.20"), tiles["load.20"]);
		}

		int invalidLogin = 0;
		using var wrong = new VantagePlatform();
		wrong.Driver.onInvalidLogin = () => invalidLogin++;
		Assert.False(wrong.Connect("127.0.0.1", 3001, User, "wrong"));
		Assert.Equal(1, invalidLogin);
	}

	[Fact]
	public void RelayTile_LosesAllButItsOwnPropertiesWhenTheRelayGoesOffline()
	{
		using var platform = Platform();
		var tile = platform.Tile("load.21");
		int changes = 0;
		((BaseDriverEntity)tile.Entity).DefinitionChanged += (s, e) => changes++;
		Assert.Contains("Power", tile.Properties.Keys);

		// After this broadcast the relay's tile must drop every action, keep one property and
		// raise DefinitionChanged.
		Controller.Broadcast(K(751697339));

		Assert.True(Until(() => tile.Actions.Count == 0));
		Assert.Equal(new[] { "SOLNOTECDevice" }, tile.Properties.Keys);
		Assert.True(changes > 0);
	}

	[Fact]
	public void LightTiles_ActionsReachTheController()
	{
		using var platform = Platform();
		using var observer = Link();

		platform.Tile("load.21").Actions["On"]("");
		platform.Tile("load.23").Actions["On"]("");
		// A level of 64 arrives at the observer as I = 0.64.
		platform.Tile("load.20").Actions["Level"]("64 1");
		// Color "240 50" reaches the controller as hue 240 / 360 = 2/3 and saturation 0.5.
		platform.Tile("load.27").Actions["Color"]("240 50");
		platform.Tile("load.28").Actions["ColorTemperature"]("5200");

		Assert.True(Until(() => observer.Load(21).isOn && observer.Load(23).I == 1 && observer.Load(20).I == 0.64
			&& Math.Abs(observer.Load(27).H - 2 / 3.0) < 0.01 && Math.Abs(observer.Load(27).S - 0.5) < 0.01
			&& observer.Load(28).T == 5200));
		// A report that matches what was asked raises no update, so the tile publishes the action itself.
		platform.Tile("load.20").Actions["Level"]("30");
		Assert.Equal(30, platform.Tile("load.20").Properties["Level"]);
	}

	[Fact]
	public void KeypadTile_PressReachesTheControllerAndCurrentFollowsTheEntries()
	{
		using var platform = Platform();
		using var observer = Link();
		var pressed = new ConcurrentQueue<int>();
		observer.Keypad(41).onPressed = (k, i) => pressed.Enqueue(i);
		var tile = platform.Tile("keypad.41");
		var labels = (string[])tile.Properties["Button"];

		tile.Actions["Press"]("1");
		Assert.True(Until(() => pressed.Contains(1)));
		// Current shows the label of the pressed button, at index 1 of the Button property.
		Assert.Equal(labels[1], tile.Properties["Current"]);

		// Button 54 is pressed at the wall, and Current then follows to the label at index 0.
		Assert.True(Controller.Press(54));
		Assert.True(Until(() => labels[0].Equals(tile.Properties["Current"])));
	}
}
