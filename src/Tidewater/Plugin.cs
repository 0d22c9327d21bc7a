/*
 * The BepInEx entry point that sets up the mod, followed by a hidden runner and a terminal patch.
 * Awake binds the config entries, warms sounds and ripples, loads the air tank and the Dredger,
 * applies every Harmony patch in the assembly, and hooks scene loads so water is built in the
 * mod's scenes. The Runner component ticks shared systems twice a second. On the host it also
 * picks the day's tide once per day, from a salt stored with the save, and broadcasts it. The
 * terminal patch adds a "tides" keyword whose text is rebuilt from today's tide each time it is
 * opened.
 */
using System;
using System.Linq;
using HarmonyLib;
using Tidewater.AirTank;
using ReservedItemSlotCore.API;
using ReservedItemSlotCore.Data;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Tidewater
{
    /// <summary>
    /// BepInEx does not load this plugin unless both hard dependencies are present.
    /// </summary>
    [BepInPlugin(Guid, "Tidewater", "0.3.2")]
    [BepInDependency("FlipMods.ReservedItemSlotCore", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same id serves as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "zenlebex.lethalcompany.tidewater";
        internal static ManualLogSource Log;

        internal static ConfigEntry<float> TideRange, KingTideChance, SeaLevelOffset, HeavyItemWeight, DriftSpeed;
        internal static ConfigEntry<bool> FloodInterior, ItemsFloat, ItemsDrift, SwimAssist, TideWarnings, LowWaterScrap,
            ChannelThreat;
        internal static ConfigEntry<int> LowWaterSites, EelBite;

        internal static ConfigEntry<int> TankPrice, TankSlotPriority;
        internal static ConfigEntry<float> TankSeconds, TankRefillSeconds;
        internal static ConfigEntry<Vector3> TankWornPosition, TankWornRotation;

        internal static ConfigEntry<int> DredgerHP, DredgerBite;
        internal static ConfigEntry<float> DredgerBreathCost, DredgerInsideChance;
        internal static ConfigEntry<bool> DredgerInside, DredgerSea, DredgerKillable, DredgerHearsTanks, Snowfall;
        /// <summary>The Christmas layer; its word travels in the day message.</summary>
        internal static HolidayShared.Holiday Xmas;
        /// <summary>The folder that holds Tidewater.dll.</summary>
        internal static string Folder;

        private void Awake()
        {
            // Log is assigned before anything else so that the rest of Awake can write to it.
            Log = Logger;
            Sea.WarmRipples();
            Sound.WarmClips();
            TideRange = Config.Bind("Tide", "TideRange", 1f, "Multiplies the daily tide range (host).");
            KingTideChance = Config.Bind("Tide", "KingTideChance", 0.10f, "Chance a day has a king tide reaching +3 m (host).");
            FloodInterior = Config.Bind("Tide", "FloodInterior", true, "Flood the lower interior floors with the tide.");
            ItemsFloat = Config.Bind("Items", "ItemsFloat", true, "Dropped items under the waterline float up (host).");
            ItemsDrift = Config.Bind("Items", "ItemsDrift", true, "Floating items drift with the tide (host).");
            HeavyItemWeight = Config.Bind("Items", "HeavyItemWeight", 40f, "Items this heavy (lb) or heavier sink and stay put (host).");
            DriftSpeed = Config.Bind("Items", "DriftSpeed", 0.2f, "How fast floating items drift, m/s (host).");
            LowWaterScrap = Config.Bind("Items", "LowWaterScrap", true,
                "Wrecks and tide pools low on the mudflats, with better scrap, reachable around low water (host).");
            LowWaterSites = Config.Bind("Items", "LowWaterSites", 4, "How many low-water wrecks and tide pools (host).");
            ChannelThreat = Config.Bind("Players", "ChannelThreat", true,
                "The channel eel: around high water it bites swimmers in the deep channel to the Culvert exit (host).");
            EelBite = Config.Bind("Players", "EelBite", 30, "Damage of one eel bite (host).");
            SwimAssist = Config.Bind("Players", "SwimAssist", true, "In deep water hold Jump to rise slowly; let go to sink slowly (each player).");
            TideWarnings = Config.Bind("Players", "TideWarnings", true, "Foghorn and HUD line before the tide reaches the dock and when it turns (each player).");
            SeaLevelOffset = Config.Bind("Debug", "SeaLevelOffset", 0f, "Raises every water level by this many metres (testing).");

            TankPrice = Config.Bind("Air tank", "Price", 80, "Store price of the air tank (host; sent to joining players).");
            TankSeconds = Config.Bind("Air tank", "Air seconds", 120f,
                "Seconds of air in a full tank, used only while your head is under water.");
            TankRefillSeconds = Config.Bind("Air tank", "Refill seconds", 15f, "Seconds to fill an empty tank while you're inside the ship.");
            TankSlotPriority = Config.Bind("Air tank", "Slot priority", -21,
                "ReservedItemSlotCore priority of the back slot. Negative = on the left of the screen; positive stacks it with the other reserved slots on the right. Must match on every player.");
            // The defaults for the worn offset and rotation come from TankFit, so the config file
            // starts out matching the built-in fit.
            TankWornPosition = Config.Bind("Air tank", "Worn position", TankFit.Position,
                "Offset of the tank from the chest bone (spine.003), in its axes, metres.");
            TankWornRotation = Config.Bind("Air tank", "Worn rotation", TankFit.Rotation,
                "Rotation of the tank from the chest bone (spine.003), Euler degrees.");

            DredgerInside = Config.Bind("Dredger", "DredgerInside", true, "A Dredger in a culvert silt trap inside on some days (host).");
            DredgerInsideChance = Config.Bind("Dredger", "DredgerInsideChance", 0.35f, "Chance of the culvert Dredger on a day, 0 to 1 (host).");
            DredgerSea = Config.Bind("Dredger", "DredgerSea", true, "A Dredger in the deep channel every day, in place of the eel (host).");
            DredgerKillable = Config.Bind("Dredger", "DredgerKillable", true, "The Dredger can be killed (host).");
            DredgerHearsTanks = Config.Bind("Dredger", "DredgerHearsTanks", true, "The Dredger hears an air tank's regulator within 8 m (host).");
            DredgerBite = Config.Bind("Dredger", "DredgerBite", 30, "Damage of one Dredger bite (host).");
            DredgerBreathCost = Config.Bind("Dredger", "DredgerBreathCost", 3f, "Seconds of breath one Dredger bite costs (host).");
            DredgerHP = Config.Bind("Dredger", "DredgerHP", 6, "Dredger health; a shovel hit does 1 (host).");
            Snowfall = Config.Bind("Holiday", "Snowfall", true, "Light snow round you outdoors on Tidewater while Christmas is on (each player).");
            // Net.Broadcast is handed over as a delegate, so the holiday layer can push its state
            // out through the same day message.
            Xmas = new HolidayShared.Holiday(Config, Logger, "Tidewater", Net.Broadcast);
            Folder = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

            TankRegistry.Load();
            TankRegistry.RegisterSlot();
            Dredger.DredgerPrefab.Load();
            // The menu hooks are registered only when the menu plugin is loaded, which keeps that
            // plugin optional.
            if (Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid)) MenuHooks.Register();

            // PatchAll applies every Harmony patch class in this assembly, TerminalPatch included.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            SceneManager.sceneLoaded += OnSceneLoaded;

            // DontDestroyOnLoad keeps the runner alive across scene changes. HideAndDontSave keeps
            // it out of the hierarchy and out of saved scenes.
            var go = new GameObject("TidewaterRunner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();
            go.AddComponent<TankLocal>();
            go.AddComponent<TankFx>();
            Log.LogInfo("Tidewater loaded");
        }

        /// <summary>
        /// The match is a prefix, so every scene whose name begins with "Tidewater" counts.
        /// </summary>
        internal static bool IsTidewaterScene(Scene s) => s.name.StartsWith("Tidewater");

        private static void OnSceneLoaded(Scene s, LoadSceneMode mode)
        {
            // This runs on each load of a matching scene, so water is attempted again every time
            // such a scene loads.
            if (IsTidewaterScene(s)) Water.TryCreate(s);
        }
    }

    /// Everything off the key events: the daily pick.
    internal class Runner : MonoBehaviour
    {
        /// <summary>
        /// This is the unscaled time of the next tick, so a changed timeScale does not slow or
        /// speed the ticks.
        /// </summary>
        private float next;

        private void Update()
        {
            // The throttle limits work to two ticks a second. For example, a frame at 10.0 s runs
            // and sets next to 10.5, and frames before 10.5 return here.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;
            // These ticks run on every peer. Only the tide pick below is limited to the host.
            Net.Tick();
            TideClock.Tick();
            Xmas.Tick();
            Dredger.DredgerSpawn.Tick();
            if (!Net.IsHost) return;

            var start = StartOfRound.Instance;
            if (start == null || start.gameStats == null) return;
            int day = start.gameStats.daysSpent;
            // The tide is picked once per value of daysSpent, and again only after the day count
            // changes.
            if (Tide.Today.Valid && Tide.Today.Day == day) return;

            Tide.Today = Tide.Pick(Salt(), day, Plugin.TideRange.Value, Plugin.KingTideChance.Value);
            Plugin.Log.LogInfo(
                $"Tidewater: day {day} tide: high {Tide.Clock(Tide.Today.HighMinute)} ({Tide.HighWater(Tide.Today):+0.0;-0.0} m), low {Tide.LowWater(Tide.Today):+0.0;-0.0} m{(Tide.Today.King ? ", KING TIDE" : "")}");
            // The broadcast follows the pick, so clients receive the new day's tide at once.
            Net.Broadcast();
        }

        /// Our own per-save salt, so mods that reseed UnityEngine.Random per day
        /// (MidnightEvents) can't make every save draw the same tide.
        private static int Salt()
        {
            // When there is no save file name, the salt falls back to 1, so every such session
            // draws from the same salt.
            var file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            if (string.IsNullOrEmpty(file)) return 1;
            try
            {
                // Zero is the load default, meaning no salt has been stored for this save yet.
                int s = ES3.Load("TidewaterSalt", file, 0);
                // Next excludes its upper bound, so the salt lies between 1 and int.MaxValue minus
                // 1 and is never the "missing" value 0. Saving it keeps each save's tides stable
                // across sessions.
                if (s == 0) { s = new System.Random().Next(1, 0x7fffffff); ES3.Save("TidewaterSalt", s, file); }
                return s;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Tidewater: salt: {e.Message}"); return 1; }
        }
    }

    /// ship terminal's "tides": today's table, the way its weather forecast works.
    /// The keyword lives on terminalNodes, not terminalKeywords, so it is added there.
    [HarmonyPatch(typeof(Terminal))]
    internal static class TerminalPatch
    {
        /// <summary>
        /// This one node is kept statically, so LoadNewNode can recognise it by reference.
        /// </summary>
        private static TerminalNode _node;

        [HarmonyPostfix]
        [HarmonyPatch("Awake")]
        private static void Awake(Terminal __instance)
        {
            var list = __instance.terminalNodes;
            if (list == null || list.allKeywords == null) return;
            // If a "tides" keyword already exists, nothing is added, which avoids a duplicate
            // entry.
            if (list.allKeywords.Any(k => k != null && k.word == "tides")) return;

            _node = ScriptableObject.CreateInstance<TerminalNode>();
            _node.name = "TidewaterTides";
            _node.clearPreviousText = true;
            _node.maxCharactersToType = 25;
            // The text starts empty and is filled in only when the node is shown.
            _node.displayText = "";

            var key = ScriptableObject.CreateInstance<TerminalKeyword>();
            key.name = "Tides";
            key.word = "tides";
            key.isVerb = false;
            // With the node set as the special keyword result, typing the word opens the node
            // directly.
            key.specialKeywordResult = _node;

            // Arrays cannot grow, so a new array is built with the keyword appended.
            list.allKeywords = list.allKeywords.Append(key).ToArray();
        }

        [HarmonyPrefix]
        [HarmonyPatch("LoadNewNode")]
        private static void LoadNewNode(TerminalNode node)
        {
            // As a prefix, this rewrites the text before the game displays the node, so the table
            // always reflects Tide.Today at the moment it is requested.
            if (node != null && node == _node) node.displayText = Tide.Table(Tide.Today);
        }
    }
}
