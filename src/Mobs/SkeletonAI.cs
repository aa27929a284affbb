/*
 * Defines a bow-carrying skeleton enemy that hunts players by line of sight and shoots them with
 * arrows. Init runs once and builds the networked prefab from box meshes, adds its agent, collider
 * and scan node, and registers the enemy type. Start then gives each spawned copy its static
 * shared materials and an audio mixer group. DoAIInterval picks a target and either retreats,
 * chases or strafes, firing arrows on a timer. Update turns the body toward the target, plays idle
 * sounds and swings the limbs. Burn kills the skeleton after five seconds in open daylight, and
 * SkeletonThreat forwards the threat interface from the collision object.
 */
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using MineCompany.Items;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Mobs;

/// <summary>
/// Implements IVisibleThreat explicitly, so its threat members are only reachable through the
/// interface, which is how SkeletonThreat reaches them.
/// </summary>
public class SkeletonAI : EnemyAI, IVisibleThreat
{
    public static EnemyType Type;
    /// <summary>
    /// These indices must match the order of the state names built in Init, where "Roam" is 0 and
    /// "Fight" is 1.
    /// </summary>
    public const int Roam = 0, Fight = 1;
    /// <summary>
    /// Closer than NearRange it retreats, beyond FarRange it chases, and SightRange caps both
    /// target search and shooting distance.
    /// </summary>
    public const float NearRange = 5f, FarRange = 15f, SightRange = 25f;
    /// <summary>
    /// The jitter added when a shot is scheduled makes the real gap between shots 1.7 to 2.4
    /// seconds.
    /// </summary>
    public const float ShotEvery = 2f;
    /// <summary>
    /// Used both as the launch speed and to estimate flight time for the lead in Shoot.
    /// </summary>
    public const float ArrowSpeed = 24f;

    /// <summary>
    /// Set on the prefab by Init. Animate rotates the limbs, Start swaps in the bow mesh and
    /// KillEnemy tips the Model over.
    /// </summary>
    public Transform Model, ArmR, ArmL, LegR, LegL, Bow;

    /// <summary>
    /// strafe flips between 1 and -1. lastStepSign holds the sign of the last leg swing that played
    /// a footstep.
    /// </summary>
    float nextShot, nextSay, legPhase, lastStepSign, nextStrafe, strafe = 1f;
    /// <summary>
    /// The time the current target's chest was last in line of sight. It lets PickTarget keep
    /// chasing an unseen target for up to 8 seconds.
    /// </summary>
    float lastSeen;
    Vector3 lastPos;
    /// <summary>
    /// Where the last shot's target stood and when. Shoot uses these to estimate its velocity.
    /// </summary>
    Vector3 aimLastPos;
    float aimLastTime;
    Transform aimLast;

    /// <summary>
    /// Built by the first skeleton's Start and shared by every later one.
    /// </summary>
    static Material skin, bowSkin;
    static Mesh bowMesh;

    public override void Awake()
    {
        gameObject.hideFlags = 0;
        base.Awake();
    }

    public override void Start()
    {
        base.Start();
        isOutside = transform.position.y > -80f;
        allAINodes = isOutside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;

        if (skin == null)
        {
            var sheet = McAssets.Texture("entity/skeleton/skeleton");
            // bowSkin is copied from skin, so it keeps the same shader and cutout setup and only
            // its texture changes.
            skin = new Material(Crafting.BlockMaterial()) { name = "MineCompanySkeleton" };
            skin.SetTexture("_BaseColorMap", sheet);
            skin.SetTexture("_MainTex", sheet);
            McAssets.Cutout(skin);

            var itexture = McAssets.Texture("item/bow");
            bowSkin = new Material(skin) { name = "MineCompanyBow" };
            bowSkin.SetTexture("_BaseColorMap", itexture);
            bowSkin.SetTexture("_MainTex", itexture);
            McAssets.Cutout(bowSkin);

            bowMesh = ItemMesh.Build(itexture, Plugin.BlockSize / 16f * 0.9f);
        }

        // The prefab from Init only has an empty MeshFilter on the bow, so each instance fills it
        // here.
        Bow.GetComponent<MeshFilter>().sharedMesh = bowMesh;
        // Everything shares the skin sheet except the bow, which uses its own item texture.
        foreach (var r in GetComponentsInChildren<MeshRenderer>())
            r.sharedMaterial = r.transform == Bow ? bowSkin : skin;

        // Borrow the mixer group of the first vanilla enemy that has one.
        var mixer = StartOfRound.Instance.levels.SelectMany(l => l.Enemies)
            .Select(e => e.enemyType?.enemyPrefab?.GetComponent<EnemyAI>())
            .FirstOrDefault(e => e != null && e.creatureSFX != null && e.creatureSFX.outputAudioMixerGroup != null)
            ?.creatureSFX.outputAudioMixerGroup;
        // If no level enemy has a mixer group, mixer is null and both sources get a null group.
        foreach (var source in new[] { creatureSFX, creatureVoice })
            source.outputAudioMixerGroup = mixer;

        lastPos = transform.position;
        // The first idle sound comes 2 to 8 seconds after spawn. Later ones are scheduled in
        // Update.
        nextSay = Time.time + Random.Range(2f, 8f);
    }

