/*
 * Drives a hopping enemy in three sizes, and builds its prefabs and enemy types. Init loads the
 * sounds and calls Make once per size to fill Types, and only the largest size is registered to
 * spawn. Start sets up the shared materials and audio, and for the largest size it builds a
 * magma-block disguise and may send the cube off to hide. DoAIInterval picks the behaviour state
 * and path, and Update turns that state into hops: the owner gives the nav agent speed only during
 * a hop, while other clients infer hops from position changes. Damage passes from HitEnemy to
 * KillEnemy and Split, which spawns the next size down from Types.
 */
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace MineCompany.Mobs
{
    /// Magma cube of the Nether, in three sizes. They hop after players near, the big and middle sizes splitting into the next size down when they die, and big ones inside can start out hiding against a wall, showing as a block of magma until someone comes close.
    public class MagmaCubeAI : EnemyAI
    {
        /// <summary>
        /// Behaviour state indices, which must match the order of the names given to
        /// enemyBehaviourStates in Make. Dormant is the still, disguised state, and Hide is the
        /// walk to the hiding spot.
        /// </summary>
        public const int Wander = 0, Hunt = 1, Dormant = 2, Hide = 3;
        /// <summary>
        /// WakeRange is the base distance at which a player rouses a dormant or hiding cube, and
        /// DoAIInterval grows it by size. HideFor is how many seconds the cube may walk toward its
        /// spot before it settles wherever it is.
        /// </summary>
        public const float WakeRange = 3.5f, HideFor = 20f;
        /// <summary>
        /// Size is 0, 1 or 2, set per prefab in Make. It sets scale, hop time, speed, damage,
        /// sounds and whether Split spawns anything.
        /// </summary>
        public int Size;
        public Transform Model;
        /// <summary>
        /// nextHop, nextSay and hideUntil are Time.time deadlines. lastHit holds the time of the
        /// last contact damage, for the one-second cooldown.
        /// </summary>
        private float nextHop, lastHit, nextSay, hideUntil;
        private Vector3 hideAt;
        private GameObject disguise;
        private GameObject scan;
        /// <summary>
        /// Shared by every cube and built once by the first Start, so later instances reuse it.
        /// </summary>
        private static Material skin;
        private static Material magma;
        /// <summary>
        /// Time.time when the current hop began, or -1 while on the ground. Update uses it both to
        /// move and to animate.
        /// </summary>
        private float hopStart = -1f;
        private float landed = -1f;   // when the last hop ended, for the squash on landing
        /// <summary>
        /// The behaviour state the visuals were last set up for; -1 makes the first Update apply
        /// them.
        /// </summary>
        private int shownState = -1;
        /// <summary>
        /// One type per size, indexed by Size and filled by Init. Split reads Types[Size - 1].
        /// </summary>
        public static readonly EnemyType[] Types = new EnemyType[3];
        /// <summary>
        /// Size in model blocks: size 0 gives 1, size 1 gives 2 and size 2 gives 4, matching the
        /// blocks value in Make.
        /// </summary>
        private float Scale => Size == 2 ? 4f : Size == 1 ? 2f : 1f;
        /// <summary>
        /// Hop length in seconds: 0.45 for size 0, 0.55 for size 1 and 0.65 for size 2.
        /// </summary>
        private float HopTime => 0.45f + 0.1f * Size;
        public override void Awake()
        {
            gameObject.hideFlags = HideFlags.None;
            base.Awake();
        }
        public override void Start()
        {
            base.Start();
            // Spawn height alone decides inside or outside: anything above -80 counts as outside.
            // That choice also picks the AI nodes used for searching and hiding.
            isOutside = transform.position.y > -80f;
            allAINodes = isOutside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
            if (skin == null)
            {
                Texture2D t = McAssets.Texture("entity/slime/magmacube");
                skin = new Material(Crafting.BlockMaterial()) { name = "MineCompanyMagmaCube" };
                skin.SetTexture("_BaseColorMap", t);
                skin.SetTexture("_MainTex", t);
                McAssets.Glow(skin, t, new Color(1f, 0.7f, 0.5f), Plugin.NetherEmissive * 0.6f);
            }
            // This runs before BuildDisguise, so the disguise keeps its own magma material instead
            // of taking the skin.
            foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = skin;
            // Borrows the output mixer group of the first enemy prefab, in any level, whose
            // creatureSFX has one. If none qualifies, mixer is null and both sources get no group.
            AudioMixerGroup mixer = (from l in StartOfRound.Instance.levels
                                     from e in l.Enemies
                                     select e.enemyType?.enemyPrefab?.GetComponent<EnemyAI>())
                                    .Where(e => e != null && e.creatureSFX != null && e.creatureSFX.outputAudioMixerGroup != null)
                                    .Select(e => e.creatureSFX.outputAudioMixerGroup).FirstOrDefault();
            foreach (AudioSource s in new[] { creatureSFX, creatureVoice })
            {
                s.outputAudioMixerGroup = mixer;
            }
            // A random first delay of 0.5 to 1.5 seconds stops cubes spawned together from hopping
            // in step.
            nextHop = Time.time + Random.Range(0.5f, 1.5f);
            // Speed stays at zero between hops; Update raises it only while a hop is under way.
            agent.speed = 0f;
            // Kept so Update can hide the scan node while the cube is disguised.
            scan = transform.Find("ScanNode")?.gameObject;
            if (Size == 2) BuildDisguise();
            // Big ones inside can start out hiding somewhere nearby.
            if (IsServer && Size == 2 && !isOutside && Plugin.MagmaCubeAmbush && !Groups.IsFree(this)
                && FindHidingSpot(out hideAt))
            {
                // Only the server decides to hide, and the state change carries that decision to
                // clients. Otherwise the cube keeps its starting state.
                hideUntil = Time.time + HideFor;
                SwitchToBehaviourState(Hide);
                SetDestinationToPosition(hideAt);
            }
        }
        /// A spot on the nav mesh right up against a wall near some node, where a disguise would pass as terrain.
        private bool FindHidingSpot(out Vector3 at)
        {
            at = default;
            // half is half the cube's width: 4 model pixels of BlockSize/16, times Scale. A big
            // cube (Scale 4) gets half = BlockSize, so it is two blocks wide.
            float half = 4f * Plugin.BlockSize / 16f * Scale;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // Up to 20 random nodes between 6 and 25 units away are tried, each in four flat
            // directions, and the first spot that passes wins.
            foreach (Vector3 n in (from n in allAINodes where n != null select n.transform.position)
                .Where(n => { float d = Vector3.Distance(n, transform.position); return d > 6f && d < 25f; })
                .OrderBy(_ => UnityEngine.Random.value).Take(20))
            {
                foreach (Vector3 dir in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right })
                {
                    // Rays start half a unit above the node so they miss the floor; only a wall
                    // within 6 units counts.
                    if (!Physics.Raycast(n + Vector3.up * 0.5f, dir, out RaycastHit hit, 6f, mask, QueryTriggerInteraction.Ignore)) continue;
                    // Steps back from the wall by half the width plus 0.1, then snaps onto the nav
                    // mesh within 1.5 units, so the cube's face sits just off the wall.
                    Vector3 p = RoundManager.Instance.GetNavMeshPosition(hit.point - dir * (half + 0.1f), default, 1.5f);
                    // Distances are compared on the horizontal plane only. If snapping left the
                    // point more than half a width plus one unit from the wall, the spot is
                    // dropped.
                    if (Vector3.Distance(new Vector3(p.x, 0, p.z), new Vector3(hit.point.x, 0, hit.point.z)) <= half + 1f)
                    {
                        at = p;
                        return true;
                    }
                }
            }
            return false;
        }
        /// A whole block of magma block at this size, standing on the floor, showing while hiding.
        private void BuildDisguise()
        {
            // size is the full cube width, 8 pixels times Scale; for the big cube that is 2 *
            // BlockSize.
            float b = Plugin.BlockSize, size = 8f * b / 16f * Scale;
            if (magma == null)
            {
                magma = new Material(Nether.NetherWorld.Mat("magma", true)) { name = "MineCompanyMagmaDisguise" };
                Texture2D t = McAssets.Tiled("magma");
                magma.SetTexture("_BaseColorMap", t);
                magma.SetTexture("_MainTex", t);
                magma.SetTexture("_EmissiveColorMap", t);
                // Tiles the texture once per block on each face, so a two-block face shows 2 by 2
                // tiles. This is set only when the shared material is first made.
                Vector2 tiles = Vector2.one * Mathf.Round(size / b);
                magma.SetTextureScale("_BaseColorMap", tiles);
                magma.SetTextureScale("_EmissiveColorMap", tiles);
            }
            disguise = GameObject.CreatePrimitive(PrimitiveType.Cube);
            disguise.name = "Disguise";
            // Without its collider the block is visual only and adds no collision.
            Destroy(disguise.GetComponent<Collider>());
            disguise.transform.SetParent(transform, false);
            disguise.transform.localScale = Vector3.one * size;
            // Raised by half its width so its base sits at the cube's feet.
            disguise.transform.localPosition = Vector3.up * size / 2f;
            disguise.GetComponent<MeshRenderer>().sharedMaterial = magma;
            // Stays hidden until Update sees the Dormant state.
            disguise.SetActive(false);
        }
        /// Sits the block on whatever floor is under the spot, on that tile's grid whatever way the tile is turned.
        private void AlignDisguise()
        {
            if (disguise == null) return;
            float b = Plugin.BlockSize;
            // Finds the dungeon tile whose bounds contain the cube. If any link in the chain is
            // missing, tile is null and the block sits where the cube stands, unrotated.
            DunGen.Tile tile = RoundManager.Instance.dungeonGenerator?.Generator?.CurrentDungeon?.AllTiles
                .FirstOrDefault(t => t != null && t.Bounds.Contains(transform.position));
            // w is the block's width in whole blocks: 2 for the big cube, 1 for the middle one,
            // and 0.5 rounded to 0 for the small one.
            int w = Mathf.RoundToInt(8f * Scale / 16f);
            Vector3 pos = transform.position + Vector3.up * w * b / 2f;
            Quaternion rot = Quaternion.identity;
            if (tile != null)
            {
                Vector3 local = tile.transform.InverseTransformPoint(transform.position) / b;
                // Even widths snap to the nearest half-block offset and odd widths to a whole
                // block. For example, local x 3.2 with w 2 gives round(2.7) + 0.5 = 3.5.
                float Snap(float v) => w % 2 == 0 ? Mathf.Round(v - 0.5f) + 0.5f : Mathf.Round(v);
                // The height is rounded to whole blocks in tile space, and the result is lifted by
                // half the width to get the centre.
                pos = tile.transform.TransformPoint(new Vector3(Snap(local.x), Mathf.Round(local.y), Snap(local.z)) * b)
                    + Vector3.up * w * b / 2f;
                // Taking the tile's rotation keeps the block square to a tile that is turned.
                rot = tile.transform.rotation;
            }
            disguise.transform.SetPositionAndRotation(pos, rot);
        }
        public override void DoAIInterval()
        {
            // When the cube is dead or every player is dead, it skips all choices but still runs
            // the base interval.
            if (isEnemyDead || StartOfRound.Instance.allPlayersDead) { base.DoAIInterval(); return; }
            // While dormant or hiding, the cube only checks for a nearby player and never chases
            // or searches until woken.
            if (currentBehaviourStateIndex == Dormant || currentBehaviourStateIndex == Hide)
            {
                // Something close enough wakes it up.
                PlayerControllerB near = (from p in StartOfRound.Instance.allPlayerScripts
                                          where PlayerIsTargetable(p)
                                          orderby Vector3.Distance(p.transform.position, transform.position) select p)
                                         .FirstOrDefault();
                // Only the nearest targetable player is tested. The wake distance grows with size,
                // 3.5 + 0.3 * Scale: 3.8 for the smallest cube and 4.7 for the big one.
                if (near != null && Vector3.Distance(near.transform.position, transform.position) < WakeRange + Scale * 0.3f)
                {
                    Wake(near);
                }
                else if (currentBehaviourStateIndex == Hide && (Vector3.Distance(transform.position, hideAt) < 1f || Time.time > hideUntil))
                {
                    // Getting within one unit of the spot, or running out the HideFor time,
                    // settles the cube. ResetPath stops it where it is, even if that is short of
                    // the spot.
                    SwitchToBehaviourState(Dormant);
                    agent.ResetPath();
                }
                // Re-sent on each interval while the cube is still hiding, so the path stays set.
                if (currentBehaviourStateIndex == Hide) SetDestinationToPosition(hideAt);
                base.DoAIInterval();
                return;
            }
            if (Feuds.Fight(this, 1f + 0.4f * Scale, 1f))
            {
                // Busy fighting another creature, so it leaves the players be.
                base.DoAIInterval();
                return;
            }
            // The big cube chases only players it sees. The two smaller sizes fall back to the
            // nearest targetable player within 22 units, seen or not.
            PlayerControllerB target = Seen();
            if (target == null && Size < 2)
            {
                target = (from p in StartOfRound.Instance.allPlayerScripts
                          where PlayerIsTargetable(p) && Vector3.Distance(p.transform.position, transform.position) < 22f
                          orderby Vector3.Distance(p.transform.position, transform.position) select p).FirstOrDefault();
            }
            if (target != null)
            {
                if (currentBehaviourStateIndex != Hunt) SwitchToBehaviourState(Hunt);
                // A running search is stopped so it cannot steer the agent away from the player.
                if (currentSearch.inProgress) StopSearch(currentSearch);
                SetMovingTowardsTargetPlayer(target);
            }
            else
            {
                // movingTowardsTargetPlayer is cleared only on the change into Wander, which hands
                // movement back to the search.
                if (currentBehaviourStateIndex != Wander) { SwitchToBehaviourState(Wander); movingTowardsTargetPlayer = false; }
                if (!currentSearch.inProgress) StartSearch(transform.position);
            }
            base.DoAIInterval();
        }
        private PlayerControllerB Seen()
        {
            // A player already targeted is kept while targetable and within 22 units, with no
            // line-of-sight check. A new target must be within 14 units and in a clear line from
            // the eye to its camera.
            if (targetPlayer != null && PlayerIsTargetable(targetPlayer) && Vector3.Distance(targetPlayer.transform.position, transform.position) < 22f) return targetPlayer;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (!PlayerIsTargetable(p) || Vector3.Distance(p.transform.position, transform.position) > 14f) continue;
                if (Physics.Linecast(eye.position, p.gameplayCamera.transform.position,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
                // Takes the first qualifying player in list order, not the nearest.
                return p;
            }
            return null;
        }
        private void Wake(PlayerControllerB p)
        {
            targetPlayer = p;
            SwitchToBehaviourState(Hunt);
            SetMovingTowardsTargetPlayer(p);
            // Setting nextHop to now lets the owner start a hop on its next Update instead of
            // waiting out the old delay.
            nextHop = Time.time;
            Plugin.Log.LogInfo($"Magma cube {NetworkObjectId}: woke at {p.playerUsername}");
        }
        public override void Update()
        {
            base.Update();
            if (isEnemyDead) return;
            float now = Time.time;
            // Only Dormant counts as hiding for the visuals; in Hide the cube walks to its spot in
            // its real shape.
            bool hiding = currentBehaviourStateIndex == Dormant;
            // Runs once per state change on each client, since the state index is synced, so the
            // disguise appears and vanishes for everyone.
            if (currentBehaviourStateIndex != shownState)
            {
                if (disguise != null) { disguise.SetActive(hiding); if (hiding) AlignDisguise(); }
                if (Model != null) Model.gameObject.SetActive(!hiding);
                if (scan != null) scan.SetActive(!hiding);
                // Leaving Dormant plays a fizz and a hop sound as the block turns back into a
                // cube.
                if (shownState == Dormant && !hiding)
                {
                    AudioClip fizz = McSounds.Get("random/fizz");
                    if (fizz != null) creatureVoice.PlayOneShot(fizz);
                    HopSound();
                }
                shownState = currentBehaviourStateIndex;
            }
            if (hiding) return;
            // hopping marks the quick chase hops of the two smaller sizes; the big cube hunts with
            // slower, rarer hops.
            bool hopping = Size < 2 && currentBehaviourStateIndex == Hunt;
            if (IsOwner)
            {
                // It only moves during a hop, so the synced position moves in hops too and the model stays in step with it.
                if (hopStart < 0 && now > nextHop) { hopStart = now; HopSound(); }
                if (hopStart >= 0 && now - hopStart > HopTime)
                {
                    hopStart = -1;
                    landed = now;
                    // Next delay: 0.15 to 0.4 seconds for small hunters, 0.4 to 0.9 seconds for a
                    // hunting big cube, and 1.2 to 2.5 seconds otherwise.
                    nextHop = now + (hopping ? Random.Range(0.15f, 0.4f) : currentBehaviourStateIndex == Hunt ? Random.Range(0.4f, 0.9f) : Random.Range(1.2f, 2.5f));
                }
                // Speed in the air while hunting is 5 + Size, plus 2 for small hunters, so 7 for
                // size 0, 8 for size 1 and 7 for size 2. Otherwise it is 2.5 + 0.5 * Size, and it
                // is zero on the ground.
                agent.speed = hopStart >= 0 ? (currentBehaviourStateIndex == Hunt ? 5f + Size + (hopping ? 2f : 0f) : 2.5f + Size * 0.5f) : 0f;
                agent.acceleration = 60f;
            }
            else
            {
                // Other clients lack the owner's timers, so a gap of more than 0.15 units from the
                // synced position starts a local hop for sound and animation.
                if (Vector3.Distance(transform.position, serverPosition) > 0.15f && hopStart < 0) { hopStart = now; HopSound(); }
                if (hopStart >= 0 && now - hopStart > HopTime) { hopStart = -1; landed = now; }
            }
            if (Model != null)
            {
                // Leaps up stretched tall and lands squashed for a moment, like a spring.
                float t = hopStart >= 0 ? Mathf.Clamp01((now - hopStart) / HopTime) : 1f;
                // A parabola that peaks at t = 0.5 with height 0.6 + 0.35 * Scale: 0.95 for the
                // smallest cube and 2.0 for the big one.
                float height = 4f * t * (1f - t) * (0.6f + 0.35f * Scale);
                // In the air the cube stretches up to 1.25 at mid-hop. On landing it starts at 0.8
                // and returns to 1 within a sixth of a second.
                float squash = t < 1f ? 1f + 0.25f * Mathf.Sin(t * Mathf.PI) : 1f - 0.2f * Mathf.Max(0f, 1f - (now - landed) * 6f);
                Model.localPosition = Vector3.up * height;
                // Scaling both flat axes by 1/sqrt(squash) keeps the volume constant; squash 1.25
                // gives a width of about 0.89.
                Model.localScale = new Vector3(1f / Mathf.Sqrt(squash), squash, 1f / Mathf.Sqrt(squash));
            }
            if (now > nextSay)
            {
                // Ambient calls come every 4 to 9 seconds. The two larger sizes pick big sounds 1
                // to 4, and the smallest picks small sounds 1 to 5, since the int Random.Range
                // excludes its top.
                nextSay = now + Random.Range(4f, 9f);
                AudioClip a = McSounds.Get(Size > 0 ? "mob/magmacube/big" + Random.Range(1, 5) : "mob/magmacube/small" + Random.Range(1, 6));
                if (a != null) creatureVoice.PlayOneShot(a, 0.7f);
            }
        }
        private void HopSound()
        {
            AudioClip a = McSounds.Get("mob/magmacube/jump" + Random.Range(1, 5));
            // Louder with size: 0.4, 0.6 and 0.8.
            if (a != null) creatureSFX.PlayOneShot(a, 0.4f + 0.2f * Size);
        }
        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            PlayerControllerB p = MeetsStandardPlayerCollisionConditions(other);
            // Deals at most one hit per second. A dormant, disguised cube deals none, but a hiding
            // one still can.
            if (p == null || Time.time - lastHit < 1f || currentBehaviourStateIndex == Dormant) return;
            lastHit = Time.time;
            // Integer shares of the setting: all of it for the big cube, two thirds for the middle
            // one and a third for the small one. For example, 30 gives 30, 20 and 10.
            int dmg = Size == 2 ? Plugin.MagmaCubeDamage : Size == 1 ? Plugin.MagmaCubeDamage * 2 / 3 : Plugin.MagmaCubeDamage / 3;
            p.DamagePlayer(dmg, true, true, CauseOfDeath.Burning);
        }
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            // HP drops on every client that runs this, but only the owner acts when it reaches
            // zero.
            enemyHP -= force;
            AudioClip a = McSounds.Get("mob/slime/attack" + Random.Range(1, 3));
            if (a != null) creatureVoice.PlayOneShot(a);
            if (!IsOwner) return;
            // Being hit wakes a dormant cube and turns any cube toward the player who hit it.
            if (playerWhoHit != null) Wake(playerWhoHit);
            if (enemyHP <= 0)
            {
                KillEnemyOnOwnerClient();
                // Split runs on the owner right after the kill, and spawns anything only when that
                // owner is also the server.
                Split();
            }
        }
        /// Breaks into two or three of the next size down where it dies, unless it is already size 0.
        private void Split()
        {
            if (Size == 0 || !IsServer) return;
            // The int Random.Range excludes its top, so this gives 2 or 3.
            int n = Random.Range(2, 4);
            for (int i = 0; i < n; i++)
            {
                // Each child lands at a random nav mesh point within 1.2 units of where this cube
                // died.
                Vector3 at = RoundManager.Instance.GetRandomNavMeshPositionInRadiusSpherical(transform.position, 1.2f);
                Groups.SpawnFree(Types[Size - 1], at, Random.Range(0f, 360f));
            }
            Plugin.Log.LogInfo($"Magma cube {NetworkObjectId}: split into {n} of size {Size - 1}");
        }
        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            // A kill that destroys the object skips the death sound and the hiding of the meshes.
            if (destroy) return;
            AudioClip a = McSounds.Get(Size > 0 ? "mob/magmacube/big" + Random.Range(1, 5) : "mob/magmacube/small" + Random.Range(1, 6));
            if (a != null) creatureVoice.PlayOneShot(a);
            EnableEnemyMesh(false, false, false);
            // A cube killed while disguised would leave its block standing.
            if (disguise != null) disguise.SetActive(false);
        }
        internal static void Init()
        {
            // Loads every clip this class later asks McSounds for.
            McSounds.Load("mob/magmacube/big1", "mob/magmacube/big2", "mob/magmacube/big3", "mob/magmacube/big4",
                "mob/magmacube/small1", "mob/magmacube/small2", "mob/magmacube/small3", "mob/magmacube/small4", "mob/magmacube/small5",
                "mob/magmacube/jump1", "mob/magmacube/jump2", "mob/magmacube/jump3", "mob/magmacube/jump4",
                "mob/slime/attack1", "mob/slime/attack2", "random/fizz");
            string[] names = { "Small magma cube", "Magma cube", "Big magma cube" };
            // Types must be filled before any cube can split, since Split reads the next smaller
            // type from it.
            for (int s = 0; s < 3; s++) Types[s] = Make(s, names[s]);
            // Only the big cube goes on the spawn list; the smaller sizes appear only through
            // Split.
            Nether.NetherLevel.AddSpawn(Types[2], Plugin.MagmaCubeRarity, true, false);
            Plugin.Log.LogInfo($"Registered the magma cube (Nether only: rarity {Plugin.MagmaCubeRarity} inside)");
        }
        private static EnemyType Make(int size, string name)
        {
            GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("MineCompany_MagmaCube" + size);
            // Uses the same size steps as Scale: 1, 2 and 4 blocks.
            float blocks = size == 2 ? 4f : size == 1 ? 2f : 1f;
            // block is the size of one model pixel: a sixteenth of BlockSize times the block
            // count.
            float block = Plugin.BlockSize / 16f * blocks;
            NavMeshAgent agent = prefab.AddComponent<NavMeshAgent>();
            // The radius is 90% of half the cube's width, capped at 0.9.
            agent.radius = Mathf.Min(0.9f, 4f * block * 0.9f);
            agent.height = 8f * block;
            agent.speed = 0f;
            agent.acceleration = 60f;
            agent.angularSpeed = 400f;
            agent.stoppingDistance = 0.2f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            MagmaCubeAI ai = prefab.AddComponent<MagmaCubeAI>();
            ai.Size = size;
            Transform model = new GameObject("Model").transform;
            model.SetParent(prefab.transform, false);
            // Eight one pixel slices of the eight pixel cube, each with its own strip of the skin, around a four pixel core.
            CreeperMesh m = new CreeperMesh(block, 32);
            for (int row = 0; row < 8; row++)
            {
                // Each slice normally takes its strip from row v of column 0; slices 2 and 3 take
                // theirs from column 24, at rows 10 and 19.
                int u = 0, v = row;
                if (row == 2) { u = 24; v = 10; }
                else if (row == 3) { u = 24; v = 19; }
                // Each slice sits at height 7 - row, so row 0 is the top and row 7 the bottom.
                // Each is 8 by 1 by 8 pixels, centred on the origin.
                m.Box(new Vector3(-4, 7 - row, -4), new Vector3(8, 1, 8), u, v);
            }
            // The core spans pixels 2 to 6 in height, inside the slices.
            m.Box(new Vector3(-2, 2, -2), new Vector3(4, 4, 4), 0, 16);
            CreeperAI.Part(model, "Cube", m.Mesh("MagmaCube"), Vector3.zero);
            ai.Model = model;
            Transform eye = new GameObject("Eye").transform;
            eye.SetParent(prefab.transform, false);
            // The eye is 6 pixels up and 2 pixels forward; Seen casts its sight lines from here.
            eye.localPosition = new Vector3(0, 6f * block, 2f * block);
            ai.eye = eye;
            GameObject collision = new GameObject("Collision") { layer = 19, tag = "Enemy" };
            collision.transform.SetParent(prefab.transform, false);
            BoxCollider c = collision.AddComponent<BoxCollider>();
            c.isTrigger = true;
            c.center = new Vector3(0, 4f * block, 0);
            // A trigger 9 pixels wide around the 8-pixel body, centred at mid-height. The
            // kinematic body lets trigger contacts register, and EnemyAICollisionDetect links them
            // to this AI through mainScript.
            c.size = Vector3.one * 9f * block;
            Rigidbody rb = collision.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            collision.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
            GameObject scan = new GameObject("ScanNode") { layer = 22 };
            scan.transform.SetParent(prefab.transform, false);
            scan.transform.localPosition = new Vector3(0, 4f * block, 0);
            BoxCollider s = scan.AddComponent<BoxCollider>();
            s.isTrigger = true;
            // The scan box is at least half a unit across, whatever the block size gives.
            s.size = Vector3.one * Mathf.Max(0.5f, 8f * block);
            // minRange 1, so it is readable standing right up against it.
            ScanNodeProperties sn = scan.AddComponent<ScanNodeProperties>();
            sn.headerText = name;
            sn.subText = size > 0 ? "Splits when it dies" : "The last of it";
            sn.nodeType = 1;
            sn.maxRange = 40;
            sn.minRange = 1;
            sn.requiresLineOfSight = true;
            sn.creatureScanID = -1;
            ai.creatureSFX = CreeperAI.Audio(prefab, 25f);
            ai.creatureVoice = CreeperAI.Audio(prefab, 20f);
            // The order here sets the state indices that the Wander, Hunt, Dormant and Hide
            // constants rely on.
            ai.enemyBehaviourStates = new[] { "Wander", "Hunt", "Dormant", "Hide" }
                .Select(n => new EnemyBehaviourState { name = n, parameterString = "" }).ToArray();
            // HP halves with each size down: the full setting for the big cube, half for the
            // middle one and a quarter for the small one, but at least 1. For example, 8 gives 8,
            // 4 and 2.
            ai.enemyHP = Mathf.Max(1, Plugin.MagmaCubeHP >> (2 - size));
            ai.AIIntervalTime = 0.25f;
            ai.syncMovementSpeed = 0.12f;
            ai.updatePositionThreshold = 0.3f;
            ai.exitVentAnimationTime = 0.5f;
            EnemyType et = ScriptableObject.CreateInstance<EnemyType>();
            et.name = "MineCompanyMagmaCube" + size;
            et.enemyName = name;
            et.enemyPrefab = prefab;
            et.probabilityCurve = AnimationCurve.Linear(0, 1, 1, 1);
            et.numberSpawnedFalloff = AnimationCurve.Constant(0, 1, 1);
            et.MaxCount = 3;
            et.PowerLevel = 1;
            et.canDie = true;
            et.stunTimeMultiplier = 1f;
            et.doorSpeedMultiplier = 1f;
            et.SizeLimit = NavSizeLimit.NoLimit;
            ai.enemyType = et;
            return et;
        }
    }
}
