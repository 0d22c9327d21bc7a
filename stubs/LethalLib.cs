// Small working replacement for the LethalLib mod: network prefabs (handed to the stand-in NetworkManager), shop items and enemies, kept in public lists and handed to the terminal when it starts.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> Prefabs = new List<GameObject>();
        static GameObject _holder;

        // A NetworkManager made later gets every prefab registered so far.
        static NetworkPrefabs() { NetworkManager.OnInstantiated += m => { foreach (var p in Prefabs) if (p != null) m.AddNetworkPrefab(p); }; }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null || Prefabs.Contains(prefab)) return;
            Prefabs.Add(prefab);
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.AddNetworkPrefab(prefab);
        }

        // A new prefab with a NetworkObject, kept under a hidden inactive holder so it never wakes itself.
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (_holder == null)
            {
                _holder = new GameObject("LethalLibNetworkPrefabs") { hideFlags = HideFlags.HideAndDontSave };
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }
            var go = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
            go.transform.SetParent(_holder.transform, false);
            go.AddComponent<NetworkObject>().GlobalObjectIdHash = (uint)name.GetHashCode();
            RegisterNetworkPrefab(go);
            return go;
        }
    }

    public static class Items
    {
        public class ShopItem
        {
            public Item item;
            public TerminalNode buyNode1, buyNode2, itemInfo;
            public int price;
        }
        public static readonly List<ShopItem> shopItems = new List<ShopItem>();

        public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1)
        {
            TerminalHook.Patch();
            if (price >= 0) shopItem.creditsWorth = price;
            shopItems.Add(new ShopItem { item = shopItem, buyNode1 = buyNode1, buyNode2 = buyNode2, itemInfo = itemInfo, price = shopItem.creditsWorth });
        }
    }

    public static class Enemies
    {
        public enum SpawnType { Default, Daytime, Outside }
        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public SpawnType spawnType;
            public Dictionary<Levels.LevelTypes, int> levelRarities;
            public Dictionary<string, int> customLevelRarities;
            public TerminalNode terminalNode;
            public TerminalKeyword infoKeyword;
        }
        public static readonly List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        public static void RegisterEnemy(EnemyType enemy, SpawnType spawnType, Dictionary<Levels.LevelTypes, int> levelRarities = null,
            Dictionary<string, int> customLevelRarities = null, TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            TerminalHook.Patch();
            spawnableEnemies.Add(new SpawnableEnemy { enemy = enemy, spawnType = spawnType, levelRarities = levelRarities ?? new Dictionary<Levels.LevelTypes, int>(),
                customLevelRarities = customLevelRarities ?? new Dictionary<string, int>(), terminalNode = infoNode, infoKeyword = infoKeyword });
        }
    }

    // Patched in at the first registration, before Terminal.Start: the example builds GameNetworkManager (whose Start registers the
    // air tank) in the ship scene, after the terminal's Awake; and the plug-in's own Start postfix reads the scan ids set here.
    // The shop items join the buyable list; each enemy's file joins the enemy files once, its index the file's id, which the
    // enemy prefab's scan node takes; the file's keyword joins the keywords.
    static class TerminalHook
    {
        static Harmony _harmony;

        internal static void Patch()
        {
            if (_harmony != null) return;
            _harmony = new Harmony("LethalLib");
            _harmony.Patch(AccessTools.Method(typeof(Terminal), "Start"), prefix: new HarmonyMethod(typeof(TerminalHook), nameof(Start)));
        }

        static void Start(Terminal __instance)
        {
            foreach (var s in Items.shopItems)
                if (!__instance.buyableItemsList.Contains(s.item)) __instance.buyableItemsList = __instance.buyableItemsList.Append(s.item).ToArray();
            var list = __instance.terminalNodes;
            foreach (var e in Enemies.spawnableEnemies)
            {
                if (e.terminalNode == null) continue;
                if (!list.enemyFiles.Contains(e.terminalNode)) { e.terminalNode.creatureFileID = list.enemyFiles.Count; list.enemyFiles.Add(e.terminalNode); }
                if (e.infoKeyword != null && !list.allKeywords.Contains(e.infoKeyword)) list.allKeywords = list.allKeywords.Append(e.infoKeyword).ToArray();
                var scan = e.enemy.enemyPrefab != null ? e.enemy.enemyPrefab.GetComponentInChildren<ScanNodeProperties>(true) : null;
                if (scan != null) scan.creatureScanID = e.terminalNode.creatureFileID;
            }
        }
    }

    public static class Levels
    {
        [System.Flags] public enum LevelTypes { None = 1, Vanilla = 2, Modded = 4, All = ~0 }
    }
}
