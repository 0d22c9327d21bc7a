/*
 * Drives the mod's menu rows through MenuApi.Invoke on the landed host. Each test checks both the
 * reply text a row returns and what the row did: the water height, the tide clock, spawned
 * Dredgers, the Christmas decorations, and whether the sea Dredger takes the eel's place. The
 * "game" collection shares one running game across tests. So each test puts back what it changed:
 * the running clock, offsets, spawned enemies and the player's position.
 */
using System.Linq;
using Example;
using ModMenu;
using Tidewater.Dredger;
using UnityEngine;
using Xunit;

namespace Tidewater.Tests;

[Collection("game")]
public class MenuTests
{
    /// <summary>
    /// The menu tab that every row in these tests is looked up under.
    /// </summary>
    const string Tab = "Tidewater";

    [Fact]
    public void SeaLevelOffsetRowRaisesTheWater()
    {
        Game.Landed();
        // Stopping the day clock keeps the tide still, so the offset row is the only thing that
        // moves the water between before and after.
        TimeOfDay.Instance.currentDayTimeStarted = false;
        float before = Water.OutsideSurface;
        var mm = Host.Network.CustomMessagingManager;
        // With a remote client connected, the offset change has somewhere to be sent.
        Host.Network.AddRemoteClient(9);
        Assert.Equal("set the sea level offset to +1 m", MenuApi.Invoke(Tab, "Sea level offset", 1));
        Frames.Step();
        // Compared to three decimal places: an offset of +1 lifts the outside surface by exactly
        // one metre.
        Assert.Equal(before + 1f, Water.OutsideSurface, 3);
        // The connected client gets the day with the new offset, and its water follows.
        var day = mm.Sent.Last(m => m.Name == "zenlebex.tidewater.day" && m.To.SequenceEqual(new ulong[] { 9 }));
        // Resetting the host's own offset to 0 means the client check below can only pass if the
        // value comes from the saved message.
        MenuApi.Invoke(Tab, "Sea level offset", 0);
        Host.Network.RemoveRemoteClient(9);
        Game.AsClient(9, () =>
        {
            Frames.Run(1f);
            // Replays the host's message as if it came from id 0; Deliver returns true when a
            // handler took it.
            Assert.True(Host.Network.CustomMessagingManager.Deliver(day.Name, 0, day.Bytes));
            Frames.Step();
            // The client's offset is 1 although the host's was set back to 0, so it was read from
            // the message.
            Assert.Equal(1f, Net.SeaOffset);
            Assert.Equal(before + 1f, Water.OutsideSurface, 3);
            // The rows that act for everyone are the host's.
            Assert.Equal("the host decides", MenuApi.Invoke(Tab, "Sea level offset", 2));
            Assert.Equal("the host decides", MenuApi.Invoke(Tab, "Tide: skip to next low water"));
        });
        // Restarts the day clock for the tests that follow.
        TimeOfDay.Instance.currentDayTimeStarted = true;
    }

    [Fact]
    public void SkipRowsGoToTheDaysOneHighWaterThenLow()
    {
        Game.Landed();
        // A fixed day with its one high water at minute 600, so both skip targets are known: high
        // at 600, and low at 990, which is 390 minutes later, where the height tests show low
        // water begins.
        Tide.Today = new TideDay { Day = StartOfRound.Instance.gameStats.daysSpent, HighMinute = 600f, Range = 1f, Valid = true };
        var t = TimeOfDay.Instance;
        t.currentDayTimeStarted = false;
        // Puts the clock early in the day, before that high water.
        t.SyncTimeClientRpc(60f, 3000);
        Assert.StartsWith("skipped to high water", MenuApi.Invoke(Tab, "Tide: skip to next high water"));
        // MinuteOf turns the normalized time of day back into a minute of the day, compared to one
        // decimal place.
        Assert.Equal(600f, Tide.MinuteOf(t.normalizedTimeOfDay, t.numberOfHours), 1);
        // After the day's only high water, none is left today.
        Assert.Equal("no more high water today", MenuApi.Invoke(Tab, "Tide: skip to next high water"));
        Assert.StartsWith("skipped to low water", MenuApi.Invoke(Tab, "Tide: skip to next low water"));
        Assert.Equal(990f, Tide.MinuteOf(t.normalizedTimeOfDay, t.numberOfHours), 1);
        // Clearing the fixed day and resetting the clock lets the next frames pick up the save's
        // own tide again.
        Tide.Today = default;
        t.SyncTimeClientRpc(100f, 3000);
        t.currentDayTimeStarted = true;
        Frames.Run(1f);
    }

