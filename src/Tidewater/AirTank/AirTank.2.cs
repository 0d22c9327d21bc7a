using System;
using System.Linq;
using UnityEngine;
using Unity.Netcode;
using HarmonyLib;
using GameNetcodeStuff;
using Tidewater;

namespace Tidewater.AirTank
{
    // ------------------------------------------------------------------
    //  AIR
    // ------------------------------------------------------------------

    internal static class TankAir
    {
        internal static bool Breathing;     // breathing from the tank right now
        internal static bool HeadUnder;     // head below the waterline
        internal static TankItem Worn;      // the tank the local player wears, if any
        internal static PlayerControllerB Local =>
            GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        /// <summary>
        /// Starts well in the past so TankLocal treats the patch data as stale until the face patch
        /// has run at least once.
        /// </summary>
        internal static int Frame = -10;
    }

    /// <summary>
    /// Holds off vanilla drowning for the local player while breathing from a tank and records
    /// each frame whether the head is under.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "SetFaceUnderwaterFilters")]
    internal static class TankFacePatch
    {
        static void Prefix(PlayerControllerB __instance)
        {
            // Only the local player's own tank and breath matter, so calls made for other players
            // are ignored.
            if (__instance != TankAir.Local) return;
            // the head is under when the camera sits inside the player's underwater collider
            bool head = !__instance.isPlayerDead && __instance.isUnderwater
                && __instance.underwaterCollider != null && __instance.gameplayCamera != null
                && __instance.underwaterCollider.bounds.Contains(__instance.gameplayCamera.transform.position);
            var t = TankItem.WornBy(__instance);
            TankAir.HeadUnder = head;
            TankAir.Worn = t;
            // A tank with no charge left gives no air, so vanilla drowning carries on as normal.
            TankAir.Breathing = head && t != null && t.Air > 0f;
            TankAir.Frame = Time.frameCount;
            // keep the drowning timer full while breathing
            if (TankAir.Breathing && StartOfRound.Instance != null)
                StartOfRound.Instance.drowningTimer = 1f;
        }

        /// <summary>After vanilla has run, fills the drowning timer again and keeps the drowning
        /// sound unplayed.</summary>
        static void Postfix(PlayerControllerB __instance)
        {
            if (!TankAir.Breathing || __instance != TankAir.Local || StartOfRound.Instance == null) return;
            // Set again after vanilla has run, because vanilla may have lowered the timer or
            // queued the drowning sound in between.
            StartOfRound.Instance.drowningTimer = 1f;
            StartOfRound.Instance.playedDrowningSFX = false;
        }
    }

    /// <summary>While breathing from a tank, the held-breath loop never plays.</summary>
    [HarmonyPatch(typeof(HUDManager), "UnderwaterScreenFilters")]
    internal static class TankHeldBreathPatch
    {
        static void Postfix(HUDManager __instance)
        {
            if (TankAir.Breathing && __instance.breathingUnderwaterAudio != null)
                __instance.breathingUnderwaterAudio.volume = 0f;
        }
    }

    /// <summary>
    /// Drains the worn tank while the head is under (owner only) and publishes the charge over
    /// its RPC; refills it in the ship; warns when low or empty; sends the breath state through
    /// TankNet; plays the refill sound and shows the gauge.
    /// </summary>
    internal class TankLocal : MonoBehaviour
    {
        const float SyncEvery = 2f;         // seconds between charge RPCs while draining
        const float LowSeconds = 20f;       // one-time warning with this much left
        const float GaugeLinger = 3f;       // gauge hangs around after you surface

        float syncAt, lastSynced = -1f;
        bool lowWarned;
        bool refilling;
        float showUntil;
        byte sentState;
        AudioSource refillAudio;

