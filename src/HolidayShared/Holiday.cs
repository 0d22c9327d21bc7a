using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HolidayShared
{
    /// <summary>Switches a festive layer on at Christmas. One decision per session, nothing
    /// decided every frame.</summary>
    /// <remarks>
    /// The keys are the host's. The single-player and listen-host machine decides; a connecting
    /// client receives the host's word and never offers one of its own.
    ///
    /// Without a message of the mod's own, the client asks over a named message, and the host
    /// answers each asker point to point. The client keeps asking until the host's word arrives:
    /// every 3 seconds for the first ten tries, every 15 after that.
    ///
    /// Only a host decides: in orbit it re-reads the date every ten seconds, which is what
    /// catches 5 January turning into 6 January at midnight.
    /// </remarks>
    internal sealed class Holiday
    {
        /// <summary>
        /// Both entries are the host's; a client keeps its own values and they only count when it
        /// hosts.
        /// </summary>
        internal readonly ConfigEntry<ChristmasMode> Mode;
        internal readonly ConfigEntry<string> TestDate;
        internal event Action<bool> Changed;

        private readonly string _tag;
        private readonly ManualLogSource _log;
        private readonly Action _broadcast;
        private readonly string _msgAsk, _msgState;
        private string _why = "not in a lobby";

        // The session the handlers were registered with.
        private NetworkManager _nm;
        /// <summary>
        /// _decided and _hostOn belong to the host; _hostKnown and _hostWord are what a client has
        /// heard.
        /// </summary>
        private bool _ownRegistered, _decided, _hostOn, _hostKnown, _hostWord;
        /// <summary>
        /// The value last handed to Changed. It starts false, so handlers first hear from this only
        /// when the layer turns on.
        /// </summary>
        private bool _last;
        private float _nextDateCheck, _nextAsk;
        private int _asks;
        private bool _wasLanded;

        /// <param name="broadcast">Sends the host's word to everyone in the mod's own message. Null
        /// to use the holiday's own ask-and-answer message instead.</param>
        internal Holiday(ConfigFile config, ManualLogSource log, string tag, Action broadcast = null)
        {
            _tag = tag; _log = log; _broadcast = broadcast;
            // Message names derive from the tag: tag "X" gives "X.Xmas.Ask" and "X.Xmas". Two mods
            // with the same tag would share them.
            _msgAsk = tag + ".Xmas.Ask"; _msgState = tag + ".Xmas";

            Mode = config.Bind("Holiday", "Christmas", ChristmasMode.Auto,
                "Christmas decorations. Auto: on from 1 December to 6 January by the host's date. On " +
                "or Off: always. The host's setting counts for everyone; a client follows the host, and " +
                "stays off when the host doesn't have it.");
            TestDate = config.Bind("Holiday", "ChristmasTestDate", "",
                "Testing: the date Auto pretends it is, as 2026-12-24 or 12-24 (this year). Blank uses the real date.");
            // On a client Decide returns at once, so a change there is only saved.
            Mode.SettingChanged += (s, e) => Decide("Christmas set to " + Mode.Value);
            TestDate.SettingChanged += (s, e) => Decide("test date " +
                (string.IsNullOrWhiteSpace(TestDate.Value) ? "cleared" : TestDate.Value));

            // The ticker lives on its own hidden object that survives scene loads.
            var go = new GameObject("HolidayRunner." + tag) { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<HolidayRunner>().Holiday = this;
        }

        /// <summary>This mod should wear its festive layer right now. On a client this is the
        /// host's word, so it says nothing until that has arrived.</summary>
        internal bool On
        {
            get
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening)
                    return false;
                if (nm.IsServer)
                {
                    // Reading On can make the first decision. Decide sets _decided before it calls
                    // Refresh, so the nested read of On does not decide again.
                    if (!_decided)
                        Decide("lobby opened");
                    return _hostOn;
                }

                // A client stays off until the host's word arrives, even when its own setting is
                // On.
                return _hostKnown && _hostWord;
            }
        }

        internal string Why
        {
            get
            {
                if (IsClient)
                    return _hostKnown ? "the host's word" : "no word from the host";
                return _why;
            }
        }

        internal bool IsClient
        {
            get { var nm = NetworkManager.Singleton; return nm != null && nm.IsListening && !nm.IsServer; }
        }

        internal bool IsHost
        {
            get { var nm = NetworkManager.Singleton; return nm != null && nm.IsListening && nm.IsServer; }
        }

        /// <summary>The Christmas byte as this session carries it: 1 when on, 0 when off.</summary>
        internal byte Field
        {
            get { return (byte)(On ? 1 : 0); }
        }

        internal void WriteField(FastBufferWriter w)
        {
            var b = Field; w.WriteValueSafe(in b);
        }

        internal void ReadField(FastBufferReader r)
        {
            // A message with no byte left means the host sends no field. That clears _hostKnown,
            // so a client on the ask-and-answer path keeps asking.
            if (r.Position + 1 <= r.Length)
            {
                r.ReadValueSafe(out byte mask);
                // Only bit 0 is read; any other bits are ignored.
                FromHost((mask & 1) != 0);
                return;
            }
            FromHost(null);
        }

        /// <summary>The host's word on a client; null when the host sent no Christmas field.</summary>
        internal void FromHost(bool? on)
        {
            if (!IsClient)
                return;
            // Logs only on a real change, but Refresh still runs every time.
            bool changed = _hostKnown != on.HasValue || _hostWord != on.GetValueOrDefault();
            _hostKnown = on.HasValue;
            _hostWord = on.GetValueOrDefault();
            if (changed)
                _log.LogInfo(_tag + ": Christmas " + (on.GetValueOrDefault() ? "on" : "off") +
                    ", " + (on.HasValue ? "the host's word" : "the host sends no Christmas field") + ".");
            Refresh();
        }

        /// <summary>Re-reads the date and the setting - only on the host.</summary>
        internal void Decide(string reason)
        {
            if (!IsHost)
                return;
            bool overridden;
            var today = Season.Today(TestDate.Value, DateTime.Now, out overridden);
            bool on = Season.Decide(Mode.Value, today);
            _why = Season.Why(Mode.Value, today, overridden);
            // The first decision of a session is never broadcast; only later changes are pushed to
            // clients.
            bool first = !_decided;
            bool changed = first || on != _hostOn;
            _decided = true;
            _hostOn = on;
            if (!changed)
                return; // the date box getting typed keeps saying off-season all the way through

            _log.LogInfo(_tag + ": Christmas " + (on ? "on" : "off") + " (" + _why + "; " + reason + ").");
            Refresh();
            if (!first)
                Broadcast();
        }

        /// <summary>Sends the word now - through the mod's own message where it supplies one, else
        /// to every client in turn. Nothing is sent without a host.</summary>
        internal void Broadcast()
        {
            if (!IsHost)
                return;
            if (_broadcast != null)
            {
                // A failing sender is logged and does not reach the caller.
                try { _broadcast(); }
                catch (Exception e) { _log.LogWarning(_tag + ": Christmas broadcast: " + e.Message); }
                return;
            }
            foreach (var id in NetworkManager.Singleton.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId) // the host has it already
                    SendState(id);
        }

        /// <summary>Runs on every listening instance. Cheap when nothing needs doing.</summary>
        internal void Tick()
        {
            var nm = NetworkManager.Singleton;
            // A manager without CustomMessagingManager is treated as no lobby at all.
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                // The lobby went away: leave the session so the next one registers.
                if (_nm != null)
                    EndSession();
                // Refresh after the reset lets handlers hear "off" when the session ends.
                Refresh();
                return;
            }

            // A different NetworkManager means a new session, so the old handlers are dropped and
            // everything is decided again.
            if (nm != _nm)
            {
                if (_nm != null)
                    EndSession();
                _nm = nm;
            }

            // With the mod's own broadcast, no named messages are ever registered.
            if (_broadcast == null)
                TickOwnMessage(nm);

            if (nm.IsServer)
            {
                var sor = StartOfRound.Instance;
                if (sor != null)
                {
                    bool landed = sor.shipHasLanded;
                    // Landing decides once, on the edge from not landed to landed.
                    if (landed && !_wasLanded)
                        Decide("landing");
                    else if (sor.inShipPhase && Time.unscaledTime >= _nextDateCheck)
                    {
                        // _nextDateCheck is 0 after a reset, so the first tick in orbit decides at
                        // once.
                        _nextDateCheck = Time.unscaledTime + 10f;
                        Decide("in orbit");
                    }
                    _wasLanded = landed;
                }
                else if (!_decided)
                    Decide("lobby opened");
            }

            Refresh();
        }

        private void EndSession()
        {
            // Unregistering can fail, and it is ignored so the reset below always runs.
            if (_ownRegistered && _nm != null && _nm.CustomMessagingManager != null)
            {
                try { _nm.CustomMessagingManager.UnregisterNamedMessageHandler(_msgAsk); } catch { }
                try { _nm.CustomMessagingManager.UnregisterNamedMessageHandler(_msgState); } catch { }
            }
            // _last is deliberately kept, so the Refresh that follows can report the switch-off.
            _nm = null; _ownRegistered = false; _decided = false; _hostOn = false;
            _hostKnown = false; _hostWord = false;
            _why = "not in a lobby";
            _nextDateCheck = 0f; _nextAsk = 0f; _asks = 0; _wasLanded = false;
        }

        private void Refresh()
        {
            bool on = On;
            if (on == _last)
                return;
            _last = on;
            // Each handler runs in its own try, so one that throws does not stop the rest.
            var a = Changed;
            if (a != null)
                foreach (Action<bool> t in a.GetInvocationList())
                {
                    try { t(on); }
                    catch (Exception e) { _log.LogError(string.Format("{0}: Christmas {1} handler: {2}", _tag, on ? "on" : "off", e)); }
                }
        }

        // --- the messaging, when the mod has none of its own -----------------------------

        private void TickOwnMessage(NetworkManager nm)
        {
            if (!_ownRegistered)
            {
                var mgr = nm.CustomMessagingManager;
                // Each machine registers only the handler for the role it has on its first tick of
                // the session.
                if (nm.IsServer)
                    mgr.RegisterNamedMessageHandler(_msgAsk, (sender, r) => SendState(sender));
                else
                    mgr.RegisterNamedMessageHandler(_msgState, (sender, r) => ReadField(r));
                _ownRegistered = true;
            }

            // Only a connected client asks, and it stops as soon as any word, on or off, has
            // arrived.
            if (nm.IsServer || !nm.IsConnectedClient || _hostKnown || Time.unscaledTime < _nextAsk)
                return;
            // Tries 1 to 10 go out 3 s apart and later tries 15 s apart. _asks resets with the
            // session.
            _nextAsk = Time.unscaledTime + (_asks < 10 ? 3f : 15f);
            _asks++;
            Send(_msgAsk, NetworkManager.ServerClientId, null);
        }

        /// <summary>The host's answer to a client's ask: the Christmas byte.</summary>
        private void SendState(ulong to)
        {
            Send(_msgState, to, WriteField);
        }

        private static void Send(string name, ulong to, Action<FastBufferWriter> write)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null)
                return;
            // The writer starts at 8 bytes and may grow to 64. It must be disposed whether or not
            // the send throws.
            var writer = new FastBufferWriter(8, Allocator.Temp, 64);
            try
            {
                write?.Invoke(writer);
                nm.CustomMessagingManager.SendNamedMessage(name, to, writer, NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                writer.Dispose();
            }
        }
    }
}
