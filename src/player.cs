using UnityEngine;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine.InputSystem;
using Unity.Netcode;
using MineCompany.Voxel;
using MineCompany.Items;
using Unity.Collections; 

namespace MineCompany
{
    /// <summary>
    /// Marker component: colliders carrying it count as climbable like block groups.
    /// </summary>
    class StepBlocks : MonoBehaviour {}

    [HarmonyPatch(typeof(PlayerControllerB))]
    static class PlayerPatches
    {
        // How far the camera trails behind the body after stepping up
        public static float lag, applied, lastY;
        /// <summary>
        /// -1 means not captured yet. The controller's own value is taken on the first local frame.
        /// </summary>
        static float normalStep = -1; // StepOffset with flat ground
        static bool wasGrounded;

        static bool Local(PlayerControllerB p)
        { return p.IsOwner && p.isPlayerControlled && p == GameNetworkManager.Instance?.localPlayerController; }

        // Watch the collision and control stepOffset and the camera correction
        [HarmonyPostfix, HarmonyPatch("Update")]
        static void Step(PlayerControllerB __instance)
        {
            var cc = __instance.thisController;
            if (cc == null || !Local(__instance)) return;
            if (normalStep < 0) normalStep = cc.stepOffset;

            float dy = __instance.transform.position.y - lastY;
            // A rise of 0.25 to 1.1 blocks while grounded on both frames counts as a step. The
            // camera is held at the old height and eased up.
            if (wasGrounded && cc.isGrounded && dy > 0.25f && dy < Plugin.BlockSize * 1.1f)
                lag -= dy;       // A sudden step up: the camera trails behind
            else if (Mathf.Abs(dy) > Plugin.BlockSize * 1.5f) lag = 0f; // Teleports etc.
            lastY = __instance.transform.position.y; wasGrounded = cc.isGrounded;

            // At 60 fps, dt ≈ 0.0167, so k ≈ 0.81 and about 19% of the lag goes each frame. Below
            // 5 mm it snaps to zero.
            float k = Mathf.Exp(-Time.deltaTime / EaseTime);
            lag *= k; if (lag > -0.005f) lag = 0f; // After easing, follow up cleanly

            // Forward contact with a one-meter-high block -> raise the threshold for the next frame
            Vector2 m = __instance.moveInputVector;
            Transform t = __instance.transform;
            Vector3 dir = t.right * m.x + t.forward * m.y; dir.y = 0;
            bool climb = false;
            // 0.04 squared means input above 0.2. The ray starts 0.3 above the feet and reaches
            // 0.6 past the capsule.
            if (dir.sqrMagnitude > 0.04f && Physics.Raycast(t.position + Vector3.up * 0.3f, dir.normalized,
                    out var hit, cc.radius + 0.6f, 256, QueryTriggerInteraction.Ignore))
                climb = hit.collider.GetComponentInParent<BlockGroup>() != null || hit.collider.GetComponent<StepBlocks>() != null;
            float want = climb ? Plugin.BlockSize * 1.05f : normalStep;
            if (want >= cc.height) want = cc.height - 0.05f; // Step offset must stay below the controller height
            if (cc.stepOffset != want) cc.stepOffset = want;
        }

        // Runs after LateUpdate so the offset is applied on top of the camera's own placement
        [HarmonyPostfix, HarmonyPatch("LateUpdate")]
        static void Shift(PlayerControllerB __instance)
        {
            // A nonzero applied value forces one more pass to put the camera back at its home
            // position.
            if ((lag == 0 && applied == 0) || !Local(__instance) || __instance.gameplayCamera == null) return;
            var t = __instance.gameplayCamera.transform;
            // The rest position is re-captured whenever the camera transform changes.
            if (t != cam) { cam = t; camHome = t.localPosition; }
            // The world-up offset is converted into parent space so the shift stays vertical even
            // under a rotated parent.
            t.localPosition = camHome + (t.parent != null ? t.parent.InverseTransformVector(Vector3.up * lag) : Vector3.up * lag);
            applied = lag;
        }
        static Transform cam; static Vector3 camHome;
        const float EaseTime = 0.08f;
    }
}
