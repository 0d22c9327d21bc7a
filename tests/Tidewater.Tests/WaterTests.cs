/*
 * Exercises the water on the landed moon at set times around today's high water: the outside sea
 * level and the flooded interior, and swimming rise, sink and speed. It covers items floating,
 * drifting with the tide, snagging on the drift pile and settling at low water, with the messages
 * that tell clients, and it covers splashes. The rest checks the sea's look and lighting, the
 * ambient sounds, and how one interior numbers its fire exits. Clock moves to a time relative to
 * high water, Put drops a networked bell, and FloatsSentTo reads back what a client was told.
 * Tests put settings, the player and spawned objects back so the shared game stays as it was.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tidewater.Tests;

/// <summary>The water jobs on the bay: the sea, the interior, swimming, floating items, splashes, the look, the sounds, the exit ids.</summary>
[Collection("game")]
public class WaterTests
{
    static float Surface => Water.OutsideSurface;

    /// <summary>On the moon with the day's clock this many minutes from today's high water, then frames.</summary>
    static void Clock(float minutesFromHigh, float seconds = 1f)
    {
        // HighMinute - 360 is the clock value of high water, and the offset goes on top: with high
        // at 600 and -150, at is 90.
        float at = Tide.Today.HighMinute - 360f + minutesFromHigh;
        // Only the first call lands; later calls just move the clock.
        if (!StartOfRound.Instance.shipHasLanded) Game.Landed(at);
        TimeOfDay.Instance.globalTime = at;
        Frames.Run(seconds);
    }

    /// <summary>A loose bell of the ship's prefabs lying at a spot, or falling there from a point.</summary>
    static GrabbableObject Put(Vector3 at, Vector3? from = null)
    {
        // The prefab named Brassbell, taken from the network prefab list.
        var prefab = Host.Network.NetworkConfig.Prefabs.Prefabs.First(p => p.Prefab.name == "Brassbell").Prefab;
        var g = Object.Instantiate(prefab, from ?? at, Quaternion.identity).GetComponent<GrabbableObject>();
        g.gameObject.SetActive(true);
        g.GetComponent<NetworkObject>().Spawn();
        // Given a from point, the bell starts its fall there toward at, at the start of its fall
        // time.
        if (from.HasValue) { g.startFallingPosition = from.Value; g.targetFloorPosition = at; g.fallTime = 0f; }
        return g;
    }

    /// <summary>The (id, position) pairs of the floats messages sent to a client.</summary>
    static List<(ulong id, Vector3 pos)> FloatsSentTo(ulong client)
    {
        var list = new List<(ulong, Vector3)>();
        foreach (var m in Host.Network.CustomMessagingManager.Sent.Where(m => m.Name == "zenlebex.tidewater.floats" && m.To.Contains(client)))
        {
            // Each message holds an int count followed by that many pairs of id and position.
            var r = new FastBufferReader(m.Bytes, Allocator.Temp);
            r.ReadValueSafe(out int n);
            for (int i = 0; i < n; i++) { r.ReadValueSafe(out ulong id); r.ReadValueSafe(out Vector3 pos); list.Add((id, pos)); }
        }
        return list;
    }

    [Fact]
    public void SeaIsCopiedIntoTheMoonAndFollowsTheTide()
    {
        Game.Landed();
        Assert.True(GameObject.Find("TidewaterWater").scene == Host.MoonScene);
        Assert.True(GameObject.Find("TideWater_Outside").GetComponentInChildren<QuicksandTrigger>().isWater);
        foreach (var minutes in new[] { -150f, 0f, 300f })
        {
            Clock(minutes);
            // The surface is the tide height plus the datum plus the sea offset, at three times
            // around high water.
            Assert.Equal(Tide.HeightNow() + Water.Datum + Net.SeaOffset, Surface, 3);
            Assert.Equal(Surface, GameObject.Find("TideWater_Outside").transform.position.y, 3);
        }
        // The Water component goes only into the moon; a scene loaded additively gets none.
        var other = SceneManager.LoadScene("March", LoadSceneMode.Additive, null);
        Frames.Step();
        Assert.DoesNotContain(Object.FindObjectsOfType<Water>(), w => w.gameObject.scene == other);
        SceneManager.UnloadSceneAsync(other);
    }

    [Fact]
    public void InteriorWaterSitsInsideTheMainEntranceOnlyWithFloodInterior()
    {
        Host.TakeOff();
        // Turned off while in orbit, so the landing below makes no inside water.
        Plugin.FloodInterior.Value = false;
        try
        {
            Clock(-60f);
            Assert.Null(GameObject.Find("TideWater_Inside"));
            // NaN marks that there is no inside surface.
            Assert.True(float.IsNaN(Water.InsideSurface));
        }
        finally { Plugin.FloodInterior.Value = true; }
        // Once the setting is back on, one frame is enough for the inside water to appear.
        Frames.Step();
        var inside = GameObject.Find("TideWater_Inside").transform.position;
        // It sits at x 0, z -20, exactly 200 m below the outside surface.
        Assert.Equal((0f, -20f), (inside.x, inside.z));
        Assert.Equal(Surface - 200f, inside.y, 3);
        Assert.Equal(Surface - 200f, Water.InsideSurface, 3);
    }

    [Fact]
    public void DeepPlayerRisesOnJumpAndSinksSlowlyOtherwise()
    {
        Clock(-60f);
        var p = Host.Player;
        p.isInHangarShipRoom = false;
        // Off the ship and two metres under the surface, deep enough to swim.
        p.transform.position = new Vector3(-100f, Surface - 2f, 40f);
        try
        {
            Host.Jump.pressed = true;
            // Set so the test can see that jumping in water clears it.
            p.takingFallDamage = true;
            Frames.Step();
            Assert.Equal(Swim.RiseSpeed, p.fallValue);
            Assert.False(p.takingFallDamage);
            Host.Jump.pressed = false;
            Frames.Step();
            // Without jump held, the player sinks at SinkSpeed.
            Assert.Equal(-Swim.SinkSpeed, p.fallValue);
        }
        finally { Ashore(); }
    }

    /// <summary>
    /// Puts the local player back in the ship with no input, held item or grounded flag left over.
    /// </summary>
    static void Ashore()
    {
        var p = Host.Player;
        Host.Jump.pressed = false;
        p.walking = Vector3.zero; p.currentlyHeldObjectServer = null; p.thisController.isGrounded = false;
        p.transform.position = new Vector3(0f, 0f, -30f);
        p.isInHangarShipRoom = true;
        Frames.Step();
    }

    [Fact]
    public void SwimAssistLeavesShallowWaterTheBottomAndTheSettingOffAlone_AndTwoHandedItemsSlowIt()
    {
        Clock(-60f);
        var p = Host.Player;
        p.isInHangarShipRoom = false;
        try
        {
            // In each case the swim assist must leave fallValue at the 9 it was set to.
            void Untouched(float depth, bool grounded, bool assist)
            {
                p.transform.position = new Vector3(-100f, Surface - depth, 40f);
                p.thisController.isGrounded = grounded;
                Plugin.SwimAssist.Value = assist;
                p.fallValue = 9f;
                Frames.Step();
                Assert.Equal(9f, p.fallValue);
            }
            try
            {
                // 1.2 m deep counts as shallow water.
                Untouched(1.2f, false, true);
                // Standing on the bottom.
                Untouched(3f, true, true);
                // Swim assist turned off.
                Untouched(3f, false, false);
            }
            finally { Plugin.SwimAssist.Value = true; }

            p.thisController.isGrounded = false;
            var item = ScriptableObject.CreateInstance<Item>();
            p.currentlyHeldObjectServer = new GameObject("Crate").AddComponent<GrabbableObject>();
            p.currentlyHeldObjectServer.itemProperties = item;
            p.walking = new Vector3(3f, 0f, 0f);
            // One frame of walking moves the player 0.05 with a one-handed item and 0.035 with a
            // two-handed one, 70 % of the distance.
            foreach (var (twoHanded, step) in new[] { (false, 0.05f), (true, 0.035f) })
            {
                item.twoHanded = twoHanded;
                float x = p.transform.position.x;
                Frames.Step();
                Assert.Equal(step, p.transform.position.x - x, 4);
            }
        }
        finally { Ashore(); }
    }

    [Fact]
    public void DroppedItemFloatsUpAndDriftsAshoreOnARisingTide_ClientsHearOfIt()
    {
        // 150 minutes before high water, on a rising tide.
        Clock(-150f);
        Host.Network.AddRemoteClient(9);
        try
        {
            var start = new Vector3(-120f, Surface - 1f, 50f);
            var bell = Put(start);
            Frames.Run(3f);
            var at = bell.transform.position;
            Assert.True(Floaters.IsFloating(bell.NetworkObjectId));
            // Floating at the surface, from 0.2 below it to 0.1 above.
            Assert.InRange(at.y, Surface - 0.2f, Surface + 0.1f);
            // On the rising tide the bell moves toward lower z, ashore.
            Assert.True(at.z < start.z - 0.1f, $"{at} from {start}");
            // In three seconds it covers between 1.5 and 3 times DriftSpeed.
            Assert.InRange(new Vector2(at.x - start.x, at.z - start.z).magnitude, 1.5f * Plugin.DriftSpeed.Value, 3f * Plugin.DriftSpeed.Value);
            var (_, sent) = FloatsSentTo(9).Last(f => f.id == bell.NetworkObjectId);
            // The last float message sent to client 9 matches the bell to within 0.2 m.
            Assert.True((sent - at).magnitude < 0.2f);
            Object.Destroy(bell.gameObject);
        }
        finally { Host.Network.RemoveRemoteClient(9); }
    }

    [Fact]
    public void FloatersGoOutOnAFallingTide_HeavyOnesSink_SettingsStopThem_LowWaterSettlesThem()
    {
        // 150 minutes after high water, on a falling tide.
        Clock(150f);
        // Two passes: the first sets the heavy weight to 0 so the bell counts as heavy, the second
        // turns floating off; entry only marks which pass is running.
        foreach (var entry in new[] { Plugin.HeavyItemWeight, null })
        {
            float heavy = Plugin.HeavyItemWeight.Value;
            if (entry != null) Plugin.HeavyItemWeight.Value = 0f; else Plugin.ItemsFloat.Value = false;
            var other = Put(new Vector3(-170f, Surface - 1f, 40f));
            Frames.Run(1f);
            // Both settings are put back after a second of frames, before the asserts.
            Plugin.HeavyItemWeight.Value = heavy; Plugin.ItemsFloat.Value = true;
            Assert.False(Floaters.IsFloating(other.NetworkObjectId));
            // In neither pass does the bell rise from 1 m under the surface.
            Assert.Equal(Surface - 1f, other.transform.position.y, 1);
            Object.Destroy(other.gameObject);
        }

        var start = new Vector3(-150f, Surface - 1f, 40f);
        var bell = Put(start);
        Frames.Run(3f);
        // On the falling tide the bell drifts toward higher z, out to sea.
        Assert.True(bell.transform.position.z > start.z + 0.1f);
        Plugin.ItemsDrift.Value = false;
        var held = bell.transform.position;
        Frames.Run(1f);
        Plugin.ItemsDrift.Value = true;
        // With drift off, its x and z hold still.
        Assert.Equal((held.x, held.z), (bell.transform.position.x, bell.transform.position.z));

        Host.Network.AddRemoteClient(9);
        try
        {
            // 390 minutes after high water is low water: the bell stops floating and lies on the
            // bottom at -9.
            Clock(390f);
            Assert.False(Floaters.IsFloating(bell.NetworkObjectId));
            Assert.Equal(-9f, bell.transform.position.y, 2);
            // Client 9 gets a settle message whose first eight bytes are the bell's id.
            Assert.Contains(Host.Network.CustomMessagingManager.Sent, m => m.Name == "zenlebex.tidewater.settle" && m.To.Contains(9ul)
                && System.BitConverter.ToUInt64(m.Bytes, 0) == bell.NetworkObjectId);
        }
        finally { Host.Network.RemoveRemoteClient(9); Object.Destroy(bell.gameObject); }
    }

    [Fact]
    public void FloaterNearThePileHeadsForItOnARisingTideAndSnags()
    {
        // 210 minutes before high water, on a rising tide.
        Clock(-210f);
        // A pile made while the last one stands (destroyed later) builds its own logs.
        var last = DriftPile.Current;
        DriftPile.Create(last.transform.parent);
        Object.Destroy(last.gameObject);
        Frames.Run(1f);
        // The new pile has its own 16 log colliders.
        Assert.Equal(16, DriftPile.ColliderIds().Count);
        float speed = Plugin.DriftSpeed.Value;
        Plugin.DriftSpeed.Value = 2f;
        // Half a metre under the surface and 7 m from the pile's centre along z, with DriftSpeed
        // raised to 2 so it reaches the pile within five seconds.
        var bell = Put(DriftPile.Centre + new Vector3(0f, Surface - DriftPile.Centre.y - 0.5f, 7f));
        try
        {
            Frames.Run(5f);
            Assert.True(Floaters.IsSnagged(bell.NetworkObjectId));
            var at = bell.transform.position;
            Frames.Run(1f);
            // Once snagged, the bell holds its x and z.
            Assert.Equal((at.x, at.z), (bell.transform.position.x, bell.transform.position.z));
        }
        finally { Plugin.DriftSpeed.Value = speed; Object.Destroy(bell.gameObject); }
    }

    [Fact]
    public void ItemFallingIntoTheSeaSplashesWithRingsAndPopsWhenItSurfaces()
    {
        Clock(-60f);
        int splashes = Splashes.DropSplashes, pops = Splashes.Pops;
        // Dropped from 3 m above the surface toward a spot at -9.
        var bell = Put(new Vector3(-140f, -9f, 60f), new Vector3(-140f, Surface + 3f, 60f));
        Frames.Run(0.6f);
        // One splash within 0.6 s, at the height of the surface.
        Assert.Equal(splashes + 1, Splashes.DropSplashes);
        Assert.Equal(Surface, Splashes.LastSplashAt.y, 1);
        Assert.True(Splashes.LiveRings > 0);
        Frames.Run(4f);
        // One pop once the bell has come back up to the surface.
        Assert.Equal(pops + 1, Splashes.Pops);
        Object.Destroy(bell.gameObject);
    }

    [Fact]
    public void SeaLook_SurfacesShoreMarksFogCooledSunAndKitLampsByTheHour()
    {
        Clock(0f, 2f);
        var surfaces = Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name == "TideSurface").ToList();
        // Two sea surface renderers, both using the sea material.
        Assert.Equal(2, surfaces.Count);
        Assert.All(surfaces, r => Assert.Equal("TidewaterSea", r.sharedMaterial.name));
        Assert.True(Sea.Ready && Sea.GridCells > 0 && Sea.FoamQuads > 0);
        Assert.Equal("TidewaterFoam", GameObject.Find("TideFoam").GetComponent<MeshRenderer>().sharedMaterial.name);
        // 120 minutes after high water; Refresh rebuilds the shore marks, so wet and wrack quads
        // exist.
        Clock(120f, 2f);
        Sea.Refresh();
        Assert.True(Sea.WetQuads > 0 && Sea.WrackQuads > 0, $"{Sea.WetQuads} {Sea.WrackQuads}");
        // The sea fog volume is at full weight.
        Assert.Equal(1f, GameObject.Find("TidewaterSeaFog").GetComponent<Volume>().weight);

        var sun = GameObject.Find("Sun").GetComponent<Light>();
        var lamp = GameObject.Find("KitLamp_lamp_post_01").GetComponent<Light>();
        // The finally sets TestHour back to NaN, so the real hour drives the light again.
        try
        {
            // TestHour forces the hour: at 8 the sun's colour temperature is 6570 + 3200 = 9770
            // and its intensity 0.7, and the lamp is off.
            Daylight.TestHour = 8f;
            Frames.Step();
            Assert.Equal((6570f + 3200f, 0.7f), (sun.colorTemperature, sun.intensity));
            Assert.False(lamp.enabled);
            // At 22 the lamp is on at intensity 400.
            Daylight.TestHour = 22f;
            Frames.Step();
            Assert.True(lamp.enabled);
            Assert.Equal(400f, lamp.intensity);
        }
        finally { Daylight.TestHour = float.NaN; }
        // The weather sets a new distance on the local fog while on the moon; take-off gives back its own colour.
        Host.TakeOff();
        var fog = Object.FindObjectsOfType<UnityEngine.Rendering.HighDefinition.LocalVolumetricFog>().Single();
        // The albedo is read in orbit, before the landing.
        var albedo = fog.parameters.albedo;
        Clock(0f);
        // A new distance is set on the fog while on the moon.
        fog.parameters.meanFreePath = 25f;
        Frames.Run(1f);
        Host.TakeOff();
        Assert.Equal(albedo, fog.parameters.albedo);
    }

    [Fact]
    public void SurfPlaysAtTheNearestShoreGullsCallAndTheFoghornIsLoaded()
    {
        Clock(-150f, 10f);
        // The shore point nearest the camera at the current surface.
        Assert.True(Sea.NearestShore(Host.Player.gameplayCamera.transform.position, Surface, out var shore));
        var surf = GameObject.Find("TidewaterSurf").GetComponent<AudioSource>();
        Assert.True((surf.transform.position - shore).magnitude < 2f, $"{surf.transform.position} {shore}");
        Assert.True(surf.isPlaying && surf.clip == Sound.Surf && surf.volume > 0f);
        int calls = Sound.GullCalls;
        // A TestNextGull of 0 makes a gull call on the next frame.
        Sound.TestNextGull = 0f;
        Frames.Step();
        Assert.Equal(calls + 1, Sound.GullCalls);
        Assert.Contains(GameObject.Find("TidewaterGull").GetComponent<AudioSource>().OneShots, s => Sound.Gulls.Contains(s.clip));
        Assert.True(Sound.Foghorn.length > 0f);
    }

    [Fact]
    public void PumpingWorksFireExitsAreRenumberedByHeight_OtherFlowsKeepTheirs()
    {
        Game.Landed();
        // Three test exits, all with id 5, at heights -190, -205 and -225.
        var exits = new[] { -190f, -205f, -225f }.Select(y =>
        {
            var e = new GameObject("TestExit").AddComponent<EntranceTeleport>();
            e.entranceId = 5; e.transform.position = new Vector3(20f, y, 0f);
            return e;
        }).ToList();
        var flow = RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow;
        // The finally puts the flow name back to PumpingWorksFlow and destroys the test exits.
        try
        {
            flow.name = "OtherFlow";
            // Under another flow's name the ids stay at 5.
            RoundManager.Instance.SetExitIDs(Vector3.zero);
            Assert.All(exits, e => Assert.Equal(5, e.entranceId));
            flow.name = "PumpingWorksFlow";
            RoundManager.Instance.SetExitIDs(Vector3.zero);
            // Under PumpingWorksFlow they are renumbered: -190 gets 3, -205 gets 1 and -225 gets
            // 2.
            Assert.Equal(new[] { 3, 1, 2 }, exits.Select(e => e.entranceId));
        }
        finally { flow.name = "PumpingWorksFlow"; foreach (var e in exits) Object.Destroy(e.gameObject); }
    }
}
