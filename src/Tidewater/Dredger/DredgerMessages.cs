using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace Tidewater.Dredger;

/// <summary>Everything the dredger does across the network.
///
/// A client that heard a noise sends the host the kind, where it was made, how far it carries and whether it was inside. The host rate
/// limits it per client, clamps it and hands it to every dredger. A bite is decided on the host and sent to every client. There it is
/// applied to the local player if that player is the one bitten.</summary>
internal static class DredgerNet
{
    /// <summary>
    /// The host and clients register handlers under these names, so both ends must use exactly the
    /// same strings.
    /// </summary>
    private const string MsgNoise = "jdoe.tidewater.dredger.noise";
    private const string MsgBite = "jdoe.tidewater.dredger.bite";

    /// <summary>
    /// These are counters only. They are incremented here and never read in this file.
    /// </summary>
    internal static int NoisesIn, NoisesOut, BitesIn;

    internal static void Register(CustomMessagingManager cmm, bool server)
    {
        // The host listens for reported noises, a client for the bites sent to it.
        if (server)
        {
            cmm.RegisterNamedMessageHandler(MsgNoise, OnNoise);
        }
        else
        {
            cmm.RegisterNamedMessageHandler(MsgBite, (_, r) => OnBite(r));
        }
    }

    internal static void SendNoise(NoiseKind kind, Vector3 at, float range, bool inside)
    {
        // Anyone may have a dredger chasing them, not only the host.
        NoisesOut++;
        // The wire order is kind as one byte, position, range, then inside, and OnNoise reads it
        // back in that order. Unreliable delivery means a lost noise is simply not heard.
        Net.Send(MsgNoise, NetworkManager.ServerClientId, w => { var b = (byte)kind; w.WriteValueSafe(in b); w.WriteValueSafe(in at); w.WriteValueSafe(in range); w.WriteValueSafe(in inside); }, NetworkDelivery.Unreliable);
    }

    private static void OnNoise(ulong sender, FastBufferReader r)
    {
        // These reads must follow SendNoise's write order exactly.
        r.ReadValueSafe(out byte k); r.ReadValueSafe(out Vector3 at); r.ReadValueSafe(out float range); r.ReadValueSafe(out bool inside);
        NoisesIn++;
        // The limiter is charged before the checks below, so a rejected message still uses up the
        // sender's allowance.
        if (!DredgerNoise.AcceptFrom(sender)) return;
        if (k > 6 || float.IsNaN(range)) return;   // one byte of kind on the wire
        // Clamp also bounds an infinite range: +∞ becomes 40 and −∞ becomes 0.
        DredgerNoise.HostHear((NoiseKind)k, at, Mathf.Clamp(range, 0f, 40f), inside);
    }

    internal static void SendBite(DredgerAI ai, int player, int damage, float breath, bool buried)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || ai == null) return;
        ulong id = ai.NetworkObjectId;
        // Every client, not only the victim. Bitten() checks the player is this one, so it is a no-op on the others.
        foreach (var c in nm.ConnectedClientsIds)
        {
            // The host skips itself here because its own player is handled directly below.
            if (c == NetworkManager.ServerClientId) continue;
            Net.Send(MsgBite, c, w =>
            {
                // This order (id, player, damage, breath, buried) must match OnBite's reads.
                // Sequenced delivery means bites arrive in order and are not lost.
                w.WriteValueSafe(in id); w.WriteValueSafe(in player); w.WriteValueSafe(in damage); w.WriteValueSafe(in breath); w.WriteValueSafe(in buried);
            }, NetworkDelivery.ReliableSequenced);
        }
        // The host's own player.
        Bitten(ai, player, damage, breath, buried);
    }

    private static void OnBite(FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int player); r.ReadValueSafe(out int damage);
        r.ReadValueSafe(out float breath); r.ReadValueSafe(out bool buried);
        BitesIn++;
        DredgerAI found = null;
        // If no dredger on this client has that network id, the bite is dropped.
        foreach (var d in DredgerAI.All) { if (d != null && d.NetworkObjectId == id) { found = d; break; } }
        if (found != null) Bitten(found, player, damage, breath, buried);
    }

    private static void Bitten(DredgerAI ai, int player, int damage, float breath, bool buried)
    {
        // The snap runs on every machine before the victim check, so every client sees it.
        if (ai.View != null) ai.View.Snap();
        var round = StartOfRound.Instance;
        var you = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (round == null || you == null || you.isPlayerDead) return;
        // An index outside allPlayerScripts is ignored.
        if (player < 0 || player >= round.allPlayerScripts.Length || round.allPlayerScripts[player] != you) return;
        // Mouth to victim; the gape reaches a little past the teeth. Buried, the body lies at its
        // den, which only the host knows, so the reach is measured from the body.
        var mouth = buried ? (ai.transform.position + Vector3.up * 0.2f) : ai.MouthPos;
        var p = you.transform.position;
        // Buried, the reach is 1.2 + 0.5 = 1.7; otherwise it is 1.5 + 0.5 = 2.0. Both exceed the
        // 1.6 floor below.
        float reach = (buried ? 1.2f : 1.5f) + 0.5f;
        // The distance is measured on the victim's own machine against its local position.
        if (DredgerRules.ToPlayer(mouth.x, mouth.y, mouth.z, p.x, p.y, p.z) > Mathf.Max(1.6f, reach)) return;
        DredgerSwim.Bitten(you, ai, damage, breath);
    }
}

