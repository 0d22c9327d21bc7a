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
    internal static partial class TankRegistry
    {
        private static readonly string[] Templates =
        {
            "Jetpack",
            "Boombox",
            "Extension ladder",
            "Flashlight",
        };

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
                ReservedItemSlotCore.Data.PlayerBone.Back,
                Plugin.TankWornPosition.Value,
                Plugin.TankWornRotation.Value));
            Plugin.Log.LogInfo($"Tidewater: air tank slot \"{Slot.slotName}\" registered "
                + $"(priority {Slot.slotPriority}).");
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
    internal static partial class TankRegistryPatches
    {
        [HarmonyPatch(typeof(MenuManager), "Start")]
        [HarmonyPostfix]
        private static void MenuManagerStart()
        {
            Build("MenuManager.Start");
        }
    }
}
