/*
 * Each test lands on the Nether through Host.Land, or only boots for the door test, then sets up a
 * position, tile, mob, fireball or block pattern, steps the engine with EngineLoop and checks the
 * outcome. All tests share one booted host and the local player, and the assembly runs its tests
 * one at a time. Each test therefore puts back what it changed in a finally block: the player's
 * position and health, spawned objects, edited cells and connected clients.
 */
using System.Linq;
using DunGen;
using MineCompany.Items;
using MineCompany.Mobs;
using MineCompany.Nether;
using MineCompany.Voxel;
using UnityEngine;
using Xunit;

namespace MineCompany.Tests;

public class NetherTests
{
    /// <summary>
    /// Every test acts as the local player held by GameNetworkManager.
    /// </summary>
    static GameNetcodeStuff.PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;

    /// <summary>
    /// Spawns the way the game does and asserts that the returned reference resolves to a
    /// NetworkObject. It then runs one frame so the enemy has had a frame before the test acts on
    /// it.
    /// </summary>
    static T Spawn<T>(EnemyType type, Vector3 at) where T : EnemyAI
    {
        Assert.True(RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, type).TryGet(out var obj));
        EngineLoop.Frame();
        return obj.GetComponent<T>();
    }

    [Fact] // job 20: the lava sea is drawn at LavaY; over a lava column the player burns below LavaY + 0.2, not above
    public void LavaSeaSitsAtLavaYAndBurnsBelowIt()
    {
        Host.Land("Nether");
        var lava = NetherWorld.Root.transform.Find("Lava").GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(NetherWorld.LavaY, lava.bounds.max.y, 3);

        // Walks the grid in row-major order, so n = N + 2 gives column (1, 2). It takes the first
        // column whose height is below Lava and that has no entry in Falls.
        var col = Enumerable.Range(0, NetherWorld.N * NetherWorld.N).Select(n => new Vector2Int(n / NetherWorld.N, n % NetherWorld.N))
            .First(c => NetherWorld.H[c.x, c.y] < NetherWorld.Lava && !NetherWorld.Falls.ContainsKey(c));
        // The .5 offsets put the point at the middle of the column rather than on its corner.
        var at = NetherWorld.World(col.x + .5f, 0, col.y + .5f);
        var p = Me;
        var (was, health) = (p.transform.position, p.health);
        try
        {
            p.thisController.enabled = false;   // held at each height
            // LavaY + 0.3 lies above the LavaY + 0.2 line, so six 0.05 s steps there must cost
            // nothing.
            p.transform.position = new Vector3(at.x, NetherWorld.LavaY + .3f, at.z);
            EngineLoop.Run(.3f, .05f);
            Assert.Equal(health, p.health);
            // LavaY + 0.1 lies below the line, and a single 0.05 s frame there must take exactly
            // one LavaDamage.
            p.transform.position = new Vector3(at.x, NetherWorld.LavaY + .1f, at.z);
            EngineLoop.Frame(.05f);
            Assert.Equal(health - Plugin.LavaDamage, p.health);
        }
        finally { p.transform.position = was; p.health = health; p.thisController.enabled = true; }
    }

    [Fact] // job 21: the fortress is the Nether's interior; every template tile opens its doorways on its own faces,
           // facing out, with the fortress socket, and DunGen sees one proxy per doorway (the refused ones disabled);
           // no vent hangs in a doorway's passage
    public void FortressTilesOpenDoorwaysOnTheirFaces()
    {
        Host.Land("Nether");
        Assert.True(FortressFlow.IsCurrent);
        var dungeon = RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon;
        Assert.All(dungeon.AllTiles, t => Assert.StartsWith("NetherFortress", t.name));
        Assert.Contains(dungeon.AllTiles, t => t.name.Contains("Cavern"));

        // Only direct children of the root count as template tiles, and inactive ones are
        // included.
        var tiles = FortressFlow.Root.GetComponentsInChildren<Tile>(true).Where(t => t.transform.parent == FortressFlow.Root.transform).ToList();
        Assert.True(tiles.Count >= 16);
        foreach (var tile in tiles)
        {
            var doors = tile.GetComponentsInChildren<Doorway>(true);
            Assert.NotEmpty(doors);
            // The predicate refuses doorway index 0 only. The proxy must keep every doorway, with
            // just the first one marked disabled.
            var proxy = new TileProxy(tile.gameObject, (d, i) => i != 0);
            Assert.Equal(doors.Length, proxy.Doorways.Count);
            Assert.Equal(doors.Select((_, i) => i == 0), proxy.Doorways.Select(x => x.IsDisabled));
            var b = tile.TileBoundsOverride;
            foreach (var d in doors)
            {
                Assert.Same(FortressFlow.Socket, d.Socket);
                var outward = d.transform.localRotation * Vector3.forward;
                var off = d.transform.localPosition - b.center;
                // The doorway's offset from the bounds centre along its outward axis must equal
                // the extents measured along that axis. For example, outward (0, 0, 1) with
                // extents (4, 3, 6) puts the doorway 6 out on the +z face, checked to 3 decimals.
                Assert.Equal(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(outward.x), Mathf.Abs(outward.y), Mathf.Abs(outward.z))), Vector3.Dot(off, outward), 3);
                foreach (var vent in tile.GetComponentsInChildren<Transform>(true).Where(x => x.name == "Vent"))
                {
                    // The vent is taken into tile space and made relative to the doorway. It fails
                    // when it lies within 2 B along the outward axis and within 1.5 B sideways,
                    // with height ignored.
                    var rel = tile.transform.InverseTransformPoint(vent.position) - d.transform.localPosition;
                    var side = Vector3.ProjectOnPlane(rel, outward);
                    side.y = 0;
                    Assert.False(Mathf.Abs(Vector3.Dot(rel, outward)) < 2 * NetherWorld.B && side.magnitude < 1.5f * NetherWorld.B, $"{tile.name}: vent in a doorway");
                }
            }
        }
    }

    [Fact] // job 21: a door leaf covered with a crimson door shows every face outward, whichever side of it is thin
           // and whether it hangs upright or upside down
    public void CrimsonDoorOverALeafFacesOutward()
    {
        Host.Boot();
        // The three cases are thin along z, thin along x, and thin along z turned 180° about x so
        // that it hangs upside down.
        foreach (var (size, turn) in new[] { (new Vector3(1, 2, .1f), 0f), (new Vector3(.1f, 2, 1), 0f), (new Vector3(1, 2, .1f), 180f) })
        {
            var leaf = new GameObject("DoorMesh");
            try
            {
                leaf.transform.rotation = Quaternion.Euler(turn, 0, 0);
                // The mesh has only two corner vertices, which give the bounds a size.
                // RecalculateBounds makes those bounds follow them.
                var mesh = new Mesh { vertices = new[] { -size / 2, size / 2 } };
                mesh.RecalculateBounds();
                leaf.AddComponent<MeshFilter>().sharedMesh = mesh;
                Assert.True(McDoor.Over(leaf.AddComponent<MeshRenderer>()));
                var door = leaf.transform.Find("CrimsonDoor").GetComponent<MeshFilter>().sharedMesh;
                var v = door.vertices;
                var tris = door.GetTriangles(0).Concat(door.GetTriangles(1)).ToArray();
                for (int i = 0; i < tris.Length; i += 3)
                {
                    Vector3 a = v[tris[i]], b = v[tris[i + 1]], c = v[tris[i + 2]];
                    // Triangles from submeshes 0 and 1 are checked together. Each winding normal
                    // must point the same way as the triangle's centroid seen from the mesh
                    // origin, which means away from the middle.
                    Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3) > 0, $"{size} turned {turn}: a face winds inward");
                }
            }
            finally { Object.Destroy(leaf); }
        }
    }

    [Fact] // job 22: a big magma cube killed splits into 2-3 of the middle size; the smallest one leaves nothing
    public void MagmaCubeSplitsIntoTheNextSizeDown()
    {
        Host.Land("Nether");
        // The cubes are spawned beside the main door, 6 to its right.
        var at = NetherWorld.MainDoor + Vector3.right * 6;
        // Counts living middle-size cubes. The count taken before the spawn keeps cubes already on
        // the moon out of the result.
        int Mid() => Object.FindObjectsOfType<MagmaCubeAI>().Count(c => c.Size == 1 && !c.isEnemyDead);
        int before = Mid();
        var big = Spawn<MagmaCubeAI>(MagmaCubeAI.Types[2], at);
        var small = Spawn<MagmaCubeAI>(MagmaCubeAI.Types[0], at);
        try
        {
            // Damage equal to enemyHP kills the cube in one hit.
            big.HitEnemyOnLocalClient(big.enemyHP, Vector3.forward, Me);
            Assert.True(big.isEnemyDead);
            Assert.InRange(Mid() - before, 2, 3);
            // After the smallest cube dies the total count must not change, so it leaves no new
            // cubes.
            int all = Object.FindObjectsOfType<MagmaCubeAI>().Length;
            small.HitEnemyOnLocalClient(small.enemyHP, Vector3.forward, Me);
            Assert.True(small.isEnemyDead);
            Assert.Equal(all, Object.FindObjectsOfType<MagmaCubeAI>().Length);
        }
        finally { foreach (var c in Object.FindObjectsOfType<MagmaCubeAI>()) Object.Destroy(c.gameObject); EngineLoop.Frame(); }
    }

    [Fact] // job 22: a player's hit knocks a ghast's fireball back along his view; a blaze's small one can't be hit back
    public void GhastFireballIsKnockedBackAlongTheHittersView()
    {
        Host.Land("Nether");
        var ghast = Spawn<GhastAI>(GhastAI.Type, NetherWorld.MainDoor + Vector3.up * 10);
        try
        {
            var from = ghast.transform.position;
            // Both balls start at the ghast and fly down. The big one is then picked out by its
            // name.
            Fireball.Fire(ghast, Fireball.Kind.Big, from, Vector3.down * Fireball.BigSpeed);
            Fireball.Fire(ghast, Fireball.Kind.Small, from, Vector3.down * Fireball.SmallSpeed);
            var balls = Object.FindObjectsOfType<Fireball>();
            var big = balls.Single(b => b.name == "MineCompanyGhastFireball");
            // The small ball refuses a player's hit. The big one refuses a hit that comes without
            // a player and takes Me's hit.
            Assert.False(((IHittable)balls.Single(b => b != big)).Hit(1, Vector3.up, Me));
            Assert.False(((IHittable)big).Hit(1, Vector3.up));
            Assert.True(((IHittable)big).Hit(1, Vector3.up, Me));
            var start = big.transform.position;
            EngineLoop.Frame(.1f);
            // Velocity is measured over one 0.1 s frame. It must be 1.4 times BigSpeed, to one
            // decimal, and lie within 1° of the camera's forward.
            var moved = (big.transform.position - start) / .1f;
            Assert.Equal(Fireball.BigSpeed * 1.4f, moved.magnitude, 1);
            Assert.True(Vector3.Angle(moved, Me.gameplayCamera.transform.forward) < 1f);
        }
        finally { foreach (var b in Object.FindObjectsOfType<Fireball>()) Object.Destroy(b.gameObject); Object.Destroy(ghast.gameObject); EngineLoop.Frame(); }
    }

    [Fact] // job 22: a client's shot reaches the host and the other clients, under an id that never meets the host's,
           // so a knock-back moves the ball that was hit (each machine's counter starts at zero)
    public void AClientsFireballReachesEveryPeerUnderItsOwnId()
    {
        Host.Land("Nether");
        var nm = Unity.Netcode.NetworkManager.Singleton;
        // The private static counter is read through reflection. It is reset to 0 before each side
        // fires, as if each machine were starting fresh.
        var counter = typeof(Fireball).GetField("nextId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var ghast = Spawn<GhastAI>(GhastAI.Type, NetherWorld.MainDoor + Vector3.up * 10);
        try
        {
            // Two clients plus the host make three peers, so two shots are expected to leave 6
            // balls.
            nm.ConnectClient(1);
            nm.ConnectClient(2);
            var from = ghast.transform.position;
            counter.SetValue(null, 0);
            Fireball.Fire(ghast, Fireball.Kind.Big, from, Vector3.down * Fireball.BigSpeed);
            // The next Fire comes from client 1. Its shot starts 5 m to the right so the two shots
            // can be told apart.
            nm.ActAs(1);
            counter.SetValue(null, 0);
            Fireball.Fire(ghast, Fireball.Kind.Big, from + Vector3.right * 5, Vector3.down * Fireball.BigSpeed);
            var balls = Object.FindObjectsOfType<Fireball>();
            Assert.Equal(6, balls.Length);
            // Hits the host's ball. All three copies of the client's shot must still sit at their
            // start.
            Assert.True(((IHittable)balls.First(b => b.transform.position.x < from.x + 1)).Hit(1, Vector3.up, Me));
            Assert.Equal(3, balls.Count(b => Mathf.Abs(b.transform.position.x - from.x - 5) < .01f));
        }
        finally
        {
            // Acting as the host again comes before the clients are disconnected.
            nm.ActAs(0);
            nm.DisconnectClient(1);
            nm.DisconnectClient(2);
            foreach (var b in Object.FindObjectsOfType<Fireball>()) Object.Destroy(b.gameObject);
            Object.Destroy(ghast.gameObject);
            EngineLoop.Frame();
        }
    }

    [Fact] // job 22: a wither skeleton's hit withers (damage each second until it wears off); killed, it drops its skull
    public void WitherSkeletonWithersAndDropsItsSkull()
    {
        Host.Land("Nether");
        var p = Me;
        int health = p.health;
        var skull = Content.Get("wither_skeleton_skull").Item;
        int Skulls() => Object.FindObjectsOfType<GrabbableObject>().Count(g => g.itemProperties == skull);
        var ws = Spawn<WitherSkeletonAI>(WitherSkeletonAI.Type, p.transform.position + Vector3.forward * 2);
        try
        {
            // The skeleton's first hit can only land once a second has passed since it started.
            EngineLoop.Run(1f, .1f); // a hit waits a second after the last (and after the start)
            ws.OnCollideWithPlayer(p.GetComponent<Collider>());
            Assert.Equal(health - Plugin.WitherSkeletonDamage, p.health);
            Assert.True(WitherEffect.On);
            // Just over a second later exactly one WitherTick has been taken.
            EngineLoop.Run(1.1f, .05f);
            Assert.Equal(health - Plugin.WitherSkeletonDamage - Plugin.WitherTick, p.health);
            // Once WitherSeconds have run, the effect must be off.
            EngineLoop.Run(Plugin.WitherSeconds, .1f);
            Assert.False(WitherEffect.On);

            int skulls = Skulls();
            // Killing the skeleton on its owner adds exactly one skull item.
            ws.KillEnemyOnOwnerClient();
            Assert.Equal(skulls + 1, Skulls());
        }
        finally
        {
            foreach (var g in Object.FindObjectsOfType<GrabbableObject>().Where(g => g.itemProperties == skull)) Object.Destroy(g.gameObject);
            Object.Destroy(ws.gameObject); p.health = health; EngineLoop.Frame();
        }
    }

    [Fact] // job 23: the fighting Wither takes a player on its side of the entrance as its target, not one inside
    public void WitherTargetsAPlayerOnItsSideOnly()
    {
        Host.Land("Nether");
        var p = Me;
        int health = p.health;
        // The Wither is placed 40 ahead along z and 2 up, then forced into Fight so targeting
        // starts at once.
        var w = Spawn<WitherAI>(WitherAI.Type, p.transform.position + new Vector3(0f, 2f, 40f));
        try
        {
            w.SwitchToBehaviourState(WitherAI.Fight);
            EngineLoop.Run(0.3f, .05f);
            Assert.Same(p, w.targetPlayer);
            // Marking the player as inside the facility must make the Wither drop its target
            // within 0.3 s.
            p.isInsideFactory = true;
            EngineLoop.Run(0.3f, .05f);
            Assert.Null(w.targetPlayer);
        }
        finally
        {
            p.isInsideFactory = false; p.health = health;
            foreach (var b in Object.FindObjectsOfType<Fireball>()) Object.Destroy(b.gameObject);
            Object.Destroy(w.gameObject); EngineLoop.Frame();
        }
    }

    [Fact] // job 23: three skulls in a row over a T of soul sand summon the Wither and clear the T; without the trunk, nothing
    public void SkullsOnASoulSandTSummonTheWither()
    {
        Host.Land("Nether");
        var g = BlockGroup.Resolve(BlockGroup.Moon);
        // The foot cell is found from a point 0.1 above plateau height at the middle of the pad
        // column.
        var foot = g.CellAt(NetherWorld.World(NetherWorld.PadCol.x + .5f, NetherWorld.Plateau + .1f, NetherWorld.PadCol.y + .5f));
        var trunk = foot;
        // The arms are the three cells above the foot, along z −1, 0 and 1. The skulls go one cell
        // above each arm, and the foot serves as the trunk.
        var arms = new[] { -1, 0, 1 }.Select(z => foot + new Vector3Int(0, 1, z)).ToArray();
        var skulls = arms.Select(c => c + Vector3Int.up).ToArray();
        int withers = WitherAI.All.Count(w => w != null);
        try
        {
            foreach (var c in arms) Net.Edit(g, c, Block.SoulSand);
            // The middle skull is placed last. Without a trunk no Wither may appear.
            foreach (var c in new[] { skulls[0], skulls[2], skulls[1] }) Net.Edit(g, c, Block.WitherSkull);
            Assert.Equal(withers, WitherAI.All.Count(w => w != null));

            // The middle skull is removed, the trunk is laid, and then the middle skull is placed
            // again. Placing that last skull completes the T.
            Net.Edit(g, skulls[1], Block.Air);
            Net.Edit(g, trunk, Block.SoulSand);
            Net.Edit(g, skulls[1], Block.WitherSkull);
            EngineLoop.Frame();
            Assert.Equal(withers + 1, WitherAI.All.Count(w => w != null));
            // Summoning must leave every skull, arm and trunk cell as air.
            Assert.All(skulls.Concat(arms).Append(trunk), c => Assert.Equal(Block.Air, g.Get(c)));
        }
        finally
        {
            // All seven cells are cleared whatever happened in the test, so later tests find the
            // pad bare.
            foreach (var c in skulls.Concat(arms).Append(trunk)) Net.Edit(g, c, Block.Air);
            foreach (var w in WitherAI.All.Where(w => w != null).ToList()) Object.Destroy(w.gameObject);
            EngineLoop.Frame();
        }
    }
}