    #region Target selection

    public override void DoAIInterval()
    {
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead) return;
        // Sunlight is checked before targeting, so a skeleton burns whether or not it has a
        // target.
        Burn();

        var (target, aimAt) = PickTarget();
        if (target == null)
        {
            // With no target it walks at 2.5 and searches outward from where it stands.
            if (currentBehaviourStateIndex != Roam) SwitchToBehaviourState(Roam);
            agent.updateRotation = true;
            agent.speed = 2.5f;
            movingTowardsTargetPlayer = false;
            if (!currentSearch.inProgress) StartSearch(transform.position);
            base.DoAIInterval();
            return;
        }

        if (currentBehaviourStateIndex != Fight) SwitchToBehaviourState(Fight);
        if (currentSearch.inProgress) StopSearch(currentSearch);
        movingTowardsTargetPlayer = false;
        // Agent rotation is turned off so the manual facing in Update is not overridden while it
        // moves sideways or backward.
        agent.updateRotation = false;

        var dist = Vector3.Distance(transform.position, target.position);
        var sees = Sees(aimAt);
        // Three movement bands. At 3 m it flees, at 10 m with a clear line it strafes, and at 20
        // m, or with the line blocked, it chases.
        if (dist < NearRange)
        {
            // Too close to shoot: back off at a run.
            agent.speed = 4.5f;
            // The point is 9 m directly away from the target, snapped to the navmesh within 4 m.
            var away = transform.position + (transform.position - target.position).normalized * 9f;
            SetDestinationToPosition(RoundManager.Instance.GetNavMeshPosition(away, default, 4f));
        }
        else if (dist > FarRange || !sees)
        {
            agent.speed = 3.5f;
            SetDestinationToPosition(target.position);
        }
        else
        {
            // The strafe direction flips every 1.5 to 3.5 seconds. The new point is 3 m to its
            // current right or left.
            if (Time.time > nextStrafe) { nextStrafe = Time.time + Random.Range(1.5f, 3.5f); strafe = -strafe; }
            agent.speed = 2f;
            var side = transform.position + transform.right * strafe * 3f;
            SetDestinationToPosition(RoundManager.Instance.GetNavMeshPosition(side, default, 2f));
        }

