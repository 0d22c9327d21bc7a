/*
 * Sets up Netcode named messages from a per-frame Tick, registering handlers once per
 * NetworkManager. The host answers day requests, while clients register receivers for the day,
 * floater batches, settles, low-water sites and eel messages; TankNet and DredgerNet register
 * their own. A client keeps asking for the day every 3 seconds until Tide.Today is valid. When
 * networking stops, Reset clears the registration, the day, the host's offset and per-session
 * state, so the next session starts over. The day message carries day, high minute, range and
 * king, then the host's sea offset and a holiday field, and the reader checks the remaining length
 * before the offset.
 */
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using Tidewater.AirTank;
using Tidewater.Dredger;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Tidewater;

// Named messages: the day (host to clients on request and on each broadcast), batched floater
// positions (host to clients, at most 40 per message), settled floaters and low-water sites.
internal static partial class Net
{
    const string MsgRequest = "zenlebex.tidewater.req";
    const string MsgDay = "zenlebex.tidewater.day";
    const string MsgFloats = "zenlebex.tidewater.floats";
    const string MsgSettle = "zenlebex.tidewater.settle";
    const string MsgFlats = "zenlebex.tidewater.flats";

    static NetworkManager _nm;
    static float _hostOffset;       // the host's sea-level offset, as last received
    /// <summary>
    /// Set only when a day message carried an offset; until then a client uses its own config
    /// value.
    /// </summary>
    static bool _haveHostOffset;
    /// <summary>
    /// unscaledTime of the next allowed request, so pausing or a changed timeScale doesn't stretch
    /// the 3 seconds.
    /// </summary>
    static float _nextAsk;
    /// <summary>
    /// Counts requests in this session, for the log line only.
    /// </summary>
    static int _asks;

    // The offset the game uses: the host's, once a client has received it.
    public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    /// <summary>
    /// The host always uses its own config. A client uses its own value until the host's offset
    /// arrives.
    /// </summary>
    public static float SeaOffset => IsHost || !_haveHostOffset ? Plugin.SeaLevelOffset.Value : _hostOffset;

    // Called every frame. Cheap when set up.
    public static void Tick()
    {
        var nm = NetworkManager.Singleton;
        // Once networking has stopped, the teardown runs a single time and later frames just
        // return.
        if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
        {
            if (_registered) Reset();
            return;
        }
        // A different NetworkManager instance falls through and registers the handlers again on
        // its own messaging manager.
        if (_registered && nm == _nm) { AskIfNeeded(nm); return; }

        var mm = nm.CustomMessagingManager;
        // The host's only handler answers a request with the day and the tank join state, both
        // sent to the requesting client alone.
        if (nm.IsServer)
            mm.RegisterNamedMessageHandler(MsgRequest, (sender, r) =>
            {
                SendDay(sender);
                TankNet.SendJoin(sender);
            });
        else
        {
            mm.RegisterNamedMessageHandler(MsgDay, OnDay);
            mm.RegisterNamedMessageHandler(MsgFloats, OnFloats);
            mm.RegisterNamedMessageHandler(MsgSettle, OnSettle);
            mm.RegisterNamedMessageHandler(MsgFlats, OnFlats);
            mm.RegisterNamedMessageHandler(MsgEel, (sender, r) => { if (Eel.Current != null) Eel.Current.Read(r); });
            mm.RegisterNamedMessageHandler(MsgBite, (sender, r) => Eel.OnBitten());
        }
        TankNet.Register(mm, nm.IsServer);
        DredgerNet.Register(mm, nm.IsServer);
        _registered = true;
        _nm = nm;
        // Zeroing the timer makes a client's first request go out on this same frame.
        _nextAsk = 0;
        _asks = 0;
        AskIfNeeded(nm);
    }

    // Clients ask for the day every 3 seconds until they have it.
    static void AskIfNeeded(NetworkManager nm)
    {
        // The host never asks, and a client stops once it holds a valid day.
        if (nm.IsServer || !nm.IsConnectedClient || Tide.Today.Valid) return;
        if (Time.unscaledTime < _nextAsk) return;
        _nextAsk = Time.unscaledTime + 3f;
        _asks++;
        Plugin.Log.LogInfo($"Tidewater: asking the host for today's tide (try {_asks})");
        Send(MsgRequest, NetworkManager.ServerClientId, null);
    }

