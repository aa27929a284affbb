using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Mobs;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MineCompany.Tests;

// Job 19: the overworld mobs, each spawned the game's way (RoundManager.SpawnEnemyGameObject) inside the
// facility and run by its AI; every step checks the engine logged no exception from their messages.
public class MobsTests : IDisposable
{
    static readonly Vector3 Inside = new(40f, -200f, 40f);
    readonly StartOfRound s = Host.Land("Experimentation");
    readonly PlayerControllerB p;
    readonly HashSet<EnemyAI> before;
    readonly int mark;
    static GameObject floor;

    public MobsTests()
    {
        p = s.localPlayerController;
        // A floor at the spot (the facility's tiles lie elsewhere), for the player to stand on.
        if (floor == null)
        {
            floor = new GameObject("TestFloor") { layer = 8 };
            floor.transform.position = Inside;
            var box = floor.AddComponent<BoxCollider>();
            box.center = Vector3.down * 0.5f;
            box.size = new Vector3(120f, 1f, 120f);
        }
        before = RoundManager.Instance.SpawnedEnemies.ToHashSet();
        mark = Host.Log.ToString().Length;
    }

    T Spawn<T>(EnemyType type, Vector3 at) where T : EnemyAI
    {
        Assert.True(RoundManager.Instance.SpawnEnemyGameObject(at, 0f, -1, type).TryGet(out NetworkObject no));
        return no.GetComponent<T>();
    }

    /// The player inside, at a spot, looking at a point.
    void PutInside(Vector3 at, Vector3 lookAt)
    {
        p.isInsideFactory = true; p.isInHangarShipRoom = p.isInElevator = false;
        p.TeleportPlayer(at);
        var flat = lookAt - at; flat.y = 0f;
        p.transform.rotation = Quaternion.LookRotation(flat);
        p.gameplayCamera.transform.rotation = Quaternion.LookRotation(lookAt - p.gameplayCamera.transform.position);
    }

    void Step(float seconds)
    {
        EngineLoop.Run(seconds, 1f / 30);
        Assert.DoesNotContain("[Exception]", Host.Log.ToString().Substring(mark));
    }

    static float Angle(PlayerControllerB p, Vector3 at) => Vector3.Angle(p.transform.forward, Vector3.ProjectOnPlane(at - p.transform.position, Vector3.up));

    [Fact] // creeper: a player on the other side of the wall is ignored, one on its side is hunted; close by, the fuse blows
    public void CreeperHuntsItsSideAndBlows()
    {
        var c = Spawn<CreeperAI>(CreeperAI.Type, Inside);
        p.isInsideFactory = false;
        p.TeleportPlayer(Inside + Vector3.forward * 2f);
        Step(0.3f);
        Assert.Null(c.targetPlayer);
        PutInside(Inside + Vector3.forward * 2f, c.eye.position);
        Step(0.2f);
        Assert.Same(p, c.targetPlayer);
        Assert.Equal(CreeperAI.Fuse, c.currentBehaviourStateIndex);
        Step(CreeperAI.FuseTime + 0.2f);
        Assert.True(p.isPlayerDead);
        Assert.Equal(CauseOfDeath.Blast, p.causeOfDeath);
        Step(0.6f);
        Assert.True(c == null);   // despawned after the blast
    }

    void Until(Func<bool> done, float seconds)
    {
        for (float t = 0f; t < seconds && !done(); t += 1f / 30) Step(1f / 30);
        Assert.True(done());
    }

    [Fact] // silverfish: it runs up and bites; the second bite infects (and the fish burrows in); back at the ship the carrier hatches two
    public void SilverfishTwoBitesInfectAndHatchAtShip()
    {
        var fish = Spawn<SilverfishAI>(SilverfishAI.Type, Inside);
        Step(0.1f);
        foreach (var f in Object.FindObjectsOfType<SilverfishAI>()) if (f != fish) Object.Destroy(f.gameObject);   // it alone, not its group
        PutInside(Inside + Vector3.forward * 3f, Inside);
        Until(() => p.health < 100, 3f);
        Assert.False(Infection.IsInfected(p));
        Until(() => Infection.IsInfected(p), 3f);
        Assert.Equal(100 - 2 * Plugin.SilverfishDamage, p.health);
        Step(0.1f);
        Assert.True(fish == null);
        p.isInsideFactory = false; p.isInHangarShipRoom = true;
        p.TeleportPlayer(s.middleOfShipNode.position);
        Step(0.5f);
        Assert.False(Infection.IsInfected(p));
        Assert.Equal(2, Object.FindObjectsOfType<SilverfishAI>().Count(f => f.isOutside && !f.isEnemyDead));
    }

    [Fact] // zombie: it comes in a group of 2 to 6; hit one and it calls the rest of its kind within 20 m, not those farther
    public void ZombieGroupAndCalling()
    {
        var leader = Spawn<ZombieAI>(ZombieAI.Type, Inside);
        var far = Spawn<ZombieAI>(ZombieAI.Type, Inside + Vector3.back * 40f);
        PutInside(Inside + Vector3.forward * 15f, Inside);
        Step(0.3f);
        var zombies = Object.FindObjectsOfType<ZombieAI>().Where(z => !before.Contains(z)).ToList();
        var group = zombies.Where(z => Vector3.Distance(z.transform.position, Inside) < 5f).ToList();
        Assert.InRange(group.Count, 2, 6);
        Assert.All(zombies, z => Assert.Equal(ZombieAI.Idle, z.currentBehaviourStateIndex));
        leader.HitEnemyOnLocalClient(1, Vector3.forward, p);
        Assert.All(group, z => { Assert.Equal(ZombieAI.Chase, z.currentBehaviourStateIndex); Assert.Same(p, z.targetPlayer); });
        Assert.All(zombies.Except(group), z => Assert.Equal(ZombieAI.Idle, z.currentBehaviourStateIndex));
    }

