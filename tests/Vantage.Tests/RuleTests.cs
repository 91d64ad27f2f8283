/*
 * Checks the rules under the driver's jobs by calling its static helpers and hand-built devices
 * directly. It covers port mapping, name joining, argument quoting, level and position handling,
 * colour channels, XML clean-up, button release echoes and keypad labels. The two private members
 * are reached by reflection.
 */
using System.Linq;
using System.Reflection;
using System.Xml;
using SOLNOTEC.Device.Vantage;
using Xunit;
using static Vantage.Tests.Live;

namespace Vantage.Tests;

/// <summary>The rules that the driver's jobs rest on.</summary>
public class RuleTests
{
	[Fact]
	public void ConfigPortAndTls_FollowTheHostPort()
	{
		// The config port is the host port less 1000 (3001 to 2001, 5000 to 4000), and ports of
		// 1000 and below fall back to 2010. Only 3001 here is without TLS.
		Assert.Equal((2001, false), (SOLNOTECVantage.configPort(3001), SOLNOTECVantage.isTls(3001)));
		Assert.Equal((2010, true), (SOLNOTECVantage.configPort(3010), SOLNOTECVantage.isTls(3010)));
		Assert.Equal((4000, true), (SOLNOTECVantage.configPort(5000), SOLNOTECVantage.isTls(5000)));
		Assert.Equal(2010, SOLNOTECVantage.configPort(0));
		Assert.Equal(2010, SOLNOTECVantage.configPort(1000));
	}

	[Fact]
	public void JoinName_LeavesOutAnEmptyOrRepeatedStationAndFallsBackToTheDefault()
	{
		string sep = StringCache.kb(751694394);
		// A name that already contains the station, ignoring case, is kept as it is. Blank parts
		// are trimmed or dropped, and a blank name falls back to the default.
		Assert.Equal("Kitchen Lights", SOLNOTECVantage.JoinName("Kitchen Lights", "kitchen", "Load 1"));
		Assert.Equal("Kitchen" + sep + "Load 1", SOLNOTECVantage.JoinName(" ", " Kitchen ", "Load 1"));
		Assert.Equal("Lamp", SOLNOTECVantage.JoinName("Lamp", null, "Load 1"));
		Assert.Equal("Kitchen", SOLNOTECVantage.JoinName("", "Kitchen", ""));
	}

	[Fact]
	public void QuoteArg_EscapesTheQuoteSoAValueCannotEndEarly()
	{
		string quote = K(751697260);
		// A quote inside the value is replaced by its escaped form, so the outer pair still
		// encloses the whole value. Null gives an empty quoted value.
		Assert.Equal(quote + "a" + K(751697268) + "b" + quote, SOLNOTECVantage.QuoteArg("a" + quote + "b"));
		Assert.Equal(quote + quote, SOLNOTECVantage.QuoteArg(null));
	}

	[Fact]
	public void ApplyLevel_CountsOnAboveAHundredthOfAPercentAndChangesFromHalfAPercent()
	{
		var load = new VantageLoad(null, 1);
		Assert.True(load.ApplyLevel(0.04));
		Assert.False(load.isOn);
		Assert.True(load.ApplyLevel(0.06));
		Assert.True(load.isOn);
		Assert.True(load.ApplyLevel(40));
		// 40.4 differs from 40 by less than half a percent, so it is not a change. 150 is clamped
		// to full, I = 1.
		Assert.False(load.ApplyLevel(40.4));
		Assert.True(load.ApplyLevel(150));
		Assert.Equal(1, load.I);
	}

	[Fact]
	public void ApplyPosition_ClampsAndTreatsTheEndsAsOpenAndClosed()
	{
		var blind = new VantageBlind(null, 1);
		Assert.True(blind.ApplyPosition(0.3));
		Assert.True(blind.isOn);
		Assert.Equal(SOLNOTEC.BaseClass.SOLNOTECMoveState.closed, blind.state);
		// 99.6 counts as open and 0.3 counts as closed, while 50 counts as stopped.
		Assert.True(blind.ApplyPosition(99.6));
		Assert.Equal(SOLNOTEC.BaseClass.SOLNOTECMoveState.open, blind.state);
		Assert.True(blind.ApplyPosition(50));
		Assert.Equal(SOLNOTEC.BaseClass.SOLNOTECMoveState.stopped, blind.state);
		Assert.False(blind.ApplyPosition(50.4));
		blind.ApplyPosition(-5);
		Assert.Equal(0, blind.position);
	}

