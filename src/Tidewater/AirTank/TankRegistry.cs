/*
 * Loads the air tank's model, icon and sounds from embedded resources, then builds a networked
 * item prefab from a vanilla item already registered with the NetworkManager, and registers the
 * new prefab with it. Load has to run first, because BuildPrefab gives up without the model. A
 * postfix on GameNetworkManager.Start starts the build, and the Prefab field keeps it from running
 * twice. Every frame, a LateUpdate prefix checks each held air tank. When TankWornRule says a
 * non-local wearer's holstered tank belongs on the back, the prefix reparents it to the back bone
 * and shows its mesh again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using ReservedItemSlotCore.Data;
using Unity.Netcode;
using UnityEngine;

namespace Tidewater.AirTank
{
    // The diving tank. It lives in its own ReservedItemSlot and, holstered, is worn on the back.
    internal static partial class TankRegistry
    {
        /// <summary>
        /// Used as the scan header and item name; ApplyPrice also matches terminal entries by this
        /// name.
        /// </summary>
        internal const string ItemName = "Air tank";
        internal const string SlotName = "airtank";

        /// <summary>
        /// Set by Load; BuildPrefab refuses to build while it is null.
        /// </summary>
        private static GameObject _model;

        internal static Sprite Icon;
        internal static AudioClip Inhale;
        internal static AudioClip Exhale;
        internal static AudioClip Sputter;
        internal static AudioClip Refill;
        internal static AudioClip Low;

        /// <summary>
        /// Non-null means the tank has been built; BuildPrefab and Build both return early on it,
        /// so the build happens once.
        /// </summary>
        internal static GameObject Prefab;
        internal static Item Item;
        internal static ReservedItemSlotData Slot;

        /// <summary>
        /// Inactive parent for the template object, so the prefab never runs in a scene;
        /// DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        private static GameObject _container;
        private static bool _shop;

        // -- assets ---------------------------------------------------------------

        internal static void Load()
        {
            // Failures are logged, not rethrown; whatever did not load stays null, and later code
            // checks for that.
            try
            {
                // Without the bundle there is no model, so the icon and sounds are not loaded
                // either.
                using (Stream stream = Res("tidewater_airtank"))
                {
                    AssetBundle bundle = stream != null ? AssetBundle.LoadFromStream(stream) : null;
                    if (bundle == null)
                    {
                        Plugin.Log.LogError("Tidewater: the air tank bundle is missing.");
                        return;
                    }
                    _model = bundle.LoadAsset<GameObject>("AirTankModel");
                }

                using (Stream stream = Res("airtank_icon.png"))
                {
                    if (stream != null)
                    {
                        // LoadImage needs a byte array, so the resource stream is copied into
                        // memory first.
                        MemoryStream m = new MemoryStream();
                        stream.CopyTo(m);
                        // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                        // image's own dimensions.
                        Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "AirTankIcon" };
                        if (ImageConversion.LoadImage(t, m.ToArray()))
                            Icon = Sprite.Create(
                                t,
                                new Rect(0f, 0f, t.width, t.height),
                                new Vector2(0.5f, 0.5f));
                    }
                }

                Inhale = Sound.Wav("tank_inhale.wav");
                Exhale = Sound.Wav("tank_exhale.wav");
                Sputter = Sound.Wav("tank_sputter.wav");
                Refill = Sound.Wav("tank_refill.wav");
                Low = Sound.Wav("tank_low.wav");

                // Logs one flag per asset, e.g. "model True, icon False, sounds
                // True/True/True/True/True".
                Plugin.Log.LogInfo("Tidewater: air tank assets: model " + (_model != null)
                    + ", icon " + (Icon != null)
                    + ", sounds " + (Inhale != null) + "/" + (Exhale != null) + "/" + (Sputter != null)
                    + "/" + (Refill != null) + "/" + (Low != null));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Tidewater: air tank assets failed to load: " + e);
            }
        }

        private static Stream Res(string name)
        {
            // Res("airtank_icon.png") looks up "Tidewater.AirTank.airtank_icon.png"; a missing
            // resource gives null, which callers check.
            return Assembly.GetExecutingAssembly().GetManifestResourceStream("Tidewater.AirTank." + name);
        }

        // -- prefab ---------------------------------------------------------------

        // Built from a vanilla item already in the game. The object has to be in the
        // NetworkManager's prefab list before the network starts, so the first hook that
        // sees the NetworkManager builds it.
        internal static void BuildPrefab()
        {
            if (Prefab != null)
                return;

            if (_model == null)
            {
                Plugin.Log.LogError("Tidewater: no air tank model, so no air tank.");
                return;
            }

            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null)
            {
                Plugin.Log.LogError("Tidewater: no NetworkManager for the air tank.");
                return;
            }

            // Collects the GrabbableObject of every registered network prefab, skipping prefabs
            // without one or without itemProperties.
            List<GrabbableObject> all = manager.NetworkConfig.Prefabs.Prefabs
                .Select(p => p.Prefab != null ? p.Prefab.GetComponent<GrabbableObject>() : null)
                .Where(g => g != null && g.itemProperties != null)
                .ToList();

            // The first name in Templates that matches an item wins, in Templates order; with no
            // match, the first non-scrap item is used.
            GrabbableObject pick = Templates.Select(n => all.FirstOrDefault(g => g.itemProperties.itemName == n))
                .FirstOrDefault(g => g != null)
                ?? all.FirstOrDefault(g => !g.itemProperties.isScrap);
            if (pick == null)
            {
                Plugin.Log.LogError("Tidewater: no vanilla item to base the air tank on.");
                return;
            }

            // Hold pose and offsets come from the Boombox when it exists, otherwise from the
            // donor.
            GrabbableObject hold = all.FirstOrDefault(g => g.itemProperties.itemName == "Boombox") ?? pick;

            _container = new GameObject("Tidewater.AirTank.Prefabs");
            _container.SetActive(false);
            _container.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_container);

            GameObject go = new GameObject("TidewaterAirTank");
            go.transform.SetParent(_container.transform, false);
            // Copying the donor's layer and tag lets the tank take part in the same raycasts and
            // checks as a vanilla item.
            go.layer = pick.gameObject.layer;
            go.tag = pick.gameObject.tag;

            NetworkObject net = go.AddComponent<NetworkObject>();
            // GlobalObjectIdHash is what Netcode uses to match this prefab across peers; it is set
            // through reflection from a hash of a fixed string.
            FieldInfo id = AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash");
            id.SetValue(net, StableHash("zenlebex.lethalcompany.tidewater.AirTank"));

            // Copies the donor's mixer group and 3D attenuation, so tank sounds are heard like a
            // vanilla item's.
            AudioSource src = pick.GetComponent<AudioSource>();
            AudioSource own = go.AddComponent<AudioSource>();
            own.playOnAwake = false;
            if (src != null)
            {
                own.outputAudioMixerGroup = src.outputAudioMixerGroup;
                own.spatialBlend = src.spatialBlend;
                own.rolloffMode = src.rolloffMode;
                own.minDistance = src.minDistance;
                own.maxDistance = src.maxDistance;
                own.dopplerLevel = src.dopplerLevel;
                own.volume = src.volume;
                // The custom rolloff curve is copied only when the donor uses one.
                if (src.rolloffMode == AudioRolloffMode.Custom)
                    own.SetCustomCurve(AudioSourceCurveType.CustomRolloff, src.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }

            // Every child of the model gets the root's layer, so the whole mesh behaves like the
            // item it sits on.
            GameObject visual = UnityEngine.Object.Instantiate(_model, go.transform, false);
            visual.name = "Model";
            foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = go.layer;

            // A 0.3 x 0.8 x 0.3 box, lowered 0.02 from centre; it is a trigger only if the donor's
            // collider is, and solid if the donor has none.
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.02f, 0f);
            box.size = new Vector3(0.3f, 0.8f, 0.3f);
            Collider donorCollider = pick.GetComponent<Collider>();
            box.isTrigger = donorCollider != null && donorCollider.isTrigger;

            // The scan node is cloned from the donor and relabelled with a value of 0; a donor
            // without one leaves the tank without one.
            ScanNodeProperties scan = pick.GetComponentInChildren<ScanNodeProperties>(true);
            if (scan != null)
            {
                ScanNodeProperties node = UnityEngine.Object.Instantiate(scan.gameObject, go.transform, false)
                    .GetComponent<ScanNodeProperties>();
                node.transform.localPosition = Vector3.zero;
                node.headerText = ItemName;
                node.subText = "Breathe under water";
                node.scrapValue = 0;
                node.nodeType = 0;
            }

            Item donor = pick.itemProperties;
            // Instantiate clones the donor's Item asset, so the edits below leave the vanilla item
            // untouched.
            Item = UnityEngine.Object.Instantiate(donor);
            Item.name = "TidewaterAirTankItem";
            Item.itemName = ItemName;
            if (Icon != null)
                Item.itemIcon = Icon;
            Item.spawnPrefab = go;
            Item.isScrap = false;
            Item.maxValue = Item.minValue = 0;
            // The price comes from config; ApplyPrice can change it later.
            Item.creditsWorth = Plugin.TankPrice.Value;
            Item.highestSalePercentage = 80;
            Item.twoHanded = false;
            Item.twoHandedAnimation = false;
            Item.grabAnim = hold.itemProperties.grabAnim;
            Item.positionOffset = hold.itemProperties.positionOffset;
            Item.rotationOffset = hold.itemProperties.rotationOffset;
            // The configured tank seconds go into batteryUsage, so the battery charge is the air
            // supply.
            Item.requiresBattery = true;
            Item.batteryUsage = Plugin.TankSeconds.Value;
            Item.itemIsTrigger = false;
            Item.automaticallySetUsingPower = false;
            Item.isConductiveMetal = true;
            Item.isDefensiveWeapon = false;
            Item.holdButtonUse = false;
            Item.syncUseFunction = false;
            Item.saveItemVariable = false;
            Item.canBeGrabbedBeforeGameStart = true;
            // Empty variants, spawn positions and tooltips replace the donor's, so none of them
            // carry over.
            Item.meshVariants = new Mesh[0];
            Item.materialVariants = new Material[0];
            Item.spawnPositionTypes = new List<ItemGroup>();
            Item.toolTips = new string[0];
            Item.verticalOffset = 0.4f;
            Item.restingRotation = Vector3.zero;
            // Weight above the base 1 is 12/105, giving about 1.114.
            Item.weight = 1f + (12f / 105f);
            Item.dropSFX = donor.dropSFX;
            Item.grabSFX = donor.grabSFX;
            Item.pocketSFX = donor.pocketSFX;

            TankItem script = go.AddComponent<TankItem>();
            script.itemProperties = Item;
            // Starts with a full, non-empty battery (charge 1).
            script.insertedBattery = new Battery(false, 1f);
            script.grabbable = true;
            script.grabbableToEnemies = true;
            script.isInFactory = false;
            script.scrapValue = 0;
            // MeshShown in TankWornFix checks this renderer.
            script.mainObjectRenderer = visual.GetComponentInChildren<MeshRenderer>();

            Prefab = go;
            manager.AddNetworkPrefab(go);

            // Runs only after Item is fully set up.
            RegisterShop();

            Plugin.Log.LogInfo("Tidewater: air tank built from \"" + donor.itemName
                + "\" (hold pose from \"" + hold.itemProperties.itemName + "\").");
        }

        // -- shop -----------------------------------------------------------------

        // Sets the tank's price on the item and on every matching entry in the terminal's
        // buyable list.
        internal static void ApplyPrice(int price)
        {
            // A tank that is not built yet, or a price of zero or less, changes nothing.
            if (Item == null || price <= 0)
                return;

            Item.creditsWorth = price;

            // With no Terminal in the scene, only the Item's own price changes.
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (terminal?.buyableItemsList == null)
                return;

            // Every entry with the tank's name is updated, including duplicates.
            foreach (Item candidate in terminal.buyableItemsList)
            {
                if (candidate != null && candidate.itemName == Item.itemName)
                    candidate.creditsWorth = price;
            }
        }
    }

    [HarmonyPatch]
    internal static partial class TankRegistryPatches
    {
        [HarmonyPatch(typeof(GameNetworkManager), "Start")]
        [HarmonyPostfix]
        private static void GameNetworkManagerStart()
        {
            Build("GameNetworkManager.Start");
        }

        /// <summary>
        /// Shared build entry point; the caller's name goes into the log if building throws.
        /// </summary>
        private static void Build(string from)
        {
            if (TankRegistry.Prefab != null)
                return;

            try
            {
                TankRegistry.BuildPrefab();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Tidewater: building the air tank failed (" + from + "): " + e);
            }
        }
    }

    // -- worn, render cull ----------------------------------------------------

    // Puts a worn air tank back on its wearer's back bone, and shows its mesh again, when it
    // has been left elsewhere or hidden while it sits in its reserved slot.
    [HarmonyPatch(typeof(GrabbableObject), "LateUpdate")]
    internal static class TankWornFix
    {
        /// <summary>
        /// Static, so after one exception Apply does nothing for any tank for the rest of the
        /// session.
        /// </summary>
        private static bool _broken;

        [HarmonyPrefix]
        private static void Prefix(GrabbableObject __instance)
        {
            // Other items pass straight through; the prefix returns void, so the original
            // LateUpdate always runs afterwards.
            if (!(__instance is TankItem tank))
                return;

            try
            {
                Apply(tank);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Tidewater: air tank worn fix failed: " + e);
                _broken = true;
            }
        }

        private static void Apply(TankItem tank)
        {
            // Only a tank held by a player, with the tank's slot data known, is considered.
            if (_broken || !tank.isHeld || tank.isHeldByEnemy || TankRegistry.Slot == null)
                return;

            // A tank with no playerHeldBy falls back to whoever has it in their item slots.
            PlayerControllerB wearer = tank.playerHeldBy != null ? tank.playerHeldBy : FindWearer(tank);
            if (wearer == null
                || !ReservedPlayerData.allPlayerData.TryGetValue(wearer, out ReservedPlayerData data))
                return;

            // Counts as in the back slot only if the tank is in a reserved slot, the tank's slot
            // is unlocked this session, and that slot holds this very tank.
            bool inBackSlot = data.IsItemInReservedItemSlot(tank)
                && ReservedItemSlotCore.SessionManager.TryGetUnlockedItemSlotData(TankRegistry.Slot.slotName, out ReservedItemSlotData slot)
                && data.GetReservedItem(slot) == tank;

            // A missing holster setting counts as shown, and wearerFound is true because the
            // wearer was checked above. The rule skips the local player's own tank, a selected
            // tank and one being grabbed out of its slot.
            if (!TankWornRule.ShouldWear(
                    ReservedItemSlotCore.Config.ConfigSettings.showReservedItemsHolstered == null
                        || ReservedItemSlotCore.Config.ConfigSettings.showReservedItemsHolstered.Value,
                    true,
                    data.isLocalPlayer,
                    inBackSlot,
                    data.currentlySelectedItem == tank,
                    BeingGrabbed(tank)))
                return;

            // If there is no back bone, nothing is moved.
            Transform back = data.boneMap.GetBone(PlayerBone.Back);
            if (back == null)
                return;

            bool shown = MeshShown(tank);
            // Acts only when the tank is off the back or hidden, so the log line below appears
            // only on a real change.
            if (!TankWornRule.NeedsFix(true, tank.parentObject == back, shown))
                return;

            // Fills in playerHeldBy when the wearer came from FindWearer.
            if (tank.playerHeldBy == null)
                tank.playerHeldBy = wearer;

            // `parentObject` is what GrabbableObject.LateUpdate follows.
            tank.parentObject = back;
            // Meshes are re-enabled only when they were hidden.
            if (!shown)
                tank.EnableItemMeshes(true);

            Plugin.Log.LogInfo("Tidewater: put " + wearer.playerUsername + "'s worn air tank back on their back.");
        }

        private static bool MeshShown(TankItem tank)
        {
            // Falls back to any child MeshRenderer, inactive ones included, when
            // mainObjectRenderer is unset.
            MeshRenderer r = tank.mainObjectRenderer != null
                ? tank.mainObjectRenderer
                : tank.GetComponentInChildren<MeshRenderer>(true);
            // With no renderer at all, the mesh counts as shown, so NeedsFix is not triggered by
            // it.
            return r == null || r.enabled;
        }

        // True while any player is grabbing this tank out of a reserved slot.
        private static bool BeingGrabbed(GrabbableObject tank)
        {
            // Null entries in the player data are skipped.
            foreach (ReservedPlayerData each in ReservedPlayerData.allPlayerData.Values)
            {
                if (each != null && each.grabbingReservedItem == tank)
                    return true;
            }
            return false;
        }

        // A fallback for a tank with no playerHeldBy: the player whose item slots hold it.
        private static PlayerControllerB FindWearer(GrabbableObject tank)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null)
                return null;

            // Null players and players without item slots are skipped; the first player holding
            // the tank is returned.
            foreach (PlayerControllerB each in round.allPlayerScripts)
            {
                if (each == null || each.ItemSlots == null)
                    continue;

                foreach (GrabbableObject held in each.ItemSlots)
                {
                    if (held == tank)
                        return each;
                }
            }
            return null;
        }
    }
}