/// <summary>A noise, in the two directions it travels.
///
/// On the host, it goes straight to the dredgers. A client sends it to the host through its own limiter. The host limits each
/// client again.</summary>
internal static class DredgerNoise
{
    internal static int Made, Dropped;
    /// <summary>
    /// This client-side limiter is shared by every outgoing noise. The host keeps a separate
    /// limiter per sender.
    /// </summary>
    private static readonly RateLimiter Out = new RateLimiter(4f, 4f);
    private static readonly System.Collections.Generic.Dictionary<ulong, RateLimiter> In = new();

    /// <summary>From wherever it was heard.</summary>
    internal static void Make(NoiseKind kind, Vector3 at, float range, bool inside)
    {
        // With no dredgers, nothing is counted or sent.
        if (DredgerAI.All.Count == 0) return;
        Made++;
        // The host's own noises bypass both limiters.
        if (Net.IsHost) { HostHear(kind, at, range, inside); return; }  // the host's dredgers are local
        // Unscaled time keeps the limiter independent of the time scale.
        if (!Out.TryTake(Time.unscaledTimeAsDouble)) { Dropped++; return; }
        DredgerNet.SendNoise(kind, at, range, inside);
    }

    /// <summary>Every dredger is offered the noise.</summary>
    internal static void HostHear(NoiseKind kind, Vector3 at, float range, bool inside)
    {
        // Walking backwards means a dredger leaving All during Hear does not shift the ones still
        // to be visited.
        for (int i = DredgerAI.All.Count - 1; i >= 0; i--)
        {
            var d = DredgerAI.All[i];
            if (d != null) d.Hear(kind, at, range, inside);
        }
    }

    /// <summary>Host only: may this much be heard from this client? One limiter per client.</summary>
    internal static bool AcceptFrom(ulong sender)
    {
        // A limiter is created on a client's first noise and kept until Reset.
        if (!In.TryGetValue(sender, out var l)) In[sender] = l = new RateLimiter(4f, 6f);
        return l.TryTake(Time.unscaledTimeAsDouble);
    }

    internal static void Reset() { In.Clear(); }

    /// <summary>Something hitting the water. The item's weight above one scales the splash.</summary>
    internal static void ItemSplash(Vector3 at, float itemWeight, bool inside)
    {
        // A weight of 1 or less gives 0. A weight of 1.2 gives 0.2 × 105 = 21.
        DredgerRules.ItemSplash(Mathf.Max(0f, (itemWeight - 1f) * 105f), out float range, out _);
        Make(NoiseKind.ItemSplash, at, range, inside);
    }

    /// <summary>An air tank's regulator, heard up close.</summary>
    internal static void Regulator(Vector3 head, bool inside) { Make(NoiseKind.Regulator, head, DredgerRules.RegulatorRange, inside); }
}
