using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Tidewater.AirTank;

// What the tank does for whoever is wearing it.
//
// The held breath is pinned: while the head is under water and the worn tank still has
// air, drowningTimer is held at 1 for the local player.
internal static partial class TankAir
{
    internal static PlayerControllerB Local =>
        GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    internal static bool Breathing;
    internal static bool HeadUnder;
    internal static TankItem Worn;
}

// Drains, refills and shows the worn tank for the local player.
internal partial class TankLocal : MonoBehaviour
{
    private const float SyncEvery = 2f;
    internal const float LowSeconds = 20f;
    private const float GaugeLinger = 3f;

    private float lastSynced = -1f;
    private float ownAir = -1f;
    private float syncAt;
    private bool lowWarned;
    private bool refilling;
    private float showUntil;
    private byte sentState;
    private AudioSource refillAudio;

    private void Update()
    {
        var p = TankAir.Local;
        if (p == null || StartOfRound.Instance == null) { Hide(); return; }

        // If the patch skipped this frame and the last, stale flags would keep draining the tank
        // and pinning the breath.
        if (TankAir.Frame < Time.frameCount - 1) { TankAir.Breathing = TankAir.HeadUnder = false; TankAir.Worn = TankItem.WornBy(p); }

        var tank = TankAir.Worn;
        var dt = Time.deltaTime;
        // The floor of 1 s keeps the division finite.
        var seconds = Mathf.Max(1f, Plugin.TankSeconds.Value);
        refilling = false;
        var ranDry = false;

        // Only the owner drains, refills and syncs, so air is counted once.
        if (tank != null && tank.IsOwner)
        {
            // The battery sync reaches the owner too, as a whole percent: the owner keeps its exact air.
            if (tank.Air != ownAir && tank.Air == Mathf.RoundToInt(lastSynced * 100f) / 100f) tank.Air = ownAir;
            if (TankAir.Breathing)
            {
                // Air is a 0..1 fraction. For example, with 300 s and a 0.02 s frame it drops by
                // about 0.000067.
                tank.Air -= dt / seconds;
                // Once per tank, with hysteresis in the flag below.
                if (tank.Air * seconds <= LowSeconds && !lowWarned && tank.Air > 0f)
                {
                    lowWarned = true;
                    TankFx.PlayLocal(TankRegistry.Low, 0.8f);
                    if (HUDManager.Instance != null)
                        HUDManager.Instance.DisplayTip("Air low", $"{Mathf.CeilToInt(tank.Air * seconds)} seconds left in your tank.", true);
                }
                // At zero the held breath stops and the ordinary drowning takes over.
                if (tank.Air <= 0f)
                {
                    TankAir.Breathing = false;
                    ranDry = true;
                    TankFx.PlayLocal(TankRegistry.Sputter, 0.7f);
                    if (HUDManager.Instance != null)
                        HUDManager.Instance.DisplayTip("Air tank empty", "Hold your breath and get to the surface.", true);
                    Sync(tank, true);
                }
            }
            else if (!TankAir.HeadUnder && p.isInHangarShipRoom && tank.Air < 1f)
            {
                // Refills inside the ship.
                tank.Air += dt / Mathf.Max(1f, Plugin.TankRefillSeconds.Value);
                refilling = true;
                if (tank.Air >= 1f) Sync(tank, true);
            }
            if (tank.Air * seconds > LowSeconds * 1.05f) lowWarned = false;
            ownAir = tank.Air;
            Sync(tank, false);
        }

        // An emptied tank must say so even on the call where the flag drops.
        if (ranDry)
        {
            // State 2 goes out once. Resetting to 0 means the not-breathing frames that follow
            // send nothing more.
            TankNet.SendState(2);
            sentState = 0;
        }
        else
        {
            var state = (byte)(TankAir.Breathing ? 1 : 0);
            if (state != sentState)
            {
                sentState = state;
                TankNet.SendState(state);
            }
        }

        Refill(refilling);

        if (tank != null)
        {
            // The gauge stays up for 3 s after the head surfaces or refilling stops.
            if (TankAir.HeadUnder || refilling) showUntil = Time.time + GaugeLinger;
        }
        if (tank != null && Time.time < showUntil) TankGauge.Show(tank.Air, tank.Air * seconds, refilling);
        else Hide();
    }

    // Air rides the tank's battery charge, as a percentage.
    // Throttled to one write every two seconds unless forced.
    private void Sync(TankItem tank, bool now)
    {
        var value = tank.Air;
        // Changes under half a percent are dropped even when forced. The initial -1 makes the
        // first call always send.
        if (Mathf.Abs(value - lastSynced) < 0.005f) return;
        if (!now && Time.time < syncAt) return;
        syncAt = Time.time + SyncEvery;
        lastSynced = value;
        // For example, 0.734 is sent as 73.
        tank.SyncBatteryServerRpc(Mathf.RoundToInt(value * 100f));
    }

    private static void Hide() => TankGauge.Hide();
}

// Where the tank sits on the wearer.
internal static partial class TankFit
{
    internal static readonly Vector3 Position = new(0f, -0.10021f, -0.60894f);
}
