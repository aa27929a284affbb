/*
 * Defines a custom enemy that chases the nearest player or a feud target, lights a fuse when
 * close, and explodes, breaking blocks. It also includes a small builder that turns
 * Minecraft-style box layouts into meshes. Init builds the whole prefab in code (agent, model,
 * eye, trigger collider, scan node, audio sources and the EnemyType) and registers it for
 * spawning. At runtime DoAIInterval moves currentBehaviourStateIndex through Stalk, Fuse and
 * Exploded. Update watches that index, and ShowState plays the matching sound, look reset or
 * explosion on each instance that sees the change. The static skin and flash materials are built
 * once and shared by every creeper, and the owner despawns the creature 0.4 seconds after the
 * blast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using MineCompany.Voxel;
using TMPro;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace MineCompany.Mobs;

/// <summary>
/// Creeper: stalks the nearest player, walks slowly (or rushes while far away and nobody's watching), and
/// detonates when close — breaking blocks and hurting whoever it blew up.
/// </summary>
public class CreeperAI : EnemyAI
{
    /// <summary>
    /// Behaviour state indices; they must match the order of the names given to
    /// enemyBehaviourStates in Init.
    /// </summary>
    public const int Stalk = 0, Fuse = 1, Exploded = 2;

    /// <summary>
    /// The fuse lights inside 3.2 m but only goes out beyond 7 m, so a player backing off to 5 m
    /// doesn't stop a burning fuse; FuseTime is the seconds from ignition to detonation.
    /// </summary>
    public const float FuseRange = 3.2f, CancelRange = 7.0f, FuseTime = 1.5f;

    /// <summary>
    /// Within SlowRange of its player the creeper walks at SlowSpeed; beyond it, it rushes only
    /// while no player can see its eye.
    /// </summary>
    public const float SlowSpeed = 3.6f, SlowRange = 10.0f;

    /// <summary>
    /// Set once by Init and shared by the prefab and every spawned creeper.
    /// </summary>
    public static EnemyType Type = null!;

    /// <summary>
    /// Four hip pivots in the order Init builds them; Animate swings 0 and 3 against 1 and 2.
    /// </summary>
    public Transform[] Legs = null!;

    /// <summary>
    /// Parent of all visible parts; Animate scales it during the fuse and KillEnemy tips it over.
    /// </summary>
    public Transform Model = null!;

    /// <summary>
    /// Last state index ShowState handled; starting at 0 (Stalk) means a fresh creeper runs no
    /// state effects until the index changes.
    /// </summary>
    int shownState;
    /// <summary>
    /// explodedAt stays negative until Explode runs, then holds the blast time; fuseStarted is the
    /// ignition time used for both the detonation deadline and the swelling animation.
    /// </summary>
    float explodedAt = -1f, fuseStarted;

    /// <summary>
    /// legPhase accumulates the walk cycle, and lastPos lets Animate derive speed from actual
    /// movement.
    /// </summary>
    float legPhase;
    Vector3 lastPos;
    /// <summary>
    /// Records which material is on, so SetFlash only swaps on a change.
    /// </summary>
    bool flashing;

    /// <summary>
    /// Built lazily by the first creeper's Start and reused by all later ones.
    /// </summary>
    static Material skin = null!, flash = null!;

    static AudioClip landmineSound = null!;

    /// <summary>
    /// Awake runs before the network spawns us, and EnemyAI.Awake hides the whole object while it waits for
    /// the server's position — sync RPCs find it inactive and everything after throws. Stay visible.
    /// </summary>
    public override void Awake()
    {
        gameObject.hideFlags = HideFlags.None;
        base.Awake();
    }

    public override void Start()
    {
        base.Start();
        // The null check on the static skin makes BuildMaterials' per-pixel work happen once
        // rather than per spawn.
        if (skin == null) BuildMaterials();
        foreach (var renderer in GetComponentsInChildren<MeshRenderer>())
            renderer.sharedMaterial = skin;
        // Same sound output path as vanilla enemies, so they get the indoor/outdoor mixer filtering.
        var output = StartOfRound.Instance.levels.SelectMany(l => l.Enemies)
            .Select(e => e.enemyType?.enemyPrefab?.GetComponent<EnemyAI>())
            .FirstOrDefault(e => e != null && e.creatureSFX != null && e.creatureSFX.outputAudioMixerGroup != null)
            ?.creatureSFX.outputAudioMixerGroup;
        // If no level has an enemy prefab with a mixer group, output is null and both sources play
        // without one.
        foreach (var source in new[] { creatureSFX, creatureVoice })
            source.outputAudioMixerGroup = output;
        // Seeds the position Animate compares against, so the first frame doesn't read a jump from
        // the origin as speed.
        lastPos = transform.position;
    }

    // -- model and skin --------------------------------------------------------------------------------

    /// <summary>
    /// The creeper skin, plus a flash copy whose texture is pulled toward white: the blend happens in the
    /// texture rather than the material because HDRP's lit shader multiplies by _BaseColor and ignores _Color.
    /// </summary>
    static void BuildMaterials()
    {
        var texture = McAssets.Texture("entity/creeper/creeper", false);

        // Starting from the block material makes the creeper shade like placed blocks; the texture
        // goes into both _BaseColorMap and _MainTex.
        skin = new Material(Crafting.BlockMaterial()) { name = "MineCompanyCreeper" };
        skin.SetTexture("_BaseColorMap", texture);
        skin.SetTexture("_MainTex", texture);

        // Each pixel moves 70% of the way to white: a channel of 100 becomes about 208 (100 + 0.7
        // × 155), while 255 stays 255.
        var pixels = texture.GetPixels32();
        for (int index = 0; index < pixels.Length; index++)
            pixels[index] = Color32.Lerp(pixels[index], new Color32(255, 255, 255, 255), 0.7f);
        // Point filtering keeps the washed copy as blocky as the source; Apply uploads the edited
        // pixels.
        var washed = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point };
        washed.SetPixels32(pixels);
        washed.Apply();

        // Copying skin keeps every other property, so the two materials differ only in texture.
        flash = new Material(skin) { name = "MineCompanyCreeperFlash" };
        flash.SetTexture("_BaseColorMap", washed);
        flash.SetTexture("_MainTex", washed);
    }

    // -- behaviour -------------------------------------------------------------------------------------

    public override void DoAIInterval()
    {
        // Returning here also skips base.DoAIInterval, so a dead creeper or a wiped crew gets no
        // further AI updates.
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
            return;

        switch (currentBehaviourStateIndex)
        {
            case Stalk:
                // A mob with a feud target chases it instead of the crew.
                var target = Feuds.TargetOf(this);
                // A feud target is chased at SlowSpeed and ignites the fuse on distance alone,
                // with no line-of-sight check.
                if (target != null)
                {
                    if (currentSearch.inProgress) StopSearch(currentSearch, true);
                    movingTowardsTargetPlayer = false;
                    agent.speed = SlowSpeed;
                    SetDestinationToPosition(target.transform.position);
                    if (Vector3.Distance(transform.position, target.transform.position) < FuseRange)
                    {
                        // Speed drops to 0.4 rather than zero, so the creeper still inches along
                        // while the fuse burns.
                        fuseStarted = Time.time;
                        agent.speed = 0.4f;
                        SwitchToBehaviourState(Fuse);
                    }
                    break;
                }

                var player = Nearest();
                // With no player in reach it roams at walking speed; the search is started only if
                // none is running, so later intervals don't restart it.
                if (player == null)
                {
                    movingTowardsTargetPlayer = false;
                    agent.speed = SlowSpeed;
                    if (!currentSearch.inProgress) StartSearch(transform.position);
                    break;
                }
                if (currentSearch.inProgress) StopSearch(currentSearch, true);
                SetMovingTowardsTargetPlayer(player);

                var distance = Vector3.Distance(transform.position, player.transform.position);
                // At 15 m with nobody looking it uses Plugin.CreeperRushSpeed, and at 8 m it uses
                // 3.6; acceleration is always four times the chosen speed, 14.4 at walking pace.
                agent.speed = distance > SlowRange && !Watched() ? Plugin.CreeperRushSpeed : SlowSpeed;
                agent.acceleration = agent.speed * 4f;

                // Ignition needs both closeness and a clear line from the eye to the player's
                // camera against the level's collider mask, so a wall between them keeps the fuse
                // unlit.
                if (distance < FuseRange
                    && !Physics.Linecast(eye.position, player.gameplayCamera.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                {
                    fuseStarted = Time.time;
                    agent.speed = 0.4f;
                    SwitchToBehaviourState(Fuse);
                }
                break;

            case Fuse:
                // Walk away and the fuse goes out.
                var foe = Feuds.TargetOf(this);
                // With the target gone, dead or out of range there is nobody to detonate on, so stand down.
                bool gone = (foe != null ? Vector3.Distance(transform.position, foe.transform.position) > CancelRange
                             : targetPlayer == null || targetPlayer.isPlayerDead || Vector3.Distance(transform.position, targetPlayer.transform.position) > CancelRange);
                // Lit at 3 m, the fuse keeps burning if the player backs off to 6 m, but at 7.1 m
                // the state returns to Stalk, where ShowState stops the hiss and clears the flash.
                if (gone)
                { SwitchToBehaviourState(Stalk); break; }
                // This is checked once per AI interval (0.1 s, set by Init), so detonation lands
                // on the first interval at or after 1.5 s from fuseStarted.
                if (Time.time - fuseStarted >= FuseTime)
                    SwitchToBehaviourState(Exploded);
                break;
        }

        // Runs after the state logic on every pass that didn't return early.
        base.DoAIInterval();
    }

    /// <summary>
    /// Returns the closest targetable player on the same side of the facility as the creeper, or
    /// null if none qualifies. A player counts only when isInsideFactory differs from isOutside.
    /// Anyone 80 m or farther is ignored.
    /// </summary>
    PlayerControllerB? Nearest()
    {
        PlayerControllerB? best = null;
        float bestDistance = 80f;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (!PlayerIsTargetable(player, false, false, true) || player.isInsideFactory == isOutside)
                continue;
            var distance = Vector3.Distance(player.transform.position, transform.position);
            if (distance < bestDistance) { bestDistance = distance; best = player; }
        }
        return best;
    }

    /// <summary>
    /// True if any controlled, living player passes HasLineOfSightToPosition to the creeper's eye.
    /// </summary>
    bool Watched()
        => StartOfRound.Instance.allPlayerScripts.Any(p =>
            p.isPlayerControlled && !p.isPlayerDead && p.HasLineOfSightToPosition(eye.position, 60f, 80, -1f, -1));

    public override void Update()
    {
        base.Update();
        // Compares against the last handled index, so each state change fires its effects once
        // here, whatever code set it.
        if (shownState != currentBehaviourStateIndex) ShowState(currentBehaviourStateIndex);
        Animate();

        // Only the owner despawns, 0.4 s after Explode, giving the blast time to play; explodedAt
        // = float.MaxValue makes the elapsed time negative, so this never fires again.
        if (IsOwner && explodedAt > 0 && Time.time - explodedAt > 0.4f && !isEnemyDead)
        {
            explodedAt = float.MaxValue;     // detonate once
            KillEnemyOnOwnerClient(true);     // despawn without dropping loot
        }
    }

    void ShowState(int state)
    {
        var previous = shownState;
        shownState = state;

        if (state == Fuse)
        {
            // Restarts fuseStarted when this instance sees the Fuse state, so Animate's swelling
            // counts from here.
            fuseStarted = Time.time;
            creatureSFX.pitch = 1f;
            creatureSFX.PlayOneShot(McSounds.Fuse);
            WalkieTalkie.TransmitOneShotAudio(creatureSFX, McSounds.Fuse);
        }
        else if (state == Stalk && previous == Fuse)
        {
            // Only a change from Fuse back to Stalk resets the look; stopping creatureSFX cuts the
            // fuse hiss.
            creatureSFX.Stop();
            SetFlash(false);
            Model.localScale = Vector3.one;
        }
        else if (state == Exploded) Explode();
    }

    void Explode()
    {
        explodedAt = Time.time;
        creatureSFX.Stop();

        // The blast is centred one unit above the origin. The mesh and colliders go off first, so
        // nothing is left to see or hit before the despawn.
        var at = transform.position + Vector3.up;
        EnableEnemyMesh(false);
        foreach (var collider in GetComponentsInChildren<Collider>()) collider.enabled = false;

        // Two radii are passed, the second 2.5 wider than Plugin.CreeperKillRange.
        Landmine.SpawnExplosion(at, true, Plugin.CreeperKillRange, Plugin.CreeperKillRange + 2.5f, 60);

        // Play the landmine's blast sound by hand.
        var sound = DetonateSound();
        if (sound != null) AudioSource.PlayClipAtPoint(sound, at);
        // Block breaking runs only on the server, while the blast and sound above play on every
        // instance that reaches Explode.
        if (IsServer) BreakBlocks(at, 2.6f);
    }

    /// <summary>
    /// The detonation thud, borrowed from any vanilla landmine in the game's level data,
    /// cached after the first lookup.
    /// </summary>
    internal static AudioClip? DetonateSound()
    {
        // Returns null when no level's map objects hold a landmine with a detonate clip; nothing
        // is cached then, so the next call searches again.
        if (landmineSound != null) return landmineSound;
        foreach (var level in StartOfRound.Instance.levels)
            foreach (var spawn in level.spawnableMapObjects ?? Array.Empty<SpawnableMapObject>())
            {
                var landmine = spawn.prefabToSpawn != null ? spawn.prefabToSpawn.GetComponentInChildren<Landmine>() : null;
                if (landmine != null && landmine.mineDetonate != null)
                    return landmineSound = landmine.mineDetonate;
            }
        return null;
    }

    /// <summary>
    /// Destroys every non-bedrock block whose centre is inside the blast, on every loaded group.
    /// </summary>
    internal static void BreakBlocks(Vector3 at, float r)
    {
        // Both queries become lists before any Net.Edit call, so no edit runs while BlockGroup.All
        // or a group's Cells is still being enumerated. A cell breaks when its centre is closer
        // than r: with r = 2.6, a cell 2.5 away breaks and one 2.7 away doesn't.
        foreach (var group in BlockGroup.All.Values.Where(g => g != null).ToList())
        {
            foreach (var cell in group.Cells.Where(kv =>
                         kv.Value != Block.Bedrock && Vector3.Distance(group.Center(kv.Key), at) < r).Select(kv => kv.Key).ToList())
                Net.Edit(group, cell, Block.Air, false);
        }
    }

    void Animate()
    {
        if (Model == null) return;

        if (currentBehaviourStateIndex == Fuse)
        {
            // Fuse progress runs from 0 to 1 over FuseTime. At 0.5 the model is about 1.06 wide
            // with a ±0.015 jitter and 1.03 tall, flashing on a 25 rad/s sine while it is above
            // 0.2. At 1 it is 1.12 wide and the sine runs at 40 rad/s.
            float fuse = Mathf.Clamp01((Time.time - fuseStarted) / FuseTime);
            float puff = 1f + fuse * 0.12f + 0.03f * Mathf.Sin(Time.time * 40f) * fuse;
            Model.localScale = new Vector3(puff, 1f + fuse * 0.06f, puff);
            SetFlash(Mathf.Sin(Time.time * Mathf.Lerp(10f, 40f, fuse)) > 0.2f);
        }

        // Diagonal leg stride, scaled by how fast the creeper is actually moving.
        var velocity = (transform.position - lastPos) / Mathf.Max(Time.deltaTime, 0.001f);
        lastPos = transform.position;
        float speed = new Vector2(velocity.x, velocity.z).magnitude;
        // The phase rate is capped at 12 m/s, and the swing reaches its full 35 degrees at 2 m/s
        // and above; at 1 m/s the legs swing 17.5 degrees and advance 2.2 radians per second.
        legPhase += Time.deltaTime * Mathf.Min(speed, 12f) * 2.2f;
        float swing = Mathf.Sin(legPhase) * 35f * Mathf.Clamp01(speed / 2f);
        // In Init's order legs 0 and 3 are front-left and back-right, so they move together,
        // opposite the other pair.
        for (int index = 0; index < Legs.Length; index++)
            Legs[index].localRotation = Quaternion.Euler(index is 0 or 3 ? swing : -swing, 0f, 0f);
    }

    void SetFlash(bool on)
    {
        // Swapping only on change keeps the renderer walk out of every frame.
        if (on == flashing) return;
        flashing = on;
        foreach (var renderer in GetComponentsInChildren<MeshRenderer>())
            renderer.sharedMaterial = on ? flash : skin;
    }

    // -- health and death ------------------------------------------------------------------------------

    public override void HitEnemy(int force = 1, PlayerControllerB? playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        // Base handling runs first; after that, a dead or detonated creeper takes no damage and
        // makes no sound.
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead || currentBehaviourStateIndex == Exploded) return;   // too late

        // With 3 HP, a force-1 hit leaves 2 and plays one of say1 to say4, since Random.Range's
        // integer upper bound of 5 is exclusive.
        enemyHP -= force;

        var hurt = McSounds.Get("mob/creeper/say" + Random.Range(1, 5));
        if (hurt != null) creatureVoice.PlayOneShot(hurt);
        // Only the owner issues the kill.
        if (enemyHP <= 0 && IsOwner) KillEnemyOnOwnerClient();
    }

    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        // A normal kill falls through to stop the fuse, clear the flash, play the death cry and
        // roll the model 90 degrees onto its side.
        if (destroy) return;     // the detonation already removed everything

        creatureSFX.Stop();
        SetFlash(false);
        var death = McSounds.Get("mob/creeper/death");
        if (death != null) creatureVoice.PlayOneShot(death);
        if (Model != null) Model.localRotation = Quaternion.Euler(0, 0, 90);
    }

    // -- registration ----------------------------------------------------------------------------------

    internal static void Init()
    {
        // Loads the fuse, death and four hurt sounds that ShowState, HitEnemy and KillEnemy fetch
        // later.
        McSounds.Load("random/fuse", "mob/creeper/death", "mob/creeper/say1", "mob/creeper/say2", "mob/creeper/say3", "mob/creeper/say4");

        var prefab = NetworkPrefabs.CreateNetworkPrefab("MineCompany_Creeper");
        // Sizes below are in these pixels: with a BlockSize of 1, block is 0.0625 and the agent's
        // 26-pixel height is 1.625.
        float block = Plugin.BlockSize / 16f;     // one Minecraft pixel in Unity metres

        // -- the EnemyAI -----------------------------------------------------------------------

        var agent = prefab.AddComponent<NavMeshAgent>();
        agent.radius = 0.45f;
        agent.height = 26 * block;
        agent.speed = SlowSpeed;
        agent.acceleration = 20f;
        agent.angularSpeed = 720f;
        agent.stoppingDistance = 0.3f;
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;

        var ai = prefab.AddComponent<CreeperAI>();

        // The creeper model: 8x12x4 body, 8x8x8 head, four 4x6x4 legs.
        var model = new GameObject("Model").transform;
        model.SetParent(prefab.transform, false);

        var body = new CreeperMesh(block);
        // In pixels the legs span heights 0 to 6, the body 6 to 18 and the head 18 to 26, matching
        // the agent height; the last two arguments are each box's net origin on the skin sheet.
        body.Box(new Vector3(-4, 18, -4), new Vector3(8, 8, 8), 0, 0);       // head
        body.Box(new Vector3(-4, 6, -2), new Vector3(8, 12, 4), 16, 16);     // body
        Part(model, "Body", body.Mesh("CreeperBody"), Vector3.zero);

        var legs = new List<Transform>();
        // Each leg's origin sits at hip height (6) with its box hanging below, so rotating it
        // swings from the hip. The offsets x = ±2 and z = ±4 put two legs in front of the body and
        // two behind.
        foreach (var (x, z) in new[] { (-2, 4), (2, 4), (-2, -4), (2, -4) })
        {
            var leg = new CreeperMesh(block);
            leg.Box(new Vector3(-2, -6, -2), new Vector3(4, 6, 4), 0, 16);
            legs.Add(Part(model, "Leg", leg.Mesh("CreeperLeg"), new Vector3(x, 6, z) * block));
        }

        ai.Model = model;
        ai.Legs = legs.ToArray();

        // The eye sits in the face; the AI computes vision from here.
        var eyePoint = new GameObject("Eye").transform;
        eyePoint.SetParent(prefab.transform, false);
        // 23 pixels up and 4 forward puts the eye on the head's front face, which sits at z = 4.
        eyePoint.localPosition = new Vector3(0, 23 * block, 4 * block);
        ai.eye = eyePoint;

        // -- collision -------------------------------------------------------------------------

        var collision = new GameObject("Collision") { layer = 19, tag = "Enemy" };   // 19 = Enemies
        collision.transform.SetParent(prefab.transform, false);
        // The trigger box spans heights 0 to 26 and is 9 wide, just wider than the 8-pixel body;
        // the kinematic rigidbody lets trigger contacts register without physics moving the
        // creeper.
        var collider = collision.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.center = new Vector3(0, 13 * block, 0);
        collider.size = new Vector3(9 * block, 26 * block, 9 * block);
        var body2 = collision.AddComponent<Rigidbody>();
        body2.isKinematic = true;
        body2.useGravity = false;
        collision.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

        // -- scan node -------------------------------------------------------------------------

        var node = new GameObject("ScanNode") { layer = 22 };
        node.transform.SetParent(prefab.transform, false);
        node.transform.localPosition = new Vector3(0, 13 * block, 0);
        // A unit trigger cube at mid-height carries the scan text, scannable from 1 to 40 with
        // line of sight required.
        var scanCollider = node.AddComponent<BoxCollider>();
        scanCollider.isTrigger = true;
        scanCollider.size = Vector3.one;
        var scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = "Creeper";
        scan.subText = "Ssss...";
        scan.nodeType = 1;
        scan.maxRange = 40;
        scan.minRange = 1;
        scan.requiresLineOfSight = true;
        scan.creatureScanID = -1;

        // -- sound -----------------------------------------------------------------------------

        ai.creatureSFX = Audio(prefab, 30f);
        ai.creatureVoice = Audio(prefab, 20f);

        // The order of these names fixes the Stalk, Fuse and Exploded indices.
        ai.enemyBehaviourStates = new[] { "Stalk", "Fuse", "Exploded" }
            .Select(n => new EnemyBehaviourState { name = n, parameterString = "" }).ToArray();
        ai.enemyHP = Plugin.CreeperHP;
        // DoAIInterval runs every 0.1 s, which sets how often the fuse and cancel distances are
        // checked.
        ai.AIIntervalTime = 0.1f;
        ai.syncMovementSpeed = 0.1f;
        ai.updatePositionThreshold = 0.4f;
        ai.exitVentAnimationTime = 0.5f;

        // -- the EnemyType everyone references -------------------------------------------------

        Type = ScriptableObject.CreateInstance<EnemyType>();
        Type.name = "MineCompanyCreeper";
        Type.enemyName = "Creeper";
        Type.enemyPrefab = prefab;
        // The flat curve keeps spawn probability at 1 throughout, and MaxCount allows three at
        // once.
        Type.probabilityCurve = AnimationCurve.Linear(0, 1, 1, 1);
        Type.numberSpawnedFalloff = AnimationCurve.Constant(0, 1, 1);
        Type.MaxCount = 3;
        Type.PowerLevel = 1f;
        Type.canDie = true;
        Type.stunTimeMultiplier = 1f;
        Type.doorSpeedMultiplier = 1f;
        Type.SizeLimit = NavSizeLimit.NoLimit;
        ai.enemyType = Type;

        // 0 = off.
        if (Plugin.CreeperRarity > 0)
            Enemies.RegisterEnemy(Type, Plugin.CreeperRarity, Levels.LevelTypes.All, Enemies.SpawnType.Default, null, null);

        // At rarity 0 the prefab and Type are still built and this line still logs.
        Plugin.Log.LogInfo($"Registered the creeper (rarity {Plugin.CreeperRarity})");
    }

    /// <summary>
    /// Adds a named child with a mesh at a local offset; its MeshRenderer has no material until
    /// Start assigns the skin.
    /// </summary>
    internal static Transform Part(Transform parent, string name, Mesh mesh, Vector3 at = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>();
        return go.transform;
    }

    /// <summary>
    /// Creates a fully 3D source that stays silent until played, at full volume within 2 m and
    /// fading linearly to zero at range.
    /// </summary>
    internal static AudioSource Audio(GameObject go, float range)
    {
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = range;
        return source;
    }
}

/// <summary>
/// The creeper's box model, one Minecraft pixel per <c>px</c>, built straight off the skin-sheet layout.
/// </summary>
internal class CreeperMesh
{
    /// <summary>
    /// Metres per pixel; every corner is scaled by this as it is added.
    /// </summary>
    readonly float px;
    // The file is 64x64 (current format) or 64x32 (legacy); UV math takes the height as given.
    readonly float texH;
    /// <summary>
    /// Vertices, normals, UVs and triangle indices accumulate across Box calls, so one builder
    /// yields one combined mesh, as with the head and torso.
    /// </summary>
    readonly List<Vector3> v = new(), n = new();
    readonly List<Vector2> uv = new();
    readonly List<int> t = new();

    /// <summary>
    /// The sheet height defaults to 32 pixels; Face fixes the width at 64.
    /// </summary>
    public CreeperMesh(float pixel, int textureHeight = 32) { px = pixel; texH = textureHeight; }

    /// <summary>Box with Minecraft's unwrap: `min` is the min corner in pixels, `size` its dimensions, (u,v) the texture origin of the "net".</summary>
    public void Box(Vector3 min, Vector3 size, int u = 0, int vv = 0)
    {
        float x0 = min.x, y0 = min.y, z0 = min.z;
        float x1 = min.x + size.x, y1 = min.y + size.y, z1 = min.z + size.z;
        float w = size.x, h = size.y, d = size.z;

        // Faces follow Minecraft's net. The row at vv holds top (from u + d) and bottom (from u +
        // d + w); the row at vv + d holds left, front, right and back. For the head at (0, 0),
        // size 8: front (8, 8), back (24, 8), top (8, 0).
        Face(new(x1, y0, z1), new(x1, y1, z1), new(x0, y1, z1), new(x0, y0, z1), Vector3.forward, u + d, vv + d, w, h);                 // front
        Face(new(x0, y0, z0), new(x0, y1, z0), new(x1, y1, z0), new(x1, y0, z0), Vector3.back, u + 2 * d + w, vv + d, w, h);             // back
        Face(new(x0, y0, z1), new(x0, y1, z1), new(x0, y1, z0), new(x0, y0, z0), Vector3.left, u, vv + d, d, h);                         // left
        Face(new(x1, y0, z0), new(x1, y1, z0), new(x1, y1, z1), new(x1, y0, z1), Vector3.right, u + d + w, vv + d, d, h);               // right
        Face(new(x1, y1, z1), new(x1, y1, z0), new(x0, y1, z0), new(x0, y1, z1), Vector3.up, u + d, vv, w, d);                           // top
        Face(new(x1, y0, z0), new(x1, y0, z1), new(x0, y0, z1), new(x0, y0, z0), Vector3.down, u + d + w, vv, w, d);                     // bottom
    }

    /// <summary>
    /// Corners come bottom-left, top-left, top-right, bottom-right as seen from outside, so
    /// triangles (0,1,2) and (0,2,3) wind clockwise toward the normal, which Unity draws as
    /// front-facing.
    /// </summary>
    void Face(Vector3 bl, Vector3 tl, Vector3 tr, Vector3 br, Vector3 normal, float ix, float iy, float iw, float ih)
    {
        // The head's front at (8, 8), 8 by 8 on a 32-high sheet, gets a bottom-left UV of (8.02 /
        // 64, 1 − 15.98 / 32), about (0.125, 0.501).
        Vector2 U(float x, float y) => new(x / 64f, 1f - y / texH);     // image coords (y down) to texture coords

        // start is this face's first vertex index, so the triangle indices stay valid as faces
        // pile up.
        int start = v.Count;
        foreach (var corner in new[] { bl, tl, tr, br }) v.Add(corner * px);
        for (int i = 0; i < 4; i++) n.Add(normal);
        // Sub-pixel inset (0.02 of a texel) keeps filtering from bleeding the neighbouring cell's pixels in
        // along shared edges.
        uv.Add(U(ix + 0.02f, iy + ih - 0.02f)); uv.Add(U(ix + 0.02f, iy + 0.02f));
        uv.Add(U(ix + iw - 0.02f, iy + 0.02f)); uv.Add(U(ix + iw - 0.02f, iy + ih - 0.02f));
        t.Add(start); t.Add(start + 1); t.Add(start + 2); t.Add(start); t.Add(start + 2); t.Add(start + 3);
    }

    public Mesh Mesh(string name)
    {
        var mesh = new Mesh { name = name };
        mesh.SetVertices(v);
        mesh.SetNormals(n);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(t, 0);
        // Every tangent is the same +x with w = 1 rather than computed per face.
        var tangents = new Vector4[v.Count];
        for (int i = 0; i < tangents.Length; i++) tangents[i] = new Vector4(1f, 0f, 0f, 1f);   // normal-mapped shader wants them
        mesh.tangents = tangents;
        // Bounds are recomputed once all the vertices are set, so culling uses the real box
        // extents.
        mesh.RecalculateBounds();
        return mesh;
    }
}
