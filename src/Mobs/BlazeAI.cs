/*
 * A networked hovering enemy that picks the nearest visible player, keeps a middle distance from
 * them and fires three-shot fireball bursts. DoAIInterval runs on the AI interval: it chooses the
 * target, switches between the Roam and Fight states, sets the destination and arms a burst by
 * setting shotsLeft. Update then fires that burst on the owner one shot at a time, turns to face
 * the target, and on every client spins the rods and plays breathing. Start adds each blaze to the
 * static All list and OnDestroy removes it, and Nearest reads that list. Init builds the prefab
 * and EnemyType once and adds it to the Nether spawn list for interiors only.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Nether;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace MineCompany.Mobs;

/// <summary>Hunts light (a held flashlight that is on, or a helmet lamp) and fires bursts
/// of small fireballs at it. Its breathing also carries over walkie-talkies. With no
/// target it roams.</summary>
public class BlazeAI : EnemyAI
{
    /// <summary>
    /// State indices; they must match the order of enemyBehaviourStates built in Init, Roam then
    /// Fight.
    /// </summary>
    public const int Roam = 0, Fight = 1;
    /// <summary>
    /// NearRange and FarRange are flat distances: closer than 8 it backs off, farther than 14 it
    /// chases, and in between it holds still.
    /// </summary>
    public const float NearRange = 8, FarRange = 14, SightRange = 22, BurstEvery = 4f;
    /// <summary>
    /// Hover is the model's height above the root and the centre of both colliders; LitRange and
    /// DarkRange apply only when light hunting is on.
    /// </summary>
    public const float Hover = 1.4f, LitRange = 35f, DarkRange = 8f;
    public static EnemyType Type;

    /// <summary>Every blaze that currently exists.</summary>
    internal static readonly List<BlazeAI> All = new();

    public Transform Model, Head;
    public Transform[] Rods;
    /// <summary>
    /// spin is an angle in degrees that grows without bound; lastSeen is the time the target was
    /// last in sight.
    /// </summary>
    float nextBurst, nextBreathe, nextShot = -1f, spin, lastSeen;
    /// <summary>
    /// Shots left in the current burst; zero means no burst is running, and a new one can only be
    /// armed at zero.
    /// </summary>
    int shotsLeft;
    /// <summary>
    /// Built once by the first blaze to start, then shared by all of them.
    /// </summary>
    static Material skin;

    public override void Awake()
    {
        gameObject.hideFlags = 0;
        base.Awake();
    }

    public override void Start()
    {
        base.Start();
        // Any position above y = -80 counts as outside, and that picks the node list the roaming
        // search uses.
        isOutside = transform.position.y > -80f;
        allAINodes = isOutside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
        if (skin == null)
        {
            var tex = McAssets.Texture("entity/blaze");
            skin = new Material(Crafting.BlockMaterial()) { name = "MineCompanyBlaze" };
            skin.SetTexture("_BaseColorMap", tex);
            skin.SetTexture("_MainTex", tex);
            McAssets.Glow(skin, tex, new Color(1f, .8f, .5f), Plugin.NetherEmissive);
        }
        foreach (var r in GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = skin;

        // Borrows the mixer group of the first enemy prefab, across all levels, that has one on
        // creatureSFX; if none is found, both sources get null.
        AudioMixerGroup sfxGroup = StartOfRound.Instance.levels.SelectMany(l => l.Enemies)
            .Select(e => e.enemyType?.enemyPrefab?.GetComponent<EnemyAI>())
            .FirstOrDefault(e => e != null && e.creatureSFX != null && e.creatureSFX.outputAudioMixerGroup != null)
            ?.creatureSFX.outputAudioMixerGroup;
        foreach (var src in new[] { creatureSFX, creatureVoice }) src.outputAudioMixerGroup = sfxGroup;
        // Random offsets keep several blazes from breathing or bursting in step.
        nextBreathe = Time.time + Random.Range(1f, 4f);
        nextBurst = Time.time + Random.Range(1f, 3f);
        agent.speed = 2.5f;
        All.Add(this);
    }

    public override void OnDestroy() { All.Remove(this); base.OnDestroy(); }

    /// <summary>Distance from a point to the nearest living blaze.</summary>
    internal static float Nearest(Vector3 at)
    {
        // Stays Infinity when no living blaze exists.
        float best = Mathf.Infinity;
        foreach (var b in All)
            if (b != null && !b.isEnemyDead) best = Mathf.Min(best, Vector3.Distance(at, b.transform.position));
        return best;
    }

    /// <summary>A player's light, held or strapped: what the blaze hunts.</summary>
    internal static bool Lit(PlayerControllerB p)
    {
        // The as cast yields null for any other held item, so only a flashlight that is switched
        // on counts, or an enabled helmet light.
        var f = p.currentlyHeldObjectServer as FlashlightItem;
        return (f != null && f.isBeingUsed) || (p.helmetLight != null && p.helmetLight.enabled);
    }

    public override void DoAIInterval()
    {
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead) { base.DoAIInterval(); return; }
        // When Feuds.Fight returns true, this blaze's own targeting is skipped for the tick.
        if (Feuds.Fight(this, Hover, 1f, 1)) { base.DoAIInterval(); return; }
        var seen = Seen();
        if (seen != null) { targetPlayer = seen; lastSeen = Time.time; }
        // It keeps the hunt for a few seconds after losing sight of its target.
        if (targetPlayer != null && (Time.time - lastSeen > 6f
            || !PlayerIsTargetable(targetPlayer, false, false, true))) targetPlayer = null;

        if (targetPlayer == null)
        {
            if (currentBehaviourStateIndex != Roam) SwitchToBehaviourState(Roam);
            agent.speed = 2.5f;
            movingTowardsTargetPlayer = false;
            // A roaming search starts from the current position only when none is running.
            if (!currentSearch.inProgress) StartSearch(transform.position);
        }
        else
        {
            if (currentBehaviourStateIndex != Fight) SwitchToBehaviourState(Fight);
            if (currentSearch.inProgress) StopSearch(currentSearch);
            agent.speed = 4f;
            // Height is zeroed so only horizontal distance picks the move.
            var toTarget = targetPlayer.transform.position - transform.position; toTarget.y = 0;
            float dist = toTarget.magnitude;
            // Example: at 20 units it chases, at 5 it retreats to a nav mesh point 4 units
            // straight away from the player, at 10 it stops. An unseen target is always chased.
            if (seen == null || dist > FarRange) SetDestinationToPosition(targetPlayer.transform.position);
            else if (dist < NearRange)
                SetDestinationToPosition(RoundManager.Instance.GetNavMeshPosition(
                    transform.position - toTarget.normalized * 4f));
            else SetDestinationToPosition(transform.position);
            // Bursts need sight and no burst already running; Update fires the shots.
            if (seen != null && Time.time > nextBurst && shotsLeft == 0)
            {
                // nextShot is set to now so the first shot goes out on the next Update.
                shotsLeft = 3; nextShot = Time.time;
                // The next burst can start 4 to 5.5 seconds later.
                nextBurst = Time.time + BurstEvery + Random.Range(0f, 1.5f);
            }
        }
        base.DoAIInterval();
    }

    PlayerControllerB Seen()
    {
        PlayerControllerB best = null; float bestDist = Mathf.Infinity;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            if (!PlayerIsTargetable(p)) continue;
            float d = Vector3.Distance(p.transform.position, transform.position);
            // With light hunting on, a lit player is seen from 35 units and a dark one from only
            // 8; otherwise everyone from 22.
            float range = Plugin.BlazeHuntsLight
                ? (Lit(p) ? LitRange : DarkRange)
                : SightRange;
            // The current target stays in sight a little farther away.
            if (p == targetPlayer && Plugin.BlazeHuntsLight) range = Mathf.Max(range, FarRange + 2f);
            // Skipping anything farther than the best so far keeps the nearest visible player.
            if (d > range || d > bestDist) continue;
            // Any hit between the eye and the player's camera on the room, collider or default
            // layers hides that player; triggers are ignored.
            if (Physics.Linecast(eye.position, p.gameplayCamera.transform.position,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            best = p; bestDist = d;
        }
        return best;
    }

    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        float dt = Time.deltaTime;
        // Only the owner spawns fireballs; at 0.3 seconds apart, a three-shot burst spans 0.6
        // seconds.
        if (IsOwner && shotsLeft > 0 && Time.time >= nextShot)
        {
            // A shot is used up even when the target is gone, so the burst still runs out.
            shotsLeft--; nextShot = Time.time + 0.3f;
            if (targetPlayer != null)
            {
                Vector3 from = eye.position + transform.forward * 0.6f;
                Vector3 to = targetPlayer.gameplayCamera.transform.position - Vector3.up * 0.4f - from;
                // Adds random spread of up to 3 degrees of pitch and 4 of yaw.
                to = Quaternion.Euler(Random.Range(-3f, 3f), Random.Range(-4f, 4f), 0f) * to;
                Fireball.Fire(this, Fireball.Kind.Small, from, to.normalized * Fireball.SmallSpeed);
            }
        }
        if (IsOwner && targetPlayer != null)
        {
            var dir = targetPlayer.transform.position - transform.position; dir.y = 0;
            // Skips turning when standing almost on the target, where the flat direction is near
            // zero.
            if (dir.sqrMagnitude > .1f)
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation, Quaternion.LookRotation(dir), 360f * dt);
        }
        // Rods spin at 220 degrees per second while fighting, 90 while roaming.
        spin += dt * (currentBehaviourStateIndex == Fight ? 220f : 90f);
        // The model bobs 0.15 units above and below Hover.
        if (Model != null) Model.localPosition = Vector3.up * (Hover + Mathf.Sin(Time.time * 2.2f) * 0.15f);
        for (int i = 0; i < Rods.Length; i++)
        {
            // Rods form stacks of four: 0-3, 4-7 and 8-11. The middle stack spins the other way,
            // rods sit 90 degrees apart and each stack is offset by 45 degrees. Radii are 9, 7 and
            // 5 pixels and heights -2, -10 and -17 pixels, plus a wobble of up to 0.05.
            int stack = i / 4;
            float a = (spin * (stack == 1 ? -1f : 1f) + i % 4 * 90f + stack * 45f) * Mathf.Deg2Rad;
            float r = (stack == 0 ? 9f : stack == 1 ? 7f : 5f) * Plugin.BlockSize / 16f;
            float h = ((stack == 0 ? -2f : stack == 1 ? -10f : -17f) * Plugin.BlockSize / 16f)
                + Mathf.Cos(a * 2f + stack) * .05f;
            Rods[i].localPosition = new Vector3(Mathf.Cos(a) * r, h, Mathf.Sin(a) * r);
        }
        // Not limited to the owner, so each client plays its own breathing every 3 to 7 seconds;
        // the integer Random.Range picks clips 1 to 4.
        if (Time.time > nextBreathe)
        {
            nextBreathe = Time.time + Random.Range(3f, 7f);
            var clip = McSounds.Get("mob/blaze/breathe" + Random.Range(1, 5));
            if (clip != null) { creatureVoice.PlayOneShot(clip, 0.8f);
                WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip); }
        }
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead) return;
        // HP drops on every client after base handling, but only the owner retargets and kills.
        enemyHP -= force;
        var clip = McSounds.Get("mob/blaze/hit" + Random.Range(1, 5));
        if (clip != null) creatureVoice.PlayOneShot(clip);
        if (!IsOwner) return;
        // Whoever hit it becomes the target, and the 6 second loss timer restarts.
        if (playerWhoHit != null) { targetPlayer = playerWhoHit; lastSeen = Time.time; }
        if (enemyHP <= 0) KillEnemyOnOwnerClient();
    }

    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        // With destroy set, the death sound and fallen pose are skipped.
        if (destroy) return;
        var clip = McSounds.Get("mob/blaze/death");
        if (clip != null) creatureVoice.PlayOneShot(clip);
        // Drops the model to the ground and tips it on its side.
        if (Model != null) { Model.localPosition = Vector3.zero;
            Model.localRotation = Quaternion.Euler(0, 0, 90); }
    }

    internal static void Init()
    {
        // These names must match the ones Update, HitEnemy and KillEnemy ask McSounds for.
        McSounds.Load("mob/blaze/breathe1", "mob/blaze/breathe2", "mob/blaze/breathe3", "mob/blaze/breathe4",
            "mob/blaze/hit1", "mob/blaze/hit2", "mob/blaze/hit3", "mob/blaze/hit4", "mob/blaze/death");
        var prefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("MineCompany_Blaze");
        // World units per block pixel; the mesh boxes and the eye are given in pixels.
        float S = Plugin.BlockSize / 16f;
        // NavMeshAgent goes on before the AI component.
        var nav = prefab.AddComponent<NavMeshAgent>();
        nav.radius = .45f; nav.height = 2.2f; nav.speed = 2.5f; nav.acceleration = 10f;
        nav.angularSpeed = 300f; nav.stoppingDistance = .5f;
        nav.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
        var blaze = prefab.AddComponent<BlazeAI>();

        var model = new GameObject("Model").transform;
        model.SetParent(prefab.transform, false);
        // Head and rods, built in block pixels.
        var head = new CreeperMesh(S, 32);
        head.Box(new Vector3(-4, 0, -4), new Vector3(8, 8, 8), 0, 0);
        blaze.Head = CreeperAI.Part(model, "Head", head.Mesh("BlazeHead"));
        var rods = new CreeperMesh(S, 32);
        rods.Box(new Vector3(-1, 0, -1), new Vector3(2, 8, 2), 0, 16);
        var rodMesh = rods.Mesh("BlazeRod");
        // Twelve rods fill the three stacks of four that Update animates, all sharing one mesh.
        blaze.Rods = new Transform[12];
        for (int i = 0; i < 12; i++)
            blaze.Rods[i] = CreeperAI.Part(model, "Rod" + i, rodMesh);
        blaze.Model = model;
        var eye = new GameObject("Eye").transform;
        eye.SetParent(model, false);
        // Eye at the front of the head, facing +Z.
        eye.localPosition = new Vector3(0, 4 * S, 4 * S);
        // The eye is where Seen casts its sight lines from and where fireballs start.
        blaze.eye = eye;

        var col = new GameObject("Collision") { layer = 19, tag = "Enemy" };
        col.transform.SetParent(prefab.transform, false);
        var box = col.AddComponent<BoxCollider>(); box.isTrigger = true;
        // The trigger box is centred on Hover so it covers the hovering model, not the ground.
        box.center = new Vector3(0f, Hover, 0f); box.size = new Vector3(.9f, 2.2f, .9f);
        var body = col.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
        col.AddComponent<EnemyAICollisionDetect>().mainScript = blaze;
        var node = new GameObject("ScanNode") { layer = 22 };
        node.transform.SetParent(prefab.transform, false);
        node.transform.localPosition = new Vector3(0f, Hover, 0f);
        var trigger = node.AddComponent<BoxCollider>(); trigger.isTrigger = true;
        trigger.size = Vector3.one;
        var sn = node.AddComponent<ScanNodeProperties>();
        sn.headerText = "Blaze"; sn.subText = "It hunts light: turn yours off";
        sn.nodeType = 1; sn.maxRange = 40; sn.minRange = 1; sn.requiresLineOfSight = true; sn.creatureScanID = -1;

        blaze.creatureSFX = CreeperAI.Audio(prefab, 20f);
        blaze.creatureVoice = CreeperAI.Audio(prefab, 30f);
        // Names in the same order as the Roam and Fight constants.
        blaze.enemyBehaviourStates = new[] { "Roam", "Fight" }
            .Select(n => new EnemyBehaviourState { name = n, parameterString = "" }).ToArray();
        blaze.enemyHP = Plugin.BlazeHP;
        // At a 0.2 second AI interval, targeting, the 6 second loss timer and burst arming update
        // five times a second.
        blaze.AIIntervalTime = .2f; blaze.syncMovementSpeed = .15f;
        blaze.updatePositionThreshold = .3f; blaze.exitVentAnimationTime = .5f;

        // One shared EnemyType, held in the static Type; at most 3 may spawn.
        Type = ScriptableObject.CreateInstance<EnemyType>();
        Type.name = "MineCompanyBlaze"; Type.enemyName = "Blaze"; Type.enemyPrefab = prefab;
        Type.probabilityCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        Type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
        Type.MaxCount = 3; Type.PowerLevel = 1f; Type.canDie = true;
        Type.stunTimeMultiplier = 1f; Type.doorSpeedMultiplier = 1f;
        Type.SizeLimit = NavSizeLimit.NoLimit;
        blaze.enemyType = Type;
        // Spawns only inside, and only through the Nether level's list.
        NetherLevel.AddSpawn(Type, Plugin.BlazeRarity, inside: true, outside: false);
        Plugin.Log.LogInfo($"Registered the blaze (Nether only: rarity {Plugin.BlazeRarity} inside)");
    }
}
