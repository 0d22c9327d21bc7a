/*
 * Adds two things to the game's rounds. First, a pair of RoundManager patches: one spawns extra
 * low-water scrap after normal scrap spawning, and one appends that scrap to the value-sync arrays
 * before they go to clients. Second, the host finds light loose items that sit under the water
 * surface, bobs them just below it, drifts them with the tide and an along-shore wander, and
 * settles them when the water drops or a Dredger spits them out. The host broadcasts floater
 * positions in batches, and clients ease their copies toward the received targets. Tick must run
 * each frame, and Clear resets all shared state between rounds.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Tidewater;

[HarmonyPatch(typeof(RoundManager))]
internal static class FlatsScrapPatch
{
    [HarmonyPostfix, HarmonyPatch("SpawnScrapInLevel")]
    static void AfterScrap()
    {
        // Exceptions are logged and swallowed so a failure here does not propagate out of the
        // patched scrap spawn.
        try { Flats.HostSpawn(); }
        catch (System.Exception e) { Plugin.Log.LogError("Tidewater: low-water scrap: " + e); }
    }

    // The host reports spawned scrap to clients as (netobject, value) pairs, so anything spawned
    // after `spawnedScrap` is built never reaches clients. Append to both arrays before the Rpc
    // is called.
    [HarmonyPrefix, HarmonyPatch("SyncScrapValuesClientRpc")]
    static void BeforeSync(RoundManager __instance,
        ref NetworkObjectReference[] spawnedScrap, ref int[] allScrapValue)
    {
        if (!__instance.IsServer || Flats.Spawned.Count == 0 || spawnedScrap == null || allScrapValue == null) return;
        // Only entries whose network object still exists and is spawned are sent, since clients
        // could not resolve a reference to anything else.
        var mine = Flats.Spawned.Where(s => s.Item1 != null && s.Item1.IsSpawned).ToList();
        if (mine.Count == 0) return;
        ulong first = mine[0].Item1.NetworkObjectId;
        // If the first of our objects is already in the array, the arrays were extended earlier,
        // so they are not appended twice. Only that first id is checked.
        foreach (var r in spawnedScrap) if (r.NetworkObjectId == first) return;
        // Both arrays are appended from the same list in the same order, which keeps each
        // reference at the same index as its value.
        spawnedScrap = spawnedScrap.Concat(mine.Select(s => new NetworkObjectReference(s.Item1))).ToArray();
        allScrapValue = allScrapValue.Concat(mine.Select(s => s.Item2)).ToArray();
        Plugin.Log.LogInfo($"Tidewater: {mine.Count} low-water scrap added to the scrap value sync");
    }
}

internal static class Floaters
{
    // What is drifting and what has finished: host-side state only.
    internal static readonly System.Collections.Generic.Dictionary<ulong, Floater> Floating = new();
    /// <summary>
    /// Settled counts every SettleHere call, including calls on clients and calls for items that
    /// turned out to be held and stayed put. Snags counts each floater newly caught on the pile.
    /// </summary>
    internal static int Settled, Snags;

    internal class Floater
    {
        public GrabbableObject Item;   // resolved on the host, where these live
        public Vector3 Pos;            // world position of the item
        public Vector3 Dir;            // heading once drifting sideways
        /// <summary>
        /// A random offset of 0 to about 2π radians, so the bobbing sine and the Perlin wander rows
        /// differ from item to item.
        /// </summary>
        public float Phase;
        /// <summary>
        /// True while within 0.3 m of the bob target. Only surfaced items drift.
        /// </summary>
        public bool Surfaced;
        public bool Snagged;           // caught on the driftwood pile, no longer drifting
    }

    // Clients' view: target the host's positions are easing towards.
    internal static readonly System.Collections.Generic.Dictionary<ulong, (Vector3 pos, float at)> Targets = new();

    /// <summary>
    /// The scene is rescanned at most once a second. Items appearing between scans are picked up on
    /// the next scan.
    /// </summary>
    private static float _nextScan;
    private static GrabbableObject[] _all = new GrabbableObject[0];
    private static float _nextSend;
    /// <summary>
    /// Clear resets these, and FindBounds resets them when it finds nothing, so the search is
    /// retried on a later tick.
    /// </summary>
    private static bool _haveBounds; private static Rect _bounds;
    private const float SendEvery = 0.25f;

    internal static bool IsFloating(ulong id) => Net.IsHost ? Floating.ContainsKey(id) : Targets.ContainsKey(id);
    /// <summary>
    /// Floating is only filled on the host, so on clients this is always false.
    /// </summary>
    internal static bool IsSnagged(ulong id) => Floating.TryGetValue(id, out var f) && f.Snagged;

    internal static void Clear()
    {
        Floating.Clear(); Targets.Clear(); _all = new GrabbableObject[0];
        _haveBounds = false; Settled = 0; Snags = 0;
    }

    internal static void Tick(float dt)
    {
        // With the option off, neither the host nor the client does any floating work.
        if (!Plugin.ItemsFloat.Value) return;
        if (Net.IsHost) HostTick(dt);
        else ClientTick(dt);
    }

    // Light things drift; a bell does not.
    private static float HeavyWeight => 1f + Plugin.HeavyItemWeight.Value / 105f;

    private static bool Eligible(GrabbableObject g)
    {
        if (g == null || !g.gameObject.activeInHierarchy || g.NetworkObject == null || !g.NetworkObject.IsSpawned) return false;
        if (g.isHeld || g.isHeldByEnemy || g.isPocketed || g.parentObject != null || !g.grabbable) return false;
        if (g.isInShipRoom || g.isInElevator || g.itemProperties == null) return false;
        // For example, with HeavyItemWeight at 21 the threshold is 1.2, so an item whose weight is
        // 1.2 or more never floats.
        if (g.itemProperties.weight >= HeavyWeight) return false;
        if (g is LungProp lp && lp.isLungDocked) return false;
        if (Flats.Anchored.Contains(g.NetworkObjectId)) return false;
        return true;
    }

    private static void HostTick(float dt)
    {
        if (Time.time >= _nextScan) { _nextScan = Time.time + 1f; _all = Object.FindObjectsOfType<GrabbableObject>(); }
        if (!_haveBounds) FindBounds();
        float now = Tide.HeightNow();
        // The height change over the next five game minutes. Drift turns it into the offshore
        // strength.
        float slope = Tide.HeightAtMinute(Tide.Today, NowMinute() + 5f) - now;   // + falling, - rising

        foreach (var g in _all)
        {
            // A fallTime below 1 means the item is still falling, so it is left to gravity.
            if (!Eligible(g) || g.fallTime < 1f || Floating.ContainsKey(g.NetworkObjectId)) continue;
            float surface = Water.SurfaceFor(g.isInFactory);
            // An item only starts floating once it is at least 0.15 m under the surface.
            if (float.IsNaN(surface) || g.transform.position.y > surface - 0.15f) continue;
            var f = new Floater { Item = g, Pos = g.transform.position, Phase = Random.value * 6.28f };
            float az = Random.value * 360f;
            f.Dir = Quaternion.Euler(0, az, 0) * Vector3.forward;
            Floating[g.NetworkObjectId] = f;
            Plugin.Log.LogInfo($"Tidewater: {g.itemProperties.itemName} floats off " +
                $"({(g.isInFactory ? "inside" : "outside")}, {surface - g.transform.position.y:F1} m under)");
        }

        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
        // Removals are collected and applied after the loop because a Dictionary cannot be changed
        // while it is being enumerated. Items in `done` are simply dropped, while items in `sunk`
        // are settled and announced to clients.
        List<ulong> done = null, sunk = null;
        foreach (var kv in Floating)
        {
            var f = kv.Value; var g = f.Item;
            if (!Eligible(g) || g.fallTime < 1f) { (done ??= new()).Add(kv.Key); continue; }   // someone took it
            float surface = Water.SurfaceFor(g.isInFactory);
            if (float.IsNaN(surface)) { (sunk ??= new()).Add(kv.Key); continue; }

            // the item's own ground under it (or nothing within 80 m), before anything else moves it
            float land = f.Pos.y - 80f;
            // The ray starts 0.3 m above the item so it does not begin inside the floor.
            if (Physics.Raycast(f.Pos + Vector3.up * 0.3f, Vector3.down, out var dh, 80f, mask, QueryTriggerInteraction.Ignore))
                land = dh.point.y;
            // For example, with water at 1.1 and ground at 1.0, 1.1 is below 1.2, so the item
            // settles.
            if (surface < land + 0.2f) { (sunk ??= new()).Add(kv.Key); continue; }   // water has dropped below it

            // The target sits 5 cm under the surface and swings ±6 cm on a sine of about 1.7
            // rad/s.
            float target = surface - 0.05f + 0.06f * Mathf.Sin(Time.time * 1.7f + f.Phase);
            // An upward cast from the ground to the target finds any ceiling. The target is then
            // kept 0.3 m below that ceiling, but never lower than 0.1 m above the ground.
            if (Physics.Raycast(new Vector3(f.Pos.x, land + 0.2f, f.Pos.z), Vector3.up,
                                out var up, Mathf.Max(0.1f, target - land), mask, QueryTriggerInteraction.Ignore))
                target = Mathf.Max(land + 0.1f, up.point.y - 0.3f);
            // The height moves at most 1.5 m per second toward the target.
            f.Pos.y = Mathf.MoveTowards(f.Pos.y, Mathf.Max(target, land + 0.1f), 1.5f * dt);
            f.Surfaced = Mathf.Abs(f.Pos.y - target) < 0.3f;

            if (f.Surfaced && Plugin.ItemsDrift.Value) Drift(f, g.isInFactory, slope, dt, mask, surface);
            // Drawn into a Dredger's mouth, it is spat out and settles there.
            if (Dredger.DredgerAI.PullItem(ref f.Pos, g.isInFactory, dt, out var spat)) { f.Pos = spat; (sunk ??= new()).Add(kv.Key); continue; }

            Apply(g, f.Pos);
        }
        if (done != null) foreach (var k in done) Floating.Remove(k);
        if (sunk != null)
            foreach (var k in sunk)
            {
                // Items that have been destroyed are only removed, with no settle sent.
                var f = Floating[k]; Floating.Remove(k);
                if (f.Item == null) continue;
                SettleHere(f.Item, f.Pos);
                Net.SendSettle(k, f.Pos);
            }

        if (Time.time >= _nextSend && Floating.Count > 0)
        {
            _nextSend = Time.time + SendEvery;
            // Every floater is sent, snagged ones included, so clients keep receiving their
            // bobbing height.
            Net.SendFloats(Floating.Select(kv => (kv.Key, kv.Value.Pos)).ToList());
        }
    }

    // One element of the surface current: a fixed compass direction plus the along-shore wander.
    // Factory water has no definite seaward, so inside it only the wander remains.
    private static readonly Vector3 Seaward = Vector3.forward;   // +Z

    private static void Drift(Floater f, bool inside, float slope, float dt, int mask, float surface)
    {
        float speed = Plugin.DriftSpeed.Value;
        Vector3 dir;
        if (inside)
        {
            // Perlin noise lies in 0..1, so the turn is at most ±30° per second.
            float wander = (Mathf.PerlinNoise(Time.time * 0.2f, f.Phase) - 0.5f) * 60f * dt;   // slow curve
            f.Dir = Quaternion.Euler(0, wander, 0) * f.Dir;
            dir = f.Dir;
        }
        else
        {
            // Outside, a snagged item stops drifting for good but keeps bobbing.
            if (f.Snagged) return;
            if (DriftPile.Touching(f.Pos)) { f.Snagged = true; Snags++;
                Plugin.Log.LogInfo($"Tidewater: {f.Item.itemProperties?.itemName} snags on the driftwood pile at {f.Pos}"); return; }
            // For example, a slope of -0.15 gives an offshore strength of 0.5. The value is
            // clamped to ±1.
            float offshore = Mathf.Clamp(-slope / 0.3f, -1f, 1f);   // stronger while the tide is rising
            Vector3 along = Quaternion.Euler(0, 90f, 0) * Seaward *
                           (Mathf.PerlinNoise(Time.time * 0.1f, f.Phase) - 0.5f) * 0.6f;   // along-shore current
            dir = Seaward * offshore + along;
            // Inside CatchRadius the pull toward the centre grows from 0.6 to 2.2 times the
            // onshore strength as the item nears the centre. Outside it, the item only gets a 0.35
            // nudge along X toward the pile.
            if (offshore < -0.1f && DriftPile.Built)   // onshore: wood heads for wood
            {
                Vector3 toward = DriftPile.Centre - f.Pos; toward.y = 0;
                float d = toward.magnitude;
                if (d > 0.5f)
                    dir += d < DriftPile.CatchRadius ? toward / d * (-offshore) * (0.6f + 1.6f * (1f - d / DriftPile.CatchRadius))
                                   : new Vector3(Mathf.Sign(toward.x), 0, 0) * (-offshore) * 0.35f;
            }
            // 0.04 is a horizontal strength of 0.2.
            if (dir.sqrMagnitude < 0.04f) return;   // nothing to go with
        }
        dir.y = 0;
        if (dir.sqrMagnitude < 1e-4f) return;
        dir.Normalize();

        float step = speed * dt;
        Vector3 origin = f.Pos + Vector3.up * 0.15f;
        // The cast reaches 0.3 m past this frame's step, so walls are met before they are touched.
        if (Physics.SphereCast(origin, 0.25f, dir, out var hit, step + 0.3f, mask, QueryTriggerInteraction.Ignore))
        {
            Vector3 slide = Vector3.ProjectOnPlane(dir, hit.normal); slide.y = 0;
            // The item slides along the hit surface. If the slide is too small or also blocked, it
            // takes a heading 90–270° away and does not move this frame.
            if (slide.sqrMagnitude < 0.01f || Physics.SphereCast(origin, 0.25f, slide.normalized, out _, step + 0.3f, mask, QueryTriggerInteraction.Ignore))
            { f.Dir = Quaternion.Euler(0, 90f + Random.value * 180f, 0) * dir; return; }   // boxed in: head off another way
            dir = slide.normalized;
            if (inside) f.Dir = dir;
        }
        Vector3 np = f.Pos + dir * step;
        // Ground within 0.1 m of the surface counts as too shallow. Factory floaters reverse,
        // while outside floaters just hold still this frame.
        if (Physics.Raycast(np + Vector3.up * 0.3f, Vector3.down, out var gh, 80f, mask, QueryTriggerInteraction.Ignore))
            if (gh.point.y > surface - 0.1f) { if (inside) f.Dir = -f.Dir; return; }   // shallow: turn back
        if (!inside && _haveBounds)   // do not carry it past the map walls
        {
            // A Rect's y range holds the world z range here.
            np.x = Mathf.Clamp(np.x, _bounds.xMin, _bounds.xMax);
            np.z = Mathf.Clamp(np.z, _bounds.yMin, _bounds.yMax);
        }
        // Only the horizontal position changes here. Height stays under the bobbing logic in
        // HostTick.
        f.Pos = new Vector3(np.x, f.Pos.y, np.z);
    }

    // Where the island is: the BoundsWalls ring on moons that have one, else the outside nodes
    // expanded.
    private static void FindBounds()
    {
        // This is set first to avoid repeat searches, and reset below if neither source yields an
        // area.
        _haveBounds = true;
        var walls = GameObject.Find("BoundsWalls");
        Bounds b = default; bool any = false;
        if (walls != null)
            foreach (var c in walls.GetComponentsInChildren<Collider>(true))
            {
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
        // The wall ring is shrunk 4 m inward on each side.
        if (any) { _bounds = Rect.MinMaxRect(b.min.x + 4f, b.min.z + 4f, b.max.x - 4f, b.max.z - 4f); return; }
        var nodes = RoundManager.Instance != null ? RoundManager.Instance.outsideAINodes : null;
        if (nodes == null || nodes.Length == 0) { _haveBounds = false; return; }
        float minX = nodes.Min(n => n.transform.position.x), maxX = nodes.Max(n => n.transform.position.x);
        float minZ = nodes.Min(n => n.transform.position.z), maxZ = nodes.Max(n => n.transform.position.z);
        // The outside nodes' extent is grown by 10 m on each side, since items can lie past the
        // outermost node.
        _bounds = Rect.MinMaxRect(minX - 10f, minZ - 10f, maxX + 10f, maxZ + 10f);
    }

    private static float NowMinute()
    {
        var tod = TimeOfDay.Instance;
        // When there is no TimeOfDay, minute 360 is used.
        return tod != null ? Tide.MinuteOf(tod.normalizedTimeOfDay, tod.numberOfHours) : 360f;
    }

    // The floor target is parent-relative, so convert the world position into the parent's space.
    private static void Apply(GrabbableObject g, Vector3 world)
    {
        g.targetFloorPosition = g.transform.parent != null ? g.transform.parent.InverseTransformPoint(world) : world;
    }

    // Put a floater at its last position and let FallToGround carry it down to the bottom.
    internal static void SettleHere(GrabbableObject g, Vector3 world)
    {
        Settled++;
        // Held or parented items are counted but left where they are.
        if (g.isHeld || g.isHeldByEnemy || g.parentObject != null) return;
        g.transform.position = world;
        // This is read after the world position is set, so it is the same point in local space.
        g.startFallingPosition = g.transform.localPosition;
        g.FallToGround(false, false, default);
        Plugin.Log.LogInfo($"Tidewater: {g.itemProperties?.itemName} settles from {world}");
    }

    internal static GrabbableObject Find(ulong id)
    {
        var nm = NetworkManager.Singleton;
        // The item is looked up by id in Netcode's spawned-object table. Null is returned when it
        // is not there.
        return nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var nob) && nob != null
            ? nob.GetComponent<GrabbableObject>() : null;
    }

    internal static void OnFloats(List<(ulong id, Vector3 pos)> batch)
    {
        float now = Time.time;
        // Each target is stamped with the time it arrived. ClientTick drops it after 3 s without
        // an update.
        foreach (var (id, pos) in batch) Targets[id] = (pos, now);
    }

    internal static void OnSettle(ulong id, Vector3 pos)
    {
        Targets.Remove(id);
        var g = Find(id);
        if (g != null) SettleHere(g, pos);
    }

    private static void ClientTick(float dt)
    {
        if (Targets.Count == 0) return;
        List<ulong> stale = null;
        // This easing does not depend on frame rate. At 60 fps, where dt is about 0.0167, each
        // frame covers about 15% of the remaining gap.
        float ease = 1f - Mathf.Exp(-10f * dt);
        foreach (var kv in Targets)
        {
            var g = Find(kv.Key);
            // Targets are dropped for items that have vanished, are held or parented, or have had
            // no update for 3 s.
            if (g == null || g.isHeld || g.isHeldByEnemy || g.parentObject != null || Time.time - kv.Value.at > 3f)
            { (stale ??= new()).Add(kv.Key); continue; }
            if (g.fallTime < 1f) continue;   // mid-air spawn: gravity's turn, not ours
            Apply(g, Vector3.Lerp(g.transform.position, kv.Value.pos, ease));
        }
        if (stale != null) foreach (var k in stale) Targets.Remove(k);
    }
}
