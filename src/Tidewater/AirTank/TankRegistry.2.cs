using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using ReservedItemSlotCore.Data;
using Unity.Netcode;
using UnityEngine;

namespace Tidewater.AirTank
{
    /// <summary>
    /// The air tank: its assets, the reserved slot it is worn in, its network
    /// prefab and its shop entry.
    /// </summary>
    internal static class TankRegistry
    {
        internal const string ItemName = "Air tank";
        internal const string SlotName = "airtank";
        private static GameObject _model;
        private static readonly string[] Templates =
        {
            "Jetpack",
            "Boombox",
            "Extension ladder",
            "Flashlight",
        };

        internal static Sprite Icon;
        internal static AudioClip Inhale;
        internal static AudioClip Exhale;
        internal static AudioClip Sputter;
        internal static AudioClip Refill;
        internal static AudioClip Low;
        internal static GameObject Prefab;
        internal static Item Item;
        internal static ReservedItemSlotData Slot;

        private static GameObject _container;
        private static bool _shop;

        /// <summary>
        /// The model, the icon and every sound the item makes, from the
        /// resources the mod ships with.
        /// </summary>
        internal static void Load()
        {
            try
            {
                using (Stream s = Res("tidewater_airtank"))
                {
                    // A missing resource gives a null stream, which is treated the same as a
                    // bundle that fails to load.
                    AssetBundle b = s != null ? AssetBundle.LoadFromStream(s) : null;
                    // Without the bundle there is no model, and building the prefab later gives up
                    // with its own error.
                    if (b == null) { Plugin.Log.LogError("Tidewater: the air tank bundle is missing."); return; }
                    _model = b.LoadAsset<GameObject>("AirTankModel");
                }

                using (Stream s = Res("airtank_icon.png"))
                {
                    if (s != null)
                    {
                        MemoryStream ms = new MemoryStream();
                        s.CopyTo(ms);
                        // The 2x2 size is only a placeholder; loading the image resizes the
                        // texture to the image.
                        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "AirTankIcon" };
                        if (t.LoadImage(ms.ToArray()))
                        {
                            Icon = Sprite.Create(
                                t,
                                new Rect(0f, 0f, t.width, t.height),
                                new Vector2(0.5f, 0.5f));
                        }
                    }
                }

                Inhale = Sound.Wav("tank_inhale.wav");
                Exhale = Sound.Wav("tank_exhale.wav");
                Sputter = Sound.Wav("tank_sputter.wav");
                Refill = Sound.Wav("tank_refill.wav");
                Low = Sound.Wav("tank_low.wav");

                Plugin.Log.LogInfo($"Tidewater: air tank assets: model {_model != null}, icon {Icon != null}, "
                    + $"sounds {Inhale != null}/{Exhale != null}/{Sputter != null}/{Refill != null}/{Low != null}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Tidewater: air tank assets failed to load: " + e);
            }
        }

