/*
 * Takes screenshots of lava in the generated dungeon. It first polls every 0.5 s until generation
 * finishes or 30 s pass. Then it visits each tile named LavaHall or BasaltCavern and shoots up to
 * two FortressLava volumes per tile. Each volume gets two free-camera shots from
 * NetherTest.CleanShot, then the player is placed nearby for five first-person views. One shot
 * counter numbers every file across all tiles, and ScaryTest.KeepAlive runs while the alive flag
 * stays true.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using MineCompany.Nether;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Dev
{
    internal static class LavaLookTest
    {
        internal static IEnumerator Run(StartOfRound s)
        {
            PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
            RoundManager rm = RoundManager.Instance;
            float wait = 0f;
            while (!rm.dungeonCompletedGenerating && wait < 30f)
            {
                wait += 0.5f;
                yield return new WaitForSeconds(0.5f);
            }
            // If generation never finishes within 30 s, the test still continues after this extra
            // 2 s pause.
            yield return new WaitForSeconds(2f);

            bool alive = true;
            p.StartCoroutine(ScaryTest.KeepAlive(p, () => alive));
            try
            {

                List<DunGen.Tile> halls = rm.dungeonGenerator.Generator.CurrentDungeon.AllTiles
                    .Where(t => t.name.Contains("LavaHall") || t.name.Contains("BasaltCavern")).ToList();
                int shot = 0;
                foreach (DunGen.Tile hall in halls)
                {
                    FortressLava[] lavas = hall.GetComponentsInChildren<FortressLava>();
                    Plugin.Log.LogInfo($"[lavalook] {hall.name}: {lavas.Length} lava volumes, bounds {hall.Bounds}");
                    // Only the first two volumes per tile are used, giving at most 14 shots per
                    // tile.
                    foreach (FortressLava lava in lavas.Take(2))
                    {
                        BoxCollider bc = lava.GetComponent<BoxCollider>();
                        // Converts the box collider's local centre into a world point, used as the
                        // aim point for every shot of this volume.
                        Vector3 center = bc.transform.TransformPoint(bc.center);
                        // The overhead camera sits 6 up and 3 to the hall's right of the lava centre;
                        // the shot looks from there back at the centre.
                        Vector3 from = center + Vector3.up * 6f + hall.transform.right * 3f;
                        yield return NetherTest.CleanShot(from, Quaternion.LookRotation(center - from), $"c{shot + 1}-{hall.name.Replace("(Clone)", "")}-above");
                        shot++;
                        // The low shot sits 1.2 up and 6 ahead along the hall's forward axis. It
                        // aims at a point 3 behind the centre, so it looks back across the lava
                        // with a slight downward tilt.
                        Vector3 near = center + Vector3.up * 1.2f + hall.transform.forward * 6f;
                        yield return NetherTest.CleanShot(near, Quaternion.LookRotation(center - hall.transform.forward * 3f - near), $"c{shot + 1}-{hall.name.Replace("(Clone)", "")}-low");
                        shot++;

                        // Snaps the player onto the nav mesh within 12 units of the lava centre.
                        Vector3 gp = rm.GetNavMeshPosition(center, default, 12f);
                        p.TeleportPlayer(gp, true, 0f);
                        p.isInsideFactory = true;
                        p.helmetLight.enabled = true;
                        yield return new WaitForSeconds(1f);
                        Transform cam = p.gameplayCamera.transform;
                        // Takes one steep downward view, then three 35-degree views at yaw 0, 90
                        // and 180, then a shallow 20-degree view at yaw 270.
                        foreach ((float pitch, float yaw) in new[] { (70f, 0f), (35f, 0f), (35f, 90f), (35f, 180f), (20f, 270f) })
                        {
                            p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                            p.cameraUp = pitch;
                            cam.localEulerAngles = new Vector3(pitch, 0f, 0f);
                            yield return null;
                            yield return null;
                            // Names look like "l5-LavaHall-35-90": the counter, the tile name
                            // without "(Clone)", then pitch and yaw.
                            AutoTest.Shot($"l{shot + 1}-{hall.name.Replace("(Clone)", "")}-{pitch:F0}-{yaw:F0}");
                            shot++;
                            yield return null;
                        }
                    }
                }
            }
            finally { alive = false; }
        }
    }
}
