/*
 * The ghast enemy. Init builds its whole prefab in code: a mesh body, nine tentacles, an eye
 * point, a trigger collider, a scan node and audio. It then registers an EnemyType and adds it to
 * the Nether level's outside spawns. At runtime the AI interval picks the nearest visible outdoor
 * player, switches between Drift and Attack, picks a new hover goal every 6–12 seconds and starts
 * a charge when a shot is due. The owner's Update flies toward that goal, turns, and fires a big
 * fireball once a charge has lasted ChargeTime. Every client swaps the body to the shooting face,
 * plays moans and bobs the model and tentacles.
 */
using BepInEx.Bootstrap;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

namespace MineCompany.Mobs;

/// <summary>The Minecraft ghast: a floating white body with tentacles that drifts high over the outside
/// and fires fireballs at the nearest player it can see.</summary>
public class GhastAI : EnemyAI
{
    /// <summary>
    /// Behaviour state indices; they match the order of the names in enemyBehaviourStates built in
    /// Init ("Drift", "Attack").
    /// </summary>
    public const int Drift = 0;
    public const int Attack = 1;
    /// <summary>
    /// Largest distance in units at which Visible accepts a player.
    /// </summary>
    public const float Range = 60f;
    /// <summary>
    /// Seconds from the start of a charge until the fireball leaves, checked in Update.
    /// </summary>
    public const float ChargeTime = 1.2f;
    /// <summary>
    /// Base cooldown after a shot; Update adds a random 0–2 seconds, so the next charge can start 4
    /// to 6 seconds after a shot.
    /// </summary>
    public const float ShotEvery = 4f;

    /// <summary>
    /// Created once in Init and shared by every ghast.
    /// </summary>
    public static EnemyType Type;

    /// <summary>The whole body (bobs a little).</summary>
    public Transform Model;
    /// <summary>
    /// The one part whose material swaps between the normal and shooting face.
    /// </summary>
    public Transform Body;
    /// <summary>
    /// Nine parts, set by Init and rotated every frame in Update.
    /// </summary>
    public Transform[] Tentacles;

    /// <summary>
    /// Time.time when the current charge began, or -1 while no charge runs; set by DoAIInterval and
    /// cleared by the owner's Update when the shot goes.
    /// </summary>
    private float charging = -1f;
    /// <summary>
    /// Hover point chosen in DoAIInterval; only the owner's Update moves toward it.
    /// </summary>
    private Vector3 goal;
    private float nextGoal;
    /// <summary>
    /// Earliest time a new charge may start; while it is still ahead, losing sight does not drop
    /// the ghast back to Drift.
    /// </summary>
    private float nextShot;
    private float shotAt = -1f;   // when the last fireball left
    private float nextMoan;
    /// <summary>
    /// Running phase for the bobbing, started at a random value so ghasts do not bob in step.
    /// </summary>
    private float bob;
    /// <summary>
    /// Last state whose entry sound was played; a difference from the current state marks a change.
    /// </summary>
    private int shownState;
    /// <summary>
    /// Static, so all ghasts share the two materials built by the first one to start.
    /// </summary>
    private static Material skin;
    private static Material shooting;
    private MeshRenderer bodyRenderer;

    public override void Awake()
    {
        // Sets HideFlags.None on this instance before the base setup runs.
        gameObject.hideFlags = 0;
        base.Awake();
    }

