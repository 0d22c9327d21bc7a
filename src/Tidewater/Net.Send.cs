/*
 * Sends the mod's named network messages, with every payload written into a temporary buffer by
 * Send. SendFloats splits its list into messages of at most 40 pairs and sends each message to
 * every peer that Clients yields. SendEel sends one eel's state to every such peer. SendBite sends
 * an empty message to a single peer.
 */
using System;
using System.Collections.Generic;
using Tidewater.AirTank;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Tidewater
{
    /// Syncing, over named messages. The host's midnight pick is reread by every
    /// late joiner; without this a client never hears of that day's king tide.
    internal static partial class Net
    {
        private const string MsgEel = "zenlebex.tidewater.eel";
        private const string MsgBite = "zenlebex.tidewater.bite";

        private static bool _registered;

        /// Unreliable delivery; these repeat.
        public static void SendFloats(List<(ulong, Vector3)> all)
        {
            // The list is cut into slices of 40. For example, 95 entries become three messages
            // holding 40, 40 and 15 pairs.
            for (int start = 0; start < all.Count; start += 40)
            {
                int n = Math.Min(40, all.Count - start);
                // The lambda runs inside Send before the loop moves on, so the start and n it
                // captures are still the current slice.
                foreach (var to in Clients())
                    Send(MsgFloats, to, w =>
                    {
                        // The count goes first so the reader knows how many pairs follow. Forty
                        // pairs of an 8-byte id and a 12-byte vector, plus the count, come to
                        // about 804 bytes, under the writer's 1200-byte limit.
                        w.WriteValueSafe(n);
                        for (int i = start; i < start + n; i++)
                        {
                            w.WriteValueSafe(all[i].Item1);
                            w.WriteValueSafe(all[i].Item2);
                        }
                    }, NetworkDelivery.UnreliableSequenced);
            }
        }

        public static void SendEel(Eel e)
        {
            foreach (var to in Clients())
                Send(MsgEel, to, e.Write, NetworkDelivery.UnreliableSequenced);
        }

        public static void SendBite(ulong to)
        {
            // A null writer sends a message with no payload. The message name alone carries the
            // meaning.
            Send(MsgBite, to, null);
        }

        internal static void Send(string name, ulong to, Action<FastBufferWriter> write,
            NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            var nm = NetworkManager.Singleton;
            // Before networking is running there is no manager, and the message is dropped without
            // error.
            if (nm == null || nm.CustomMessagingManager == null) return;
            // The buffer starts at 64 bytes and can grow to 1200. The using declaration disposes
            // it once the send returns.
            using var w = new FastBufferWriter(64, Allocator.Temp, 1200);
            write?.Invoke(w);
            nm.CustomMessagingManager.SendNamedMessage(name, to, w, delivery);
        }
    }
}
