using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace MineCompany.Mobs;

// The silverfish: a small segmented mob that wriggles after the nearest player and bites,
// passing on the infection.
public class SilverfishAI : EnemyAI
{
    public static EnemyType Type;
    public Transform[] Segments;
    float[] segX;
    float lastBite, nextSay, wiggle;
    Vector3 lastPos;
    static Material skin;

    // The prefab is built hidden; that's cleared before the base Awake runs.
    public override void Awake()
    {
        // Cleared before base.Awake, so the spawned copy is not left hidden.
        gameObject.hideFlags = HideFlags.None;
        base.Awake();
    }

    public override void Start()
    {
        base.Start();
        // Positions below -80 count as inside the facility; this picks which AI nodes it searches.
        isOutside = transform.position.y > -80f;
        allAINodes = isOutside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
        if (skin == null)
        {
            Texture2D tex = McAssets.Texture("entity/silverfish");
            skin = new Material(Crafting.BlockMaterial()) { name = "MineCompanySilverfish" };
            skin.SetTexture("_BaseColorMap", tex);
            skin.SetTexture("_MainTex", tex);
        }
        // Every segment shares one material, built once for all silverfish.
        foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>())
            r.sharedMaterial = skin;
        // Borrow the mixer group of the first stock enemy that has one, so its sounds are mixed like the game's own
        AudioMixerGroup defaultMixer = StartOfRound.Instance.levels
            .SelectMany(l => l.Enemies).Select(e => e.enemyType?.enemyPrefab?.GetComponent<EnemyAI>())
            .FirstOrDefault(e => e != null && e.creatureSFX != null && e.creatureSFX.outputAudioMixerGroup != null)
            ?.creatureSFX.outputAudioMixerGroup;
        // Both sources get the same group; if no stock enemy has one, this is null.
        foreach (AudioSource src in new[] { creatureSFX, creatureVoice })
            src.outputAudioMixerGroup = defaultMixer;
        // The rest offsets, so the sway in Update is added to them instead of drifting.
        segX = Segments.Select(s => s.localPosition.x).ToArray();
        lastPos = transform.position;
        nextSay = Time.time + Random.Range(2f, 6f);
        // Only the server spawns followers, so each spawn happens once.
        if (IsServer) Groups.SpawnFollowers(this, Random.Range(1, 4)); // Comes with one to three others
    }

    // Settle any feud first; otherwise go for the nearest player on its side of the facility, or search.
    public override void DoAIInterval()
    {
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead) return;
        // A feud takes the whole interval; the player search below is skipped until it ends.
        if (Feuds.Fight(this, 1f, 1.5f, 1))
        {
            base.DoAIInterval();
            return;
        }
        // The nearest targetable player within 60 units
        PlayerControllerB target = null;
        float d = 60f;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            // Only players on its own side count: inside ones for an inside silverfish, outside
            // ones otherwise.
            if (!PlayerIsTargetable(p, false, false, true) || p.isInsideFactory == isOutside) continue;
            float dist = Vector3.Distance(p.transform.position, transform.position);
            if (dist < d)
            {
                d = dist;
                target = p;
            }
        }

        if (target == null)
        {
            movingTowardsTargetPlayer = false;
            if (!currentSearch.inProgress) StartSearch(transform.position);
        }
        else
        {
            if (currentSearch.inProgress) StopSearch(currentSearch);
            SetMovingTowardsTargetPlayer(target);
        }
        base.DoAIInterval();
    }

    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        // Now and then it squeaks
        if (Time.time > nextSay)
        {
            nextSay = Time.time + Random.Range(3f, 8f);
            AudioClip say = McSounds.Get("mob/silverfish/say" + Random.Range(1, 5));
            if (say != null) creatureVoice.PlayOneShot(say);
        }
        // The body writhes as it creeps: each segment sways side to side, faster the faster it's going
        Vector3 delta = (transform.position - lastPos) / Mathf.Max(Time.deltaTime, 0.001f);
        lastPos = transform.position;
        // Sways faster with speed: 4 at rest, up to 20 once moving at 8 units per second or more.
        wiggle += Time.deltaTime * (4f + Mathf.Min(new Vector2(delta.x, delta.z).magnitude, 8f) * 2f);
        for (int i = 0; i < Segments.Length; i++)
        {
            // Segment 2, the widest, sways least; the ends sway most, e.g. segment 6 at five times
            // the angle.
            float sway = 1f + Mathf.Abs(i - 2);
            Segments[i].localRotation = Quaternion.Euler(0f, Mathf.Cos(wiggle + i * 0.47f) * 9f * sway, 0f);
            Vector3 p = Segments[i].localPosition;
            p.x = segX[i] + Mathf.Sin(wiggle + i * 0.47f) * 0.012f * Mathf.Abs(i - 2);
            Segments[i].localPosition = p;
        }
    }

    // The bite: at most once every 1.5 seconds, and it passes on the infection
    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other, false, true);
        // A hit from one and the same player within 1.5 seconds is ignored, as is any collision
        // that fails the standard checks.
        if (player == null || Time.time - lastBite < 1.5f) return;
        lastBite = Time.time;
        player.DamagePlayer(Plugin.SilverfishDamage, true, true, CauseOfDeath.Mauling, 0);
        AudioClip bite = McSounds.Get("mob/silverfish/hit" + Random.Range(1, 4));
        if (bite != null) creatureSFX.PlayOneShot(bite);
        Infection.Bitten(player, this);
    }

    // Each hit comes off its health; the owner kills it at zero
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead) return;
        // Unlike stock enemies, health is taken off here, one per point of force.
        enemyHP -= force;
        AudioClip hit = McSounds.Get("mob/silverfish/hit" + Random.Range(1, 4));
        if (hit != null) creatureVoice.PlayOneShot(hit);
        // Only the owner kills it, so the death is sent once; other clients only lower their copy.
        if (enemyHP <= 0 && IsOwner) KillEnemyOnOwnerClient();
    }

    // Dies flipped on its back
    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        // destroy marks a despawn rather than a death, so there is no corpse pose.
        if (destroy)
        {
            // Despawned: just a squeak where it was
            AudioClip say = McSounds.Get("mob/silverfish/say" + Random.Range(1, 5));
            if (say != null) AudioSource.PlayClipAtPoint(say, transform.position, 0.8f);
            return;
        }
        AudioClip death = McSounds.Get("mob/silverfish/kill");
        if (death != null) creatureVoice.PlayOneShot(death);
        // All segments share one parent, so turning it flips the whole body.
        var body = Segments[0].parent; // The whole body, belly up
        body.localRotation = Quaternion.Euler(0f, 0f, 180f);
        // Lifted 0.25 so the upturned body doesn't sink into the floor.
        body.localPosition = Vector3.up * 0.25f;
    }

    internal static void Init()
    {
        McSounds.Load("mob/silverfish/hit1", "mob/silverfish/hit2", "mob/silverfish/hit3", "mob/silverfish/kill",
            "mob/silverfish/say1", "mob/silverfish/say2", "mob/silverfish/say3", "mob/silverfish/say4");
        Infection.Init(); // The infection its bite passes on
        GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("MineCompany_Silverfish");
        // Three quarters of the block scale, so the silverfish is smaller than the other mobs.
        float px = Plugin.BlockSize / 16f * 0.75f; // Three quarters of the block scale
        // The body as a nav agent, so it can swarm and chase like any mob
        NavMeshAgent agent = prefab.AddComponent<NavMeshAgent>();
        agent.radius = 0.25f;
        agent.height = 0.4f;
        agent.speed = 6.5f;
        agent.acceleration = 30f;
        agent.angularSpeed = 900f;
        agent.stoppingDistance = 0f;
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
        SilverfishAI mold = agent.gameObject.AddComponent<SilverfishAI>();
        // The body: seven segments down the long axis, each width, height and length in pixels, with its place on the sheet
        int[,] rows = { { 3, 2, 2 }, { 4, 3, 2 }, { 6, 4, 3 }, { 3, 3, 3 }, { 2, 2, 3 }, { 2, 1, 2 }, { 1, 1, 2 } };
        int[,] uvs = { { 0, 0 }, { 0, 4 }, { 0, 9 }, { 0, 16 }, { 0, 22 }, { 11, 0 }, { 13, 4 } };
        Transform model = new GameObject("Model").transform;
        model.SetParent(mold.transform, false);
        float[] zs = new float[7];
        float z = -3.5f;
        // Each segment's centre sits half its own length plus half the next one's along, so the
        // segments touch end to end.
        for (int i = 0; i < 7; i++) { zs[i] = z; if (i < 6) z += (rows[i, 2] + rows[i + 1, 2]) * 0.5f; }
        // Centres the body on the object: zs runs from -3.5 upward and mid is the halfway point
        // between the first and last segments.
        float mid = (zs[0] + zs[6]) * 0.5f;
        var parts = new List<Transform>();
        for (int i = 0; i < 7; i++)
        {
            var m = new CreeperMesh(px, 32); // The silverfish sheet is 32 pixels wide
            float width = rows[i, 0], height = rows[i, 1], length = rows[i, 2];
            m.Box(new Vector3(-width / 2, 0, -length / 2), new Vector3(width, height, length), uvs[i, 0], uvs[i, 1]);
            parts.Add(CreeperAI.Part(model, "Segment", m.Mesh("SilverfishSegment"), new Vector3(0, 0, -(zs[i] - mid)) * px));
        }
        mold.Segments = parts.ToArray();
        Transform eye = new GameObject("Eye").transform;
        eye.SetParent(mold.transform, false);
        eye.localPosition = new Vector3(0, 3 * px, 5 * px);
        mold.eye = eye;
        // A trigger along the body for bites and hits
        GameObject col = new GameObject("Collision") { layer = 19, tag = "Enemy" };
        col.transform.SetParent(mold.transform, false);
        var box = col.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0, 0.3f, 0);
        // Covers the full 18-pixel body length.
        box.size = new Vector3(0.6f, 0.6f, 18f * px);
        var body = col.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        col.AddComponent<EnemyAICollisionDetect>().mainScript = mold;
        // Scannable from up to 30 units, with line of sight
        GameObject scan = new GameObject("ScanNode") { layer = 22 };
        scan.transform.SetParent(mold.transform, false);
        scan.transform.localPosition = new Vector3(0, 0.3f, 0);
        var node = scan.AddComponent<BoxCollider>();
        node.isTrigger = true;
        node.size = Vector3.one * 0.6f;
        var props = scan.AddComponent<ScanNodeProperties>();
        props.headerText = "Silverfish";
        props.subText = "Don't let it bite you twice";
        props.nodeType = 1;
        props.maxRange = 30;
        props.minRange = 1;
        props.requiresLineOfSight = true;
        props.creatureScanID = -1;
        mold.creatureSFX = CreeperAI.Audio(agent.gameObject, 15f);
        mold.creatureVoice = CreeperAI.Audio(agent.gameObject, 18f);
        mold.enemyBehaviourStates = new[] { new EnemyBehaviourState { name = "Chase", parameterString = "" } };
        // Two hits of force one kill it.
        mold.enemyHP = 2;
        mold.AIIntervalTime = 0.15f;
        mold.syncMovementSpeed = 0.1f;
        mold.updatePositionThreshold = 0.3f;
        mold.exitVentAnimationTime = 0.3f;
        Type = ScriptableObject.CreateInstance<EnemyType>();
        Type.name = "MineCompanySilverfish";
        Type.enemyName = "Silverfish";
        Type.enemyPrefab = agent.gameObject;
        Type.probabilityCurve = AnimationCurve.Linear(0, 1, 1, 1);
        // The same value at every point, so the spawn count does not fall off.
        Type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
        Type.MaxCount = 3;   // Three at the most at once
        Type.PowerLevel = 0.5f;
        Type.canDie = true;
        Type.stunTimeMultiplier = 1f;
        Type.doorSpeedMultiplier = 1f;
        Type.SizeLimit = NavSizeLimit.NoLimit;
        mold.enemyType = Type;
        // Spawns on every moon, unless its rarity is set to zero
        if (Plugin.SilverfishRarity > 0)
            Enemies.RegisterEnemy(Type, Plugin.SilverfishRarity, LethalLib.Modules.Levels.LevelTypes.All, Enemies.SpawnType.Default);
        Plugin.Log.LogInfo($"Registered the silverfish (rarity {Plugin.SilverfishRarity})");
    }
}