    public override void Start()
    {
        base.Start();
        isOutside = true;
        // Drift goals are centred on outside AI nodes.
        allAINodes = RoundManager.Instance.outsideAINodes;
        if (agent != null)
        {
            // The agent never moves or turns the transform; Update steers it directly.
            agent.updatePosition = false;
            agent.updateRotation = false;
        }
        if (skin == null)
        {
            skin = Skin("entity/ghast/ghast");
            shooting = Skin("entity/ghast/ghast_shooting");
        }
        // Every renderer, tentacles included, gets the normal skin; afterwards only the body
        // swaps.
        foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = skin;
        bodyRenderer = Body.GetComponent<MeshRenderer>();
        /* It has no level of its own, so its voice uses some other enemy's output */
        AudioMixerGroup mixer = StartOfRound.Instance.levels.SelectMany(l => l.Enemies).Select(e => e.enemyType?.enemyPrefab?.GetComponent<EnemyAI>()).FirstOrDefault(e => e != null && e.creatureSFX != null && e.creatureSFX.outputAudioMixerGroup != null)?.creatureSFX.outputAudioMixerGroup;
        foreach (AudioSource a in new[] { creatureSFX, creatureVoice })
        {
            a.outputAudioMixerGroup = mixer;
        }
        /* Starts high, like a balloon */
        if (IsServer) transform.position += Vector3.up * 18f;
        // On the server this already includes the 18-unit lift, so it hangs there until the first
        // new goal.
        goal = transform.position;
        nextMoan = Time.time + UnityEngine.Random.Range(3f, 10f);
        bob = UnityEngine.Random.value * 10f;
    }

    /* Its own copy of the block material, glowing with the configured Nether brightness. */
    private static Material Skin(string tex)
    {
        // Skin copies the block material, sets the texture under both the HDRP and the legacy
        // property name, and adds a glow at 0.35 of the Nether brightness.
        Texture2D texture = McAssets.Texture(tex, false);
        Material skin = new Material(Crafting.BlockMaterial()) { name = "MineCompany " + tex };
        skin.SetTexture("_BaseColorMap", texture);
        skin.SetTexture("_MainTex", texture);
        McAssets.Glow(skin, texture, Color.white, Plugin.NetherEmissive * 0.35f);
        return skin;
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        // No AI work once it is dead or every player is dead.
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead) return;

        PlayerControllerB visible = Visible();
        if (visible != null)
        {
            if (currentBehaviourStateIndex != Attack) SwitchToBehaviourState(Attack);
            targetPlayer = visible;
        }
        else if (currentBehaviourStateIndex == Attack && Time.time > nextShot)
        {
            // Falls back to Drift only after the cooldown, so a ghast that loses sight
            // mid-cooldown keeps its Attack state and target until then.
            SwitchToBehaviourState(Drift);
            targetPlayer = null;
        }

        /* New spot every few seconds, high enough to stay in the sky */
        if (Time.time > nextGoal)
        {
            nextGoal = Time.time + UnityEngine.Random.Range(6f, 12f);
            // Centre: the target if there is one, else a random outside node, else its own
            // position when the level has no nodes.
            Vector3 center = targetPlayer != null ? targetPlayer.transform.position : allAINodes.Length > 0 ? allAINodes[UnityEngine.Random.Range(0, allAINodes.Length)].transform.position : transform.position;
            // Circles a target within 30 units, but drifts within 10 of a node.
            Vector2 around = UnityEngine.Random.insideUnitCircle * (targetPlayer != null ? 30f : 10f);
            goal = new Vector3(center.x + around.x, 0, center.z + around.y);
            // Example: ground at y = 4 gives a goal height between 19 and 29.
            goal.y = Ground(goal) + UnityEngine.Random.Range(15f, 25f);
        }

