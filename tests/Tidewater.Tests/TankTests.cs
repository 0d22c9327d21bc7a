/*
 * Follows the air tank from the shop to breathing: its price and back slot, and the price a
 * joining client takes from the host. It also covers air draining under water and refilling only
 * in the ship, the low and empty warnings, the HUD gauge, and how divers' breathing states pass
 * between host and clients. Worn puts the local player at high water with a full tank, and Dispose
 * takes the tank off and sends everyone back to the ship after each test. State and Bytes build
 * the state messages clients send, and SentAfter keeps only the tank messages a step produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using LethalLib.Modules;
using ReservedItemSlotCore;
using ReservedItemSlotCore.Data;
using Tidewater.AirTank;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tidewater.Tests;

[Collection("game")]
public class TankTests : IDisposable
{
    /// <summary>
    /// Ship is inside the ship, where the tank refills; Shore is out of the ship and out of the
    /// water, where air neither drains nor refills; Sea is deep water at high water.
    /// </summary>
    static readonly Vector3 Ship = new(0f, 0f, -30f), Shore = new(0f, -3f, -10f), Sea = new(40f, -11f, 82f);
    /// <summary>
    /// Static, so they outlive each test instance; Dispose clears _mine after every test, while
    /// _theirs is made once on player 1 and kept.
    /// </summary>
    static TankItem _mine, _theirs;

    [Fact]
    public void AirTankIsOnSaleAndGoesInItsBackSlot()
    {
        var shop = Items.shopItems.Single(s => s.item.itemName == "Air tank");
        Assert.Equal(80, shop.price);
        Assert.True(Host.Network.NetworkConfig.Prefabs.Contains(shop.item.spawnPrefab));
        // The tank's reserved slot must be unlocked, with the item holstered on the back bone.
        Assert.True(SessionManager.TryGetUnlockedItemSlotData("airtank", out var slot));
        Assert.Equal(PlayerBone.Back, slot.reservedItemData["Air tank"].holsteredParentBone);
    }

    [Fact]
    public void JoiningClientTakesTheHostsPrice()
    {
        Host.Join(1);
        Plugin.TankPrice.Value = 120;
        // Client 1's request makes the host answer with a price message to that client alone, and
        // its bytes are kept to replay on the client.
        var price = SentAfter(() => Host.Network.CustomMessagingManager.Deliver("zenlebex.tidewater.req", 1, null))
            .Single(m => m.Name == TankNet.MsgPrice && m.To.SequenceEqual(new ulong[] { 1 })).Bytes;
        // Resetting the host's price means the client can only show 120 by reading it from the
        // message.
        Plugin.TankPrice.Value = 80;
        // The finally puts the terminal's listed price back to 80 however the asserts end.
        try
        {
            if (StartOfRound.Instance.shipHasLanded) Host.TakeOff();
            Game.AsClient(1, () => { Frames.Run(1f); Host.Network.CustomMessagingManager.Deliver(TankNet.MsgPrice, 0, price); });
            Assert.Equal(120, Host.Terminal.buyableItemsList.Single(i => i.itemName == "Air tank").creditsWorth);
        }
        finally { TankRegistry.ApplyPrice(80); }
    }

    [Fact]
    public void TankKeepsTheDiversBreathWhileItsAirDrains()
    {
        var tank = Worn();
        Host.Move(Host.Player, Sea);
        Frames.Run(3f);
        // A drowning timer of 1 is a full breath: the tank kept it topped up.
        Assert.Equal(1f, StartOfRound.Instance.drowningTimer);
        Assert.Equal(0f, HUDManager.Instance.breathingUnderwaterAudio.volume);
        // Exactly 3 s of a 120 s tank: the owner's air is not snapped to the whole percent it syncs.
        Assert.Equal(1f - 3f / 120f, tank.Air, 3);
    }

    [Fact]
    public void LowTankWarnsAndEmptyTankSputtersIntoDrowning()
    {
        var tank = Worn();
        Host.Move(Host.Player, Sea);
        // 21 s of air in a 120 s tank; three seconds under water leave 18 s, below the 20 s the
        // tip warns of.
        tank.Air = 21f / 120f;
        Frames.Run(3f);
        var ui = Audio("TankUi");
        Assert.Contains(("Air low", "20 seconds left in your tank.", true), HUDManager.Instance.Tips);
        Assert.Equal(TankRegistry.Low, ui.OneShots.Last().clip);
        // This sliver of air runs out within the first frames, so the two seconds that follow are
        // spent drowning.
        tank.Air = 0.0001f;
        Frames.Run(2f);
        Assert.Equal(TankRegistry.Sputter, ui.OneShots.Last().clip);
        Assert.Equal("Air tank empty", HUDManager.Instance.Tips.Last().header);
        // The timer has started falling from 1, but not far.
        Assert.InRange(StartOfRound.Instance.drowningTimer, 0.5f, 0.9f);
    }

    [Fact]
    public void TankRefillsOnlyInsideTheShip()
    {
        var tank = Worn();
        tank.Air = 0.5f;
        Host.Move(Host.Player, Shore);
        Frames.Run(1f);
        // On the shore the air neither drains nor refills.
        Assert.Equal(0.5f, tank.Air);
        Host.Move(Host.Player, Ship);
        Frames.Run(3f);
        // Three seconds of refill at a full tank per 15 s add 0.2, giving 0.7; the range allows
        // half a second either way.
        Assert.InRange(tank.Air, 0.5f + 2.5f / 15f, 0.5f + 3.5f / 15f);
        Assert.True(Audio("TankRefill").isPlaying);
        // Six more seconds would add 0.4, so the air stops at exactly 1 and the refill sound stops
        // with it.
        Frames.Run(6f);
        Assert.Equal(1f, tank.Air);
        Assert.False(Audio("TankRefill").isPlaying);
    }

    [Fact]
    public void GaugeShowsTheAirUnderWaterAndAWhileAfter()
    {
        Worn();
        Host.Move(Host.Player, Sea);
        Frames.Run(1f);
        var gauge = HUDManager.Instance.HUDContainer.transform.Find("TidewaterAirGauge").gameObject;
        Assert.True(gauge.activeSelf);
        // The gauge's first word is the seconds of air left; after about a second of a 120 s tank
        // it reads 117 to 120.
        Assert.InRange(int.Parse(gauge.GetComponentInChildren<TMPro.TextMeshProUGUI>().text.Split(' ')[0]), 117, 120);
        Host.Move(Host.Player, Shore);
        // After 2.5 s on the shore the gauge still shows; one second later it has hidden.
        Frames.Run(2.5f);
        Assert.True(gauge.activeSelf);
        Frames.Run(1f);
        Assert.False(gauge.activeSelf);
    }

    [Fact]
    public void DiversStateIsRelayedAndOtherDiversBreatheAndBubble()
    {
        Worn();
        var one = Host.Join(1);
        Host.Join(2);
        // The host goes under water, then client 1 reports that player 1 breathes from a tank;
        // every tank message sent meanwhile is captured.
        var sent = SentAfter(() => { Host.Move(Host.Player, Sea); Frames.Run(1f); State(1, 1, 1); Frames.Run(2f); });
        // Client 1 hears that player 0, the host, is breathing.
        Assert.Contains(sent, m => m.To[0] == 1 && m.Bytes.SequenceEqual(Bytes(0, 1)));
        // Client 2 hears player 1's state, relayed by the host.
        Assert.Contains(sent, m => m.To[0] == 2 && m.Bytes.SequenceEqual(Bytes(1, 1)));
        // Client 1 is not sent its own state back.
        Assert.DoesNotContain(sent, m => m.To[0] == 1 && m.Bytes.SequenceEqual(Bytes(1, 1)));
        // On the host, player 1's head plays the inhale clip and emits bubbles.
        Assert.Contains(one.playerGlobalHead.GetComponentInChildren<AudioSource>().OneShots, s => s.clip == TankRegistry.Inhale);
        Assert.True(one.playerGlobalHead.GetComponentInChildren<ParticleSystem>().emitted > 0);
    }

    [Fact]
    public void HostTakesOnlyAPlayersOwnStateAndTellsAJoinerWhoBreathes()
    {
        Worn();
        Host.Join(1);
        Host.Join(2);
        // Client 2 reporting a state for player 1 is ignored: a state is taken only from that
        // player's own client.
        State(2, 1, 1);
        Assert.DoesNotContain(1, TankNet.Remote);
        State(1, 1, 1);
        Host.Move(Host.Player, Sea);
        Frames.Run(1f);
        // A request from client 2 makes the host send every breather's state, player 1's and its
        // own as player 0.
        var told = SentAfter(() => Host.Network.CustomMessagingManager.Deliver("zenlebex.tidewater.req", 2, null));
        Assert.Contains(told, m => m.Name == TankNet.MsgState && m.Bytes.SequenceEqual(Bytes(1, 1)));
        Assert.Contains(told, m => m.Name == TankNet.MsgState && m.Bytes.SequenceEqual(Bytes(0, 1)));
        // Joining 1 again hands back player 1, whose head audio source is then watched.
        var dry = Host.Join(1).playerGlobalHead.GetComponentInChildren<AudioSource>();
        // State 2 from player 1 takes them out of the breathers and plays the sputter on their
        // head.
        State(1, 1, 2);
        Assert.DoesNotContain(1, TankNet.Remote);
        Assert.Equal(TankRegistry.Sputter, dry.OneShots.Last().clip);
    }

    [Fact]
    public void WornTankIsPutBackOnAnotherPlayersBack()
    {
        var one = Host.Join(1);
        // The tank on player 1 is made once and reused by later runs.
        if (_theirs == null) _theirs = (TankItem)Host.Wear(one, "Air tank");
        var back = ReservedPlayerData.allPlayerData[one].boneMap.GetBone(PlayerBone.Back);
        // With its parent cleared and meshes hidden, one frame later the tank must be back on the
        // back bone, shown, and at the bone's position.
        _theirs.parentObject = null;
        _theirs.EnableItemMeshes(false);
        Frames.Step();
        Assert.Same(back, _theirs.parentObject);
        Assert.True(_theirs.GetComponentInChildren<MeshRenderer>(true).enabled);
        Assert.Equal(back.position, _theirs.transform.position);
        // While player 1 holds the tank in hand, it is left without a parent.
        one.currentlyHeldObjectServer = _theirs;
        _theirs.parentObject = null;
        Frames.Step();
        one.currentlyHeldObjectServer = null;
        Assert.Null(_theirs.parentObject);
    }

    [Fact]
    public void WornRuleWearsOnlyAnotherPlayersRestingTank()
    {
        // The one argument set that wears the tank; each false row below changes a single argument
        // away from it.
        Assert.True(TankWornRule.ShouldWear(true, true, false, true, false, false));
        Assert.False(TankWornRule.ShouldWear(false, true, false, true, false, false));
        Assert.False(TankWornRule.ShouldWear(true, true, true, true, false, false));
        Assert.False(TankWornRule.ShouldWear(true, true, false, false, false, false));
        Assert.False(TankWornRule.ShouldWear(true, true, false, true, true, false));
        Assert.False(TankWornRule.ShouldWear(true, true, false, true, false, true));
        // NeedsFix is false with all three true or all false, and true when the first is true with
        // either of the other two false.
        Assert.False(TankWornRule.NeedsFix(true, true, true));
        Assert.True(TankWornRule.NeedsFix(true, false, true));
        Assert.True(TankWornRule.NeedsFix(true, true, false));
        Assert.False(TankWornRule.NeedsFix(false, false, false));
    }

    /// <summary>After each test: the local player back in the ship without a tank, player 1 not breathing from a tank.</summary>
    public void Dispose()
    {
        Host.Move(Host.Player, Ship);
        // State 0 from player 1 takes them out of the breathers.
        State(1, 1, 0);
        // Empties the local player's tank slot before destroying the tank, and clears _mine so
        // Worn makes a new one.
        if (_mine != null) { ReservedPlayerData.allPlayerData[Host.Player].SetReservedItem(TankRegistry.Slot, null); UnityEngine.Object.Destroy(_mine.gameObject); _mine = null; }
    }

    /// <summary>The local player on the moon at high water, back in the ship with their own full tank on.</summary>
    static TankItem Worn()
    {
        // HighMinute - 360 is the clock value of today's high water, the same shift
        // WaterTests.Clock uses.
        Game.Landed(Tide.Today.HighMinute - 360f);
        // A tank is made only when none is worn.
        if (_mine == null) _mine = (TankItem)Host.Wear(Host.Player, "Air tank");
        _mine.Air = 1f;
        Host.Move(Host.Player, Ship);
        Frames.Run(4f);
        return _mine;
    }

    /// <summary>
    /// The first AudioSource in the scene with that name, such as the tank UI or refill source.
    /// </summary>
    static AudioSource Audio(string name) => UnityEngine.Object.FindObjectsOfType<AudioSource>().First(a => a.name == name);

    /// <summary>
    /// BitConverter's bytes for the player index followed by the state byte, so Bytes(1, 1) is five
    /// bytes long.
    /// </summary>
    static byte[] Bytes(int player, byte state) => BitConverter.GetBytes(player).Append(state).ToArray();

    /// <summary>
    /// Delivers a state message as if sent by client from, which may differ from the player it
    /// names.
    /// </summary>
    static void State(ulong from, int player, byte state) => Host.Network.CustomMessagingManager.Deliver(TankNet.MsgState, from, Bytes(player, state));

    static List<CustomMessagingManager.SentMessage> SentAfter(Action act)
    {
        var sent = Host.Network.CustomMessagingManager.Sent;
        int from = sent.Count;
        act();
        // Keeps only messages sent while act ran whose names start with the tank prefix.
        return sent.Skip(from).Where(m => m.Name.StartsWith("zenlebex.tidewater.tank")).ToList();
    }
}
