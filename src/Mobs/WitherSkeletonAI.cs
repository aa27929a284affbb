/*
 * A ZombieAI enemy whose owner records noises in DetectNoise and acts on them in CustomAI. It
 * moves between roaming (state 0), walking to a heard noise (state 2) and chasing (state 1). A
 * chase lasts only while the target keeps being heard or stays within CloseBy; otherwise Lose
 * returns the skeleton to roaming and plants the target's last position as a fresh noise. A hit
 * applies the wither effect, and a death on the server may drop a skull. Dress and Arms pose a
 * stone sword and the arms. Init registers the model at 1.2 times size as a Nether-only spawn.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Mobs;

/// <summary>
/// The wither skeleton, spawned inside the Nether only: larger than a zombie, carrying a
/// stone sword, and blind - it hunts by sound. Its hits wither, and it sometimes drops its skull.
/// </summary>
public class WitherSkeletonAI : ZombieAI
{
    /// <summary>
    /// Seconds the target may go unheard before the chase ends.
    /// </summary>
    public const float LoseAfter = 3;
    /// <summary>
    /// Seconds after a noise during which the skeleton keeps walking to it.
    /// </summary>
    public const float ListenFor = 8;
    /// <summary>
    /// Metres within which the target counts as heard. Lose also uses it as a number of seconds.
    /// </summary>
    public const float CloseBy = 4;
    public static EnemyType Type;
    private Vector3 heardAt;
    /// <summary>
    /// Starting at -99 puts any check of Time.time - heardTime well past ListenFor, so no noise is
    /// pending at spawn.
    /// </summary>
    private float heardTime = -99;
    private float targetHeard;
    private bool chasing;
    private static Mesh swordMesh;
    private static Material swordSkin;
    private static Material skullMaterial;

    protected override string SkinTexture => "entity/skeleton/wither_skeleton";
    protected override int Damage => Plugin.WitherSkeletonDamage;
    protected override float CallRange => 15;
    protected override int Followers => UnityEngine.Random.Range(0, 3);
    protected override float Sight => 0;
    protected override float Touch => DoorReach;
    protected override bool Cutout => true;
    protected override string IdleSound => "mob/wither_skeleton/idle" + UnityEngine.Random.Range(1, 4);
    protected override string ChaseSound => IdleSound;
    protected override string HurtSound => "mob/wither_skeleton/hurt" + UnityEngine.Random.Range(1, 5);
    protected override string DeathSound => "mob/wither_skeleton/death" + UnityEngine.Random.Range(1, 3);

    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
        // Noises are ignored by non-owners, by dead skeletons, when quieter than .25, or when
        // repeated more than 5 times in one spot.
        if (!IsOwner || isEnemyDead || noiseLoudness < .25f || timesPlayedInOneSpot > 5) return;
        if (Vector3.Distance(noisePosition, transform.position) > 40) return;
        // Only noises on the same side of y = -80 as the skeleton's isOutside flag are kept.
        if ((noisePosition.y > -80) != isOutside) return;
        heardAt = noisePosition;
        heardTime = Time.time;
        // A noise within 3 m of the current target refreshes targetHeard, which keeps a chase
        // alive.
        if (targetPlayer != null && Vector3.Distance(noisePosition, targetPlayer.transform.position) < 3)
            targetHeard = Time.time;
    }

    protected override bool CustomAI()
    {
        var seen = Noticed();
        switch (currentBehaviourStateIndex)
        {
            case 0: // roaming
            case 2: // heard something
                chasing = false;
                if (seen != null) { Hunt(seen); break; }
                if (Time.time - heardTime < ListenFor)
                {
                    if (currentBehaviourStateIndex != 2)
                    {
                        SwitchToBehaviourState(2);
                        Plugin.Log.LogInfo($"Wither skeleton {NetworkObjectId}: heard something {Vector3.Distance(heardAt, transform.position):F1} m off");
                    }
                    if (currentSearch.inProgress) StopSearch(currentSearch);
                    movingTowardsTargetPlayer = false;
                    agent.speed = 4.2f;
                    SetDestinationToPosition(heardAt, checkForPath: false);
                    // A targetable player within TouchRange of the noise and within 6 m of the
                    // skeleton is hunted straight away.
                    var at = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(
                        p => PlayerIsTargetable(p, false, false, true) && Vector3.Distance(p.transform.position, heardAt) < TouchRange
                                                   && Vector3.Distance(p.transform.position, transform.position) < 6f);
                    if (at != null) { Hunt(at); break; }
                    // Once the skeleton reaches the spot, clearing heardTime makes the next tick
                    // fall through to roaming.
                    if (Vector3.Distance(transform.position, heardAt) < 1.5f) heardTime = -99; // the noise is nothing
                    break;
                }
                if (currentBehaviourStateIndex != 0) SwitchToBehaviourState(0);
                agent.speed = 2f;
                movingTowardsTargetPlayer = false;
                if (!currentSearch.inProgress) StartSearch(transform.position, null);
                break;
            case 1: // chasing
                var target = targetPlayer;
                // This also covers entering state 1 without Hunt, since states 0 and 2 reset
                // chasing: the hearing clock starts now.
                if (!chasing) { chasing = true; targetHeard = Time.time; }
                // target.isInsideFactory equal to isOutside means the target and the skeleton are
                // on opposite sides, so the chase is dropped.
                if (target == null || !PlayerIsTargetable(target, false, false, true) || target.isInsideFactory == isOutside) { Lose(target); break; }
                if (Vector3.Distance(target.transform.position, transform.position) < CloseBy) targetHeard = Time.time;
                // With LoseAfter 3: a target 5 m away that has been silent since t = 10 is lost at
                // the first tick after t = 13.
                if (Time.time - targetHeard > LoseAfter) { Lose(target); break; }
                if (currentSearch.inProgress) StopSearch(currentSearch);
                agent.speed = 5;
                agent.acceleration = 20;
                SetMovingTowardsTargetPlayer(target);
                break;
        }
        return true;
    }

    private void Hunt(PlayerControllerB p)
    {
        targetHeard = Time.time;
        chasing = true;
        Aggro(p);
    }

    private void Lose(PlayerControllerB t)
    {
        Plugin.Log.LogInfo($"Wither skeleton {NetworkObjectId}: lost {t?.playerUsername ?? "its target"}");
        if (t != null && Vector3.Distance(t.transform.position, transform.position) < 40)
        {
            heardAt = t.transform.position;
            // Backdating by CloseBy (4 s) against ListenFor (8 s) leaves about 4 s of walking
            // toward the target's last position.
            heardTime = Time.time - CloseBy;
        }
        targetPlayer = null;
        movingTowardsTargetPlayer = false;
        chasing = false;
        SwitchToBehaviourState(0);
    }

    protected override void OnHitPlayer(PlayerControllerB p) => WitherEffect.Apply(Plugin.WitherSeconds);

    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        // Nothing drops on a destroy-kill, off the server, or when the roll fails. With a chance
        // of .1, only rolls below .1 drop the skull.
        if (destroy || !IsServer || UnityEngine.Random.value >= Plugin.WitherSkullDropChance) return;
        Items.Content.Spawn(Items.Content.Get("wither_skeleton_skull"),
            transform.position + Vector3.up * 1.2f, -1, !isOutside);
        Plugin.Log.LogInfo($"Wither skeleton {NetworkObjectId}: dropped its skull");
    }

    protected override void Dress()
    {
        if (swordMesh == null)
        {
            var texture = McAssets.Texture("item/stone_sword", false);
            swordMesh = Items.ItemMesh.Build(texture, Plugin.BlockSize / 16f * .9f);
            swordSkin = new Material(Crafting.BlockMaterial()) { name = "MineCompanyItem stone_sword" };
            swordSkin.SetTexture("_BaseColorMap", texture);
            swordSkin.SetTexture("_MainTex", texture);
        }
        var sword = new GameObject("Sword");
        sword.transform.SetParent(ArmR, false);
        var px = Plugin.BlockSize / 16f;
        // Offsets are given in model pixels, each worth BlockSize / 16.
        sword.transform.localPosition = new Vector3(0, -9.5f, 5.76f) * px;
        // Undoes a rotation that looks along the (1,1,0) diagonal, then pitches the result by -10
        // degrees.
        sword.transform.localRotation = Quaternion.Euler(-10, 0, 0)
            * Quaternion.Inverse(Quaternion.LookRotation(new Vector3(1, 1, 0).normalized, new Vector3(-1, 1, 0).normalized));
        sword.AddComponent<MeshFilter>().sharedMesh = swordMesh;
        sword.AddComponent<MeshRenderer>().sharedMaterial = swordSkin;
    }

    protected override void Arms(float legSwing)
    {
        // Chasing swings the right arm quickly around -70 degrees. Hearing holds it at -40. In
        // both states the left arm is raised near -80 with a slow bob; otherwise the arms swing
        // against the legs.
        var chasing = currentBehaviourStateIndex == 1;
        var heard = currentBehaviourStateIndex == 2;
        ArmR.localRotation = Quaternion.Euler(
            chasing ? -70 + Mathf.Sin(Time.time * 9) * 25 : heard ? -40f : -legSwing, 0, 0);
        ArmL.localRotation = Quaternion.Euler(
            heard || chasing ? -80 + Mathf.Sin(Time.time * 2) * 8 : legSwing, 0, 0);
    }

    /// <summary>The wither skull as an eight-pixel cube, cached per pixel size; centred puts
    /// its middle at the origin instead of its base.</summary>
    internal static Mesh SkullMesh(float px = 0, bool centred = false)
    {
        if (px <= 0) px = Plugin.BlockSize / 16f;
        // The sign of the key keeps centred and base-anchored meshes of one size apart: px .1
        // centred is cached under -.1.
        var key = centred ? -px : px;
        // The null test rebuilds a cached mesh that has since been destroyed.
        if (skullMeshes.TryGetValue(key, out var m) && m != null) return m;
        var mesh = new CreeperMesh(px, 32);
        // The 8-pixel box spans y 0 to 8, or -4 to 4 when centred.
        mesh.Box(new Vector3(-4f, centred ? -4 : 0, -4f), new Vector3(8, 8, 8), 0, 0);
        return skullMeshes[key] = mesh.Mesh("MineCompanyWitherSkull");
    }
    internal static Material SkullMaterial()
    {
        if (skullMaterial != null) return skullMaterial;
        var texture = McAssets.Texture("entity/skeleton/wither_skeleton", false);
        skullMaterial = new Material(Crafting.BlockMaterial()) { name = "MineCompanyWitherSkull" };
        skullMaterial.SetTexture("_BaseColorMap", texture);
        skullMaterial.SetTexture("_MainTex", texture);
        return skullMaterial;
    }
    private static readonly System.Collections.Generic.Dictionary<float, Mesh> skullMeshes = new();

    internal static void Init()
    {
        McSounds.Load("mob/wither_skeleton/idle1", "mob/wither_skeleton/idle2", "mob/wither_skeleton/idle3",
                      "mob/wither_skeleton/hurt1", "mob/wither_skeleton/hurt2", "mob/wither_skeleton/hurt3",
                      "mob/wither_skeleton/hurt4", "mob/wither_skeleton/death1", "mob/wither_skeleton/death2");
        var p = new CreeperMesh(Plugin.BlockSize / 16f, 32);
        // A head box at y 24 to 32 on top of whatever body Build adds.
        p.Box(new Vector3(-4f, 24f, -4f), new Vector3(8, 8, 8), 0, 0);
        var enemy = Build<WitherSkeletonAI>("Wither skeleton", p, "Blind: it hunts by sound", Plugin.WitherSkeletonHP, true);
        // A fifth larger all over.
        enemy.Model.localScale = Vector3.one * 1.2f;
        // The eye, collider and nav agent height get the same 1.2 factor, so they match the larger
        // model.
        enemy.eye.localPosition *= 1.2f;
        var body = enemy.transform.Find("Collision").GetComponent<BoxCollider>();
        body.center *= 1.2f;
        body.size *= 1.2f;
        enemy.GetComponent<NavMeshAgent>().height *= 1.2f;
        Type = enemy.enemyType;
        Type.MaxCount = 3;
        Type.PowerLevel = 1.5f;
        // Spawns inside the Nether only.
        Nether.NetherLevel.AddSpawn(Type, Plugin.WitherSkeletonRarity, true, false);
        Plugin.Log.LogInfo($"Registered the wither skeleton (Nether only: rarity {Plugin.WitherSkeletonRarity} inside)");
    }
}
