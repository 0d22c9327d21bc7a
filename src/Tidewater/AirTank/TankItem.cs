using GameNetcodeStuff;
using ReservedItemSlotCore.Data;
using UnityEngine;

namespace Tidewater.AirTank
{
    // GrabbableObject that stores no air of its own: the air is kept as the battery charge.
    // Occupies a reserved item slot.
    public class TankItem : GrabbableObject
    {
        public override void Start()
        {
            base.Start();
            // Tanks without saved battery data start full.
            insertedBattery ??= new Battery(false, 1f);
        }

        // 0..1 fraction of a full tank; backed by the battery charge.
        internal float Air
        {
            get { return insertedBattery == null ? 0f : insertedBattery.charge; }
            set
            {
                insertedBattery ??= new Battery(false, 1f);
                insertedBattery.charge = Mathf.Clamp01(value);
                // The empty flag is kept in step with charge, so a value of 0 or below marks the
                // battery empty.
                insertedBattery.empty = insertedBattery.charge <= 0f;
            }
        }

        // The tank this player has socketed in its reserved slot, or null.
        internal static TankItem WornBy(PlayerControllerB p)
        {
            if (p == null || TankRegistry.Slot == null) return null;
            // Null if the player has no reserved-slot data or the tank slot is not unlocked this
            // session.
            if (!ReservedPlayerData.allPlayerData.TryGetValue(p, out var data)) return null;
            if (!ReservedItemSlotCore.SessionManager.TryGetUnlockedItemSlotData(
                    TankRegistry.Slot.slotName, out var slot)) return null;
            return data.GetReservedItem(slot) as TankItem;
        }
    }
}