        void Update()
        {
            var p = TankAir.Local;
            // nothing to do without a local player in a round
            if (p == null || StartOfRound.Instance == null) { Hide(); return; }

            // If the face patch did not run this frame or the last one, its flags are old, so the
            // player is treated as not under water.
            if (TankAir.Frame < Time.frameCount - 1)
            {
                TankAir.Breathing = TankAir.HeadUnder = false;
                TankAir.Worn = TankItem.WornBy(p);
            }
            var tank = TankAir.Worn;
            float dt = Time.deltaTime;
            // The one-second floor keeps the drain rate finite when the configured value is zero
            // or negative.
            float tankSec = Mathf.Max(1f, Plugin.TankSeconds.Value);
            refilling = false;
            bool justDead = false;

            if (tank != null && tank.IsOwner)
            {
                if (TankAir.Breathing)
                {
                    // Air is a fraction from 0 to 1, e.g. 0.5 with 120 seconds configured means 60
                    // seconds remain.
                    tank.Air -= dt / tankSec;
                    // The warning fires once per dive; it is armed again only after the tank holds
                    // more than 21 seconds.
                    if (tank.Air * tankSec <= LowSeconds && !lowWarned && tank.Air > 0f)
                    {
                        lowWarned = true;
                        TankFx.PlayLocal(TankRegistry.Low, 0.8f);
                        if (HUDManager.Instance != null)
                            HUDManager.Instance.DisplayTip("Air low",
                                $"{Mathf.CeilToInt(tank.Air * tankSec)} seconds left in your tank.", isWarning: true);
                    }
                    if (tank.Air <= 0f)
                    {
                        TankAir.Breathing = false;   // the tank ran dry this frame
                        justDead = true;
                        TankFx.PlayLocal(TankRegistry.Sputter, 0.7f);
                        if (HUDManager.Instance != null)
                            HUDManager.Instance.DisplayTip("Air tank empty",
                                "Hold your breath and get to the surface.", isWarning: true);
                        // Sent straight away so the empty tank reaches the others without waiting
                        // out the two-second interval.
                        Sync(tank, true);
                    }
                }
                else if (!TankAir.HeadUnder && p.isInHangarShipRoom && tank.Air < 1f)
                {
                    tank.Air += dt / Mathf.Max(1f, Plugin.TankRefillSeconds.Value);
                    refilling = true;
                    if (tank.Air >= 1f) Sync(tank, true);
                }
                if (tank.Air * tankSec > LowSeconds + 1f) lowWarned = false;   // refilled: warn again
                Sync(tank, false);
            }

            // breath state to the others: 1 breathing from the tank, 2 the tank just ran dry
            if (justDead) { TankNet.SendState(2); sentState = 0; }
            else
            {
                byte s = TankAir.Breathing ? (byte)1 : (byte)0;
                if (s != sentState) { sentState = s; TankNet.SendState(s); }
            }

            Refill(refilling);

            // gauge: shown while the head is under or the tank refills, and a few seconds after
            if (tank != null && (TankAir.HeadUnder || refilling)) showUntil = Time.time + GaugeLinger;
            if (tank != null && Time.time < showUntil)
                TankGauge.Show(tank.Air, tank.Air * tankSec, refilling);
            else Hide();
        }

        void Sync(TankItem tank, bool now)
        {
            float a = tank.Air;
            // A change smaller than half a percent is never sent, even when now is true.
            if (Mathf.Abs(a - lastSynced) < 0.005f) return;
            if (!now && Time.time < syncAt) return;
            syncAt = Time.time + SyncEvery;
            lastSynced = a;
            // The charge is sent as a whole percentage, e.g. 0.374 becomes 37.
            tank.SyncBatteryServerRpc(Mathf.RoundToInt(a * 100f));
        }

        void Refill(bool on)
        {
            if (refillAudio == null)
            {
                // The audio source is created only the first time a refill starts and is reused
                // after that.
                if (!on || TankRegistry.Refill == null) return;
                refillAudio = TankFx.Source(gameObject, "TankRefill", loop: false);
                refillAudio.clip = TankRegistry.Refill;
                refillAudio.loop = true;
                refillAudio.volume = 0f;
            }
            float target = on ? 0.35f : 0f;
            // At 1.5 per second the sound takes about a quarter second to reach 0.35, and stops
            // once it has faded back to zero.
            refillAudio.volume = Mathf.MoveTowards(refillAudio.volume, target, Time.deltaTime * 1.5f);
            if (refillAudio.volume > 0f && !refillAudio.isPlaying) refillAudio.Play();
            else if (refillAudio.volume <= 0f && refillAudio.isPlaying) refillAudio.Stop();
        }

        static void Hide() { TankGauge.Hide(); }
    }

    /// <summary>
    /// Position and rotation offsets for the worn tank.
    /// </summary>
    internal static class TankFit
    {
        internal static readonly Vector3 Position = new Vector3(0f,    -0.10021f,  -0.60894f);
        internal static readonly Vector3 Rotation = new Vector3(  4.308f, 0f,      0f        );
    }
}
