using System.Linq;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tidewater.Tests;

[Collection("game")]
public class NetTests
{
    [Fact]
    public void ClientTakesTheHostsDayOffsetAndChristmasWord()
    {
        Frames.Run(1f);
        var day = Tide.Today;
        Assert.True(day.Valid);
        Plugin.SeaLevelOffset.Value = 2f;
        Plugin.Xmas.Mode.Value = HolidayShared.ChristmasMode.On;
        Host.Network.AddRemoteClient(5);
        Net.Broadcast();
        var sent = Host.Network.CustomMessagingManager.Sent.Last(m => m.Name == "zenlebex.tidewater.day");
        Assert.Equal(new ulong[] { 5 }, sent.To);
        Plugin.SeaLevelOffset.Value = 0f;
        Plugin.Xmas.Mode.Value = HolidayShared.ChristmasMode.Off;
        Game.AsClient(7, () =>
        {
            Frames.Run(1f);
            Assert.False(Tide.Today.Valid);
            Assert.True(Host.Network.CustomMessagingManager.Deliver("zenlebex.tidewater.day", 0, sent.Bytes));
            Assert.Equal(day, Tide.Today);
            Assert.Equal(2f, Net.SeaOffset);
            Assert.True(Plugin.Xmas.On);
        });
        Host.Network.RemoveRemoteClient(5);
    }
}
