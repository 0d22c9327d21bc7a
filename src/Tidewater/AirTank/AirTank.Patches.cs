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

    internal static partial class TankAir
    {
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
    internal partial class TankLocal : MonoBehaviour
    {
        void Refill(bool on)
        {
            if (refillAudio == null)
            {
                // The audio source is created only the first time a refill starts and is reused
                // after that.
                if (!on || TankRegistry.Refill == null) return;
                refillAudio = TankFx.Source(gameObject, "TankRefill", spatial: false);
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
    }

    /// <summary>
    /// Position and rotation offsets for the worn tank.
    /// </summary>
    internal static partial class TankFit
    {
        internal static readonly Vector3 Rotation = new Vector3(  4.308f, 0f,      0f        );
    }
}
