using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace Tidewater
{
    // Optional swim assist for the local player: in deep water, holding Jump lifts the player until
    // the camera sits just above the surface; otherwise they sink slowly. While being dragged, a
    // steady sink speed is held instead.
    [HarmonyPatch(typeof(PlayerControllerB))]
    static class Swim
    {
        public const float RiseSpeed = 1.4f;
        public const float SinkSpeed = 0.7f;
        public const float MinDepth = 1.3f;
        public const float TwoHanded = 0.7f;
        internal static bool Swimming;

        // Lets tests pin the Jump state instead of reading the keyboard.
        internal static bool? TestHoldUp;

        internal static bool UpHeld(PlayerControllerB p)
        {
            if (TestHoldUp.HasValue) return TestHoldUp.Value;
            // No input while typing, in a menu or at the terminal.
            if (p.isTypingChat || (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen) || p.inTerminalMenu)
                return false;
            var settings = IngamePlayerSettings.Instance;
            var action = settings != null && settings.playerInput != null ? settings.playerInput.actions.FindAction("Jump") : null;
            return action != null && action.IsPressed();
        }

        static bool Local(PlayerControllerB p)
            => GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController;

        [HarmonyPostfix]
        [HarmonyPatch("LateUpdate")]
        static void LateUpdate(PlayerControllerB __instance)
        {
            var p = __instance;
            if (!Local(p)) return;

            Swimming = false;
            // Being dragged wins over every other check and does not depend on the swim setting.
            if (Time.time < Eel.DragUntil && !p.isPlayerDead && Water.Current != null)
            {
                Swimming = true;
                // Held steady each frame so the drag sinks at a fixed rate, with fall damage
                // cleared.
                p.fallValue = -2.6f;
                p.fallValueUncapped = -2.6f;
                p.takingFallDamage = false;
                return;
            }

            // Checked every frame, so turning the setting off takes effect at once.
            if (!Plugin.SwimAssist.Value || Water.Current == null) return;       // a setting can be off mid-ride
            if (p.isPlayerDead || !p.isPlayerControlled || p.isClimbingLadder) return;
            if (p.inSpecialInteractAnimation || p.isInElevator || p.isInHangarShipRoom) return;
            float sy = Water.SurfaceFor(p.isInsideFactory);
            if (float.IsNaN(sy)) return;
            var pos = p.transform.position;
            // Depth is measured from the player's feet; less than 1.3 below the surface and normal
            // movement applies.
            if (sy - pos.y < MinDepth) return;      // too shallow to swim

            bool up = UpHeld(p);
            // Standing on the bottom without Jump leaves walking untouched.
            if (p.thisController.isGrounded && !up) return;

            Swimming = true;
            // Rise toward the height that puts the camera a little above the surface.
            float eye = p.gameplayCamera.transform.position.y - pos.y;
            float target = sy - eye + 0.25f;
            // Speed is proportional to the distance to the target and clamped to -0.7 to 1.4, so
            // it eases in near the surface and may sink when above it.
            float speed = up ? Mathf.Clamp((target - pos.y) * 3f, -SinkSpeed, RiseSpeed) : -SinkSpeed;
            p.fallValue = speed;
            p.fallValueUncapped = speed;
            // Without this, the sink would build up fall damage on landing.
            p.takingFallDamage = false;
        }

        [HarmonyPrefix]
        [HarmonyPatch("Update")]
        static void UpdatePre(PlayerControllerB __instance, out Vector3 __state)
            => __state = __instance.transform.position;

        // Two-handed items slow horizontal movement while swimming.
        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        static void UpdatePost(PlayerControllerB __instance, Vector3 __state)
        {
            var p = __instance;
            if (!Swimming || !Local(p) || p.thisController.isGrounded) return;

            var held = p.currentlyHeldObjectServer;
            if (held == null || held.itemProperties == null || !held.itemProperties.twoHanded) return;

            Vector3 move = p.transform.position - __state;
            move.y = 0f;
            // Very small moves and teleport-sized jumps of 1 or more are left alone; otherwise 30%
            // of the horizontal move is taken back.
            if (move.sqrMagnitude > 1e-6f && move.sqrMagnitude < 1f)
                p.thisController.Move(-move * 0.3f);
        }
    }
}