    [Fact] // skeleton: shoots at a player in range, backs off from one too close, ignores one beyond sight range
    public void SkeletonRangeAndArrows()
    {
        var sk = Spawn<SkeletonAI>(SkeletonAI.Type, Inside);
        PutInside(Inside + Vector3.forward * 10f, Inside);
        Step(0.25f);
        Assert.Equal(SkeletonAI.Fight, sk.currentBehaviourStateIndex);
        var arrow = Assert.Single(Object.FindObjectsOfType<Arrow>());
        float gap = Vector3.Distance(arrow.transform.position, p.transform.position);
        Step(0.1f);
        Assert.True(Vector3.Distance(arrow.transform.position, p.transform.position) < gap - 1f);   // flying at the player
        PutInside(Inside + Vector3.forward * 3f, Inside);
        Step(0.25f);
        Assert.True(Vector3.Distance(sk.destination, p.transform.position) > 8f);   // backs off
        PutInside(Inside + Vector3.forward * 30f, Inside);
        Step(0.25f);
        Assert.Equal(SkeletonAI.Roam, sk.currentBehaviourStateIndex);
        Assert.Null(sk.targetPlayer);
    }

    [Fact] // enderman: looking away leaves it roaming; looking at its face makes it stare, then hunt the one who looked
    public void EndermanStareMakesItHunt()
    {
        var e = Spawn<EndermanAI>(EndermanAI.Type, Inside);
        Step(0.1f);
        PutInside(Inside + Vector3.forward * 5f, Inside + Vector3.forward * 10f);
        Step(1f);
        Assert.Equal(EndermanAI.Roam, e.currentBehaviourStateIndex);
        PutInside(Inside + Vector3.forward * 5f, e.FacePosition);
        Step(0.6f);
        Assert.Equal(EndermanAI.Stare, e.currentBehaviourStateIndex);
        Step(EndermanAI.ShakeTime + 0.3f);
        Assert.Equal(EndermanAI.Hunt, e.currentBehaviourStateIndex);
        Assert.Same(p, e.targetPlayer);
    }

    [Fact] // Herobrine: two seconds of staring locks the player's view onto him; turning away is pulled back
    public void HerobrineStareLocksTheView()
    {
        var h = Spawn<HerobrineAI>(HerobrineAI.Type, Inside);
        PutInside(Inside + Vector3.forward * 6f, Inside);
        Step(0.1f);   // he places himself at a node the player can walk to
        PutInside(h.transform.position + Vector3.forward * 6f, h.eye.position);
        Step(HerobrineAI.StareTime + 0.3f);
        Assert.True(HerobrineScreen.Locked);
        Assert.Equal(HerobrineAI.Locking, h.currentBehaviourStateIndex);
        Assert.True(p.disableLookInput && p.disableMoveInput);
        p.transform.rotation *= Quaternion.Euler(0f, 90f, 0f);
        Step(0.5f);
        Assert.True(Angle(p, h.transform.position) < 30f);
        Step(HerobrineAI.LockTime);
        Assert.False(HerobrineScreen.Locked);
        Assert.False(p.disableLookInput || p.disableMoveInput);
    }

    [Fact] // big slime: walking into it gets you swallowed; a hit makes it spit you out
    public void SlimeSwallowsAndReleases()
    {
        var slime = Spawn<BigSlimeAI>(BigSlimeAI.Type, Inside);
        Step(0.1f);
        PutInside(Inside + Vector3.forward * 2f, Inside);
        slime.OnCollideWithPlayer(p.thisController);
        Assert.Same(p, slime.Carried);
        Assert.Equal(BigSlimeAI.Carry, slime.currentBehaviourStateIndex);
        Assert.True(p.inSpecialInteractAnimation && SlimeView.On);
        slime.HitEnemyOnLocalClient(1, Vector3.forward, p);
        Assert.Null(slime.Carried);
        Assert.Equal(BigSlimeAI.Wander, slime.currentBehaviourStateIndex);
        Assert.False(p.inSpecialInteractAnimation || SlimeView.On);
        Step(0.2f);
    }

    public void Dispose()
    {
        foreach (var e in RoundManager.Instance.SpawnedEnemies.Where(e => e != null && !before.Contains(e)).ToList())
            Object.Destroy(e.gameObject);
        foreach (var a in Object.FindObjectsOfType<Arrow>()) Object.Destroy(a.gameObject);
        Infection.Mask = 0;
        p.isPlayerDead = false; p.isPlayerControlled = true; p.health = 100; p.causeOfDeath = CauseOfDeath.Unknown; p.criticallyInjured = false;
        p.disableLookInput = p.disableMoveInput = p.inSpecialInteractAnimation = false; p.inAnimationWithEnemy = null;
        p.isInsideFactory = false; p.isInHangarShipRoom = p.isInElevator = true;
        p.TeleportPlayer(s.playerSpawnPositions[0].position, true, 0f);
        p.cameraUp = 0f; p.gameplayCamera.transform.localRotation = Quaternion.identity;
        s.allPlayersDead = false;
        EngineLoop.Frame();
    }
}
