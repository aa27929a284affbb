using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DunGen;
using GameNetcodeStuff;
using MineCompany.Nether;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace MineCompany.Dev;

// Part of automated test mode: checks the nether block colliders, walks the player onto a 1-block step and
// takes screenshots of the fire materials.
internal static class WalkTest
{
    private static void Log(string s) => Plugin.Log.LogInfo("[walktest] " + s);

    internal static IEnumerator Run(StartOfRound s)
    {
        yield return new WaitForSeconds(3f);

        PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
        float B = NetherWorld.B;
        // Cast down onto a grid of block centres at least 9 blocks high and see whether the hits land on the block tops.
        int hits = 0, onTop = 0, onStep = 0;
        float worst = 0f;
        for (int x = 20; x < 236; x += 7)
            for (int z = 20; z < 236; z += 7)
            {
                if (NetherWorld.H[x, z] < NetherWorld.Lava)
                    continue;
                Vector3 w = NetherWorld.World(x + 0.5f, 0, z + 0.5f);
                // The cast starts 0.6 blocks above the expected top and reaches one block down, so
                // it can only hit within 0.4 blocks below that top; anything deeper counts as no
                // hit.
                if (Physics.Raycast(new Vector3(w.x, NetherWorld.TopY(x, z) + 0.6f * B, w.z), Vector3.down, out RaycastHit hit, B,
                        256, QueryTriggerInteraction.Ignore) == false)
                    continue;
                hits++;
                // worst keeps the largest vertical miss of any hit, and onTop counts hits within 2
                // cm of the top.
                float off = Mathf.Abs(hit.point.y - NetherWorld.TopY(x, z));
                worst = Mathf.Max(worst, off);
                if (off < 0.02f)
                    onTop++;
                if (hit.collider.GetComponent<StepBlocks>() != null)
                    onStep++;
            }
        Log($"outside: {onTop}/{hits} block centres land on the block top (worst {worst:F2} m), {onStep} on block colliders");
        Log($"outside NavMesh triangles {NavMesh.CalculateTriangulation().indices.Length / 3}, ground colliders on " +
            $"{Object.FindObjectsOfType<MeshCollider>().Count(c => c.name == "Ground" && c.enabled)}");
        bool stepped = false;
        // Starting 40 blocks in keeps x - 1 and x + 2 inside the height array; the search stops at
        // the first step found.
        for (int x = 20 + 40; x < 196; x++)
        {
            for (int z = 20 + 40; z < 196; z++)
            {
                int h = NetherWorld.H[x, z];
                // The step test needs the block before x at height h and the two blocks after it
                // one higher, plus free headroom above the step, so the walk meets exactly one
                // rise.
                if (h < 10 || NetherWorld.H[x + 1, z] != h + 1 || NetherWorld.H[x + 2, z] != h + 1 ||
                    NetherWorld.H[x - 1, z] != h || Physics.CheckBox(NetherWorld.World(x + 1.5f, h + 1, z + 0.5f) +
                        Vector3.up * 1.2f, new Vector3(0.6f, 1f, 0.6f), Quaternion.identity, 256,
                        QueryTriggerInteraction.Ignore))
                    continue;
                // On top of the block before the step, a little before its edge, facing +x onto the step.
                Vector3 start = NetherWorld.World(x - 0.5f, h, z + 0.5f) + Vector3.up * 0.05f;
                // The player faces 90 degrees so the move along +x heads straight at the step.
                p.TeleportPlayer(start, true, 90f, false, true);
                // The wait lets the player settle and grounding update before its feet are logged.
                yield return new WaitForSeconds(1f);
                Log($"standing on block ({x - 1},{z}): feet {p.transform.position.y:F2}, block top {NetherWorld.TopY(x - 1, z):F2}, grounded {p.thisController.isGrounded}");
                CharacterController c = p.thisController;
                StringBuilder sb = new();
                // Record the per-frame camera-minus-feet offset relative to the one at the start.
                float camRef = p.gameplayCamera.transform.position.y - p.transform.position.y;
                for (int i = 0; i < 90; i++)
                {
                    // A stepOffset a little larger than one block lets the controller climb the step.
                    c.stepOffset = B * 1.05f;
                    // The downward part keeps the controller pressed to the ground; at 4 m/s
                    // forward the 90 frames cover about 6 m at 60 fps.
                    c.Move((Vector3.right * 4f + Vector3.down * 9f) * Time.deltaTime);
                    yield return new WaitForEndOfFrame();
                    // Only every third frame is logged, which gives 30 samples.
                    if (i % 3 == 0)
                        sb.Append($" {p.transform.position.y:F2}/{p.gameplayCamera.transform.position.y - p.transform.position.y - camRef:+0.00;-0.00}/lag{PlayerPatches.lag:F2}/loc{p.gameplayCamera.transform.localPosition.y:F2}");
                }
                Log($"step, feet/camera offset every 3 frames (camera under {p.gameplayCamera.transform.parent?.name}, grounded {c.isGrounded}):{sb}");
                Log($"walked into a 1-block step: feet {p.transform.position.y:F2} (step top {NetherWorld.TopY(x + 1, z):F2}), x moved {p.transform.position.x - start.x:F2} m");
                stepped = true;
                break;
            }
            if (stepped)
                break;
        }
        if (!stepped)
            Log("no step found to try");

        // A cast down onto the block surfaces should hit their tops, on the step and off it too.
        DunGen.Tile[] caverns = RoundManager.Instance.dungeonGenerator?.Generator?.CurrentDungeon?.AllTiles
            .Where(t => t.name.Contains("Cavern")).ToArray() ?? Array.Empty<DunGen.Tile>();
        foreach (DunGen.Tile t in caverns)
        {
            int tileHits = 0, grid = 0, tileOnStep = 0;
            for (int dx = -14; dx <= 14; dx += 3)
                for (int dz = -14; dz <= 14; dz += 3)
                    if (Physics.Raycast(t.transform.TransformPoint(new Vector3(dx * B, 14 * B, dz * B)), Vector3.down,
                            out RaycastHit hit, 30 * B, 256, QueryTriggerInteraction.Ignore))
                    {
                        tileHits++;
                        // The hit height is turned into tile-local blocks, so a hit on a block top
                        // gives a whole number; for example 3.01 counts and 3.05 does not.
                        float y = t.transform.InverseTransformPoint(hit.point).y / B;
                        if (Mathf.Abs(y - Mathf.Round(y)) < 0.02f)
                            grid++;
                        if (hit.collider.GetComponent<StepBlocks>() != null)
                            tileOnStep++;
                    }
            Log($"{t.name}: {grid}/{tileHits} downward hits on whole-block heights, {tileOnStep} on block colliders");
        }

        // Renderers named "Plants" carry the fire materials. Shoot each fire material once, standing at the
        // AI node nearest to it within its tile.
        HashSet<string> done = new();
        foreach (MeshRenderer mr in Object.FindObjectsOfType<MeshRenderer>(true))
        {
            if (mr.name != "Plants")
                continue;
            Material m = mr.sharedMaterials.FirstOrDefault(x => x != null && x.name.Contains("(fire)"));
            // The set makes each fire material captured only once, even when several renderers
            // share it.
            if (m == null || !done.Add(m.name))
                continue;
            Mesh msh = mr.GetComponent<MeshFilter>().sharedMesh;
            // The fire's position is the first vertex of the submesh that uses the fire material,
            // in world space.
            Vector3 at = mr.transform.TransformPoint(msh.vertices[msh.GetTriangles(Array.IndexOf(mr.sharedMaterials, m))[0]]);
            DunGen.Tile tile = mr.GetComponentInParent<DunGen.Tile>();
            // Stand at the AI node in this tile that is nearest to the fire, or at the fire itself if there is none.
            GameObject node = GameObject.FindGameObjectsWithTag("AINode")
                .Where(n => tile != null && tile.Bounds.Contains(n.transform.position))
                .OrderBy(n => Vector3.Distance(n.transform.position, at)).FirstOrDefault();
            p.TeleportPlayer(node != null ? node.transform.position : at, true);
            yield return new WaitForSeconds(1.5f);
            // The camera stands above and behind the fire and looks at the centre of its block.
            Vector3 pos = at + new Vector3(0.3f * B, 1.3f * B, -2.2f * B), target = at + new Vector3(0.5f * B, 0.5f * B, 0.5f * B);
            yield return NetherTest.CleanShot(pos, Quaternion.LookRotation(target - pos), "w-" + m.name.Replace("MC_", "").Replace(" (fire)", ""));
            // A second shot after a short delay shows whether the fire animation has moved on.
            yield return new WaitForSeconds(0.35f);
            yield return NetherTest.CleanShot(pos, Quaternion.LookRotation(target - pos), "w-" + m.name.Replace("MC_", "").Replace(" (fire)", "") + "-later");
            Log($"fire {m.name} ({m.shader.name}) in {tile?.name} at {at}, frame offset {m.GetTextureOffset("_UnlitColorMap")}");
        }
    }
}
