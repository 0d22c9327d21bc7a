/*
 * Shares which other players are breathing from their tanks, and sends the configured tank price
 * to clients. Clients send their own state to the host. The host checks that the sender owns that
 * player index, applies the state and relays it to the other clients. A joining client receives
 * the price, every known breather and the host's own state through SendJoin.
 */
using System.Collections.Generic;

namespace Tidewater.AirTank
{
    // Which other divers are breathing from their tank. Also carries the config price so clients
    // agree with the host. Host-authoritative: clients send, host checks the sender and relays.
    internal static class TankNet
    {
        internal const string MsgState = "zenlebex.tidewater.tank";
        internal const string MsgPrice = "zenlebex.tidewater.tankprice";

        /// <summary>
        /// Player indices currently breathing, as received from the network; the local player is
        /// never added.
        /// </summary>
        internal static readonly HashSet<int> Remote = new HashSet<int>();

        internal static void Register(Unity.Netcode.CustomMessagingManager cmm, bool server)
        {
            Remote.Clear();
            cmm.RegisterNamedMessageHandler(MsgState, OnState);
            // The price handler is registered only on clients, so the host's own config price is
            // the one every client applies.
            if (!server)
                cmm.RegisterNamedMessageHandler(MsgPrice, (sender, r) =>
                {
                    r.ReadValueSafe(out int price);
                    TankRegistry.ApplyPrice(price);
                });
        }

        internal static void Reset() { Remote.Clear(); }

        internal static void SendJoin(ulong to)
        {
            Net.Send(MsgPrice, to, w => w.WriteValueSafe(Plugin.TankPrice.Value));
            foreach (var p in Remote)
            {
                Net.Send(MsgState, to, w => { w.WriteValueSafe(p); w.WriteValueSafe((byte)1); });
            }
            // include our own state so a late joiner sees us too
            int me = LocalIndex();
            if (me >= 0 && TankAir.Breathing)
                Net.Send(MsgState, to, w => { w.WriteValueSafe(me); w.WriteValueSafe((byte)1); });
        }

        internal static void SendState(byte state)
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            int me = LocalIndex();
            if (nm == null || !nm.IsListening || me < 0) return;
            // The host has no one to send to, so it relays its own change to all clients directly.
            if (nm.IsServer) Relay(me, state, from: Unity.Netcode.NetworkManager.ServerClientId);
            else Net.Send(MsgState, Unity.Netcode.NetworkManager.ServerClientId, w => { w.WriteValueSafe(me); w.WriteValueSafe(state); });
        }

        static void OnState(ulong sender, Unity.Netcode.FastBufferReader r)
        {
            r.ReadValueSafe(out int player);
            r.ReadValueSafe(out byte state);
            var nm = Unity.Netcode.NetworkManager.Singleton;
            if (nm != null && nm.IsServer)
            {
                // Drops the message unless the sender's client id maps to the player index it
                // claims, so a client can only change its own flag.
                if (StartOfRound.Instance == null ||
                    !StartOfRound.Instance.ClientPlayerList.TryGetValue(sender, out int owner)
                    || owner != player)
                    return;
                Relay(player, state, from: sender);
            }
            Apply(player, state);
        }

        static void Relay(int player, byte state, ulong from)
        {
            // Skips the host, which applies the message itself, and the original sender, which
            // already knows its state.
            foreach (ulong c in Unity.Netcode.NetworkManager.Singleton.ConnectedClientsIds)
                if (c != Unity.Netcode.NetworkManager.ServerClientId && c != from)
                    Net.Send(MsgState, c, w => { w.WriteValueSafe(player); w.WriteValueSafe(state); });
        }

        static void Apply(int player, byte state)
        {
            if (player == LocalIndex()) return; // our own flag is only flipped from what we decide
            // Any state other than 1 clears the flag. State 2 also plays the ran-dry sputter at
            // that player.
            if (state == 1) Remote.Add(player); else Remote.Remove(player);
            if (state == 2) TankFx.RanDry(player);
        }

        internal static int LocalIndex()
        {
            var me = TankAir.Local;
            // Returns -1 when there is no local player; SendState sends nothing in that case.
            return me != null ? (int)me.playerClientId : -1;
        }
    }
}
