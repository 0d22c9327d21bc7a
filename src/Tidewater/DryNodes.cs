/*
 * Runs after GetOutsideAINodes, on Tidewater levels only, and replaces the round's dry and water
 * node arrays using a line of datum plus high water (at least 2.1000001) plus 0.3. _doneFor and
 * Dry remember the node array last handled and its dry count, so repeat calls skip work until
 * either changes.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Tidewater
{
    /// <summary>On Tidewater, splits the outside AI nodes into dry and wet by the day's tide line,
    /// each sorted by distance from the ship.</summary>
    [HarmonyPatch(typeof(RoundManager), "GetOutsideAINodes")]
    internal static class DryNodes
    {
        private static GameObject[] _doneFor;
        internal static int Dry, Wet;
        internal static float Line;

        internal static bool OnTidewater()
        {
            var c = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
            return c != null && c.sceneName != null && c.sceneName.StartsWith("Tidewater");
        }

        [HarmonyPostfix]
        static void Postfix(RoundManager __instance)
        {
            var rm = __instance;
            if (!OnTidewater() || rm.outsideAINodes == null || rm.outsideAINodes.Length == 0 || rm.outsideAINodes[0] == null) return;
            // Skips when this node array was already split and the dry array still has the count
            // set here.
            if (_doneFor == rm.outsideAINodes && rm.outsideAIDryNodes != null && rm.outsideAIDryNodes.Length == Dry) return;
            float high = Mathf.Max(2.1000001f, Tide.Today.Valid ? Tide.HighWater(Tide.Today) : 0f);
            Line = Water.Datum + high + 0.3f;
        
            var ship = StartOfRound.Instance.shipLandingPosition.position;
            var dry = rm.outsideAINodes.Where(n => n != null && n.transform.position.y >= Line)
                .OrderBy(n => Vector3.Distance(n.transform.position, ship)).ToArray();
            var wet = rm.outsideAINodes
                .Where(n => n != null && n.transform.position.y < Line)
                .OrderBy(n => Vector3.Distance(n.transform.position, ship)).ToArray();
            _doneFor = rm.outsideAINodes;

            // With no dry node the vanilla arrays stay, and Dry takes their length, so the check
            // above still skips later calls.
            if (dry.Length == 0)
            {
                Plugin.Log.LogWarning($"Tidewater: no outside AI node above the tide line (y {Line:F1}); leaving vanilla nodes");
                Dry = rm.outsideAIDryNodes?.Length ?? 0;
                return;
            }
            rm.outsideAIDryNodes = dry;
            // The unordered arrays get separate copies in the same sorted order.
            rm.outsideAIDryNodesUnordered = dry.ToArray();
            rm.outsideAIWaterNodes = wet;
            rm.outsideAIWaterNodesUnordered = wet.ToArray();
            Dry = dry.Length; Wet = wet.Length;
            Plugin.Log.LogInfo($"Tidewater: outside AI nodes above the tide line (y {Line:F1}): {Dry} dry, {Wet} wet");
        }
    }
}
