// Small working replacement for the ReservedItemSlotCore mod: reserved slots with their items, the unlocked slots, and each player's reserved items and bones.
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;

namespace ReservedItemSlotCore.Data
{
    public enum PlayerBone { None, Head, Neck, Spine0, Spine1, Spine2, Spine3, Back, Hips, LeftHand, RightHand, LeftThigh, RightThigh }

    public class ReservedItemData
    {
        public string itemName;
        public PlayerBone holsteredParentBone;
        public Vector3 holsteredPositionOffset, holsteredRotationOffset;
        public ReservedItemData(string itemName, PlayerBone holsteredParentBone = PlayerBone.None, Vector3 holsteredPositionOffset = default, Vector3 holsteredRotationOffset = default)
        {
            this.itemName = itemName; this.holsteredParentBone = holsteredParentBone;
            this.holsteredPositionOffset = holsteredPositionOffset; this.holsteredRotationOffset = holsteredRotationOffset;
        }
    }

    public class ReservedItemSlotData
    {
        // Every slot created, by name.
        public static readonly Dictionary<string, ReservedItemSlotData> allSlots = new Dictionary<string, ReservedItemSlotData>();
        public string slotName;
        public int slotPriority, purchasePrice;
        public readonly Dictionary<string, ReservedItemData> reservedItemData = new Dictionary<string, ReservedItemData>();

        // A slot without a price is unlocked at once.
        public static ReservedItemSlotData CreateReservedItemSlotData(string slotName, int slotPriority = 20, int purchasePrice = 0)
        {
            var s = new ReservedItemSlotData { slotName = slotName, slotPriority = slotPriority, purchasePrice = purchasePrice };
            allSlots[slotName] = s;
            if (purchasePrice <= 0) SessionManager.UnlockReservedItemSlot(s);
            return s;
        }
        public ReservedItemData AddItemToReservedItemSlot(ReservedItemData itemData) { reservedItemData[itemData.itemName] = itemData; return itemData; }
    }

    public class BoneMap
    {
        public readonly Dictionary<PlayerBone, Transform> bones = new Dictionary<PlayerBone, Transform>();
        public Transform GetBone(PlayerBone bone) => bones.TryGetValue(bone, out var t) ? t : null;
    }

    // One per player; the host makes it and puts items in slots with SetReservedItem.
    public class ReservedPlayerData
    {
        public static readonly Dictionary<PlayerControllerB, ReservedPlayerData> allPlayerData = new Dictionary<PlayerControllerB, ReservedPlayerData>();
        public readonly PlayerControllerB playerController;
        public readonly BoneMap boneMap = new BoneMap();
        public readonly Dictionary<ReservedItemSlotData, GrabbableObject> reservedItems = new Dictionary<ReservedItemSlotData, GrabbableObject>();
        public GrabbableObject grabbingReservedItem;

        public ReservedPlayerData(PlayerControllerB playerController)
        {
            this.playerController = playerController;
            allPlayerData[playerController] = this;
        }
        public bool isLocalPlayer => playerController != null && GameNetworkManager.Instance != null && playerController == GameNetworkManager.Instance.localPlayerController;
        public GrabbableObject currentlySelectedItem => playerController != null ? playerController.currentlyHeldObjectServer : null;
        public GrabbableObject GetReservedItem(ReservedItemSlotData slot) => slot != null && reservedItems.TryGetValue(slot, out var g) && g != null ? g : null;
        public bool IsItemInReservedItemSlot(GrabbableObject item) => item != null && reservedItems.ContainsValue(item);
        public void SetReservedItem(ReservedItemSlotData slot, GrabbableObject item) { if (item == null) reservedItems.Remove(slot); else reservedItems[slot] = item; }
    }
}

namespace ReservedItemSlotCore
{
    using ReservedItemSlotCore.Data;

    public static class SessionManager
    {
        public static readonly List<ReservedItemSlotData> unlockedReservedItemSlots = new List<ReservedItemSlotData>();
        public static void UnlockReservedItemSlot(ReservedItemSlotData slot) { if (slot != null && !unlockedReservedItemSlots.Contains(slot)) unlockedReservedItemSlots.Add(slot); }
        public static bool TryGetUnlockedItemSlotData(string itemSlotName, out ReservedItemSlotData itemSlotData)
        {
            itemSlotData = unlockedReservedItemSlots.Find(s => s.slotName == itemSlotName);
            return itemSlotData != null;
        }
    }
}

namespace ReservedItemSlotCore.Config
{
    public static class ConfigSettings
    {
        public static ConfigEntry<bool> showReservedItemsHolstered =
            new ConfigFile("ReservedItemSlotCore.cfg", false).Bind("Client-side", "ShowReservedItemsHolstered", true, "Show reserved items on the players that hold them.");
    }
}

namespace ReservedItemSlotCore.API
{
    // The namespace the plug-in imports; nothing in it is called.
    public static class ReservedItemSlotAPI { }
}
