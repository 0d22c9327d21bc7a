/*
 * Runs after each LateUpdate of the local player only. It applies a bite's shove, reports
 * splash-ins and swim strokes as noises for Dredgers to hear, then sums the draw pull of every
 * pulling Dredger on the player's side (inside or outside) and moves the controller by it. Bitten
 * charges breath through DredgerRules.Breath and sets the shove that LateUpdate then applies for
 * 0.35 s. The two methods share state only through these static fields.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace Tidewater.Dredger;

/// <summary>
/// The swim, and the local player in it.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB))]
internal static class DredgerSwim
{
    /// <summary>
    /// Counts of strokes and splashes made by the local player.
    /// </summary>
    internal static int Strokes;
    internal static int SplashIns;

    /// <summary>How often and how fast the local player has been pulled by a Dredger.</summary>
    internal static int Pulled;
    internal static float PullSpeed;

    /// <summary>
    /// Last frame's up-held and in-water state, so noises fire on changes; NaN prevY means no
    /// earlier height to measure a fall from.
    /// </summary>
    private static bool wasUp, wasIn;
    private static float nextStroke;
    private static float shoveUntil;
    private static Vector3 shove;
    private static float prevY = float.NaN;

    private static bool Local(PlayerControllerB p)
    {
        return GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;
    }

    [HarmonyPostfix]
    [HarmonyPatch("LateUpdate")]
    private static void LateUpdate(PlayerControllerB __instance)
    {
        PlayerControllerB me = __instance;
        if (!Local(me))
        {
            return;
        }

        float dt = Time.deltaTime;
        // Reset every frame, so it reads zero unless a pull is applied this frame.
        PullSpeed = 0f;

        if (me.isPlayerDead || !me.isPlayerControlled || Water.Current == null)
        {
            // With prevY NaN, the next frame's fall speed is zero, so coming back does not count
            // as a splash.
            wasUp = false;
            wasIn = false;
            prevY = float.NaN;
            return;
        }

        float surface = Water.SurfaceFor(me.isInsideFactory);
        Vector3 p = me.transform.position;
        // NaN surface means no water here; the feet must be more than 0.2 m under the surface.
        bool inWater = !float.IsNaN(surface) && surface - p.y > 0.2f && !me.isInHangarShipRoom && !me.isInElevator;

        // The shove from a bite.
        if (Time.time < shoveUntil && me.thisController != null && me.thisController.enabled)
        {
            // The shove runs before the no-Dredger return, so it always finishes.
            me.thisController.Move(shove * dt);
        }

        if (DredgerAI.All.Count == 0)
        {
            // Tracking continues without Dredgers, so the first frame with one sees no stale edge.
            wasIn = inWater;
            prevY = p.y;
            return;
        }

        // Example: dropping from 10.0 to 9.9 m in 0.02 s is -5 m/s, past -3, so entering the water
        // then is a splash.
        float fallSpeed = float.IsNaN(prevY) || dt <= 0f ? 0f : (p.y - prevY) / dt;
        prevY = p.y;

        // Falling in fast is a splash at the surface.
        if (inWater && !wasIn && fallSpeed < -3f)
        {
            SplashIns++;
            DredgerNoise.Make(NoiseKind.SplashIn, new Vector3(p.x, surface, p.z), DredgerRules.SplashInRange, me.isInsideFactory);
        }

        bool up = Swim.Swimming && Swim.UpHeld(me);
        // A stroke sounds on pressing up, then every StrokeRepeat (0.8 s) while held.
        if (up && (!wasUp || Time.time >= nextStroke))
        {
            nextStroke = Time.time + DredgerRules.StrokeRepeat;
            Strokes++;
            DredgerNoise.Make(NoiseKind.Stroke, p, DredgerRules.StrokeRange, me.isInsideFactory);
        }

        wasUp = up;
        wasIn = inWater;

        if (!inWater || me.isClimbingLadder || me.inSpecialInteractAnimation || me.thisController == null || !me.thisController.enabled)
        {
            return;
        }

        // The pull towards each drawing Dredger's mouth, capped at DrawMaxPull in total.
        Vector3 sum = Vector3.zero;
        foreach (DredgerAI ai in DredgerAI.All)
        {
            if (ai == null || !ai.Pulling || ai.Inside != me.isInsideFactory)
            {
                continue;
            }

            Vector3 mouth = ai.MouthPos;
            Vector3 fwd = ai.transform.forward;
            // The depth under the player decides the pull; Pull gives zero below DrawMinDepth.
            float depth = DredgerRules.Depth(surface, ai.FloorAt(p));
            DredgerRules.Pull(p.x, p.z, mouth.x, mouth.z, fwd.x, fwd.z, depth, out float vx, out float vz);
            sum += new Vector3(vx, 0f, vz);
        }

        if (sum.sqrMagnitude < 1e-6f)
        {
            return;
        }

        // Example: two Dredgers each pulling 1.5 m/s the same way sum to 3, capped to 1.8.
        if (sum.magnitude > DredgerRules.DrawMaxPull)
        {
            sum = sum.normalized * DredgerRules.DrawMaxPull;
        }

        PullSpeed = sum.magnitude;
        Pulled++;
        me.thisController.Move(sum * dt);
    }

    /// <summary>
    /// A bite on the local player: it costs breath, shoves the player away and deals damage.
    /// </summary>
    internal static void Bitten(PlayerControllerB me, DredgerAI ai, int damage, float breath)
    {
        Vector3 away = me.transform.position - ai.transform.position;
        away.y = 0f;
        // Right on top of the Dredger, the shove goes back along its facing.
        away = away.sqrMagnitude > 0.01f ? away.normalized : -ai.transform.forward;

        // Breath comes from the worn tank while breathing from it, otherwise from the drowning timer.
        AirTank.TankItem tank = AirTank.TankAir.Worn;
        bool fromTank = AirTank.TankAir.Breathing && tank != null;

        if (breath > 0f && (AirTank.TankAir.HeadUnder || AirTank.TankAir.Breathing))
        {
            StartOfRound sor = StartOfRound.Instance;
            // Without a StartOfRound the timer is taken as 1, and the result is then discarded.
            DredgerRules.Breath(
                sor != null ? sor.drowningTimer : 1f, fromTank ? tank.Air : 0f, Mathf.Max(1f, Plugin.TankSeconds.Value), fromTank, breath,
                out float timer, out float air);
            if (fromTank)
            {
                tank.Air = air;
            }
            else if (sor != null)
            {
                sor.drowningTimer = timer;
            }
        }

        // Velocity covering 2 m out and 0.6 m up in 0.35 s: about 5.7 m/s and 1.7 m/s, applied by
        // LateUpdate until shoveUntil.
        shove = (away * DredgerRules.ShoveDistance + Vector3.up * DredgerRules.ShoveUp) / 0.35f;
        shoveUntil = Time.time + 0.35f;

        if (damage > 0)
        {
            me.DamagePlayer(damage, true, true, CauseOfDeath.Mauling, 0, false, away * 4f);
        }

        Plugin.Log.LogInfo($"Tidewater: bitten by the Dredger, {damage} damage, {breath:F1} s of breath, health now {me.health}");
    }
}
