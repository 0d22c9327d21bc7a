using System.Linq;
using Example;
using GameNetcodeStuff;
using ReservedItemSlotCore.Data;
using Tidewater.AirTank;
using Tidewater.Dredger;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tidewater.Tests;

/// <summary>The bay at a known tide, a diver in it, and the process as a client.</summary>
static class Bay
{
    /// <summary>On the moon, minutes from high water of a king tide at 11:10 (+3 m; -4.1 m from 6 h 30 on either side).</summary>
    public static void At(float fromHigh)
    {
        Tide.Today = new TideDay { Day = StartOfRound.Instance.gameStats.daysSpent, HighMinute = 670f, Range = 1.34f, King = true, Valid = true };
        Game.Landed(310f + fromHigh);
    }

    /// <summary>The local player standing at a spot outside, head under water as the game's water trigger marks it.</summary>
    public static PlayerControllerB Dive(Vector3 feet)
    {
        var p = Host.Player;
        p.isInHangarShipRoom = p.isInsideFactory = p.isPlayerDead = false;
        p.isPlayerControlled = true;
        p.health = 100;
        p.transform.position = feet;
        p.isUnderwater = true;
        p.underwaterCollider = Object.FindObjectsOfType<QuicksandTrigger>().First(q => !q.isInsideWater).GetComponent<Collider>();
        StartOfRound.Instance.drowningTimer = 1f;
        return p;
    }

    /// <summary>A loose item of the given weight (1 is weightless) resting at a spot, spawned by the host.</summary>
    public static GrabbableObject Item(Vector3 at, float weight)
    {
        var go = Object.Instantiate(Host.Network.NetworkConfig.Prefabs.Prefabs.First(p => p.Prefab.name == "Brassbell").Prefab, at, Quaternion.identity);
        go.SetActive(true);
        var g = go.GetComponent<GrabbableObject>();
        g.itemProperties = Object.Instantiate(g.itemProperties);
        g.itemProperties.weight = weight;
        go.GetComponent<NetworkObject>().Spawn();
        return g;
    }

    /// <summary>After a test: the player back in the ship, whole and dry, and the settings as they were.</summary>
    public static void Ashore()
    {
        var p = Host.Player;
        p.transform.position = new Vector3(0f, 0f, -30f);
        p.isInHangarShipRoom = p.isPlayerControlled = true;
        p.isUnderwater = p.isPlayerDead = false;
        p.health = 100;
        Plugin.ChannelThreat.Value = Plugin.DredgerHearsTanks.Value = Plugin.DredgerKillable.Value = Plugin.DredgerSea.Value = Plugin.DredgerInside.Value = true;
    }
}

[Collection("game")]
public class DredgerTests : System.IDisposable
{
    static int maps;

    public void Dispose() => Bay.Ashore();

    /// <summary>
    /// A fresh sea Dredger placed by the plug-in when the game begins spawning enemies on a new map seed; with a diver,
    /// the local player goes into the water beside its den first (entering the water unheard, with no Dredger about).
    /// </summary>
    static DredgerAI Spawned(float fromHigh, bool diver = false)
    {
        Plugin.ChannelThreat.Value = Plugin.DredgerInside.Value = false;
        Bay.At(fromHigh);
        foreach (var old in DredgerAI.All.ToArray()) Object.DestroyImmediate(old.gameObject);
        if (diver) { Bay.Dive(Channel.Den + Vector3.left * 3f); Frames.Step(); }
        // The plug-in places its Dredgers once per map seed.
        var sor = StartOfRound.Instance;
        int seed = sor.randomMapSeed;
        sor.randomMapSeed = seed + ++maps;
        RoundManager.Instance.BeginEnemySpawning();
        sor.randomMapSeed = seed;
        Frames.Run(0.5f);
        return DredgerAI.All.Single();
    }

    static Vector3 Ahead(DredgerAI d, float m) => d.MouthPos + d.transform.forward * m;

    [Fact]
    public void SeaDredgerWakesWithTheRisingTideAndDigsInAgainWhenItFalls()
    {
        var d = Spawned(-300f);
        Assert.Equal(DredgerAI.SBuried, d.State);
        TimeOfDay.Instance.globalTime = 310f;   // high water
        Frames.Run(8f, 0.05f);
        Assert.Equal(DredgerAI.SPatrol, d.State);
        TimeOfDay.Instance.globalTime = 560f;   // falling: under 1.2 m over the channel bed within 20 minutes
        Frames.Run(1f);
        Assert.Equal(DredgerAI.SHoming, d.State);
        Frames.Run(30f, 0.05f);
        Assert.Equal(DredgerAI.SBuried, d.State);
        Assert.True(Vector3.Distance(d.transform.position, d.Den) < 0.5f);
    }