    static void Reset()
    {
        _registered = false;
        _nm = null;
        // Clearing the day makes a client in the next session ask again, since AskIfNeeded checks
        // Tide.Today.Valid.
        Tide.Today = default;
        _haveHostOffset = false;
        Floaters.Clear();
        TankNet.Reset();
        DredgerNoise.Reset();
    }

    // Host: tell every client the day.
    public static void Broadcast()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return;
        // The host's own id is skipped, because the host already holds the day.
        foreach (var id in nm.ConnectedClientsIds)
            if (id != NetworkManager.ServerClientId) SendDay(id);
    }

    static void SendDay(ulong to)
    {
        var t = Tide.Today;
        // Before the day is rolled nothing is sent, and a requesting client keeps asking every 3
        // seconds.
        if (!t.Valid) return;
        Send(MsgDay, to, w =>
        {
            // The write order must match OnDay's reads: day, high minute, range, king, offset,
            // then the holiday field if Plugin.Xmas exists.
            w.WriteValueSafe(t.Day);
            w.WriteValueSafe(t.HighMinute);
            w.WriteValueSafe(t.Range);
            w.WriteValueSafe(t.King);
            w.WriteValueSafe(Plugin.SeaLevelOffset.Value);
            Plugin.Xmas?.WriteField(w);
        });
    }

    static void OnDay(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int day);
        r.ReadValueSafe(out float high);
        r.ReadValueSafe(out float range);
        r.ReadValueSafe(out bool king);
        Tide.Today = new TideDay { Day = day, HighMinute = high, Range = range, King = king, Valid = true };
        // The offset is read only when a float's 4 bytes remain, so a day message without it still
        // parses and leaves the host offset unset.
        if (r.Position + 4 <= r.Length)
        {
            r.ReadValueSafe(out float offset);
            _hostOffset = offset;
            _haveHostOffset = true;
        }
        Plugin.Xmas?.ReadField(r);
        Plugin.Log.LogInfo($"Tidewater: host tide for day {day}: high {Tide.Clock(high)} ({Tide.HighWater(Tide.Today):+0.0;-0.0} m){(king ? ", king tide" : "")}");
    }

    // Every connected client but this host, for the host's per-frame sends.
    static IEnumerable<ulong> Clients()
    {
        // Lazy, and yields nothing off the host, so the senders below do nothing on clients.
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) yield break;
        foreach (var id in nm.ConnectedClientsIds)
            if (id != NetworkManager.ServerClientId) yield return id;
    }

    public static void SendSettle(ulong id, Vector3 pos)
    {
        // One message per client, each carrying the floater id and its settled position.
        foreach (var to in Clients())
            Send(MsgSettle, to, w =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(pos);
            });
    }

    public static void SendFlats(List<Flats.Site> sites)
    {
        foreach (var to in Clients())
            Send(MsgFlats, to, w =>
            {
                // The count goes first, then each site in the byte, Vector3 and float layout that
                // OnFlats reads.
                w.WriteValueSafe(sites.Count);
                foreach (var s in sites)
                {
                    w.WriteValueSafe(s.Kind);
                    w.WriteValueSafe(s.At);
                    w.WriteValueSafe(s.Yaw);
                }
            });
    }

    static void OnFlats(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int n);
        // Each site is a byte, a Vector3 and a float: 17 bytes.
        if (n < 0 || n > (r.Length - r.Position) / 17) return;
        var sites = new List<Flats.Site>(n);
        for (var i = 0; i < n; i++)
        {
            r.ReadValueSafe(out byte kind);
            r.ReadValueSafe(out Vector3 at);
            r.ReadValueSafe(out float yaw);
            sites.Add(new Flats.Site { Kind = kind, At = at, Yaw = yaw });
        }
        Flats.OnSites(sites);
    }

    static void OnFloats(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int n);
        // Each floater is a ulong and a Vector3: 20 bytes.
        if (n < 0 || n > (r.Length - r.Position) / 20) return;
        var list = new List<(ulong, Vector3)>(n);
        for (var i = 0; i < n; i++)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out Vector3 pos);
            list.Add((id, pos));
        }
        Floaters.OnFloats(list);
    }

    static void OnSettle(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id);
        r.ReadValueSafe(out Vector3 pos);
        Floaters.OnSettle(id, pos);
    }
}
