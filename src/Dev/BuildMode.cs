/*
 * Drives the game's ship build mode from code to move one piece of furniture to a chosen world
 * point, then records whether the move was allowed and how high the placed object's bottom sits
 * above the ship floor. Move is a coroutine. It puts the local player beside the target, fills in
 * the build-mode manager's fields by hand and aims the camera at the target for 0.8 s so the ghost
 * follows it. It then either cancels, or places the object locally and asks the server to place it
 * too. Allowed and HeightAboveFloor are static and overwritten by each call, and HeightAboveFloor
 * is only updated when the placement goes ahead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MineCompany.Mobs;
using MineCompany.Items;
using MineCompany.Voxel;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace MineCompany.Dev
{
    internal static class BuildMode
    {
        internal static bool Allowed;                                 // whether the last move was allowed to place the furniture
        internal static float HeightAboveFloor;                       // where its bottom ended up after a placement

        internal static IEnumerator Move(PlaceableShipObject pso, Vector3 target, string label)
        {
            PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
            ShipBuildModeManager sbm = ShipBuildModeManager.Instance;
            Transform ship = StartOfRound.Instance.elevatorTransform;
            // Horizontal direction from the target toward the centre of the ship's inner room,
            // used to stand the player on the room side of the target.
            Vector3 away = StartOfRound.Instance.shipInnerRoomBounds.bounds.center - target;
            away.y = 0f;
            // If the target is within 0.1 m of the centre horizontally (squared length under
            // 0.01), fall back to forward so Normalize and LookRotation get a non-zero vector.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();
            // Stands 2.2 m from the target toward the room centre and 0.1 m up, with the yaw
            // turned back along -away so the player faces the target.
            p.TeleportPlayer(target + away * 2.2f + Vector3.up * 0.1f, true, Quaternion.LookRotation(-away).eulerAngles.y, false, true);
            yield return new WaitForSeconds(0.5f);

            sbm.player = p;
            sbm.placingObject = pso;
            // The collider array is stored on the manager; colliders tagged DoNotSet or
            // InteractTrigger are left as they are and every other collider of the furniture is
            // switched off.
            sbm.collidersInPlacingObject = pso.parentObject.GetComponentsInChildren<Collider>();
            foreach (Collider c in sbm.collidersInPlacingObject)
            {
                if (!c.CompareTag("DoNotSet") && !c.CompareTag("InteractTrigger")) c.enabled = false;
            }
            sbm.InBuildMode = true;
            sbm.CreateGhostObjectAndHighlight();

            // The ghost follows the camera for a few frames, then the position it will be placed at is whatever it currently is.
            for (float t = 0f; t < 0.8f; t += Time.deltaTime)
            {
                HerobrineScreen.Aim(p, target, 1f);
                yield return null;
            }

            // Both the manager's own confirm flag and whether the ghost shows the green material
            // are logged, so the two can be compared in the log.
            Allowed = sbm.CanConfirmPosition;
            bool green = sbm.ghostObjectRenderer.sharedMaterial == sbm.ghostObjectGreen;
            Vector3 placed = sbm.ghostObject.position;
            Plugin.Log.LogInfo($"[build] {label}: ghost at local {ship.InverseTransformPoint(placed)}, green {green}, can confirm {Allowed}");
            AutoTest.Shot("build-" + label);
            // On refusal build mode is cancelled and the coroutine stops, so HeightAboveFloor
            // keeps the value from the previous call.
            if (!Allowed) { sbm.CancelBuildMode(true); yield break; }

            // Same as PlaceObject(): set it locally, then ask the server to do the same, which puts it down for everyone.
            sbm.timeSincePlacingObject = 0f;
            sbm.PlaceShipObject(placed, sbm.ghostObject.eulerAngles, pso, true);
            sbm.CancelBuildMode(false);
            sbm.PlaceShipObjectServerRpc(placed, sbm.ghostObject.eulerAngles, pso.parentObject.GetComponent<Unity.Netcode.NetworkObject>(), (int)p.playerClientId);
            yield return new WaitForSeconds(1f);

            // After a 1 s wait for the server placement, the object's ship-local position is
            // snapped by Crafting.Floor, and the mesh renderer's lowest world y is compared with
            // that floor point; a bottom 0.05 m above the floor logs 0.05.
            Transform placing = pso.parentObject.transform;
            Vector3 onFloor = Crafting.Floor(ship, ship.InverseTransformPoint(placing.position));
            Bounds bounds = pso.mainMesh.GetComponent<Renderer>().bounds;
            HeightAboveFloor = bounds.min.y - ship.TransformPoint(onFloor).y;
            Plugin.Log.LogInfo($"[build] {label}: placed at local {ship.InverseTransformPoint(placing.position)}; bottom {HeightAboveFloor:F2} m above the floor");
        }
    }
}
