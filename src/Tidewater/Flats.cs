using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Tidewater;

/// <summary>
/// Low-water wrecks and tide pools: the host picks sites low on the mudflats after the game's
/// scrap spawn, puts better scrap at each and tells the clients where the sites are; every
/// machine shows a plain marker for each site.
/// </summary>
internal class Flats : MonoBehaviour
{
    /// <summary>Kind 0 is a wreck, 1 a tide pool. 17 bytes on the wire.</summary>
    internal struct Site { public byte Kind; public Vector3 At; public float Yaw; }

    public static Flats Current;
    /// <summary>The host's spawned flats scrap and its value, for the scrap value sync.</summary>
    internal static readonly List<(NetworkObject, int)> Spawned = new();
    /// <summary>Flats scrap stays where it lies and does not float off with the tide.</summary>
    internal static readonly HashSet<ulong> Anchored = new();
    /// <summary>
    /// A site's ground lies above the channel bed and at most this far above the day's low water,
    /// so it stands dry only around low water.
    /// </summary>
    private const float Reach = 2f;

    public static void Create(Transform host)
    {
        var go = new GameObject("TidewaterFlats");
        go.transform.SetParent(host, false);
        Current = go.AddComponent<Flats>();
    }

    private void OnDestroy()
    {
        if (Current != this) return;
        Current = null;
        Spawned.Clear();
        Anchored.Clear();
    }

    /// <summary>Host, after the game's scrap spawn: sites, their scrap, and the message.</summary>
    internal static void HostSpawn()
    {
        Spawned.Clear();
        Anchored.Clear();
        var rm = RoundManager.Instance;
        var sor = StartOfRound.Instance;
        if (!Net.IsHost || Current == null || rm == null || sor == null || !Plugin.LowWaterScrap.Value || !Tide.Today.Valid) return;
        var rng = new System.Random(sor.randomMapSeed + 4471);
        var sites = FindSites(rng, rm, sor.collidersAndRoomMaskAndDefault, Mathf.Max(0, Plugin.LowWaterSites.Value));
        // The better half of the scrap by its top value.
        var scrap = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs
            .Select(p => p.Prefab != null ? p.Prefab.GetComponent<GrabbableObject>() : null)
            .Where(g => g != null && g.itemProperties != null && g.itemProperties.isScrap)
            .Select(g => g.itemProperties).OrderByDescending(i => i.maxValue).ToList();
        scrap = scrap.Take((scrap.Count + 1) / 2).ToList();
        foreach (var s in sites)
            if (scrap.Count > 0) SpawnScrap(scrap[rng.Next(scrap.Count)], s, rng);
        Current.Show(sites);
        Net.SendFlats(sites);
        Plugin.Log.LogInfo($"Tidewater: {sites.Count} low-water sites, {Spawned.Count} scrap worth {Spawned.Sum(s => s.Item2)}");
    }

    /// <summary>Random spots inside the outside AI nodes, on ground hit from above.</summary>
    private static List<Site> FindSites(System.Random rng, RoundManager rm, int mask, int want)
    {
        var sites = new List<Site>();
        var nodes = rm.outsideAINodes;
        if (nodes == null || nodes.Length == 0) return sites;
        float minX = nodes.Min(n => n.transform.position.x), maxX = nodes.Max(n => n.transform.position.x);
        float minZ = nodes.Min(n => n.transform.position.z), maxZ = nodes.Max(n => n.transform.position.z);
        float top = Tide.LowWater(Tide.Today) + Reach;
        for (int tries = 0; tries < want * 60 && sites.Count < want; tries++)
        {
            var p = new Vector3(minX + (float)rng.NextDouble() * (maxX - minX), 60f, minZ + (float)rng.NextDouble() * (maxZ - minZ));
            if (!Physics.Raycast(p, Vector3.down, out var hit, 200f, mask, QueryTriggerInteraction.Ignore)) continue;
            // The ground's height on the tide's own scale.
            float h = hit.point.y - Water.Datum - Net.SeaOffset;
            if (h <= Channel.ChannelBed || h > top) continue;
            // Sites keep 10 m apart.
            if (sites.Any(s => (s.At - hit.point).sqrMagnitude < 100f)) continue;
            sites.Add(new Site { Kind = (byte)rng.Next(2), At = hit.point, Yaw = (float)rng.NextDouble() * 360f });
        }
        return sites;
    }

    private static void SpawnScrap(Item item, Site s, System.Random rng)
    {
        var turn = Quaternion.Euler(0f, s.Yaw, 0f);
        // Beside the hull for a wreck, on the ground there; on the pool for a tide pool. Never inside the marker.
        var at = s.Kind == 0 ? s.At + turn * Vector3.right * 2.5f : s.At + Vector3.up * 0.05f;
        if (s.Kind == 0 && Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out var hit, 6f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) at = hit.point;
        var go = Instantiate(item.spawnPrefab, at, turn, RoundManager.Instance.spawnedScrapContainer);
        var g = go.GetComponent<GrabbableObject>();
        var no = go.GetComponent<NetworkObject>();
        if (g == null || no == null) { Destroy(go); return; }
        g.scrapValue = rng.Next(item.minValue, Mathf.Max(item.minValue, item.maxValue) + 1);
        no.Spawn();
        Spawned.Add((no, g.scrapValue));
        Anchored.Add(no.NetworkObjectId);
    }

    /// <summary>Client: the host's sites.</summary>
    internal static void OnSites(List<Site> sites)
    {
        if (Current != null) Current.Show(sites);
    }

    /// <summary>A plain marker a site: a tilted hull for a wreck, a shallow disc for a pool.</summary>
    private void Show(List<Site> sites)
    {
        foreach (Transform old in transform) Destroy(old.gameObject);
        foreach (var s in sites)
        {
            var wreck = s.Kind == 0;
            var m = GameObject.CreatePrimitive(wreck ? PrimitiveType.Cube : PrimitiveType.Cylinder);
            m.name = wreck ? "FlatsWreck" : "FlatsTidePool";
            m.transform.SetParent(transform, false);
            m.transform.position = s.At;
            m.transform.rotation = Quaternion.Euler(wreck ? 8f : 0f, s.Yaw, wreck ? 12f : 0f);
            m.transform.localScale = wreck ? new Vector3(2.2f, 1.2f, 6f) : new Vector3(3f, 0.05f, 3f);
            // A pool is walked into: the cylinder's collider would scale to a 1.5 m ball.
            if (!wreck) Destroy(m.GetComponent<Collider>());
        }
    }
}