	[Fact]
	public void ApplyChannel_WaitsForTheLastChannelOfTheKindThenConverts()
	{
		var load = new VantageLoad(null, 1);
		string rgb = K(751690405), rgbw = K(751690416), hsl = K(751690382);

		Assert.False(load.ApplyChannel(rgb, 2, 0));
		Assert.False(load.ApplyChannel(rgb, 0, 0));
		Assert.False(load.ApplyChannel(rgb, 1, 255));
		// Channels 0 and 1 came first, so this channel completes RGB 0, 255, 255. That is cyan,
		// which is hue 0.5 at full saturation.
		Assert.True(load.ApplyChannel(rgb, 2, 255));
		Assert.Equal((1 / 2.0, 1.0), (load.H, load.S));

		Assert.False(load.ApplyChannel(rgbw, 0, 255));
		Assert.False(load.ApplyChannel(rgbw, 1, 0));
		Assert.False(load.ApplyChannel(rgbw, 2, 0));
		// RGBW has four channels, and red 255 and white 80 are kept as raw values.
		Assert.True(load.ApplyChannel(rgbw, 3, 80));
		Assert.Equal((255, 80), ((int)load.R, (int)load.W));

		Assert.False(load.ApplyChannel(hsl, 0, 240));
		Assert.False(load.ApplyChannel(hsl, 1, 100));
		// HSL 240, 100, 75 converts to RGB 0.5, 0.5, 1. That gives hue 240 / 360 = 2/3 and
		// saturation (1 - 0.5) / 1 = 0.5.
		Assert.True(load.ApplyChannel(hsl, 2, 75));
		Assert.Equal(2 / 3.0, load.H, 6);
		Assert.Equal(0.5, load.S, 6);
		Assert.False(load.ApplyChannel(hsl, 4, 0));
	}

	/// <summary>The clean-up before parsing drops what XML forbids, and keeps tabs and characters beyond U+FFFF.</summary>
	[Fact]
	public void ParseXMLChunk_DropsCharactersXmlForbidsAndKeepsTheRest()
	{
		using var client = new VantageXmlClient("127.0.0.1", 2001, false, 1, false, null, null);
		var parse = typeof(VantageXmlClient).GetMethod("ParseXMLChunk", BindingFlags.NonPublic | BindingFlags.Instance)!;
		var root = (XmlElement)parse.Invoke(client, new object[] { "<?xml version=\"1.0\"?><Reply>A\u0001\u000BB\tC\U0001F4A1\uFFFE</Reply>" })!;
		Assert.Equal("AB\tC\U0001F4A1", root.InnerText);
	}

	[Fact]
	public void ButtonRelease_WithinTwoSecondsOfAPressIsTheEchoOnce()
	{
		using var driver = new SOLNOTECVantage();
		var button = new VantageButton(driver, 7);
		int pressed = 0;
		button.onPressed = b => pressed++;

		button.setPress();
		// The first release after the press is swallowed as its echo, and the second release
		// counts as a press.
		button.HandleRelease();
		Assert.Equal(0, pressed);
		button.HandleRelease();
		Assert.Equal(1, pressed);
	}

	[Fact]
	public void KeypadItems_NumberRepeatedLabelsAndFallBackToTheButtonNumber()
	{
		using var driver = new SOLNOTECVantage();
		var buttons = new[] { "Scene", "scene", "", "Scene" }.Select((text, i) =>
		{
			var b = new VantageButton(driver, 10 + i);
			b.Configure(text, i + 1, 5, "Hall", "");
			return b;
		}).ToList();
		var keypad = new VantageKeypad(5);
		keypad.Configure("Hall", "", buttons);

		// Labels are compared ignoring case, so the second and fourth labels are numbered 2 and 3.
		// The empty label takes the button-number format with its number, 3.
		Assert.Equal(new[] { "Scene", "scene (2)", string.Format(SOLNOTECVantage.cBTNDEFn, 3), "Scene (3)" },
			keypad.Items().Select(item => item[0]));
	}
}