    [Fact]
    public void APatrolBlockedAheadPicksAnotherRoute()
    {
        var d = Spawned(-300f);
        TimeOfDay.Instance.globalTime = 310f;   // high water
        Frames.Run(40f, 0.05f);
        // Along the channel it runs into a trench wall; there it must not stay.
        float moved = 0f;
        for (int i = 0; i < 60; i++)
        {
            var was = d.transform.position;
            Frames.Run(1f, 0.05f);
            moved += Vector3.Distance(was, d.transform.position);
        }
        Assert.Equal(DredgerAI.SPatrol, d.State);
        Assert.True(moved > 10f, $"moved {moved} m");
    }

    [Fact]
    public void HearsAFootstepUnderWater()
    {
        var d = Spawned(0f);
        RoundManager.Instance.PlayAudibleNoise(Ahead(d, 3f), 25f, 0.6f, 0, false, 6);
        Assert.Equal(DredgerAI.SListen, d.State);
    }

    [Fact]
    public void HearsAnItemDroppedInTheWater()
    {
        var d = Spawned(0f);
        var g = Bay.Item(Ahead(d, 3f) with { y = Water.OutsideSurface + 2f }, 1.2f);
        Frames.Run(0.6f);
        g.FallToGround();
        Frames.Run(0.6f);
        Assert.Equal(DredgerAI.SListen, d.State);
    }

    [Fact]
    public void HearsATankRegulatorCloseByOnlyWhenSetTo()
    {
        var d = Spawned(0f, diver: true);
        var p = Host.Player;
        var tank = Object.Instantiate(TankRegistry.Prefab).GetComponent<TankItem>();
        tank.isHeld = tank.isPocketed = true;
        tank.GetComponent<NetworkObject>().Spawn();
        var data = ReservedPlayerData.allPlayerData.TryGetValue(p, out var had) ? had : new ReservedPlayerData(p);
        data.SetReservedItem(TankRegistry.Slot, tank);
        Plugin.DredgerHearsTanks.Value = false;
        Assert.Equal(DredgerAI.SPatrol, Breath(d, p));
        Plugin.DredgerHearsTanks.Value = true;
        Assert.Equal(DredgerAI.SListen, Breath(d, p));
        data.SetReservedItem(TankRegistry.Slot, null);
        Object.Destroy(tank.gameObject);
    }

    /// <summary>One breath of 3.5 s with the diver 3 m beside the patrolling Dredger: the state it leaves Patrol for, if any.</summary>
    static int Breath(DredgerAI d, PlayerControllerB p)
    {
        for (float t = 0f; t < 3.5f && d.State == DredgerAI.SPatrol; t += 0.1f)
        {
            p.transform.position = d.transform.position + d.transform.right * 3f;
            Frames.Run(0.1f);
        }
        return d.State;
    }

    [Fact]
    public void BitesASwimmerAtItsMouthForDamageAndBreathThenLunges()
    {
        var d = Spawned(0f, diver: true);
        var p = Host.Player;
        p.transform.position = d.MouthPos + Vector3.down * 0.5f;
        StartOfRound.Instance.drowningTimer = 1f;
        for (int i = 0; i < 30 && p.health == 100; i++) Frames.Step();
        Assert.Equal(100 - Plugin.DredgerBite.Value, p.health);
        Assert.Equal(1f - Plugin.DredgerBreathCost.Value / 12f, StartOfRound.Instance.drowningTimer, 0.03f);
        var from = d.transform.position;
        while (d.State == DredgerAI.SBite) Frames.Step();
        Assert.True(Vector3.Distance(from, d.transform.position) > 0.8f);
    }

    [Fact]
    public void DrawsAFloatingItemToItsMouthAndSpitsItOutBehind()
    {
        var d = Spawned(0f);
        var g = Bay.Item(Ahead(d, 2.5f), 1f);
        RoundManager.Instance.PlayAudibleNoise(Ahead(d, 3f), 25f, 0.6f, 0, false, 6);
        Frames.Run(5f);
        Assert.True(Vector3.Dot(g.transform.position - d.transform.position, d.transform.forward) < -3f);
    }

    [Fact]
    public void DiesFromHitsOnlyWhenKillable()
    {
        var d = Spawned(0f);
        Plugin.DredgerKillable.Value = false;
        for (int i = 0; i < 10; i++) d.HitEnemy(1, Host.Player, true);
        Assert.Equal(Plugin.DredgerHP.Value, d.enemyHP);
        Plugin.DredgerKillable.Value = true;
        for (int i = 0; i < Plugin.DredgerHP.Value; i++) d.HitEnemy(1, Host.Player, true);
        Assert.True(d.isEnemyDead);
    }