        // Shooting does not depend on the movement band, so it can fire while backing off or
        // strafing.
        if (sees && dist < SightRange && Time.time > nextShot)
        {
            nextShot = Time.time + ShotEvery + Random.Range(-0.3f, 0.4f);
            Shoot(target, aimAt);
        }
        base.DoAIInterval();
    }

    // A feud target comes first, whether or not it is seen. Otherwise the nearest player in line of sight (or the
    // current target if it was seen in the last few seconds), aimed at the chest.
    (Transform, Vector3) PickTarget()
    {
        var avenger = Feuds.TargetOf(this);
        // The feud target is aimed at one unit above its transform position rather than at a chest
        // point.
        if (avenger != null) return (avenger.transform, avenger.transform.position + Vector3.up);

        PlayerControllerB best = null;
        // Starting bestDist at SightRange means a player 25 m or farther away is never picked.
        var bestDist = SightRange;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (!PlayerIsTargetable(player, cannotBeInShip: false, overrideInsideFactoryCheck: false, overrideRoamingInProgress: true)) continue;
            var dist = Vector3.Distance(player.transform.position, transform.position);
            if (dist >= bestDist) continue;
            // A player who is not visible is kept only if it is the current target seen under 8
            // seconds ago. At 9 seconds unseen it is dropped.
            if (!Sees(Chest(player)) && !(player == targetPlayer && Time.time - lastSeen < 8f)) continue;
            bestDist = dist;
            best = player;
        }

        // Clearing targetPlayer here also stops Update from facing a stale target.
        if (best == null) { targetPlayer = null; return (null, default); }
        // lastSeen only advances on a real sighting, so the 8-second grace counts from the last
        // time the chest was visible.
        if (Sees(Chest(best))) lastSeen = Time.time;
        targetPlayer = best;
        return (best.transform, Chest(best));
    }

    /// <summary>
    /// 0.45 below the player's camera, taken as the chest.
    /// </summary>
    static Vector3 Chest(PlayerControllerB p) => p.gameplayCamera.transform.position - Vector3.up * 0.45f;

    /// <summary>
    /// Visible means nothing in the room, collider or default masks lies between the eye and the
    /// point. Trigger colliders are ignored.
    /// </summary>
    bool Sees(Vector3 at) =>
        !Physics.Linecast(eye.position, at, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);

    #endregion

    #region Per-frame: facing and sounds

    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;

        // Keep facing the target while fighting.
        if (IsOwner && currentBehaviourStateIndex == Fight)
        {
            // Like PickTarget, it prefers the feud target over targetPlayer.
            var target = Feuds.TargetOf(this)?.transform ?? targetPlayer?.transform;
            if (target != null)
            {
                var flat = target.position - transform.position; flat.y = 0f;
                // When the target is almost straight above or below it skips turning, which avoids
                // a zero-length LookRotation. Otherwise it turns at up to 360 degrees a second.
                if (flat.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), 360f * Time.deltaTime);
            }
        }

        if (Time.time > nextSay)
        {
            nextSay = Time.time + Random.Range(4f, 10f);
            // The integer Random.Range excludes its upper bound, so this picks say1 to say3.
            var clip = McSounds.Get("mob/skeleton/say" + Random.Range(1, 4));
            if (clip != null) creatureVoice.PlayOneShot(clip);
        }
        Animate();
    }

    #endregion

    #region Shooting

    void Shoot(Transform target, Vector3 aimAt)
    {
        // The target's movement since the last shot gives a cheap lead.
        var estV = aimLast == target ? (target.position - aimLastPos) / Mathf.Max(Time.time - aimLastTime, 0.5f) : Vector3.zero;
        aimLast = target; aimLastPos = target.position; aimLastTime = Time.time;

        var from = Bow.position + transform.forward * 0.3f;
        // Flight time at constant speed. A 12 m shot gives t = 0.5 s.
        var t = Vector3.Distance(from, aimAt) / ArrowSpeed;
        // It leads by half the clamped velocity (at most 6 m/s) times t. It also raises the aim by
        // 0.5·Arrow.Gravity·t², so with t = 0.5 that is 0.125·Gravity.
        var lead = aimAt + Vector3.ClampMagnitude(estV, 6f) * t * 0.5f + Vector3.up * (0.5f * Arrow.Gravity * t * t);
        // Random spread of up to ±2 degrees in pitch and ±2.5 degrees in yaw.
        var dir = (Quaternion.Euler(Random.Range(-2f, 2f), Random.Range(-2.5f, 2.5f), 0f) * (lead - from).normalized);
        Arrow.Fire(this, from, dir * ArrowSpeed);
    }

    #endregion

    #region Sunlight

    internal static bool NoBurn;
    /// <summary>
    /// burning is -1 when not in light, otherwise the time the current exposure began.
    /// </summary>
    float burning = -1f, nextBurnHurt;

    void Burn()
    {
        var clock = TimeOfDay.Instance;
        // Light needs all of these: outside, not in the nether, a clock present, no eclipse, a
        // time before HerobrineDarkFrom, and nothing above within 80 units of a ray cast from 2
        // units over its feet.
        var lit = !NoBurn && isOutside && !Nether.NetherLevel.IsNether && clock != null
                  && clock.currentLevelWeather != LevelWeatherType.Eclipsed
                  && clock.normalizedTimeOfDay < Plugin.HerobrineDarkFrom
                  && !Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.up, 80f,
                                  StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        // Any gap in exposure resets the timer, so the five-second countdown starts over.
        if (!lit) { burning = -1f; return; }
        if (burning < 0f) { burning = Time.time; Plugin.Log.LogInfo($"Skeleton {NetworkObjectId}: burning in the daylight"); }
        // A zero-force hit each second plays hit effects but takes no HP, because HitEnemy
        // subtracts the force.
        if (Time.time > nextBurnHurt) { nextBurnHurt = Time.time + 1f; HitEnemyOnLocalClient(0, Vector3.up, null, true); }
        // Death comes only after more than 5 seconds of unbroken light.
        if (Time.time - burning > 5f) KillEnemyOnOwnerClient();
    }

    #endregion

    #region Animation

    void Animate()
    {
        // Velocity comes from the transform's movement, so the walk cycle reads only the position
        // and not the agent.
        var velocity = (transform.position - lastPos) / Mathf.Max(Time.deltaTime, 0.001f);
        lastPos = transform.position;
        var speed = Mathf.Min(new Vector2(velocity.x, velocity.z).magnitude, 8f);
        legPhase += Time.deltaTime * speed * 2.6f;
        var swing = Mathf.Sin(legPhase);
        // The swing grows linearly to its full 40 degrees at 2 m/s. At 1 m/s it reaches 20
        // degrees.
        var angle = swing * 40f * Mathf.Clamp01(speed / 2f);
        LegR.localRotation = Quaternion.Euler(angle, 0f, 0f);
        LegL.localRotation = Quaternion.Euler(-angle, 0f, 0f);

        if (currentBehaviourStateIndex == Fight)
        {
            // While fighting, both arms are held straight forward, the pose for drawing the bow.
            ArmL.localRotation = Quaternion.Euler(-90f, 10f, 0f);
            ArmR.localRotation = Quaternion.Euler(-90f, -25f, 0f);
        }
        else
        {
            ArmR.localRotation = Quaternion.Euler(-angle * 0.6f, 0f, 0f);
            ArmL.localRotation = Quaternion.Euler(angle * 0.6f, 0f, 0f);
        }

        // A footstep plays each time the swing changes sign, twice per cycle, and only above 0.5
        // m/s.
        if (speed > 0.5f && Mathf.Sign(swing) != lastStepSign)
        {
            lastStepSign = Mathf.Sign(swing);
            var step = McSounds.Get("mob/skeleton/step" + Random.Range(1, 5));
            if (step != null) creatureSFX.PlayOneShot(step, 0.5f);
        }
    }

    #endregion

    #region Hurt / death

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead) return;
        // Once HP reaches zero only the owner kills it. The zero-force sunlight hits play the hurt
        // sound without lowering HP.
        enemyHP -= force;
        var hurt = McSounds.Get("mob/skeleton/hurt" + Random.Range(1, 5));
        if (hurt != null) creatureVoice.PlayOneShot(hurt);
        if (enemyHP <= 0 && IsOwner) KillEnemyOnOwnerClient();
    }

    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        // With destroy set it skips the death sound and the tipped-over pose.
        if (destroy) return;
        var death = McSounds.Get("mob/skeleton/death");
        if (death != null) creatureVoice.PlayOneShot(death);
        // Rolls the whole body 90 degrees so it lies on its side.
        if (Model != null) Model.localRotation = Quaternion.Euler(0f, 0f, 90f);
    }

    #endregion

    #region IVisibleThreat

    /// <summary>
    /// Reports itself as a ForestGiant threat. Its level is 6 while fighting and 4 otherwise, and
    /// its velocity is only non-zero on the owner.
    /// </summary>
    ThreatType IVisibleThreat.type => ThreatType.ForestGiant;
    int IVisibleThreat.GetThreatLevel(Vector3 seenByPosition) => currentBehaviourStateIndex == Fight ? 6 : 4;
    int IVisibleThreat.GetInterestLevel() => 0;
    Transform IVisibleThreat.GetThreatLookTransform() => eye;
    Transform IVisibleThreat.GetThreatTransform() => transform;
    Vector3 IVisibleThreat.GetThreatVelocity() => IsOwner ? agent.velocity : Vector3.zero;
    float IVisibleThreat.GetVisibility() => isEnemyDead ? 0f : 1f;
    int IVisibleThreat.SendSpecialBehaviour(int id) => 0;
    GrabbableObject IVisibleThreat.GetHeldObject() => null;
    bool IVisibleThreat.IsThreatDead() => isEnemyDead;

    #endregion

    #region Mesh and setup

    /// <summary>
    /// Must run once, before any spawn, because it builds the prefab and registers Type. Sizes are
    /// in px, one sixteenth of Plugin.BlockSize.
    /// </summary>
    internal static void Init()
    {
        McSounds.Load("mob/skeleton/say1", "mob/skeleton/say2", "mob/skeleton/say3",
            "mob/skeleton/hurt1", "mob/skeleton/hurt2", "mob/skeleton/hurt3", "mob/skeleton/hurt4",
            "mob/skeleton/death",
            "mob/skeleton/step1", "mob/skeleton/step2", "mob/skeleton/step3", "mob/skeleton/step4",
            "random/bow", "random/bowhit1", "random/bowhit2", "random/bowhit3", "random/bowhit4");
        Arrow.Init();
        var go = NetworkPrefabs.CreateNetworkPrefab("MineCompany_Skeleton");
        var px = Plugin.BlockSize / 16f;

        var agent = go.AddComponent<NavMeshAgent>();
        agent.radius = 0.35f;
        agent.height = 32f * px;
        agent.speed = 2.5f;
        agent.acceleration = 14f;
        agent.angularSpeed = 540f;
        agent.stoppingDistance = 0.3f;
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;

        var ai = go.AddComponent<SkeletonAI>();

        // All parts hang under one "Model" so the whole body turns as one when it dies.
        var model = new GameObject("Model").transform;
        model.SetParent(go.transform, false);

        // Each limb is a 2×2×12 box ending `top` px above its pivot. A leg pivoted at 12 with top
        // 0 spans 0 to 12, and an arm pivoted at 22 with top 2 spans 12 to 24.
        Transform Limb(string name, int u, int v, Vector3 at, float top)
        {
            var m = new CreeperMesh(px, 32);
            m.Box(new Vector3(-1, top - 12, -1), new Vector3(2, 12, 2), u, v);
            return CreeperAI.Part(model, name, m.Mesh("SkeletonLimb"), at * px);
        }

        var body = new CreeperMesh(px, 32);
        body.Box(new Vector3(-4, 24, -4), new Vector3(8, 8, 8), 0, 0);       // head
        body.Box(new Vector3(-4, 12, -2), new Vector3(8, 12, 4), 16, 16);    // torso
        CreeperAI.Part(model, "Body", body.Mesh("SkeletonBody"), Vector3.zero);

        ai.LegR = Limb("LegR", 0, 16, new Vector3(2, 12, 0), 0);
        ai.LegL = Limb("LegL", 0, 16, new Vector3(-2, 12, 0), 0);
        ai.ArmR = Limb("ArmR", 40, 16, new Vector3(5, 22, 0), 2);
        ai.ArmL = Limb("ArmL", 40, 16, new Vector3(-5, 22, 0), 2);

        // The bow is held in the left hand.
        var bow = new GameObject("Bow");
        bow.transform.SetParent(ai.ArmL, false);
        // Places the bow 10.5 px down the arm, just past the arm's lower end at -10.
        bow.transform.localPosition = new Vector3(0, -10.5f, 0) * px;
        bow.transform.localRotation = Quaternion.LookRotation(Vector3.forward, Vector3.down) * Quaternion.Inverse(Quaternion.LookRotation(new Vector3(1, 1, 0).normalized, new Vector3(-1, 1, 0).normalized));
        bow.AddComponent<MeshFilter>(); bow.AddComponent<MeshRenderer>();
        ai.Bow = bow.transform;

        ai.Model = model;

        var eye = new GameObject("Eye").transform;
        eye.SetParent(go.transform, false);
        // The eye sits 28 px up, inside the head box spanning 24 to 32, and 4 px forward at its
        // front face. Sees casts its rays from here.
        eye.localPosition = new Vector3(0, 28 * px, 4 * px);
        ai.eye = eye;

        var collider = new GameObject("Collision") { layer = 19, tag = "Enemy" };
        collider.transform.SetParent(go.transform, false);
        // A trigger box 9×32×6 px around the body. The kinematic rigidbody lets it report trigger
        // contacts without physics moving it.
        var box = collider.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0, 16 * px, 0);
        box.size = new Vector3(9 * px, 32 * px, 6 * px);
        var rb = collider.AddComponent<Rigidbody>();
        rb.isKinematic = true; rb.useGravity = false;
        collider.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        // Other code that finds this collider can read the skeleton as a threat through
        // SkeletonThreat.
        collider.AddComponent<SkeletonThreat>().Skeleton = ai;

        var node = new GameObject("ScanNode") { layer = 22 };
        node.transform.SetParent(go.transform, false);
        node.transform.localPosition = new Vector3(0, 16 * px, 0);
        var ncol = node.AddComponent<BoxCollider>();
        ncol.isTrigger = true;
        ncol.size = Vector3.one;
        var props = node.AddComponent<ScanNodeProperties>();
        props.headerText = "Skeleton";
        props.subText = "Keep moving";
        props.nodeType = 1;
        props.maxRange = 40;
        props.minRange = 1;
        props.requiresLineOfSight = true;
        props.creatureScanID = -1;

        ai.creatureSFX = CreeperAI.Audio(go, 15f);
        ai.creatureVoice = CreeperAI.Audio(go, 25f);
        // The name order gives Roam index 0 and Fight index 1, matching the constants.
        ai.enemyBehaviourStates = new[] { "Roam", "Fight" }
            .Select(n => new EnemyBehaviourState { name = n, parameterString = "" }).ToArray();
        ai.enemyHP = Plugin.SkeletonHP;
        ai.AIIntervalTime = 0.2f;
        ai.syncMovementSpeed = 0.15f;
        ai.updatePositionThreshold = 0.3f;
        ai.exitVentAnimationTime = 0.5f;

        Type = ScriptableObject.CreateInstance<EnemyType>();
        Type.name = "MineCompanySkeleton";
        Type.enemyName = "Skeleton";
        Type.enemyPrefab = go;
        // A flat curve, so spawn weight does not change with time of day.
        Type.probabilityCurve = AnimationCurve.Linear(0, 1, 1, 1);
        Type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
        Type.MaxCount = 3;
        Type.PowerLevel = 1f;
        Type.canDie = true;
        Type.stunTimeMultiplier = 1f;
        Type.doorSpeedMultiplier = 1f;
        Type.SizeLimit = NavSizeLimit.NoLimit;
        ai.enemyType = Type;
        // Inside and outside spawning are registered separately, each only when its rarity is
        // above zero.
        if (Plugin.SkeletonRarity > 0)
            Enemies.RegisterEnemy(Type, Plugin.SkeletonRarity, Levels.LevelTypes.All, Enemies.SpawnType.Default, null, null);
        if (Plugin.SkeletonOutsideRarity > 0)
            Enemies.RegisterEnemy(Type, Plugin.SkeletonOutsideRarity, Levels.LevelTypes.All, Enemies.SpawnType.Outside, null, null);

        Plugin.Log.Log(BepInEx.Logging.LogLevel.Info,
            $"Registered the skeleton (rarity {Plugin.SkeletonRarity} inside, {Plugin.SkeletonOutsideRarity} outside)");
    }

    #endregion
}

// Exposes the skeleton's threat interface on its collision object.
public class SkeletonThreat : MonoBehaviour, IVisibleThreat
{
    public SkeletonAI Skeleton;
    /// <summary>
    /// Casts to the interface because SkeletonAI implements its threat members explicitly. Every
    /// member below forwards through it.
    /// </summary>
    IVisibleThreat T => Skeleton;
    public ThreatType type => T.type;
    public int GetThreatLevel(Vector3 seenByPosition) => T.GetThreatLevel(seenByPosition);
    public int GetInterestLevel() => T.GetInterestLevel();
    public Transform GetThreatLookTransform() => T.GetThreatLookTransform();
    public Transform GetThreatTransform() => T.GetThreatTransform();
    public Vector3 GetThreatVelocity() => T.GetThreatVelocity();
    public float GetVisibility() => T.GetVisibility();
    public int SendSpecialBehaviour(int id) => T.SendSpecialBehaviour(id);
    public GrabbableObject GetHeldObject() => T.GetHeldObject();
    public bool IsThreatDead() => T.IsThreatDead();
}