        private static Stream Res(string name)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("Tidewater.AirTank." + name);
        }

        /// <summary>
        /// The reserved slot the tank is worn in, with its bone, position and
        /// rotation from the config.
        /// </summary>
        internal static void RegisterSlot()
        {
            // Other reserved slots are ordered by this priority, which comes from the config.
            Slot = ReservedItemSlotData.CreateReservedItemSlotData(SlotName, Plugin.TankSlotPriority.Value, 0);
            Slot.AddItemToReservedItemSlot(new ReservedItemData(
                ItemName,
                ReservedItemSlotCore.Data.PlayerBone.Spine1,
                Plugin.TankWornPosition.Value,
                Plugin.TankWornRotation.Value));
            Plugin.Log.LogInfo($"Tidewater: air tank slot \"{Slot.slotName}\" registered "
                + $"(priority {Slot.slotPriority}).");
        }

        internal static void BuildPrefab()
        {
            // Both startup hooks can reach here, so a second call returns early and the prefab is
            // never registered twice.
            if (Prefab != null) return;

            if (_model == null)
            {
                Plugin.Log.LogError("Tidewater: no air tank model, so no air tank.");
                return;
            }

            NetworkManager mgr = NetworkManager.Singleton;
            if (mgr == null) { Plugin.Log.LogError("Tidewater: no NetworkManager for the air tank."); return; }

            List<GrabbableObject> all = mgr.NetworkConfig.Prefabs.Prefabs
                .Select(p => p.Prefab == null ? null : p.Prefab.GetComponent<GrabbableObject>())
                .Where(g => g != null && g.itemProperties != null)
                .ToList();

            // Templates are tried in list order, so the first one the game has wins; with none of
            // them present, any non-scrap item will do.
            GrabbableObject template = Templates
                .Select(n => all.FirstOrDefault(g => g.itemProperties.itemName == n))
                .FirstOrDefault(g => g != null)
                ?? all.FirstOrDefault(g => !g.itemProperties.isScrap);
            if (template == null)
            {
                Plugin.Log.LogError("Tidewater: no vanilla item to base the air tank on.");
                return;
            }

            // The hold pose is borrowed from the boombox where the game has one.
            GrabbableObject hold = all.FirstOrDefault(g => g.itemProperties.itemName == "Boombox") ?? template;

            // The prefab lives under an inactive, hidden container that survives scene loads, so
            // it never wakes in the scene and stays available as a network prefab.
            _container = new GameObject("Tidewater.AirTank.Prefabs");
            _container.SetActive(false);
            _container.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_container);

            GameObject root = new GameObject("TidewaterAirTank");
            root.transform.SetParent(_container.transform, false);
            root.layer = template.gameObject.layer;
            root.tag = template.gameObject.tag;
            NetworkObject net = root.AddComponent<NetworkObject>();
            // The id is written straight into the private field because it must match on every
            // machine; a hash that differs between host and client stops the spawned tank from
            // resolving there.
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(net, StableHash("zenlebex.lethalcompany.tidewater.AirTank"));

            AudioSource a = template.GetComponent<AudioSource>();
            AudioSource src = root.AddComponent<AudioSource>();
            src.playOnAwake = false;
            if (a != null)
            {
                src.outputAudioMixerGroup = a.outputAudioMixerGroup;
                src.spatialBlend = a.spatialBlend;
                src.rolloffMode = a.rolloffMode;
                src.minDistance = a.minDistance;
                src.maxDistance = a.maxDistance;
                src.dopplerLevel = a.dopplerLevel;
                src.volume = a.volume;
                // A custom rolloff curve is only used when copied too, so it is taken across only
                // in that mode.
                if (a.rolloffMode == AudioRolloffMode.Custom) src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, a.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }

            GameObject model = UnityEngine.Object.Instantiate(_model, root.transform, false);
            model.name = "Model";
            Transform[] tree = model.GetComponentsInChildren<Transform>(true);
            // Every child of the model takes the root's layer so it renders and collides like the
            // template item.
            for (int i = 0; i < tree.Length; i++) tree[i].gameObject.layer = root.layer;

            BoxCollider body = root.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, -0.02f, 0f);
            body.size = new Vector3(0.30f, 0.80f, 0.30f);
            Collider rc = template.GetComponent<Collider>();
            // The collider follows the template's trigger setting so the tank is grabbed and
            // dropped the same way.
            body.isTrigger = rc != null && rc.isTrigger;

            ScanNodeProperties sn = template.GetComponentInChildren<ScanNodeProperties>(true);
            if (sn != null)
            {
                // The scan node is cloned from the template, then given the tank's own text with
                // no scrap value.
                ScanNodeProperties his = UnityEngine.Object.Instantiate(sn.gameObject, root.transform, false).GetComponent<ScanNodeProperties>();
                his.transform.localPosition = Vector3.zero;
                his.headerText = ItemName;
                his.subText = "Breathe under water";
                his.scrapValue = 0;
                his.nodeType = 0;
            }

            // A copy of the template's item record, made a shop item rather
            // than scrap.
            Item proto = template.itemProperties;
            // The record is copied, not edited in place, so the template item keeps its own
            // settings.
            Item = UnityEngine.Object.Instantiate(proto);
            Item.name = "TidewaterAirTankItem";
            Item.itemName = ItemName;
            if (Icon != null) Item.itemIcon = Icon;
            Item.spawnPrefab = root;
            Item.isScrap = false;
            // Shop items carry no scrap value, so both bounds are zero.
            Item.maxValue = Item.minValue = 0;
            Item.creditsWorth = Plugin.TankPrice.Value;
            Item.highestSalePercentage = 80;
            Item.twoHanded = false;
            Item.twoHandedAnimation = false;
            Item.grabAnim = hold.itemProperties.grabAnim;
            Item.positionOffset = hold.itemProperties.positionOffset;
            Item.rotationOffset = hold.itemProperties.rotationOffset;
            // Air is kept as the item's battery charge, so the tank drains and recharges like any
            // battery item.
            Item.requiresBattery = true; // the air the cylinder holds
            // The battery usage is the number of seconds of air a full tank gives, taken from the
            // config.
            Item.batteryUsage = Plugin.TankSeconds.Value;
            Item.itemIsTrigger = false;
            Item.automaticallySetUsingPower = false;
            Item.isConductiveMetal = true;
            Item.isDefensiveWeapon = false;
            Item.holdButtonUse = false;
            Item.syncUseFunction = false;
            Item.saveItemVariable = false;
            Item.canBeGrabbedBeforeGameStart = true;
            Item.meshVariants = new Mesh[0];
            Item.materialVariants = new Material[0];
            Item.spawnPositionTypes = new List<ItemGroup>();
            Item.toolTips = new string[0];
            Item.verticalOffset = 0.4f;
            Item.restingRotation = Vector3.zero;
            Item.weight = 1.1142857f;
            Item.dropSFX = proto.dropSFX;
            Item.grabSFX = proto.grabSFX;
            Item.pocketSFX = proto.pocketSFX;

            TankItem gob = root.AddComponent<TankItem>();
            gob.itemProperties = Item;
            // A new tank starts full: a charge of 1 is a whole tank.
            gob.insertedBattery = new Battery(false, 1f);
            gob.grabbable = true;
            gob.grabbableToEnemies = true;
            gob.isInFactory = false;
            gob.scrapValue = 0;
            gob.mainObjectRenderer = model.GetComponentInChildren<MeshRenderer>();

            Prefab = root;
            mgr.AddNetworkPrefab(root);

            RegisterShop();

            Plugin.Log.LogInfo($"Tidewater: air tank built from \"{proto.itemName}\""
                + $" (hold pose from \"{hold.itemProperties.itemName}\").");
        }

        /// <summary>
        /// Registers the tank as a shop item, with its terminal info page.
        /// </summary>
        private static void RegisterShop()
        {
            // Registering the shop item twice would list the tank twice, so this runs at most
            // once.
            if (_shop) return;

            TerminalNode info = ScriptableObject.CreateInstance<TerminalNode>();
            info.name = "TidewaterAirTankInfo";
            info.clearPreviousText = true;
            info.displayText =
                "AIR TANK\n\n"
                + "A diving cylinder on a backplate and harness. It goes on your back in its own slot and "
                + $"breathes for you whenever your head is under water: {Plugin.TankSeconds.Value:0} seconds of air, "
                + "and your own breath is still there when it runs dry.\n\n"
                + "It refills by itself on the ship, or at once at the charging station.\n\n";

            Items.RegisterShopItem(Item, null, null, info, Plugin.TankPrice.Value);
            _shop = true;
        }

        /// <summary>
        /// Sets the price on the item and on the terminal's buyable copies of it.
        /// </summary>
        internal static void ApplyPrice(int price)
        {
            // A zero or negative price is ignored, as is a call made before the item is built.
            if (Item == null || price <= 0) return;

            Item.creditsWorth = price;

            Terminal t = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (t?.buyableItemsList == null) return;

            // The terminal holds its own buyable copies, so each is matched by name and given the
            // new price.
            foreach (Item i in t.buyableItemsList)
            {
                if (i != null && i.itemName == Item.itemName) i.creditsWorth = price;
            }
        }

        /// <summary>
        /// A fixed hash of the prefab name, so the network object id is the
        /// same on every machine.
        /// </summary>
        private static uint StableHash(string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                // The first four bytes of the digest become the id, so the same name always gives
                // the same id.
                return BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0);
            }
        }
    }

    /// <summary>
    /// Builds the air tank prefab once the game is up, from whichever of the
    /// two hooks runs first.
    /// </summary>
    [HarmonyPatch]
    internal static class TankRegistryPatches
    {
        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        [HarmonyPostfix]
        private static void GameNetworkManagerStart()
        {
            Build("GameNetworkManager.Start");
        }

        [HarmonyPatch(typeof(MenuManager), "Start")]
        [HarmonyPostfix]
        private static void MenuManagerStart()
        {
            Build("MenuManager.Start");
        }

        private static void Build(string from)
        {
            // Whichever hook runs first builds the prefab; the later one finds it already there.
            if (TankRegistry.Prefab != null) return;

            try
            {
                TankRegistry.BuildPrefab();
            }
            catch (Exception e)
            {
                // A failed build is only logged, so the game goes on without the tank.
                Plugin.Log.LogError($"Tidewater: building the air tank failed ({from}): {e}");
            }
        }
    }
}
