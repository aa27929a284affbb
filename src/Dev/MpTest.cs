/*
 * Runs a scripted two-machine check: the host coroutine makes changes and spawns things, and the
 * client coroutine reads back what reached its screen and acts on its own player. Each writes its
 * findings as log lines to compare side by side. The two halves exchange no messages of their own.
 * They stay in step only through fixed waits and polls with timeouts on shared game state, such as
 * block groups, the table, infection, spawned enemies and held items, so a change to a delay on
 * one side can make the other side time out or read too early. Both skip the Nether stages unless
 * the current level is the Nether level, and the client quits the application when it finishes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Items;
using MineCompany.Mobs;
using MineCompany.Nether;
using MineCompany.Voxel;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Dev
{
    // Host plus client. Every line is prefixed [mp] so the two copies of the log can be put
    // side by side.
    internal static class MpTest
    {
        /// <summary>
        /// Converts the table's world position into the elevator's local space, so host and client
        /// can compare numbers however the ship sits in the world; it returns "none" while
        /// Crafting.Table is null.
        /// </summary>
        internal static string TableLocal(StartOfRound s)
        {
            return Crafting.Table == null ? "none" : s.elevatorTransform.InverseTransformPoint(Crafting.Table.position).ToString("F2");
        }

        /// <summary>
        /// Returns the local player's world position; the host saves it before moving the table and
        /// teleports back to it afterwards.
        /// </summary>
        static Vector3 LocalPosition(StartOfRound s) { return GameNetworkManager.Instance.localPlayerController.transform.position; }

        /// <summary>
        /// Both coroutines use this to gate every Nether-only stage.
        /// </summary>
        static bool OnNether(StartOfRound s) { return s.currentLevel == NetherLevel.Level; }

        static string NetherSummary()
        {
            // A hash of the whole Nether array.
            long h = 0;
            // A rolling hash over every int in NetherWorld.H, visited in row-major order; taking
            // the remainder at each step keeps h below 1000000007, so h * 31 + v stays within a
            // long. For example, the values 2 then 3 give h = 2, then 2 * 31 + 3 = 65.
            foreach (int v in NetherWorld.H) h = (h * 31 + v) % 1000000007L;
            // The entrance count is included so the two machines can also compare how many
            // EntranceTeleport objects each scene holds.
            return $"terrain {h}, {Object.FindObjectsOfType<EntranceTeleport>().Length} entrances";
        }

        // A cell beside the ship's outside spawn point.
        static Vector3Int Spot(BlockGroup moon, StartOfRound s)
        {
            // Both coroutines call this with the same spawn point, so the client reads the exact
            // cell that the host filled with planks.
            return moon.CellAt(s.outsideShipSpawnPosition.position + new Vector3(-4f, 0.3f, -4f));
        }

        /// <summary>
        /// The host half. Each stage acts, waits for a result by polling, and logs it; the client
        /// reads the same state after its own fixed delays.
        /// </summary>
        internal static IEnumerator Host(StartOfRound s)
        {
            while (!RoundManager.Instance.dungeonFinishedGeneratingForAllPlayers) yield return new WaitForSeconds(0.5f);
            // A further 2 s after generation has finished for all players, before anything is
            // logged or edited.
            yield return new WaitForSeconds(2f);
            Plugin.Log.LogInfo($"[mp] host generated {WorldGen.Summary}");
            Plugin.Log.LogInfo($"[mp] host table at ship-local {TableLocal(s)}");
            // Three items are placed in a row relative to Plugin.TablePosition at x = -1.5 + slot
            // * 0.7, that is -1.5, -0.8 and -0.1, and are then turned into world points through
            // the elevator transform.
            foreach (var (id, slot) in new[] { ("wooden_pickaxe", 0), ("coal", 1), ("bow", 2) })
                Content.Spawn(Content.Get(id), s.elevatorTransform.TransformPoint(Plugin.TablePosition + new Vector3(-1.5f + slot * 0.7f, 1.2f, -2f)), -1, false);
            yield return new WaitForSeconds(3f);
            // The client logs the same ShipItems summary, so the two lines can be compared entry
            // by entry.
            Plugin.Log.LogInfo($"[mp] host ship items {ShipItems(s)}");
            BlockGroup door = WorldGen.Doors.FirstOrDefault();
            // This is skipped when no door group exists; the client later reads cell (0,0,0) of
            // the same first door.
            if (door != null) Net.Edit(door, Vector3Int.zero, Block.Air, true);   // mining
            // The client resolves the same id 2, so both machines look at the same group.
            BlockGroup moon = BlockGroup.Resolve(2);
            Net.Edit(moon, Spot(moon, s), Block.Planks, false);                   // building
            Plugin.Log.LogInfo($"[mp] host broke door {door?.Id} (0,0,0) and placed planks at {Spot(moon, s)}");
            // The client mines an ore cell: the scrap count goes up here.
            int scrap = Object.FindObjectsOfType<McScrap>().Length;
            float waited = 0f;
            // Polls every 0.5 s for up to 60 s, and stops as soon as the count differs from the
            // starting count in either direction.
            while (Object.FindObjectsOfType<McScrap>().Length == scrap && waited < 60f) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            Plugin.Log.LogInfo($"[mp] host: scrap {scrap} -> {Object.FindObjectsOfType<McScrap>().Length} after {waited}s (the client's ore)");
            // The table is moved by the host out in front of the ship, and the host goes back to where it stood.
            PlaceableShipObject table = Crafting.Table?.GetComponentInChildren<PlaceableShipObject>();
            // The move stage runs only when the table has a PlaceableShipObject in its children.
            if (table != null)
            {
                // Saved so the host can be teleported back after BuildMode.Move.
                Vector3 mine = LocalPosition(s);
                // The ship-local target (1.5, 0, -6.2) goes through Crafting.Floor and is then
                // turned into a world point; yielding the IEnumerator runs the move inside this
                // coroutine until it ends.
                yield return BuildMode.Move(table, s.elevatorTransform.TransformPoint(Crafting.Floor(s.elevatorTransform, new Vector3(1.5f, 0f, -6.2f))), "mp-table");
                Plugin.Log.LogInfo($"[mp] host moved the table (allowed {BuildMode.Allowed}): now ship-local {TableLocal(s)}");
                GameNetworkManager.Instance.localPlayerController.TeleportPlayer(mine, false);
                yield return new WaitForSeconds(4f);
            }
            var me = GameNetworkManager.Instance.localPlayerController;
            // The first player-controlled script other than the host; the waits below check it for
            // null.
            PlayerControllerB other = s.allPlayerScripts.FirstOrDefault(q => q != me && q.isPlayerControlled);
            waited = 0f;
            // Waits up to 60 s for the client to go inside, which it does after its table check.
            while (other != null && !other.isInsideFactory && waited < 60f) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            // The host goes in infected and stands next to the client.
            Infection.Set(System.Array.IndexOf(s.allPlayerScripts, me), true);
            // Uses the building-side entrance with id 0; the ?. does nothing when none is found.
            Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.isEntranceToBuilding && e.entranceId == 0)?.TeleportPlayer();
            yield return new WaitForSeconds(1f);
            // The host lands one unit to the client's right.
            if (other != null) me.TeleportPlayer(other.transform.position + Vector3.right, false);
            yield return new WaitForSeconds(2f);
            Plugin.Log.LogInfo($"[mp] host: next to the client; client infected {Infection.IsInfected(other)}");
            // The count taken here is compared with the count after the client is clean.
            int silverfish = Object.FindObjectsOfType<SilverfishAI>().Length;
            waited = 0f;
            // Polls every 0.5 s, for up to 60 s, until the client is no longer infected.
            while (Infection.IsInfected(other) && waited < 60f) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            yield return new WaitForSeconds(1f);
            Plugin.Log.LogInfo($"[mp] host: client clean after {waited}s; silverfish {silverfish} -> {Object.FindObjectsOfType<SilverfishAI>().Length}");
            yield return new WaitForSeconds(3f);
            // Everything below runs only on the Nether level.
            if (!OnNether(s)) yield break;
            Plugin.Log.LogInfo($"[mp] host nether {NetherSummary()}");
            yield return new WaitForSeconds(2f);
            // A Ghast above the client, firing one big and one small fireball at it.
            Vector3 eye = other.gameplayCamera.transform.position;
            // The Ghast spawns 20 units to the side of the client's camera and 12 units up.
            var reference = RoundManager.Instance.SpawnEnemyGameObject(eye + new Vector3(20f, 12f, 0f), 0f, -1, GhastAI.Type);
            reference.TryGet(out NetworkObject gn);
            EnemyAI ghast = gn.GetComponent<EnemyAI>();
            yield return new WaitForSeconds(2f);
            // Shot 0 is big and shot 1 is small. Each fires from 16 to the side and 8 up of the
            // camera position read again before the shot, so aim follows the client; the velocity
            // is the unit direction times the speed for that kind.
            for (int shot = 0; shot < 2; shot++)
            {
                eye = other.gameplayCamera.transform.position;
                Vector3 from = eye + new Vector3(16f, 8f, 0f);
                Fireball.Fire(ghast, shot == 0 ? Fireball.Kind.Big : Fireball.Kind.Small, from, (eye - from).normalized * (shot == 0 ? Fireball.BigSpeed : Fireball.SmallSpeed));
                Plugin.Log.LogInfo("[mp] host fired a " + (shot == 0 ? "big" : "small") + " fireball at the client");
                yield return new WaitForSeconds(4f);
            }
            ghast.KillEnemyOnOwnerClient(true);
            yield return new WaitForSeconds(4f);
            // rm is captured by the spot function below. It scores each inside node by the gap
            // between its distance to the client and d, adding 8 when a linecast from 2.5 units
            // above the node to the client's camera hits something. For d = 9, a visible node 10 m
            // away scores 1 and a hidden node 9 m away scores 8, so the visible one wins.
            var rm = RoundManager.Instance;
            // An inside node at about the given distance from the client, preferring ones it can see.
            System.Func<float, Vector3> spot = d => rm.insideAINodes
                .Select(n => rm.GetNavMeshPosition(n.transform.position))
                .OrderBy(n => Mathf.Abs(Vector3.Distance(n, other.transform.position) - d)
                    + (Physics.Linecast(n + Vector3.up * 2.5f, other.gameplayCamera.transform.position, s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore) ? 8f : 0f))
                .First();
            waited = 0f;
            // Waits up to 40 s for the client to be inside again before spawning.
            while (!other.isInsideFactory && waited < 40f) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            yield return new WaitForSeconds(1f);
            // An Enderman near the client: it should end up hunting it.
            reference = rm.SpawnEnemyGameObject(spot(9f), 0f, -1, EndermanAI.Type);
            reference.TryGet(out NetworkObject en);
            var enderman = en.GetComponent<EndermanAI>();
            waited = 0f;
            // Polls every 0.25 s for up to 15 s for the Hunt state; on its side, the client stares
            // at the head while the state is Roam.
            while (enderman.currentBehaviourStateIndex != EndermanAI.Hunt && waited < 15f) { waited += 0.25f; yield return new WaitForSeconds(0.25f); }
            Plugin.Log.LogInfo($"[mp] host: enderman state {enderman.currentBehaviourStateIndex} after {waited}s, hunting {enderman.targetPlayer?.playerUsername ?? "none"} (the client is {other.playerUsername})");
            yield return new WaitForSeconds(2f);
            enderman.KillEnemyOnOwnerClient(true);
            yield return new WaitForSeconds(1f);
            // Gold at the client's feet, and a Piglin that should chase it once it is picked up.
            Content.Spawn(Content.Get("gold_ingot"), other.transform.position + Vector3.up * 0.5f, 60, true);
            // Checks every item slot afresh on each call, matching by content id rather than by
            // object.
            System.Func<bool> holdsGold = () => other.ItemSlots.Any(i => i != null && Content.Of(i.itemProperties)?.Id == "gold_ingot");
            waited = 0f;
            while (!holdsGold() && waited < 15f) { waited += 0.25f; yield return new WaitForSeconds(0.25f); }
            Plugin.Log.LogInfo($"[mp] host: the client holds gold {holdsGold()} after {waited}s");
            // The Piglin spawns about 8 m away, whether or not the gold check passed.
            rm.SpawnEnemyGameObject(spot(8f), 0f, -1, PiglinAI.Type);
            yield return new WaitForSeconds(5f);
            // Only living Piglins are counted, and the log also counts those in Chase that target
            // the client.
            var piglins = Object.FindObjectsOfType<PiglinAI>().Where(z => !z.isEnemyDead).ToList();
            Plugin.Log.LogInfo($"[mp] host: {piglins.Count} piglins, {piglins.Count(z => z.currentBehaviourStateIndex == PiglinAI.Chase && z.targetPlayer == other)} chasing the client");
            foreach (var piglin in piglins) piglin.KillEnemyOnOwnerClient(true);
            yield return new WaitForSeconds(2f);
            // Raw gold beside a far Enderman, which steals it and drops it again.
            Vector3 far = spot(30f);
            // The bait is kept so that its network id and final position can be logged.
            GrabbableObject bait = Content.Spawn(Content.Get("raw_gold"), far + Vector3.up * 0.5f, 40, true);
            reference = rm.SpawnEnemyGameObject(far, 0f, -1, EndermanAI.Type);
            reference.TryGet(out en);
            enderman = en.GetComponent<EndermanAI>();
            yield return new WaitForSeconds(1f);
            enderman.StealSoon();
            waited = 0f;
            // The two loops share waited: the first waits up to 20 s for a theft, and the second
            // runs until the item is dropped or the total reaches 45 s. If the theft comes at 6 s,
            // the drop has at most 39 s more.
            while (enderman.Held == null && waited < 20f) { waited += 0.25f; yield return new WaitForSeconds(0.25f); }
            while (enderman.Held != null && waited < 45f) { waited += 0.25f; yield return new WaitForSeconds(0.25f); }
            yield return new WaitForSeconds(2f);
            Plugin.Log.LogInfo($"[mp] host: stolen item {bait.NetworkObjectId} dropped at {bait.transform.position:F2} after {waited}s");
            enderman.KillEnemyOnOwnerClient(true);
            yield return new WaitForSeconds(3f);
            var local = GameNetworkManager.Instance.localPlayerController;
            // Sends the host back to the ship spawn and clears isInsideFactory on the host's own
            // controller.
            local.TeleportPlayer(s.outsideShipSpawnPosition.position, true);
            local.isInsideFactory = false;
            yield return new WaitForSeconds(1f);
            // A big slime near the client: it should catch it and let it go again.
            reference = rm.SpawnEnemyGameObject(spot(8f), 0f, -1, BigSlimeAI.Type);
            reference.TryGet(out NetworkObject sn);
            var slime = sn.GetComponent<BigSlimeAI>();
            // The client's position shortly after the slime spawns; the final log measures the
            // distance from this point.
            Vector3 at = other.transform.position;
            waited = 0f;
            while (slime.Carried != other && waited < 25f)
            {
                // Because waited moves in steps of 0.25, this holds only at exact multiples of 3,
                // such as 3.0 and 6.0, so a line is logged every twelfth pass.
                if (Mathf.Repeat(waited, 3f) < 0.2f)
                    Plugin.Log.LogInfo($"[mp] host: slime state {slime.currentBehaviourStateIndex}, target {slime.targetPlayer?.playerUsername ?? "none"}, {Vector3.Distance(slime.transform.position, other.transform.position):F1} m from the client");
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;
            }
            Plugin.Log.LogInfo($"[mp] host: slime has the client {slime.Carried == other} after {waited}s");
            waited = 0f;
            // waited is reset, so this loop times how long the slime keeps the client, capped at
            // 30 s.
            while (slime.Carried != null && waited < 30f) { yield return new WaitForSeconds(0.25f); waited += 0.25f; }
            yield return new WaitForSeconds(1f);
            Plugin.Log.LogInfo($"[mp] host: the client was let go after {waited}s, {Vector3.Distance(at, other.transform.position):F0} m from where it was caught, at {other.transform.position:F1}");
            slime.KillEnemyOnOwnerClient(true);
            yield return new WaitForSeconds(2f);
            // A Wither, hit twice so the boss bar moves.
            var wither = Groups.SpawnFree(WitherAI.Type, spot(14f), 0f) as WitherAI;
            // 12 s pass before the two hits; the client reads the bar 14.5 s after it first finds
            // the Wither.
            yield return new WaitForSeconds(12f);
            for (int hit = 0; hit < 2; hit++)
            {
                // Two hits of 5, half a second apart, so Health01 has moved by the time the log
                // line is written.
                wither.HitEnemyOnLocalClient(5, Vector3.forward, null, true, -1);
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(2f);
            Plugin.Log.LogInfo($"[mp] host: Wither {wither.NetworkObjectId} state {wither.currentBehaviourStateIndex}, HP {wither.enemyHP}, bar {wither.Health01:F2}");
            yield return new WaitForSeconds(4f);
            // Unlike the earlier kills, this one passes false; the star count is taken 3 s later.
            wither.KillEnemyOnOwnerClient(false);
            yield return new WaitForSeconds(3f);
            Plugin.Log.LogInfo($"[mp] host: Nether stars {Object.FindObjectsOfType<GrabbableObject>().Count(g => Content.Of(g.itemProperties)?.Id == "nether_star")}");
            yield return new WaitForSeconds(8f);
        }

        /// <summary>
        /// Lists MineCompany_ items that are not held and lie within 20 units of the elevator. Each
        /// entry gives the item name, the parent name or "-", and the ship-local position. Entries
        /// are sorted by name, so host and client list them in the same order.
        /// </summary>
        static string ShipItems(StartOfRound s)
        {
            return string.Join("; ", Object.FindObjectsOfType<GrabbableObject>()
                .Where(g => g.name.StartsWith("MineCompany_") && !g.isHeld && Vector3.Distance(g.transform.position, s.elevatorTransform.position) < 20f)
                .OrderBy(g => g.name)
                .Select(g => $"{g.itemProperties.itemName} in {(g.transform.parent != null ? g.transform.parent.name : "-")} at ship-local {s.elevatorTransform.InverseTransformPoint(g.transform.position)}"));
        }

        /// <summary>
        /// The client half. It runs from the ship scene, mirrors each host stage with its own
        /// waits, and quits at the end.
        /// </summary>
        internal static IEnumerator Client(StartOfRound s)
        {
            Plugin.Log.LogInfo("[mp] client in the ship scene");
            float waited = 0f;
            // The landing wait gives up after 240 s, but the wait for generation that follows has
            // no limit.
            while (!s.shipHasLanded && waited < 240f) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            while (!RoundManager.Instance.dungeonCompletedGenerating) yield return new WaitForSeconds(0.5f);
            // A fixed delay, during which the host's door and plank edits are expected to arrive.
            yield return new WaitForSeconds(8f);   // the host's edits arrive
            Plugin.Log.LogInfo($"[mp] client landed on {s.currentLevel.PlanetName}; generated {WorldGen.Summary}");
            BlockGroup door = WorldGen.Doors.FirstOrDefault();
            BlockGroup moon = BlockGroup.Resolve(2);
            // The ?. operators print empty values when the door or the group is missing.
            Plugin.Log.LogInfo($"[mp] client sees door {door?.Id} (0,0,0) = {door?.Get(Vector3Int.zero)}; planks spot = {moon?.Get(Spot(moon, s))}");
            Plugin.Log.LogInfo($"[mp] client table at ship-local {TableLocal(s)}");
            Plugin.Log.LogInfo($"[mp] client ship items {ShipItems(s)}");
            if (OnNether(s)) Plugin.Log.LogInfo($"[mp] client nether {NetherSummary()}");
            // An ore cell mined here: the host sees the replicated result.
            BlockGroup ore = WorldGen.OreChunks.FirstOrDefault();
            if (ore != null)
            {
                // Takes the first cell in Cells order whose block passes Blocks.IsOre; the host's
                // scrap poll watches for the result.
                var cell = ore.Cells.FirstOrDefault(kv => Blocks.IsOre(kv.Value));
                Net.Edit(ore, cell.Key, Block.Air, true);
                Plugin.Log.LogInfo($"[mp] client mined {cell.Value} in ore chunk {ore.Id}");
            }
            // A fixed delay long enough to span the host's scrap wait and its table move.
            yield return new WaitForSeconds(12f);
            Plugin.Log.LogInfo($"[mp] client table after the host's move: ship-local {TableLocal(s)}");
            // Inside with the host: a guest going in takes the infection.
            var me = GameNetworkManager.Instance.localPlayerController;
            // The same building-side entrance with id 0 that the host uses.
            Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.isEntranceToBuilding && e.entranceId == 0)?.TeleportPlayer();
            waited = 0f;
            // Polls for up to 60 s while the infected host teleports next to this player.
            while (!Infection.IsInfected(me) && waited < 60f) { waited += 0.5f; yield return new WaitForSeconds(0.5f); }
            Plugin.Log.LogInfo($"[mp] client infected {Infection.IsInfected(me)} after {waited}s inside");
            yield return new WaitForSeconds(1f);
            // Leaves through the outside side of entrance 0 and is then placed at the middle of
            // the ship.
            Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => !e.isEntranceToBuilding && e.entranceId == 0)?.TeleportPlayer();
            yield return new WaitForSeconds(1f);
            me.TeleportPlayer(s.middleOfShipNode.position, false);
            yield return new WaitForSeconds(3f);
            // Only silverfish flagged isOutside are counted.
            Plugin.Log.LogInfo($"[mp] client at the ship: infected {Infection.IsInfected(me)}, sees {Object.FindObjectsOfType<SilverfishAI>().Count(f => f.isOutside)} silverfish outside");
            yield return new WaitForSeconds(5f);
            if (OnNether(s))
            {
                // Read by the lambda given to ScaryTest.KeepAlive; the finally block below sets it
                // to false when the try block exits.
                bool keepAlive = false;
                // The Ghast's fireballs, seen and felt on this screen.
                var seen = new HashSet<Fireball>();
                // hp holds the health from the last frame, and struck counts the frames in which
                // it dropped.
                int hp = 100, struck = 0;
                me.health = 100;
                // Runs once per frame for 14 s of deltaTime; the set counts each Fireball once,
                // however many frames it exists for.
                for (waited = 0f; waited < 14f; waited += Time.deltaTime)
                {
                    foreach (var fireball in Object.FindObjectsOfType<Fireball>()) seen.Add(fireball);
                    if (me.health < hp) { struck++; Plugin.Log.LogInfo($"[mp] client hit: {hp - me.health} damage"); }
                    // Health is reset below 60 so hits cannot kill. For example, 100 -> 45 counts
                    // one strike of 55 damage, the reset brings health back to 100, and hp becomes
                    // 100.
                    if (me.health < 60) me.health = 100;
                    hp = me.health;
                    yield return null;
                }
                Plugin.Log.LogInfo($"[mp] client saw {seen.Count} fireballs and a ghast {Object.FindObjectsOfType<GhastAI>().Length != 0}; hit {struck} times");
                // Into the lava: the nearest low, uncovered cell.
                var best = new Vector2Int(); float bdist = float.MaxValue;
                // Scans every cell, skipping those whose H value is at or above NetherWorld.Lava
                // or that are in Covered, and keeps the one whose World(x, 9, z) point is nearest
                // the player.
                for (int x = 0; x < NetherWorld.H.GetLength(0); x++)
                for (int z = 0; z < NetherWorld.H.GetLength(1); z++)
                {
                    if (NetherWorld.H[x, z] >= NetherWorld.Lava) continue;
                    if (NetherWorld.Covered.Contains(new Vector2Int(x, z))) continue;
                    float d = Vector3.Distance(NetherWorld.World(x, 9f, z), me.transform.position);
                    if (d < bdist) { bdist = d; best = new Vector2Int(x, z); }
                }
                // Health is set to 100 first, so the log can print it as 100 -> current.
                me.health = 100;
                // The + 0.5 puts the player at the centre of the chosen cell.
                me.TeleportPlayer(NetherWorld.World(best.x + 0.5f, 8.5f, best.y + 0.5f), true);
                yield return new WaitForSeconds(1.2f);
                Plugin.Log.LogInfo($"[mp] client in lava: health 100 -> {me.health}, dead {me.isPlayerDead}");
                keepAlive = true;
                // Started on the player's controller, so the coroutine runs apart from this one.
                me.StartCoroutine(ScaryTest.KeepAlive(me, () => keepAlive));
                try
                {
                    Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e.isEntranceToBuilding && e.entranceId == 0)?.TeleportPlayer();
                    // The host's Enderman: this screen aims at its head.
                    EndermanAI eye = null;
                    waited = 0f;
                    // Polls every 0.25 s for up to 30 s for the host's Enderman.
                    while (eye == null && waited < 30f) { waited += 0.25f; eye = Object.FindObjectOfType<EndermanAI>(); yield return new WaitForSeconds(0.25f); }
                    yield return new WaitForSeconds(1f);
                    // Aims just above the head each frame while the state is Roam, for up to 6 s;
                    // an earlier exit leaves waited as the time spent staring.
                    for (waited = 0f; eye != null && eye.currentBehaviourStateIndex == EndermanAI.Roam && waited < 6f; waited += Time.deltaTime)
                    {
                        HerobrineScreen.Aim(me, eye.Head.position + Vector3.up * 0.25f, 1f);
                        yield return null;
                    }
                    yield return new WaitForSeconds(1.5f);
                    Plugin.Log.LogInfo($"[mp] client: stared {waited:F2}s; enderman state {eye?.currentBehaviourStateIndex} here");
                    // The host's gold ingot, picked up for the Piglin.
                    GrabbableObject gold = null;
                    waited = 0f;
                    // Looks for an unheld gold ingot within 4 units, polling every 0.25 s for up
                    // to 15 s.
                    while (gold == null && waited < 15f)
                    {
                        waited += 0.25f;
                        gold = Object.FindObjectsOfType<GrabbableObject>().FirstOrDefault(g => !g.isHeld && Content.Of(g.itemProperties)?.Id == "gold_ingot"
                            && Vector3.Distance(g.transform.position, me.transform.position) < 4f);
                        yield return new WaitForSeconds(0.25f);
                    }
                    // Yielding runs ItemTest.Grab inside this coroutine.
                    if (gold != null) yield return ItemTest.Grab(me, gold);
                    Plugin.Log.LogInfo($"[mp] client holds gold {gold != null && gold.isHeld}");
                    yield return new WaitForSeconds(6f);
                    Plugin.Log.LogInfo($"[mp] client: hit {ScaryTest.Hits} times so far");
                    // Drops whatever is held before the theft stage.
                    if (me.currentlyHeldObjectServer != null) me.DiscardHeldObject();
                    // The item the host's second Enderman steals, and where it ends up.
                    EndermanAI that = null; GrabbableObject stolen = null;
                    // "is null" checks only a true null, so the first living Enderman stays
                    // assigned once found; Unity's == in the break test also treats a destroyed
                    // Enderman as null. The loop breaks once an item was seen held and the
                    // Enderman is gone or no longer holds it.
                    for (waited = 0f; waited < 45f; waited += 0.25f)
                    {
                        if (that is null) that = Object.FindObjectsOfType<EndermanAI>().FirstOrDefault(e => !e.isEnemyDead);
                        if (that != null && that.Held != null) stolen = that.Held;
                        if (stolen != null && (that == null || that.Held == null)) break;
                        yield return new WaitForSeconds(0.25f);
                    }
                    yield return new WaitForSeconds(2f);
                    Plugin.Log.LogInfo($"[mp] client: stolen item {stolen?.NetworkObjectId} dropped at {(stolen != null ? stolen.transform.position.ToString("F2") : "-")}");
                    // The host's slime catches this machine's own player and lets go after a while.
                    float caught = -1f, held = 0f; Vector3 at = me.transform.position;
                    // Per frame for up to 60 s: caught records the first frame in which a slime
                    // holds this player, held tracks the largest distance to the slime's Model,
                    // and the loop ends on release. If caught is 4.0 and release comes at 11.5,
                    // the log shows 7.5 s.
                    for (waited = 0f; waited < 60f; waited += Time.deltaTime)
                    {
                        BigSlimeAI holder = BigSlimeAI.Holding(me);
                        if (caught < 0f && holder != null) { caught = waited; at = me.transform.position; Plugin.Log.LogInfo($"[mp] client swallowed: in an animation {me.inSpecialInteractAnimation}, green view {SlimeView.On}"); }
                        if (holder != null) held = Mathf.Max(held, Vector3.Distance(me.transform.position, holder.Model.position));
                        if (caught >= 0f && holder == null) break;
                        yield return null;
                    }
                    yield return new WaitForSeconds(1f);
                    Plugin.Log.LogInfo($"[mp] client let go after {waited - caught:F1}s, {Vector3.Distance(at, me.transform.position):F0} m off, at {me.transform.position:F1}; kept within {held:F1} m of the slime; free {!me.inSpecialInteractAnimation}, green view {SlimeView.On}");
                    // The Wither, on the bar: the host owns the fight, and the boss bar follows
                    // the body's health on this screen too.
                    WitherAI wither = null;
                    waited = 0f;
                    // Polls for up to 20 s; the 14.5 s wait after it leaves time for the host's
                    // two hits.
                    while (wither == null && waited < 20f) { wither = Object.FindObjectOfType<WitherAI>(); yield return new WaitForSeconds(0.25f); waited += 0.25f; }
                    yield return new WaitForSeconds(14.5f);
                    // "shown" means WitherBar.Shown() returns this same Wither.
                    if (wither != null) Plugin.Log.LogInfo($"[mp] client: Wither {wither.NetworkObjectId} state {wither.currentBehaviourStateIndex}, HP {wither.enemyHP}, bar {(WitherBar.Shown() == wither ? "shown" : "not shown")} at {wither.Health01:F2}");
                    yield return new WaitForSeconds(8f);
                    // A Wither that is no longer found counts as dead.
                    Plugin.Log.LogInfo($"[mp] client: Nether stars {Object.FindObjectsOfType<GrabbableObject>().Count(g => Content.Of(g.itemProperties)?.Id == "nether_star")}, Wither dead {wither == null || wither.isEnemyDead}");
                }
                finally { keepAlive = false; }
            }
            Plugin.Log.LogInfo("[mp] client done");
            // Ends the client process once every stage has logged.
            Application.Quit();
        }
    }
}
