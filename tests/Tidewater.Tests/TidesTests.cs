/*
 * Tests the daily tide: how each save picks and keeps its tide, and how the day reaches clients
 * with the sea offset and Christmas mode. It also covers the terminal table, the ship clock, the
 * foghorn warnings, the split of outside AI nodes into dry and wet, the pure functions Pick,
 * HeightAtMinute, Crossing and Table, and the Christmas season dates. Spring is a fixed day for
 * tests that need known times. Tests that set Tide.Today clear it and run a frame so the save's
 * own tide returns.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tidewater.Tests;

[Collection("game")]
public class TidesTests
{
    /// <summary>
    /// The request and day message names used by both host and client.
    /// </summary>
    const string Req = "zenlebex.tidewater.req", Day = "zenlebex.tidewater.day";
    static CustomMessagingManager Mm => Host.Network.CustomMessagingManager;

    [Fact]
    public void EachNewDayPicksTheSavesTideLogsAndBroadcastsIt()
    {
        var gnm = GameNetworkManager.Instance; var stats = StartOfRound.Instance.gameStats;
        // Client 5 is connected so the new day has someone to be broadcast to.
        Host.Network.AddRemoteClient(5);
        // Console output is captured to check the day's log line, and restored in finally.
        var log = new StringWriter(); var stdout = Console.Out; Console.SetOut(log);
        try
        {
            stats.daysSpent = 3;
            Frames.Run(1f);
            // The salt is stored per save file; 0 is the load default, so a nonzero value means it
            // was written.
            int salt = ES3.Load("TidewaterSalt", gnm.currentSaveFileName, 0);
            Assert.NotEqual(0, salt);
            // The day is fully determined by the salt and the day count.
            Assert.Equal(Tide.Pick(salt, 3, 1f, 0.1f), Tide.Today);
            Assert.Contains("day 3 tide: high " + Tide.Clock(Tide.Today.HighMinute), log.ToString());
            Assert.Contains(Mm.Sent, m => m.Name == Day && m.To.SequenceEqual(new ulong[] { 5 }));
            var first = Tide.Today;
            // Cleared and picked again from the same salt and day, the tide comes out the same.
            Tide.Today = default;
            Frames.Run(1f);
            Assert.Equal(first, Tide.Today);
            // Another save file gets its own salt, and so its own tide.
            gnm.currentSaveFileName = "LCSaveFile2"; Tide.Today = default;
            Frames.Run(1f);
            int salt2 = ES3.Load("TidewaterSalt", "LCSaveFile2", 0);
            Assert.NotEqual(salt, salt2);
            Assert.Equal(Tide.Pick(salt2, 3, 1f, 0.1f), Tide.Today);
        }
        finally
        {
            Console.SetOut(stdout);
            // Puts back the save name and day count and lets a frame pick the tide again.
            gnm.currentSaveFileName = "LCSaveFile1"; stats.daysSpent = 0;
            Host.Network.RemoveRemoteClient(5);
            Frames.Run(1f);
        }
    }

    [Fact]
    public void ClientAsksUntilTheHostsDayArrivesAndFollowsIt()
    {
        var host = Tide.Today;
        Host.Network.AddRemoteClient(7);
        // Set on the host before it answers, so the answer carries an offset of 1.5 and Christmas
        // on.
        Plugin.SeaLevelOffset.Value = 1.5f;
        Plugin.Xmas.Mode.Value = HolidayShared.ChristmasMode.On;
        Assert.True(Mm.Deliver(Req, 7, null));
        var answer = Mm.Sent.Last(m => m.Name == Day);
        // The answer goes only to the client that asked.
        Assert.Equal(new ulong[] { 7 }, answer.To);
        // The host's settings are reset, so the client values below can only come from the
        // message.
        Plugin.SeaLevelOffset.Value = 0f;
        Plugin.Xmas.Mode.Value = HolidayShared.ChristmasMode.Auto;
        Game.AsClient(7, () =>
        {
            // A client starts with no valid day until the host answers.
            Assert.False(Tide.Today.Valid);
            Frames.Run(7f);
            // Without a day the client keeps asking: three requests to the host in seven seconds.
            Assert.Equal(3, Mm.Sent.Count(m => m.Name == Req && m.To.SequenceEqual(new ulong[] { 0 })));
            Assert.True(Mm.Deliver(Day, 0, answer.Bytes));
            Assert.Equal(host, Tide.Today);
            Assert.Equal(1.5f, Net.SeaOffset);
            // The host's Christmas word rides in the same message.
            Assert.True(Plugin.Xmas.On);
            // Once the day has arrived the asking stops: seven more seconds add no request.
            Frames.Run(7f);
            Assert.Equal(3, Mm.Sent.Count(m => m.Name == Req));
        });
    }

    /// <summary>A fixed day: high water +2.5 m at 10:00, the rise past the dock at 7:08.</summary>
    static readonly TideDay Spring = new TideDay { HighMinute = 600f, Range = 1.15f, Valid = true };

    [Fact]
    public void TidesTableIsRebuiltOnEachOpen()
    {
        // Typing "tides" returns Tide.Table built from the current day.
        Assert.Equal(Tide.Table(Tide.Today), Host.Terminal.Type("tides"));
        Tide.Today = Spring;
        // After the day changes, typing again shows the new day's table.
        try { Assert.Equal(Tide.Table(Spring), Host.Terminal.Type("tides")); }
        finally { Tide.Today = default; Frames.Run(1f); }
    }

    [Fact]
    public void ShipClockShowsTheTideOnTidewaterAndHidesElsewhere()
    {
        Tide.Today = Spring;
        var level = StartOfRound.Instance.currentLevel;
        try
        {
            // Game.Landed takes a clock value 360 below the minute of day, as Worn and Clock use
            // it, so 100 is minute 460: past the 7:08 rise, before high water at 10:00.
            Game.Landed(100f);
            Assert.True(TideClock.Text.gameObject.activeSelf);
            Assert.Equal("TIDE RISING\n+0.8 m\nHIGH 10:00AM", TideClock.Text.text);
            Host.TakeOff();
            Frames.Run(1f);
            // In orbit the clock shows the day's high water height and time.
            Assert.Equal("TIDE TODAY\n+2.5 m\nHIGH 10:00AM", TideClock.Text.text);
            // A level with another scene name hides both the clock text and its back.
            StartOfRound.Instance.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            StartOfRound.Instance.currentLevel.sceneName = "Level1Experimentation";
            Frames.Run(1f);
            Assert.False(TideClock.Text.gameObject.activeSelf);
            Assert.False(TideClock.Back.activeSelf);
        }
        finally { StartOfRound.Instance.currentLevel = level; Tide.Today = default; Frames.Run(1f); }
    }

    [Fact]
    public void WarningsSoundTheHornAndShowTheLineBelowHighWater()
    {
        Tide.Today = Spring;
        var hud = HUDManager.Instance.StatusEffects;
        try
        {
            // Ten seconds after landing at clock 30, the horn has sounded at full volume, while
            // the player, still in the ship, gets no status line.
            Game.Landed(30f);
            Frames.Run(10f);
            var horn = GameObject.Find("TidewaterFoghorn").GetComponent<AudioSource>();
            Assert.Equal((Sound.Foghorn, 1f), horn.OneShots.Last());
            Assert.DoesNotContain("Tide rising", hud);
            // Out of the ship, at low ground near the water.
            Host.Player.isInHangarShipRoom = false;
            Host.Player.transform.position = new Vector3(-30f, -9f, 50f);
            TimeOfDay.Instance.globalTime = 235f;
            Frames.Run(6f);
            // The later warning sounds the horn at 0.45 volume and shows "Tide falling".
            Assert.Equal((Sound.Foghorn, 0.45f), horn.OneShots.Last());
            Assert.Equal("Tide falling", hud.Last());
            int shots = horn.OneShots.Count, lines = hud.Count;
            // With warnings off, repeating the same landing and clock steps adds no horn shot and
            // no line.
            Plugin.TideWarnings.Value = false;
            Game.Landed(30f);
            Frames.Run(10f);
            TimeOfDay.Instance.globalTime = 235f;
            Frames.Run(6f);
            Assert.Equal((shots, lines), (horn.OneShots.Count, hud.Count));
        }
        finally
        {
            Plugin.TideWarnings.Value = true;
            Host.Player.isInHangarShipRoom = true;
            Host.Player.transform.position = new Vector3(0f, 0f, -30f);
            Tide.Today = default; Frames.Run(1f);
        }
    }

    [Fact]
    public void OutsideNodesSplitDryAndWetEachNearestTheShipFirst()
    {
        Game.Landed();
        var rm = RoundManager.Instance;
        // Each list's x values run from the node nearest the ship outward.
        Assert.Equal(new[] { 0f, 50f, -180f }, rm.outsideAIDryNodes.Select(n => n.transform.position.x));
        Assert.Equal(new[] { -30f, 50f, -100f, -180f }, rm.outsideAIWaterNodes.Select(n => n.transform.position.x));
    }

    [Fact]
    public void ClientWarningLineFollowsTheHostsSeaOffset()
    {
        Game.Landed(230f);
        // The host's day and a 3 m offset go into the answer, then the host offset is put back to
        // 0.
        Tide.Today = Spring; Plugin.SeaLevelOffset.Value = 3f;
        Host.Network.AddRemoteClient(7);
        Mm.Deliver(Req, 7, null);
        var answer = Mm.Sent.Last(m => m.Name == Day);
        Plugin.SeaLevelOffset.Value = 0f;
        Host.Player.isInHangarShipRoom = false;
        // The client's own offset is 0, so the line it shows here has to follow the host's 3 m
        // from the message.
        Host.Player.transform.position = new Vector3(0f, -3f, 0f);
        try
        {
            Game.AsClient(7, () =>
            {
            Frames.Run(1f);
            Assert.True(Mm.Deliver(Day, 0, answer.Bytes));
            HUDManager.Instance.StatusEffects.Clear();
            TimeOfDay.Instance.globalTime = 235f;
            Frames.Run(6f);
            // Exactly one line after clearing: "Tide falling".
            Assert.Equal(new[] { "Tide falling" }, HUDManager.Instance.StatusEffects);
            });
        }
        finally
        {
            Host.Player.isInHangarShipRoom = true;
            Host.Player.transform.position = new Vector3(0f, 0f, -30f);
        }
    }

    [Fact]
    public void PickIsFixedBySaltAndDayOnTheSpringNeapCycle()
    {
        // The same salt and day give an equal day.
        Assert.Equal(Tide.Pick(5, 3, 1f, 0.1f), Tide.Pick(5, 3, 1f, 0.1f));
        // Changing only the salt moves the high water.
        Assert.NotEqual(Tide.Pick(5, 3, 1f, 0f).HighMinute, Tide.Pick(6, 3, 1f, 0f).HighMinute);
        var days = Enumerable.Range(1, 50).Select(s => Tide.Pick(s, s, 1f, 0f)).ToList();
        // Over 50 salts and days with the last argument at 0: high water between minute 600 and
        // 1080, on five-minute steps, and no king tide.
        Assert.All(days, d => Assert.True(d.HighMinute >= 600f && d.HighMinute <= 1080f && d.HighMinute % 5f == 0f && !d.King));
        // Day 0 is a spring tide with range 1.15 and day 7 a neap with 0.7; the third argument
        // scales the range, so 2 × 0.7 gives 1.4.
        Assert.Equal(1.15f, Tide.Pick(1, 0, 1f, 0f).Range, 4);
        Assert.Equal(0.7f, Tide.Pick(1, 7, 1f, 0f).Range, 4);
        Assert.Equal(1.4f, Tide.Pick(1, 7, 2f, 0f).Range, 4);
        // A last argument of 1 makes the day a king tide, with high water at 3 m.
        var king = Tide.Pick(1, 7, 1f, 1f);
        Assert.True(king.King);
        Assert.Equal(3f, Tide.HighWater(king), 4);
    }

    [Fact]
    public void HeightPeaksAtHighWaterAndHoldsLowBeyondHalfAPeriod()
    {
        // The peak falls exactly at minute 600.
        Assert.Equal(Tide.HighWater(Spring), Tide.HeightAtMinute(Spring, 600f), 4);
        // 100 minutes either side of high water give the same height.
        Assert.Equal(Tide.HeightAtMinute(Spring, 500f), Tide.HeightAtMinute(Spring, 700f), 4);
        // Low water comes 390 minutes after high, at 990; a minute earlier it is within 0.01 m,
        // and from 990 on it holds exactly.
        Assert.Equal(Tide.LowWater(Spring), Tide.HeightAtMinute(Spring, 989f), 2);
        Assert.Equal(Tide.LowWater(Spring), Tide.HeightAtMinute(Spring, 990f));
        Assert.Equal(Tide.LowWater(Spring), Tide.HeightAtMinute(Spring, 1300f));
    }

    [Fact]
    public void CrossingIsTheFirstMinutePastTheLevel()
    {
        float rise = Tide.Crossing(Spring, 0f, true), fall = Tide.Crossing(Spring, 0.5f, false);
        // Crossing gives the first whole minute at or past the level: one minute earlier the
        // rising water is still below 0.
        Assert.True(Tide.HeightAtMinute(Spring, rise - 1f) < 0f && Tide.HeightAtMinute(Spring, rise) >= 0f);
        // The falling crossing of 0.5 m comes after high water.
        Assert.True(Tide.HeightAtMinute(Spring, fall - 1f) > 0.5f && Tide.HeightAtMinute(Spring, fall) <= 0.5f && fall > 600f);
        // The rise warning is 30 minutes before the rising crossing of 0.
        Assert.Equal(rise - 30f, Warnings.RiseWarnMinute(Spring));
        // A level above the day's high water of +2.5 m gives -1.
        Assert.Equal(-1f, Tide.Crossing(Spring, 3f, true));
        // With high water at minute 360, no rising crossing of 0 is found and -1 comes back.
        Assert.Equal(-1f, Tide.Crossing(Spring with { HighMinute = 360f }, 0f, true));
        // A range of 0.1 gives no rise warning.
        Assert.Equal(-1f, Warnings.RiseWarnMinute(Spring with { Range = 0.1f }));
    }

    [Fact]
    public void TableListsTheTurnsTheGaugeAndTheFloodHours()
    {
        // A default day gives only the no-data text.
        Assert.StartsWith("TIDEWATER TIDE TABLE\n\nNo tide data yet.", Tide.Table(default));
        var table = Tide.Table(Spring);
        // Low water of -3.6 m holds from 4:30 PM, which is minute 990.
        Assert.Contains("High water 10:00 AM (+2.5 m)   Low -3.6 m, again from 4:30 PM\n", table);
        // The high water row: its bar, its height and its note.
        Assert.Contains("\n10:00 AM  ▇▇▇▇▇▇▇    +2.5 m  HIGH  dock and culvert under", table);
        // The window in which the water stands above +0.5 m.
        Assert.Contains("Lower floors flood above +0.5 m: 7:29 AM to 12:32 PM.", table);
        Assert.DoesNotContain("KING", table);
        Assert.Contains("KING TIDE", Tide.Table(Spring with { King = true }));
        // With a range of 0.3 the water stays at or below +0.5 m all day.
        Assert.Contains("The lower floors stay dry today.", Tide.Table(Spring with { Range = 0.3f }));
        // Minute 1440 wraps to midnight, and minute 750 is 12:30 PM.
        Assert.Equal(("12:00 AM", "12:30 PM"), (Tide.Clock(1440f), Tide.Clock(750f)));
    }

    [Fact]
    public void ChristmasRunsFromFirstDecemberToSixthJanuary()
    {
        // The season's first and last days are in; the days just before and just after it are out.
        Assert.Equal(new[] { false, true, true, false }, new[] { new DateTime(2026, 11, 30), new DateTime(2026, 12, 1), new DateTime(2027, 1, 6), new DateTime(2027, 1, 7) }
            .Select(HolidayShared.Season.IsChristmas));
        // On forces Christmas outside the season, and Off refuses it inside.
        Assert.True(HolidayShared.Season.Decide(HolidayShared.ChristmasMode.On, new DateTime(2026, 7, 1)));
        Assert.False(HolidayShared.Season.Decide(HolidayShared.ChristmasMode.Off, new DateTime(2026, 12, 24)));
    }

    [Fact]
    public void TestDateTakesThisYearsDayOrAFullDate()
    {
        var now = new DateTime(2026, 3, 5, 14, 0, 0);
        // A month-day text takes its year from now and sets over to true.
        Assert.Equal(new DateTime(2026, 12, 24), HolidayShared.Season.Today("12-24", now, out bool over));
        Assert.True(over);
        // A full date keeps its own year, and the spaces around it are ignored.
        Assert.Equal(new DateTime(2025, 1, 2), HolidayShared.Season.Today(" 2025-01-02 ", now, out _));
        // Empty text, a one-digit day, a leap day in a non-leap year and a word all fall back to
        // today's date with over false.
        foreach (var bad in new[] { "", "12-4", "02-29", "soon" })
        {
            Assert.Equal(now.Date, HolidayShared.Season.Today(bad, now, out over));
            Assert.False(over);
        }
        // The same leap day parses when the reference year is a leap year.
        Assert.True(HolidayShared.Season.TryParse("02-29", new DateTime(2028, 1, 1), out _));
    }
}