        // A charge starts only in Attack, with a target, with no charge running and the cooldown
        // over; nextShot starts at 0, so the first sighting can charge at once.
        if (currentBehaviourStateIndex == Attack && targetPlayer != null && charging < 0 && Time.time > nextShot)
        {
            charging = Time.time;
        }
        SyncPositionToClients();
    }

    /// <summary>The nearest player it can see, or null.</summary>
    private PlayerControllerB Visible()
    {
        PlayerControllerB best = null;
        // Starting at Range keeps players beyond 60 units out; each accepted player lowers the
        // limit, so the nearest wins.
        float bestDistance = Range;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (!PlayerIsTargetable(player, false, false, true) || player.isInsideFactory) continue;
            float distance = Vector3.Distance(player.transform.position, transform.position);
            if (distance > bestDistance) continue;
            // Any collider between the eye and the player's camera blocks sight.
            if (Physics.Linecast(eye.position, player.gameplayCamera.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            best = player;
            bestDistance = distance;
        }
        return best;
    }

    private static float Ground(Vector3 at)
    {
        // Casts from y = 200 straight down 400 units, so the highest surface between y = 200 and y
        // = -200 counts as ground.
        if (Physics.Raycast(new Vector3(at.x, 200f, at.z), Vector3.down, out RaycastHit hit, 400f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        {
            return hit.point.y;
        }
        // With no hit it returns the point's own y, which the goal passes as 0.
        return at.y;
    }

    public override void Update()
    {
        base.Update();
        if (isEnemyDead)
        {
            // Dead: the model tips 90° onto its side at 90° per second, taking one second, and
            // nothing else runs.
            if (Model != null) Model.localRotation = Quaternion.RotateTowards(Model.localRotation, Quaternion.Euler(0, 0, 90), 90 * Time.deltaTime);
            return;
        }
        float dt = Time.deltaTime;

        if (IsOwner)
        {
            Vector3 toGoal = goal - transform.position;
            // Moves at 3 units per second, capped by the remaining distance so it cannot
            // overshoot, and stops within 0.5 units.
            if (toGoal.magnitude > 0.5f) transform.position += toGoal.normalized * Mathf.Min(toGoal.magnitude, 3f * dt);
            Vector3 facing = targetPlayer != null ? targetPlayer.transform.position - transform.position : toGoal;
            // Only yaw: faces the target, or else where it is heading, turning at 60° per second.
            facing.y = 0;
            if (facing.sqrMagnitude > 0.1f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(facing), 60f * dt);

            if (charging >= 0 && Time.time - charging > ChargeTime)
            {
                charging = -1f;
                // Cooldown is measured from the shot, not from the start of the charge.
                nextShot = Time.time + ShotEvery + UnityEngine.Random.Range(0f, 2f);
                shotAt = Time.time;
                if (targetPlayer != null)
                {
                    /* A bit in front of the mouth, aimed at the middle of whoever it was watching */
                    Vector3 from = eye.position + transform.forward * 2.6f;
                    // Leaves 2.6 units in front of the eye and aims one unit above the target's
                    // feet.
                    Vector3 at = targetPlayer.transform.position + Vector3.up * 1f;
                    Fireball.Fire(this, Fireball.Kind.Big, from, (at - from).normalized * Fireball.BigSpeed);
                }
            }
        }

        // Each client plays the charge sound once on entering Attack, since shownState is local.
        if (currentBehaviourStateIndex != shownState)
        {
            if (currentBehaviourStateIndex == Attack)
            {
                AudioClip clip = McSounds.Get("mob/ghast/charge");
                if (clip != null) { creatureVoice.PlayOneShot(clip); WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip, 1f); }
            }
            shownState = currentBehaviourStateIndex;
        }
        // On the owner the shooting face shows while charging and for 0.6 seconds after the shot.
        bool shows = currentBehaviourStateIndex == Attack && (charging >= 0 || Time.time < shotAt + 0.6f);
        // charging and shotAt are only set where the AI and Update run as owner, so other clients
        // show the shooting face for the whole Attack state.
        if (!IsOwner) shows = currentBehaviourStateIndex == Attack;
        if (bodyRenderer != null) bodyRenderer.sharedMaterial = shows ? shooting : skin;

        if (Time.time > nextMoan)
        {
            // Next moan in 5–12 seconds; the integer Range excludes 8, so it picks moan1 to moan7.
            nextMoan = Time.time + UnityEngine.Random.Range(5f, 12f);
            AudioClip clip = McSounds.Get("mob/ghast/moan" + UnityEngine.Random.Range(1, 8));
            if (clip != null) { creatureVoice.PlayOneShot(clip); WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip, 1f); }
        }

        /* It floats: everything bobs, the tentacles swim */
        bob += dt;
        // Bobs ±0.4 units, one cycle about every 7.9 seconds.
        if (Model != null) Model.localPosition = Vector3.up * Mathf.Sin(bob * 0.8f) * 0.4f;
        for (int i = 0; i < Tentacles.Length; i++)
        {
            // The index offsets each tentacle's phase; pitch swings between -8° and 16°, roll
            // between -8° and 8°.
            Tentacles[i].localRotation = Quaternion.Euler(Mathf.Sin(bob * 1.3f + i) * 12f + 4f, 0, Mathf.Cos(bob * 1.1f + i * 0.7f) * 8f);
        }
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        // Returns when already dead; otherwise every client running this subtracts the force from
        // its own HP.
        if (isEnemyDead) return;
        enemyHP -= force;
        // Picks scream1 to scream5.
        AudioClip clip = McSounds.Get("mob/ghast/scream" + UnityEngine.Random.Range(1, 6));
        if (clip != null) creatureVoice.PlayOneShot(clip);
        /* The owner decides when it dies */
        if (IsOwner && enemyHP <= 0) KillEnemyOnOwnerClient(false);
    }

    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        // A destroying kill plays no death sound.
        if (destroy) return;
        AudioClip clip = McSounds.Get("mob/ghast/death");
        if (clip != null) creatureVoice.PlayOneShot(clip);
    }

    internal static void Init()
    {
        // Preloads exactly the names picked at random in Update and HitEnemy.
        McSounds.Load(new[] { "mob/ghast/moan1", "mob/ghast/moan2", "mob/ghast/moan3", "mob/ghast/moan4",
            "mob/ghast/moan5", "mob/ghast/moan6", "mob/ghast/moan7", "mob/ghast/scream1", "mob/ghast/scream2",
            "mob/ghast/scream3", "mob/ghast/scream4", "mob/ghast/scream5", "mob/ghast/charge", "mob/ghast/death" });

        GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("MineCompany_Ghast");
        // One unit is one sixteenth of a block. With BlockSize 1, unit is 0.0625 and size is
        // 0.225, so the 16-pixel body is 3.6 units wide.
        float unit = Plugin.BlockSize / 16f;
        /* A pixel is a sixteenth of a block, scaled up 3.6 times */
        float size = unit * 3.6f;

        UnityEngine.AI.NavMeshAgent agent = prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
        agent.radius = 0.5f;
        agent.height = 2f;
        /* It is steered directly instead of by the agent */
        agent.speed = 0f;
        agent.updatePosition = false;
        agent.updateRotation = false;

        GhastAI script = prefab.AddComponent<GhastAI>();

        Transform model = new GameObject("Model").transform;
        model.SetParent(prefab.transform, false);

        CreeperMesh body = new CreeperMesh(size, 32);
        // A 16-pixel cube centred on x and z with its bottom at the model origin, so 8 * size is
        // its middle.
        body.Box(new Vector3(-8, 0, -8), new Vector3(16, 16, 16), 0, 0);
        script.Body = CreeperAI.Part(model, "Body", body.Mesh("GhastBody"), Vector3.zero);

        // The fixed seed gives the same tentacle lengths in every game and on every client.
        System.Random rng = new System.Random(7);
        script.Tentacles = new Transform[9];
        for (int i = 0; i < 9; i++)
        {
            // Next(7) yields 0–6, so tentacles are 8 to 14 pixels long, hanging down from their
            // top.
            int length = 8 + rng.Next(7);
            CreeperMesh tentacle = new CreeperMesh(size, 32);
            tentacle.Box(new Vector3(-1, -length, -1), new Vector3(2, length, 2), 0, 0);
            // A 3×3 grid 5 pixels apart; rows 0 and 2 shift +0.5 pixel on x and the middle row
            // -0.5, so the rows are staggered.
            float x = (i % 3 - 1) * 5f + (i / 3 % 2 == 0 ? 0.5f : -0.5f);
            float z = (i / 3 - 1) * 5f;
            script.Tentacles[i] = CreeperAI.Part(model, "Tentacle" + i, tentacle.Mesh("GhastTentacle"), new Vector3(x, 0.5f, z) * size);
        }
        script.Model = model;

        /* Sight and fireballs start from here */
        Transform eye = new GameObject("Eye").transform;
        eye.SetParent(prefab.transform, false);
        // Sight and fireballs start at the centre of the body.
        eye.localPosition = new Vector3(0, 8 * size, 0);
        script.eye = eye;

        /* What a player bumps into when it runs into them: the whole body */
        GameObject detect = new GameObject("Collision") { layer = 19, tag = "Enemy" };
        detect.transform.SetParent(prefab.transform, false);
        BoxCollider box = detect.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0, 8 * size, 0);
        // The trigger box covers the whole 16-pixel body.
        box.size = Vector3.one * 16 * size;
        Rigidbody rb = detect.AddComponent<Rigidbody>();
        // Unity reports trigger contacts only when one side has a Rigidbody; kinematic, without
        // gravity, it does not move the ghast.
        rb.isKinematic = true;
        rb.useGravity = false;
        detect.AddComponent<EnemyAICollisionDetect>().mainScript = script;

        GameObject node = new GameObject("ScanNode") { layer = 22 };
        node.transform.SetParent(prefab.transform, false);
        // The scan node sits at the body's centre.
        node.transform.localPosition = new Vector3(0, 8 * size, 0);
        BoxCollider nodeBox = node.AddComponent<BoxCollider>();
        nodeBox.isTrigger = true;
        nodeBox.size = Vector3.one * 3f;
        ScanNodeProperties properties = node.AddComponent<ScanNodeProperties>();
        properties.headerText = "Ghast";
        properties.subText = "Hit its fireballs back";
        properties.nodeType = 1;
        properties.maxRange = 90;
        properties.minRange = 1;
        properties.requiresLineOfSight = true;
        properties.creatureScanID = -1;

        script.creatureSFX = CreeperAI.Audio(prefab, 70);
        script.creatureVoice = CreeperAI.Audio(prefab, 90);

        // Names in index order, matching Drift and Attack.
        script.enemyBehaviourStates = new[] { "Drift", "Attack" }.Select(n => new EnemyBehaviourState { name = n, parameterString = "" }).ToArray();
        script.enemyHP = Plugin.GhastHP;
        // DoAIInterval runs every 0.3 seconds.
        script.AIIntervalTime = 0.3f;
        script.syncMovementSpeed = 0.2f;
        script.updatePositionThreshold = 0.3f;
        script.exitVentAnimationTime = 0f;

        Type = ScriptableObject.CreateInstance<EnemyType>();
        Type.name = "MineCompanyGhast";
        Type.enemyName = "Ghast";
        Type.enemyPrefab = prefab;
        Type.isOutsideEnemy = true;
        Type.isDaytimeEnemy = false;
        // Spawn chance stays flat at 1 over the whole day.
        Type.probabilityCurve = AnimationCurve.Linear(0, 1, 1, 1);
        Type.numberSpawnedFalloff = AnimationCurve.Constant(0, 1, 1);
        // At most three at once.
        Type.MaxCount = 3;
        Type.PowerLevel = 2;
        Type.canDie = true;
        Type.stunTimeMultiplier = 0;
        Type.doorSpeedMultiplier = 1;
        Type.SizeLimit = NavSizeLimit.NoLimit;
        script.enemyType = Type;

        /* The Nether only */
        Nether.NetherLevel.AddSpawn(Type, Plugin.GhastRarity, false, true);
        Plugin.Log.LogInfo($"Registered the ghast (Nether only: rarity {Plugin.GhastRarity} outside)");
    }
}