    [Fact]
    public void SpawnRowsPutADredgerAtTheDenAndAheadOfThePlayer()
    {
        Game.Landed();
        var rm = RoundManager.Instance;
        int before = rm.SpawnedEnemies.Count;
        Assert.Equal("spawned a Dredger at the sea den", MenuApi.Invoke(Tab, "Spawn Dredger at the sea den"));
        // Only x is compared, to two decimal places.
        Assert.Equal(Channel.Den.x, rm.SpawnedEnemies.Last().transform.position.x, 2);
        var me = Host.Player;
        me.transform.position = new Vector3(20f, -3f, 0f);
        me.transform.rotation = Quaternion.identity;
        // With the player at (20, -3, 0) and no rotation, ahead is +z, so the next assert expects
        // the Dredger 4 m out, at (20, -3, 4).
        Assert.Equal("spawned a sea Dredger", MenuApi.Invoke(Tab, "Spawn Dredger by you"));
        Assert.Equal(new Vector3(20f, -3f, 4f), rm.SpawnedEnemies.Last().transform.position);
        Assert.Equal(before + 2, rm.SpawnedEnemies.Count);
        // Removes just the two Dredgers this test added, both from the list and from the scene, so
        // later tests see the starting count.
        foreach (var e in rm.SpawnedEnemies.Skip(before).ToList()) { rm.SpawnedEnemies.Remove(e); Object.Destroy(e.gameObject); }
        me.transform.position = new Vector3(0f, 0f, -30f);
        Frames.Step();
    }

    [Fact]
    public void ChristmasRowPutsTheDecorationsUpWithSnowAndTakesThemDown()
    {
        Game.Landed();
        var me = Host.Player;
        me.isInHangarShipRoom = false;
        // Option 1 turns Christmas on and option 2, below, turns it off; each reply starts with
        // the mode and who it applies to.
        Assert.StartsWith("Christmas On: on for everyone", MenuApi.Invoke(Tab, "Christmas", 1));
        Frames.Run(1f);
        Assert.True(Xmas.Up);
        var snow = GameObject.Find("Xmas_Snowfall").GetComponent<ParticleSystem>();
        Assert.True(snow.emission.enabled);
        // The snowfall sits on the local player's gameplay camera.
        Assert.Equal(me.gameplayCamera.transform.position, snow.transform.position);
        MenuApi.Invoke(Tab, "Snowfall", false);
        Frames.Step();
        Assert.False(snow.emission.enabled);
        // Snowfall is turned back on before Christmas goes off, so the setting is left as it was
        // found.
        MenuApi.Invoke(Tab, "Snowfall", true);
        Assert.StartsWith("Christmas Off: off for everyone", MenuApi.Invoke(Tab, "Christmas", 2));
        Frames.Run(1f);
        Assert.False(Xmas.Up);
        me.isInHangarShipRoom = true;
    }

    [Fact]
    public void SeaDredgerComesWithTheLandingOnlyWithDredgerSea()
    {
        // One pass without the setting and one with it, each on a fresh landing.
        foreach (var sea in new[] { false, true })
        {
            // Taking off first makes Game.Landed do a new landing under the changed setting.
            if (StartOfRound.Instance.shipHasLanded) Host.TakeOff();
            // A new map seed for each pass.
            StartOfRound.Instance.randomMapSeed++;
            Plugin.DredgerSea.Value = sea;
            Game.Landed();
            // An outside Dredger exists exactly when the setting is on.
            Assert.Equal(sea, DredgerAI.All.Any(d => d.isOutside));
            // The sea Dredger comes in place of the eel.
            Assert.Equal(sea, Eel.Current == null);
        }
    }
}
