using GameNetcodeStuff;
using LethalLib.Modules;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace MineCompany.Mobs
{
    // The Minecraft zombie: wander, notice you by touch or sight, close in, touch, repeat, and call
    // its own kind nearby to join. When you go through a building's door it walks to a door on its
    // own side and comes out at the other end.
    public class ZombieAI : EnemyAI
    {
        public const int Idle = 0, Chase = 1, Warn = 2;
        public const float WarnTime = 1.0f;
        public const float WanderSpeed = 2.0f, ChaseSpeed = 4.6f;
        public const float SightRange = 7, TouchRange = 2.5f, DoorReach = 1.6f;

        private float lastHit, nextSay, legPhase, lastStepSign;
        private float warnUntil;                  // the warning runs out and turns into an attack
        private int shownState;                   // behaviour state the sounds last reacted to
        private PlayerControllerB warned;         // the one it turns and faces while it decides
        public Transform Model, ArmR, ArmL, LegR, LegL;
        private Vector3 lastPos;
        private static readonly Dictionary<string, Material> skins = new Dictionary<string, Material>();

        // ---- Subclass seams ----

        protected virtual bool Neutral => false; // Zombified Piglin: ignores you until provoked
        protected virtual string SkinTexture => "entity/zombie/zombie";
        protected virtual int Damage => Plugin.ZombieDamage;
        protected virtual float CallRange => 20f;
        public static EnemyType Type;
        protected virtual int Followers => Random.Range(1, 6);
        protected virtual string IdleSound => "mob/zombie/say" + Random.Range(1, 4);
        protected virtual string ChaseSound => IdleSound;
        protected virtual string HurtSound => "mob/zombie/hurt" + Random.Range(1, 3);
        protected virtual string DeathSound => "mob/zombie/death";

        // The thing that angered it, if anything: who it now goes for while on the spot, and why keep
        // going. Both null and false for the normal mob, which only ever notices you by touch or sight.
        protected virtual PlayerControllerB Provoked() => null;
        protected virtual bool StillProvoked(PlayerControllerB p) => false;
        protected virtual float Sight => SightRange;
        protected virtual float Touch => TouchRange;
        protected virtual bool CustomAI() => false;        // true if the subclass took over this tick
        protected virtual void OnHitPlayer(PlayerControllerB p) { }
        protected virtual bool Cutout => false;

        public override void Awake()
        {
            // The prefab built at runtime is hidden; its clones must not keep that flag.
            gameObject.hideFlags = HideFlags.None;
            base.Awake();
        }

        public override void Start()
        {
            base.Start();
            // Below a height of -80 it counts as inside the building. The same test runs on
            // clients in Update, so both sides agree on which AI node set and which doors apply.
            isOutside = transform.position.y > -80f;   // open air is above the dungeon's AI node floor
            allAINodes = isOutside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
            // One material per skin texture path, shared by every mob that uses it and kept in a
            // static dictionary, so a new spawn does not create another material.
            if (!skins.TryGetValue(SkinTexture, out var skin))
            {
                var tex = McAssets.Texture(SkinTexture);
                skins[SkinTexture] = skin = new Material(Crafting.BlockMaterial()) { name = "MineCompany " + SkinTexture };
                // The texture is set under both property names, so it shows under either shader
                // convention the block material may use.
                skin.SetTexture("_BaseColorMap", tex); skin.SetTexture("_MainTex", tex);
                if (Cutout) McAssets.Cutout(skin, true);
            }
            foreach (var r in GetComponentsInChildren<MeshRenderer>())
                r.sharedMaterial = skin;
            Dress();

            // The first enemy prefab in any level with an SFX mixer group lends it to both
            // sources. If none has one, the group stays null.
            var group = StartOfRound.Instance.levels.SelectMany(l => l.Enemies)
                .Select(e => e.enemyType?.enemyPrefab?.GetComponent<EnemyAI>())
                .FirstOrDefault(e => e != null && e.creatureSFX != null && e.creatureSFX.outputAudioMixerGroup != null)
                ?.creatureSFX.outputAudioMixerGroup;
            foreach (var src in new[] { creatureSFX, creatureVoice })
                src.outputAudioMixerGroup = group;

            lastPos = transform.position;
            nextSay = Time.time + Random.Range(2f, 8f);
            agent.speed = WanderSpeed;                 // a zombie walks about until it spots you
            // Only the server spawns followers, so each zombie brings one group and not one per
            // client.
            if (IsServer) Groups.SpawnFollowers(this, Followers);
        }

        public override void DoAIInterval()
        {
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead) return;
            // A feud takes priority over every state this tick, and it runs at chase speed. The
            // base interval still runs so movement keeps syncing.
            if (Feuds.Fight(this, DoorReach, 1f)) { agent.speed = ChaseSpeed; base.DoAIInterval(); return; }
            // A subclass that handles the tick itself skips the state machine, but
            // base.DoAIInterval still runs.
            if (CustomAI()) { base.DoAIInterval(); return; }

            switch (currentBehaviourStateIndex)
            {
                case Idle:
                    agent.speed = WanderSpeed;
                    var seen = Noticed();
                    if (seen != null) Aggro(seen);                // by touch or sight
                    else if (Provoked() is PlayerControllerB p)   // a slain piglin's kin are already mad
                    {
                        warned = p;
                        warnUntil = Time.time + WarnTime;
                        // It stands still while warning. The search stops and the destination is
                        // set to its own spot, so Update's turn to face the target is what the
                        // player sees.
                        if (currentSearch.inProgress) StopSearch(currentSearch);
                        movingTowardsTargetPlayer = false;
                        SetDestinationToPosition(transform.position);
                        SwitchToBehaviourState(Warn);
                        Plugin.Log.LogInfo($"{enemyType.enemyName} {NetworkObjectId}: warning {p.playerUsername}");
                    }
                    else
                    {
                        movingTowardsTargetPlayer = false;
                        if (!currentSearch.inProgress) StartSearch(transform.position);
                    }
                    break;
                case Warn:
                    // The warning: it stops, turns towards its target, and a moment later it goes for
                    // them. Step away before it runs out and it calms down and goes back to wandering.
                    if (warned == null || !PlayerIsTargetable(warned) || !StillProvoked(warned))
                    {
                        Plugin.Log.LogInfo($"{enemyType.enemyName} {NetworkObjectId}: calmed down");
                        warned = null;
                        SwitchToBehaviourState(Idle);
                    }
                    else if (Time.time > warnUntil) Aggro(warned);
                    break;
                case Chase:
                    agent.speed = ChaseSpeed;
                    // This acceleration stays set after the chase ends. Idle only resets the
                    // speed.
                    agent.acceleration = 20f;                    // Minecraft mobs accelerate at once
                    if (targetPlayer == null || targetPlayer.isPlayerDead || !targetPlayer.isPlayerControlled)
                    {
                        targetPlayer = null;
                        movingTowardsTargetPlayer = false;
                        // The chosen door is cleared here, so a later chase picks a new door from
                        // scratch.
                        door = null;
                        SwitchToBehaviourState(Idle);
                    }
                    else
                    {
                        if (currentSearch.inProgress) StopSearch(currentSearch);
                        // The target is on the other side of the building wall from this zombie,
                        // since isInsideFactory being equal to isOutside means they differ. It
                        // heads for a door instead of pathing directly.
                        if (targetPlayer.isInsideFactory == isOutside)
                            FollowThroughDoor();
                        else
                        {
                            door = null;   // back with them, nowhere left to go through
                            SetMovingTowardsTargetPlayer(targetPlayer);
                        }
                    }
                    break;
            }
            base.DoAIInterval();
        }

        // Touch first, then sight (not through walls).
        protected PlayerControllerB Noticed()
        {
            if (Neutral) return null;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                // Players in the ship still count as targetable here.
                if (!PlayerIsTargetable(p, cannotBeInShip: false)) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                // Touch needs no line of sight. The first player in list order within range wins,
                // not the nearest one.
                if (d < Touch) return p;
                // Sight is checked from the eye to the player's camera, and any room or default
                // collider in between blocks it.
                if (d < Sight && !Physics.Linecast(eye.position, p.gameplayCamera.transform.position,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return p;
            }
            return null;
        }
        internal void Aggro(PlayerControllerB p)
        {
            // Aggro is also called on other zombies, so a dead one or a null player stops here.
            if (isEnemyDead || p == null) return;
            // When it is already chasing, it keeps its current target. It still calls others.
            if (currentBehaviourStateIndex != Chase)
            {
                if (currentSearch.inProgress) StopSearch(currentSearch);
                SetMovingTowardsTargetPlayer(p);
                SwitchToBehaviourState(Chase);
                Plugin.Log.LogInfo($"Zombie {NetworkObjectId}: after {p.playerUsername}");
            }
            // ...and it calls out: every one of its kind still wandering in range joins the chase.
            foreach (var z in FindObjectsOfType<ZombieAI>())
                if (z != this && z.GetType() == GetType() && !z.isEnemyDead && z.currentBehaviourStateIndex == Idle
                    && z.isOutside == isOutside && Vector3.Distance(z.transform.position, transform.position) < CallRange)
                    z.Aggro(p);
        }

        // You went through a door, so it does: it walks to the door on its own side that makes the
        // shortest way to you, and once that door is in reach it comes out at the other end.
        private EntranceTeleport door;
        private void FollowThroughDoor()
        {
            // A door cached on the wrong side, for example after a warp, is chosen again.
            if (door == null || door.isEntranceToBuilding != isOutside)
            {
                var target = targetPlayer.transform.position;
                // The score is the walk to this side's entrance plus the straight-line distance
                // from the far end to the player. For example, 10 m to a door whose exit is 5 m
                // from the player scores 15, which beats 4 m plus 20 m.
                door = FindObjectsOfType<EntranceTeleport>()
                    .Where(e => e.isEntranceToBuilding == isOutside && e.entrancePoint != null
                        && (e.exitScript != null || e.FindExitPoint()))
                    .OrderBy(e => Vector3.Distance(transform.position, e.entrancePoint.position)
                        + Vector3.Distance(e.exitScript.entrancePoint.position, target))
                    .FirstOrDefault();
                // With no usable door it simply paths at the player.
                if (door == null) { SetMovingTowardsTargetPlayer(targetPlayer); return; }
            }
            movingTowardsTargetPlayer = false;
            var doorPoint = door.entrancePoint.position;
            SetDestinationToPosition(doorPoint);
            // It passes through once it is within DoorReach + 1, which is 2.6 m of the entrance
            // point.
            if (Vector3.Distance(transform.position, doorPoint) > DoorReach + 1)
                return;   // not there yet
            // The arrival point is snapped to the navmesh within 3 m, so the warp lands on
            // walkable ground.
            var arrival = RoundManager.Instance.GetNavMeshPosition(door.exitScript.entrancePoint.position, default, 3f);
            agent.Warp(arrival);
            // The side flips after the warp so that isOutside matches the new position.
            SetEnemyOutside(!isOutside);
            door.timeAtLastUse = Time.time;
            Plugin.Log.LogInfo($"Zombie {NetworkObjectId}: through entrance {door.entranceId}, now {(isOutside ? "outside" : "inside")}");
            door = null;
            // Clients are told at once, since the warp is a jump the normal interpolation would
            // smooth or trip over.
            SyncPositionToClients();
        }

        // ---- Walk, swing, be heard ----

        public override void Update()
        {
            // A client that has drifted far from the server's position snaps to it.
            if (!IsOwner && serverPosition != Vector3.zero && Vector3.Distance(transform.position, serverPosition) > 20f)
            {
                transform.position = serverPosition;
                // lastPos moves as well, so the jump does not read as a huge velocity in Animate.
                lastPos = serverPosition;
            }
            base.Update();
            // On a client, which side it is on follows its height.
            if (!IsOwner) isOutside = transform.position.y > -80f;
            if (isEnemyDead) return;

            // Minecraft announces what is coming: the angry sound when the warning starts, and the
            // next call waits a while so it does not buzz over the top of it.
            if (currentBehaviourStateIndex != shownState)
            {
                if (currentBehaviourStateIndex == Warn)
                {
                    var yell = McSounds.Get(ChaseSound);
                    if (yell != null) { creatureVoice.PlayOneShot(yell); WalkieTalkie.TransmitOneShotAudio(creatureVoice, yell, 1f); }
                    // Pushing the next idle call 3 s ahead keeps it from playing over the angry
                    // sound.
                    nextSay = Time.time + 3f;
                }
                // Sounds react only to state changes. Staying in a state does not replay the yell.
                shownState = currentBehaviourStateIndex;
            }
            // While it is making up its mind it faces its target, which is what the player reads.
            if (IsOwner && currentBehaviourStateIndex == Warn && warned != null)
            {
                var to = warned.transform.position - transform.position;
                to.y = 0;
                // When the target is almost straight above or below, the flattened direction is
                // near zero, and LookRotation would be unstable.
                if (to.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation,
                        Quaternion.LookRotation(to), 400 * Time.deltaTime);
            }
            if (Time.time > nextSay)
            {
                nextSay = Time.time + Random.Range(4f, 10f);
                var clip = McSounds.Get(currentBehaviourStateIndex == Chase ? ChaseSound : IdleSound);
                if (clip != null) { creatureVoice.PlayOneShot(clip); WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip); }
            }
            Animate();
        }

        // Minecraft's walk cycle: the legs swing forward and back with the stride, the arms are
        // posed by Arms. The footsteps ride the same swing, a new one per foot.
        private void Animate()
        {
            // Velocity comes from frame movement, so it works on clients too. The divisor is
            // floored so that a zero deltaTime cannot divide by zero.
            var velocity = (transform.position - lastPos) / Mathf.Max(Time.deltaTime, 0.001f);    // always world
            lastPos = transform.position;
            // The speed is capped at 8 so fast warps or snaps cannot spin the legs.
            float flat = Mathf.Min(new Vector2(velocity.x, velocity.z).magnitude, 8f);
            legPhase += Time.deltaTime * flat * 2.4f;   // one Minecraft stride per step, not a sprint
            float swing = Mathf.Sin(legPhase);
            // The swing is full at 2 m/s and above. At 1 m/s the legs reach 20° instead of 40°.
            float amount = swing * 40f * Mathf.Clamp01(flat / 2f);
            LegR.localRotation = Quaternion.Euler(amount, 0, 0);
            LegL.localRotation = Quaternion.Euler(-amount, 0, 0);
            Arms(amount);
            // A step each time a foot swings through the middle of its stride.
            if (flat > 0.5f && Mathf.Sign(swing) != lastStepSign)
            {
                lastStepSign = Mathf.Sign(swing);
                var step = McSounds.Get("mob/zombie/step" + Random.Range(1, 6));
                if (step != null) creatureSFX.PlayOneShot(step, 0.6f);
            }
        }
        protected virtual void Arms(float legSwing)
        {
            // The wobble runs at 1.6 rad/s, about a 4 s period, of ±4°.
            float wobble = Mathf.Sin(Time.time * 1.6f) * 4f;
            ArmR.localRotation = Quaternion.Euler(-90f + wobble, 0, 0);
            ArmL.localRotation = Quaternion.Euler(-90f - wobble, 0, 0);
        }

        // A variant dresses itself here.
        protected virtual void Dress() { }
        // A living player only: a corpse left in the room must not get hit.
        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            var player = MeetsStandardPlayerCollisionConditions(other, false, true);
            // There is a 1 s cooldown between hits, shared by all players.
            if (player == null || Time.time - lastHit < 1f) return;
            // The neutral piglin's touch is no threat at all until you have provoked it.
            if (Neutral && currentBehaviourStateIndex != Chase) return;
            lastHit = Time.time;
            player.DamagePlayer(Damage, hasDamageSFX: true, callRPC: true, causeOfDeath: CauseOfDeath.Mauling);
            OnHitPlayer(player);
        }

        // Every client takes the hit off its health and plays the hurt sound; the owner decides
        // whether it dies or goes after whoever hit it.
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null,
                                      bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            // HP is taken off by hand here after the base call, with force as the amount.
            if (isEnemyDead) return;

            enemyHP -= force;
            var hurt = McSounds.Get(HurtSound);
            if (hurt != null) creatureVoice.PlayOneShot(hurt);

            // Only the owner kills it or retargets, so the death and the chase are decided once.
            if (!IsOwner) return;
            if (enemyHP <= 0)
            {
                // The owner kills it for everyone.
                KillEnemyOnOwnerClient();
            }
            else if (playerWhoHit != null) Aggro(playerWhoHit);
        }

        // It dies with Minecraft's death sound and falls over on its side.
        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            // When it is destroyed there is no body left to sound or tip over.
            if (destroy) return;
            var death = McSounds.Get(DeathSound);
            if (death != null) creatureVoice.PlayOneShot(death);
            // It falls by rolling the model 90° about Z.
            if (Model != null) Model.localRotation = Quaternion.Euler(0, 0, 90);
        }

        // ---- Definition and register ----

        internal static void Init()
        {
            McSounds.Load("mob/zombie/say1", "mob/zombie/say2", "mob/zombie/say3", "mob/zombie/hurt1", "mob/zombie/hurt2", "mob/zombie/death",
                          "mob/zombie/step1", "mob/zombie/step2", "mob/zombie/step3", "mob/zombie/step4", "mob/zombie/step5");

            // The head is an 8-unit cube from y 24 to 32, on a 64-pixel-wide texture.
            var head = new CreeperMesh(Plugin.BlockSize / 16f, 64);
            head.Box(new Vector3(-4, 24, -4), new Vector3(8, 8, 8), 0, 0);
            var z = Build<ZombieAI>("Zombie", head, "Never stops once it has you", Plugin.ZombieHP);
            // Both arms out in front at once, as a zombie carries itself.
            z.ArmR.localRotation = z.ArmL.localRotation = Quaternion.Euler(-90, 0, 0);
            Type = z.enemyType;
            // A rarity of 0 or less builds the type but never spawns it.
            if (Plugin.ZombieRarity > 0) Enemies.RegisterEnemy(Type, Plugin.ZombieRarity, Levels.LevelTypes.All, Enemies.SpawnType.Default);
            Plugin.Log.LogInfo($"Registered the zombie (rarity {Plugin.ZombieRarity})");
        }

        // The Minecraft humanoid rig, built from the creeper's mesh parts at 16 model units to a block.
        internal static T Build<T>(string name, CreeperMesh head, string scanText, int hp, bool skeleton = false) where T : ZombieAI
        {
            // The network prefab name has spaces removed, and it must be unique for each mob name.
            var prefab = NetworkPrefabs.CreateNetworkPrefab("MineCompany_" + name.Replace(" ", ""));
            float px = Plugin.BlockSize / 16f;
            var agent = prefab.AddComponent<NavMeshAgent>();
            agent.radius = 0.4f; agent.height = 32 * px; agent.speed = 2f; agent.acceleration = 12f;
            agent.angularSpeed = 540f; agent.stoppingDistance = 0.3f; agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            var ai = prefab.AddComponent<T>();

            var model = new GameObject("Model").transform;
            // A thin limb, 12 model units tall, built about its own joint so everything meets there.
            Transform Limb(string part, int u, Vector3 at, float top)
            {
                var limb = new CreeperMesh(px, 32);
                // The limb hangs 12 units down from its top, so the part's position is the joint
                // it rotates about.
                limb.Box(new Vector3(-1, top - 12, -1), new Vector3(2, 12, 2), u, 16);
                return CreeperAI.Part(model, part, limb.Mesh(name + "Limb"), at * px);
            }
            model.SetParent(prefab.transform, false);
            CreeperAI.Part(model, "Head", head.Mesh(name + "Head"), Vector3.zero);
            // The skeleton's texture is 64x32, the others' 64x64.
            var t = skeleton ? 32 : 64;
            var body = new CreeperMesh(px, t);
            body.Box(new Vector3(-4, 12, -2), new Vector3(8, 12, 4), 16, 16);
            CreeperAI.Part(model, "Body", body.Mesh(name + "Body"), Vector3.zero);
            if (skeleton)
            {
                ai.LegR = Limb("LegR", 0, new Vector3(2, 12, 0), 0); ai.LegL = Limb("LegL", 0, new Vector3(-2, 12, 0), 0);
                ai.ArmR = Limb("ArmR", 40, new Vector3(5, 22, 0), 2); ai.ArmL = Limb("ArmL", 40, new Vector3(-5, 22, 0), 2);
            }
            else
            {
                var leg = new CreeperMesh(px, t);
                // Legs run downward from the hip at y 12, so rotation swings them at the hip.
                leg.Box(new Vector3(-2, -12, -2), new Vector3(4, 12, 4), 0, 16);
                var legL = new CreeperMesh(px, t);
                legL.Box(new Vector3(-2, -12, -2), new Vector3(4, 12, 4), 16, 48);
                ai.LegR = CreeperAI.Part(model, "LegR", leg.Mesh(name + "Leg"), new Vector3(2, 12, 0) * px);
                ai.LegL = CreeperAI.Part(model, "LegL", legL.Mesh(name + "Leg"), new Vector3(-2, 12, 0) * px);
                // The right arm's texture is at 40/16, the left arm's at 32/48.
                var arm = new CreeperMesh(px, t);
                // Arms start 2 units above the shoulder pivot at y 22, so they swing at the
                // shoulder.
                arm.Box(new Vector3(0, -10, -2), new Vector3(4, 12, 4), 40, 16);
                var armL = new CreeperMesh(px, t);
                armL.Box(new Vector3(-4, -10, -2), new Vector3(4, 12, 4), 32, 48);
                ai.ArmR = CreeperAI.Part(model, "ArmR", arm.Mesh(name + "Arm"), new Vector3(4, 22, 0) * px);
                ai.ArmL = CreeperAI.Part(model, "ArmL", armL.Mesh(name + "Arm"), new Vector3(-4, 22, 0) * px);
            }
            ai.Model = model;

            var eye = new GameObject("Eye").transform;       // detection origin, eye height
            eye.SetParent(prefab.transform, false);
            eye.localPosition = new Vector3(0, 28 * px, 4 * px);
            ai.eye = eye;

            // Layer 19 with the Enemy tag is what the game's player and weapon checks look for,
            // and the trigger sends touches to the AI.
            var col = new GameObject("Collision") { layer = 19, tag = "Enemy" };   // what players and weapons touch
            col.transform.SetParent(prefab.transform, false);
            var box = col.AddComponent<BoxCollider>();
            box.isTrigger = true; box.center = new Vector3(0, 16 * px, 3 * px); box.size = new Vector3(10 * px, 32 * px, 14 * px);
            var body2 = col.AddComponent<Rigidbody>();
            body2.isKinematic = true; body2.useGravity = false;
            col.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

            // What the terminal's scan reveals, at the shoulders.
            var scan = new GameObject("ScanNode") { layer = 22 };
            scan.transform.SetParent(prefab.transform, false);
            scan.transform.localPosition = new Vector3(0, 16 * px, 0);
            var col2 = scan.AddComponent<BoxCollider>();
            col2.isTrigger = true; col2.size = Vector3.one;
            var node = scan.AddComponent<ScanNodeProperties>();
            node.headerText = name; node.subText = scanText; node.nodeType = 1;
            node.maxRange = 40; node.minRange = 1; node.requiresLineOfSight = true; node.creatureScanID = -1;

            ai.creatureSFX = CreeperAI.Audio(prefab, 15); ai.creatureVoice = CreeperAI.Audio(prefab, 25);
            // The order of these names must match Idle=0, Chase=1, Warn=2.
            ai.enemyBehaviourStates = new[] { "Idle", "Chase", "Warn" }
                .Select(n => new EnemyBehaviourState { name = n, parameterString = "" }).ToArray();
            ai.enemyHP = hp;
            ai.AIIntervalTime = 0.2f;
            ai.syncMovementSpeed = 0.15f;
            ai.updatePositionThreshold = 0.4f;
            ai.exitVentAnimationTime = 0.5f;
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = "MineCompany" + name.Replace(" ", ""); type.enemyName = name;
            type.enemyPrefab = prefab;
            type.probabilityCurve = AnimationCurve.Linear(0, 1, 1, 1);
            type.numberSpawnedFalloff = AnimationCurve.Constant(0, 1, 1);
            type.MaxCount = 2; type.PowerLevel = 1; type.canDie = true;
            type.stunTimeMultiplier = 1; type.doorSpeedMultiplier = 1;
            type.SizeLimit = NavSizeLimit.NoLimit;
            ai.enemyType = type;
            return ai;
        }
    }
}
