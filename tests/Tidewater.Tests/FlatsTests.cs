using System.Linq;
using Example;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Tidewater.Tests;

[Collection("game")]
public class FlatsTests
{
    [Fact]
    public void ScrapSpawnLeavesAnchoredSitesWithSyncedValuesAndClientsBuildThem()
    {
        Game.Landed();
        // A day without a king tide, whose low water lays the flats open.
        Tide.Today = Tide.Pick(1, StartOfRound.Instance.gameStats.daysSpent, 1f, 0f);
        Host.Network.AddRemoteClient(5);
        // A map seed whose sites are wrecks and tide pools.
        var sor = StartOfRound.Instance; int seed = sor.randomMapSeed; sor.randomMapSeed = 2;
        RoundManager.Instance.SpawnScrapInLevel();
        sor.randomMapSeed = seed;
        Assert.Equal(Plugin.LowWaterSites.Value, Flats.Spawned.Count);
        var scrap = Flats.Spawned.Select(s => (g: s.Item1.GetComponent<GrabbableObject>(), value: s.Item2)).ToList();
        Assert.All(scrap, s => Assert.True(s.value > 0));
        // The next frame's value sync carries the flats scrap too.
        foreach (var s in scrap) s.g.scrapValue = 0;
        Frames.Step();
        Assert.All(scrap, s => Assert.Equal(s.value, s.g.scrapValue));
        // Under high water it stays where it lies.
        Plugin.SeaLevelOffset.Value = 6f;
        Frames.Run(3f);
        Assert.All(scrap, s => Assert.False(Floaters.IsFloating(s.g.NetworkObjectId)));
        Plugin.SeaLevelOffset.Value = 0f;
        // Each lies by its marker, inside no marker's collider (a unit box in the marker's own frame).
        foreach (var s in scrap)
        {
            var at = s.g.transform.position;
            Assert.Contains(Flats.Current.transform.Cast<Transform>(), m => Vector3.Distance(m.position, at) < 4f);
            Assert.DoesNotContain(Flats.Current.GetComponentsInChildren<Collider>(), c =>
                c.transform.InverseTransformPoint(at) is var l && Mathf.Abs(l.x) < 0.5f && Mathf.Abs(l.y) < 0.5f && Mathf.Abs(l.z) < 0.5f);
        }
        var sites = Markers();
        var sent = Host.Network.CustomMessagingManager.Sent.Last(m => m.Name == "zenlebex.tidewater.flats");
        Host.Network.RemoveRemoteClient(5);
        Game.AsClient(7, () =>
        {
            Frames.Run(1f);
            foreach (Transform m in Flats.Current.transform) Object.Destroy(m.gameObject);
            Frames.Step();
            Host.Network.CustomMessagingManager.Deliver("zenlebex.tidewater.flats", 0, sent.Bytes);
            Assert.Equal(sites, Markers());
        });
    }

    [Fact]
    public void NoSitesWithLowWaterScrapOff()
    {
        Game.Landed();
        Plugin.LowWaterScrap.Value = false;
        RoundManager.Instance.SpawnScrapInLevel();
        Plugin.LowWaterScrap.Value = true;
        Assert.Empty(Flats.Spawned);
        Assert.Empty(Flats.Anchored);
    }

    static string[] Markers() => Flats.Current.transform.Cast<Transform>().Select(t => t.name + t.position).ToArray();
}