    [Fact]
    public void ABuriedBiteOnAClientReachesFromTheBody()
    {
        foreach (var old in DredgerAI.All.ToArray()) Object.DestroyImmediate(old.gameObject);
        Game.AsClient(1, () =>
        {
            Frames.Run(0.6f);
            Bay.At(0f);
            // Netcode's copy of the host's Dredger, lying at its den.
            var d = Object.Instantiate(DredgerPrefab.SeaRoot, Channel.Den, Quaternion.identity).GetComponent<DredgerAI>();
            d.GetComponent<NetworkObject>().Spawn();
            var p = Bay.Dive(Channel.Den);
            Frames.Step();
            using var w = new FastBufferWriter(64, Allocator.Temp);
            w.WriteValueSafe(d.NetworkObjectId); w.WriteValueSafe(0); w.WriteValueSafe(20); w.WriteValueSafe(0f); w.WriteValueSafe(true);
            Assert.True(Host.Network.CustomMessagingManager.Deliver("jdoe.tidewater.dredger.bite", 0, w.ToArray()));
            Assert.Equal(80, p.health);
            Object.DestroyImmediate(d.gameObject);
        });
    }
}

/// <summary>The rules the Dredger's jobs rest on. Leash: 0 Buried, 1 Free, 2 Homing, 3 Stranded.</summary>
public class DredgerRulesTests
{
    [Theory]
    [InlineData(0, 1.0f, 1.2f, true, 1)]    // buried wakes in swimmable water that stays
    [InlineData(0, 3.0f, 1.1f, true, 0)]    // ... but not while it is leaving
    [InlineData(3, 1.0f, 0.0f, false, 0)]   // stranded digs in once swimmable again
    [InlineData(1, 0.5f, 0.5f, false, 3)]   // too shallow away from the den: stranded
    [InlineData(1, 2.0f, 1.1f, false, 2)]   // shallow ahead: home
    [InlineData(1, 2.0f, 1.1f, true, 0)]    // ... or, at the den, buried
    [InlineData(2, 2.0f, 1.4f, false, 2)]   // homing holds until 1.5 m ahead
    [InlineData(2, 2.0f, 1.5f, false, 1)]
    [InlineData(2, 0.5f, 0.5f, true, 0)]    // home: buried, not stranded
    [InlineData(1, 2.0f, 1.2f, false, 1)]    // deep enough ahead: free
    public void LeashFollowsTheDepthNowAndAhead(int cur, float here, float soon, bool atDen, int next)
        => Assert.Equal((Leash)next, DredgerRules.NextLeash((Leash)cur, here, soon, atDen));

    [Theory]
    [InlineData(1, 10f, 22f, false, -1f, 1, true)]     // a footstep carries half its range
    [InlineData(1, 12f, 22f, false, -1f, 1, false)]
    [InlineData(1, 1f, 22f, false, 0f, 1, false)]      // a footstep out of the water
    [InlineData(5, 1f, 6f, false, 0.5f, 1, true)]      // a splash just above the surface
    [InlineData(2, 1f, 20f, false, -1.4f, 1, false)]   // a voice with the head out
    [InlineData(0, 6f, 10f, true, -1f, 1, false)]      // a wall halves the reach
    [InlineData(0, 5f, 20f, false, -1f, 2, false)]     // homing hears 4 m
    [InlineData(0, 1f, 20f, false, -1f, 0, false)]     // buried is deaf
    public void HearsNoisesInTheWaterWithinTheirReach(int kind, float d, float range, bool wall, float y, int leash, bool heard)
        => Assert.Equal(heard, DredgerRules.Hears((NoiseKind)kind, d, range, wall, y, 0f, (Leash)leash, true));

    [Fact]
    public void DrawPullsOnlyInItsConeAndInDeepWater()
    {
        DredgerRules.Pull(0f, 3.5f, 0f, 0f, 0f, 1f, 2f, out var vx, out var vz);
        Assert.Equal((0f, -1.26f), (vx, (float)System.Math.Round(vz, 2)));
        DredgerRules.Pull(3.5f, 0f, 0f, 0f, 0f, 1f, 2f, out vx, out vz);
        Assert.Equal((0f, 0f), (vx, vz));
        DredgerRules.Pull(0f, 3.5f, 0f, 0f, 0f, 1f, 0.9f, out vx, out vz);
        Assert.Equal((0f, 0f), (vx, vz));
    }

    [Theory]
    [InlineData(0.5f, true, 1f, 0.4f)]    // breathing from a tank: the tank pays
    [InlineData(0f, true, 0.75f, 0f)]     // an empty tank: the held breath pays
    [InlineData(0.5f, false, 0.75f, 0.5f)]
    public void BiteCostsBreathFromTheTankOrTheDrowningTimer(float air, bool fromTank, float timer, float airLeft)
    {
        DredgerRules.Breath(1f, air, 100f, fromTank, 3f, out var t, out var a);
        Assert.Equal((timer, airLeft), (t, a));
    }

    [Fact]
    public void HitsCountDoubleOnAStrandedDredger()
        => Assert.Equal((2, 4, 0), (DredgerRules.HitDamage(2, false), DredgerRules.HitDamage(2, true), DredgerRules.HitDamage(-1, false)));

    [Fact]
    public void ABiteWaitsTenSecondsPerPlayer()
    {
        var clock = new BiteClock();
        clock.Bit(0, 0.0);
        Assert.Equal((false, true, true), (clock.CanBite(0, 9.9), clock.CanBite(1, 5.0), clock.CanBite(0, 10.0)));
    }
}
