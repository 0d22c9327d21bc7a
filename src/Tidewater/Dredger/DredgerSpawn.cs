using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Tidewater.Dredger;

/// <summary>
/// Placing the Dredgers, once per map seed, when the game begins spawning enemies.
/// </summary>
[HarmonyPatch]
internal static class DredgerSpawn
{
    /// <summary>
    /// int.MinValue marks no seed handled yet. A second call for the same seed places nothing.
    /// </summary>
    private static int _seed = int.MinValue;
    private static bool _seaPending;
    internal static string Info = "";

    [HarmonyPrefix]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.BeginEnemySpawning))]
    private static void BeginEnemySpawning(RoundManager __instance)
    {
        // Only the server places the Dredgers.
        if (!__instance.IsServer || Water.Current == null || DredgerPrefab.InsideType == null)
        {
            return;
        }

        var sor = StartOfRound.Instance;
        if (sor == null || _seed == sor.randomMapSeed)
        {
            return;
        }

        // The seed is recorded before placing, so a failure below is not retried on the same map.
        _seed = sor.randomMapSeed;
        _seaPending = false;

        try
        {
            List<Vector3> ponds = SiltTraps();
            bool roll = DredgerRules.InsideRoll(sor.randomMapSeed, Plugin.DredgerInsideChance.Value);
            DredgerRules.Plan(
                Plugin.DredgerInside.Value, Plugin.FloodInterior.Value, ponds.Count > 0, roll,
                Plugin.DredgerSea.Value, true,
                out bool inside, out bool sea);

            Info = $"silt traps {ponds.Count}, roll {roll}: inside {inside}, sea {sea}";
            Plugin.Log.LogInfo("Tidewater: Dredger plan: " + Info);

            if (inside)
            {
                // It lives at one of the silt trap ponds.
                var r = new System.Random(sor.randomMapSeed + 911);
                Vector3 at = ponds[r.Next(ponds.Count)];
                Spawn(__instance, DredgerPrefab.InsideType, at, (float)r.NextDouble() * 360f);

                // Its power level is added to the round's enemy power, so the game's budget counts
                // it.
                __instance.currentEnemyPower += DredgerPrefab.InsideType.PowerLevel;
                __instance.currentEnemyPowerNoDeaths += DredgerPrefab.InsideType.PowerLevel;
            }

            if (sea)
            {
                // The sea one waits for the channel to be built; Tick retries it.
                _seaPending = true;
                // The power is reserved now. TrySea gives it back if no channel turns up.
                __instance.currentOutsideEnemyPower += DredgerPrefab.SeaType.PowerLevel;
                __instance.currentOutsideEnemyPowerNoDeaths += DredgerPrefab.SeaType.PowerLevel;
                TrySea();
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Tidewater: placing the Dredgers failed: " + ex);
        }
    }

    internal static void Tick()
    {
        if (_seaPending && Net.IsHost)
        {
            TrySea();
        }
    }

    private static void TrySea()
    {
        var rm = RoundManager.Instance;
        if (rm == null || Water.Current == null)
        {
            // With no round or water there is nothing to place into, so retrying stops.
            _seaPending = false;
            return;
        }

        if (!Channel.Built)
        {
            // It stays pending, and each Tick calls again until the channel is built.
            return;
        }

        _seaPending = false;

        if (Channel.Cells == 0)
        {
            rm.currentOutsideEnemyPower -= DredgerPrefab.SeaType.PowerLevel;
            rm.currentOutsideEnemyPowerNoDeaths -= DredgerPrefab.SeaType.PowerLevel;
            Plugin.Log.LogWarning("Tidewater: no deep channel, so no sea Dredger.");
            return;
        }

        // Facing away from the culvert, out over the channel.
        Vector3? pipe = Channel.Culvert();
        Vector3 den = Channel.Den;
        // Atan2(x, z) gives the yaw from +Z in degrees. With no culvert it faces 0.
        float yaw = pipe != null
            ? Mathf.Atan2(den.x - pipe.Value.x, den.z - pipe.Value.z) * Mathf.Rad2Deg
            : 0f;
        Spawn(rm, DredgerPrefab.SeaType, den, yaw);
    }

    private static void Spawn(RoundManager rm, EnemyType type, Vector3 den, float yaw)
    {
        den.y -= 0.15f;

        rm.SpawnEnemyGameObject(den, yaw, -1, type);

        // Counted as spawned, so the game does not spawn another of it this round.
        type.numberSpawned++;

        Plugin.Log.LogInfo($"Tidewater: {type.enemyName} placed at its den {den}");
    }

    /// <summary>
    /// The silt trap ponds in the scene: top-level silt trap objects, one per position,
    /// each placed at its largest gravel collider and dropped onto the floor below it.
    /// </summary>
    private static List<Vector3> SiltTraps()
    {
        var found = new List<Vector3>();
        var pivots = new List<Vector3>();
        // With no StartOfRound the ray hits every layer.
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;

        foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
        {
            if (!t.name.StartsWith("PW_K_SiltTrap"))
            {
                continue;
            }

            // Loose and nested silt trap pieces are skipped, so each trap counts once.
            if (t.parent == null || t.parent.name.StartsWith("PW_K_SiltTrap"))
            {
                continue;
            }

            // A trap within 1 m of one already found is the same pond.
            if (pivots.Exists(p => (p - t.position).sqrMagnitude < 1f))
            {
                continue;
            }

            // The pond is the largest gravel collider, not the parent's transform.
            Vector3 at = t.position;
            // If no gravel collider has an area, the trap's own position stays.
            float best = 0f;
            foreach (Collider col in t.GetComponentsInChildren<Collider>())
            {
                if (col.isTrigger || !col.CompareTag("Gravel"))
                {
                    continue;
                }

                float area = col.bounds.size.x * col.bounds.size.z;
                if (area > best)
                {
                    best = area;
                    at = col.bounds.center;
                }
            }

            // And its floor, not just its XZ.
            if (Physics.Raycast(at + (Vector3.up * 1.5f), Vector3.down, out RaycastHit floor, 5f, mask, QueryTriggerInteraction.Ignore))
            {
                at = floor.point;
            }

            found.Add(at);
            pivots.Add(t.position);
        }

        return found;
    }
}
