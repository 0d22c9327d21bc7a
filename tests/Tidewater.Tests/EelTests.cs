using System.Linq;
using Example;
using Tidewater.Dredger;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tidewater.Tests;

[Collection("game")]
public class EelTests : System.IDisposable
{
    public void Dispose() => Bay.Ashore();

    static readonly Vector3 MidChannel = new Vector3(-60f, -10.5f, 44f);

    /// <summary>The bay, landed with the sea Dredger off so the eel is there, with the eel on or off and no Dredger about.</summary>
    static void Threat(bool on, float fromHigh)
    {
        Plugin.ChannelThreat.Value = on;
        Plugin.DredgerSea.Value = false;
        if (Eel.Current == null) Host.TakeOff();
        Bay.At(fromHigh);
        foreach (var d in DredgerAI.All.ToArray()) Object.DestroyImmediate(d.gameObject);
    }

    /// <summary>Frames until the eel has bitten once more than before, or a minute has passed.</summary>
    static bool Bites()
    {
        int before = Eel.Bites;
        for (int i = 0; i < 1200 && Eel.Bites == before; i++) Frames.Step(0.05f);
        return Eel.Bites > before;
    }

    [Fact]
    public void DeepChannelIsCastThreeSecondsAfterLandingFromTheCulvert()
    {
        Bay.At(0f);
        Host.TakeOff();
        Host.Land(310f);
        Frames.Run(2.5f);
        Assert.False(Channel.Built);
        Frames.Run(1f);
        Assert.True(Channel.Built);
        // The trench is 4 cells of 2 m across and 30 long; its mouth takes 4 sea rows of 8 cells.
        Assert.Equal(4 * 30 + 4 * 8, Channel.Cells);
        Assert.Equal(new Vector3(-59.3f, -10.5f, 15f).ToString(), Channel.Den.ToString());
        Assert.True(Channel.InChannel(MidChannel));
        Assert.False(Channel.InChannel(new Vector3(-50f, -9f, 44f)));
    }

    [Fact]
    public void EelBitesASwimmerInTheDeepChannelAroundHighWaterAndDragsThemDown()
    {
        Threat(true, 0f);
        var p = Bay.Dive(MidChannel);
        Assert.True(Bites());
        Assert.Equal(100 - Plugin.EelBite.Value, p.health);
        Assert.True(Eel.DragUntil > Time.time);
        Frames.Step();
        Assert.Equal(-2.6f, p.fallValue);
    }

    [Theory]
    [InlineData(false, 0f)]     // the setting off at high water
    [InlineData(true, 205f)]    // on, 2.6 m over the channel bed but the tide under -0.55 m
    public void EelLeavesSwimmersAloneWithTheThreatOffOrOutsideTheWindow(bool on, float fromHigh)
    {
        Threat(on, fromHigh);
        var p = Bay.Dive(MidChannel);
        Assert.False(Bites());
        Assert.Equal(100, p.health);
    }

    [Fact]
    public void HostSendsTheEelAndItsBiteToAClientWhichShowsItAndTakesTheBite()
    {
        Threat(true, 0f);
        Host.Player.isInHangarShipRoom = true;
        // A second player, joined as client 1, swimming in the channel.
        var them = Host.Join(1);
        Host.Move(them, MidChannel);
        Assert.True(Bites());
        var sent = Host.Network.CustomMessagingManager.Sent;
        var bite = sent.Last(m => m.Name == "zenlebex.tidewater.bite");
        var snap = sent.Last(m => m.Name == "zenlebex.tidewater.eel");
        Assert.Equal(new[] { 1UL }, bite.To);
        Assert.Equal(new[] { 1UL }, snap.To);
        Host.Move(them, new Vector3(0f, 0f, -30f));

        Game.AsClient(1, () =>
        {
            Frames.Run(0.6f);
            Bay.At(0f);
            var p = Bay.Dive(MidChannel);
            var cmm = Host.Network.CustomMessagingManager;
            Assert.True(cmm.Deliver(snap.Name, 0, snap.Bytes));
            Frames.Step();
            new FastBufferReader(snap.Bytes, Allocator.Temp).ReadValueSafe(out Vector3 at);
            Assert.True(Vector3.Distance(at, Eel.Current.transform.Find("EelBody").position) < 0.01f);
            Assert.True(cmm.Deliver(bite.Name, 0, bite.Bytes));
            Assert.Equal(100 - Plugin.EelBite.Value, p.health);
            Assert.True(Eel.DragUntil > Time.time);
        });
    }
}
