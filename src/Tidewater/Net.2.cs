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
    internal static class Net
    {
        /// <summary>
        /// Every peer registers handlers under these names, so a rename on one side alone drops
        /// those messages silently.
        /// </summary>
        private const string MsgRequest = "zenlebex.tidewater.req";
        private const string MsgDay = "zenlebex.tidewater.day";
        private const string MsgFloats = "zenlebex.tidewater.floats";
        private const string MsgSettle = "zenlebex.tidewater.settle";
        private const string MsgFlats = "zenlebex.tidewater.flats";
        private const string MsgEel = "zenlebex.tidewater.eel";
        private const string MsgBite = "zenlebex.tidewater.bite";

        /// <summary>
        /// Set once handlers are on the current NetworkManager; cleared by Reset when the session
        /// stops listening.
        /// </summary>
        private static bool _registered;
        private static NetworkManager _nm;

        public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// Runs every half second from Runner. It registers once per NetworkManager, and again if
        /// the singleton is replaced.
        /// </summary>
        public static void Tick()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                // Leaving a session clears today's tide, floaters and tank state, so the next
                // session starts from nothing.
                if (_registered) Reset();
                return;
            }
            // Comparing against the stored manager catches a new NetworkManager that is already
            // listening, so its handlers get registered.
            if (_registered && nm == _nm) return;

            var msg = nm.CustomMessagingManager;
            if (nm.IsServer)
                msg.RegisterNamedMessageHandler(MsgRequest, (sender, r) => { SendDay(sender); AirTank.TankNet.SendJoin(sender); });
            else
            {
                msg.RegisterNamedMessageHandler(MsgDay, OnDay);
                msg.RegisterNamedMessageHandler(MsgFloats, OnFloats);
                msg.RegisterNamedMessageHandler(MsgSettle, OnSettle);
                msg.RegisterNamedMessageHandler(MsgFlats, OnFlats);
                msg.RegisterNamedMessageHandler(MsgEel, (sender, r) => { if (Eel.Current != null) Eel.Current.Read(r); });
                msg.RegisterNamedMessageHandler(MsgBite, (sender, r) => Eel.OnBitten());
                // The request goes out only after the client's handlers exist, so the host's reply
                // cannot arrive unhandled.
                Send(MsgRequest, NetworkManager.ServerClientId, null);
            }
            AirTank.TankNet.Register(msg, nm.IsServer);
            _registered = true;
            _nm = nm;
        }

        private static void Reset()
        {
            _registered = false;
            _nm = null;
            Tide.Today = default;
            Floaters.Clear();
            AirTank.TankNet.Reset();
        }

        /// <summary>Host: called once it has picked.</summary>
        public static void Broadcast()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            foreach (var id in nm.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId) SendDay(id);
        }

        private static void SendDay(ulong to)
        {
            var t = Tide.Today;
            // Nothing is sent before the host has picked; a joiner gets the day later through
            // Broadcast.
            if (!t.Valid) return;
            Send(MsgDay, to, w =>
            {
                // The field order here must match the reads in OnDay.
                w.WriteValueSafe(t.Day);
                w.WriteValueSafe(t.HighMinute);
                w.WriteValueSafe(t.Range);
                w.WriteValueSafe(t.King);
            });
        }

        private static void OnDay(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out int day);
            r.ReadValueSafe(out float high);
            r.ReadValueSafe(out float range);
            r.ReadValueSafe(out bool king);
            // Valid is set on receipt, so Runner and the terminal treat the client's day as
            // picked.
            Tide.Today = new TideDay { Day = day, HighMinute = high, Range = range, King = king, Valid = true };
            Plugin.Log.LogInfo($"Tidewater: host tide for day {day}: high {Tide.Clock(high)} ({Tide.HighWater(Tide.Today):+0.0;-0.0} m){(king ? ", king tide" : "")}");
        }

        /// Host: every connected client except itself.
        private static IEnumerable<ulong> Clients()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) yield break;
            foreach (var id in nm.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId) yield return id;
        }

        /// Unreliable delivery; these repeat.
        public static void SendFloats(List<(ulong, Vector3)> all)
        {
            // Items go out in chunks of 40. At 12 bytes of id and position each, one chunk is 4 +
            // 40 * 20 = 804 bytes, under the writer's 1200-byte cap.
            for (int start = 0; start < all.Count; start += 40)
            {
                // The last chunk is shorter. With 95 items the chunks are 40, 40 and 15.
                int n = Math.Min(40, all.Count - start);
                foreach (var to in Clients())
                    Send(MsgFloats, to, w =>
                    {
                        w.WriteValueSafe(n);
                        for (int i = start; i < start + n; i++)
                        {
                            w.WriteValueSafe(all[i].Item1);
                            w.WriteValueSafe(all[i].Item2);
                        }
                    }, NetworkDelivery.UnreliableSequenced);
            }
        }

        public static void SendSettle(ulong id, Vector3 pos)
        {
            // Settles go reliable because a settled item stops repeating, and a lost final
            // position would not be corrected.
            foreach (var to in Clients())
                Send(MsgSettle, to, w => { w.WriteValueSafe(id); w.WriteValueSafe(pos); },
                    NetworkDelivery.ReliableSequenced);
        }

        public static void SendFlats(List<Flats.Site> sites)
        {
            foreach (var to in Clients())
                Send(MsgFlats, to, w =>
                {
                    w.WriteValueSafe(sites.Count);
                    foreach (var s in sites) { w.WriteValueSafe(s.Kind); w.WriteValueSafe(s.At); w.WriteValueSafe(s.Yaw); }
                }, NetworkDelivery.ReliableSequenced);
        }

        public static void SendEel(Eel e)
        {
            foreach (var to in Clients())
                Send(MsgEel, to, e.Write, NetworkDelivery.UnreliableSequenced);
        }

        public static void SendBite(ulong to)
        {
            Send(MsgBite, to, null);
        }

        private static void OnFlats(ulong sender, FastBufferReader r)
        {
            // The count comes first, and each site's fields follow in the same order SendFlats
            // writes them.
            r.ReadValueSafe(out int n);
            var sites = new List<Flats.Site>(n);
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out byte k);
                r.ReadValueSafe(out Vector3 at);
                r.ReadValueSafe(out float yaw);
                sites.Add(new Flats.Site { Kind = k, At = at, Yaw = yaw });
            }
            Flats.OnSites(sites);
        }

        private static void OnFloats(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out int n);
            var all = new List<(ulong, Vector3)>(n);
            for (int i = 0; i < n; i++)
            {
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out Vector3 pos);
                all.Add((id, pos));
            }
            Floaters.OnFloats(all);
        }

        private static void OnSettle(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out Vector3 pos);
            Floaters.OnSettle(id, pos);
        }

        internal static void Send(string name, ulong to, Action<FastBufferWriter> write,
            NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            // The buffer starts at 64 bytes and grows up to 1200. A payload past that makes the
            // write throw.
            using var w = new FastBufferWriter(64, Allocator.Temp, 1200);
            // With a null writer the message carries only its name, as the request and the bite
            // do.
            write?.Invoke(w);
            nm.CustomMessagingManager.SendNamedMessage(name, to, w, delivery);
        }
    }
}
