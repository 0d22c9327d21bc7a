// Small working replacement for the LethalLib mod: network prefabs (handed to the stand-in NetworkManager), shop items and enemies, kept in public lists.
using System.Collections.Generic;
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
            spawnableEnemies.Add(new SpawnableEnemy { enemy = enemy, spawnType = spawnType, levelRarities = levelRarities ?? new Dictionary<Levels.LevelTypes, int>(),
                customLevelRarities = customLevelRarities ?? new Dictionary<string, int>(), terminalNode = infoNode, infoKeyword = infoKeyword });
        }
    }

    public static class Levels
    {
        [System.Flags] public enum LevelTypes { None = 1, Vanilla = 2, Modded = 4, All = ~0 }
    }
}
