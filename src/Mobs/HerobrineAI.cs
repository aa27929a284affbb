/*
 * An enemy that stands still in dark places, counts how long the local player looks at it, then
 * locks that player's screen and flies around them, diving in to deal damage. In Passive the
 * server keeps moving it to hidden, walkable navmesh nodes near a random living player. Each
 * client's Update builds up stare time and sends a "herobrine" network action, and the handler set
 * up in Init calls OnStared, which switches to Locking. After LockTime, DoAIInterval switches to
 * Aggro and hands ownership to the staring client, whose Fly runs the circle, dive and pull loop
 * until the target is gone. Control then returns to Passive and ownership goes back to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.AI;
using Unity.Netcode;
using GameNetcodeStuff;
using MineCompany.Nether;
namespace MineCompany.Mobs
{
    /// <summary>Steve's pale twin, seen only in the dark. Stare at him too long and he hunts you from the sky.</summary>
    public class HerobrineAI : EnemyAI
    {
        /// <summary>
        /// Behaviour state indices; they must match the order of enemyBehaviourStates built in
        /// Init.
        /// </summary>
        public const int Passive = 0, Locking = 1, Aggro = 2;
        /// <summary>
        /// StareTime is the seconds of net staring needed to trigger a lock; LockTime is how long
        /// the screen stays locked and how long the server waits before the hunt starts.
        /// </summary>
        public const float StareTime = 2f, LockTime = 5f;
        /// <summary>
        /// Set once by Init and assigned to the prefab, so Init has to run before this enemy can
        /// spawn.
        /// </summary>
        public static EnemyType Type;
        // local state
        private int shownState = -1;
        /// <summary>
        /// Wired by Init; Update swings both arm pivots forward when the hunt state is entered.
        /// </summary>
        public Transform Model, ArmL, ArmR;
        /// <summary>
        /// Per-client seconds of staring: it rises at 1 per second while seen and falls at 2 per
        /// second otherwise.
        /// </summary>
        public float Stare;
        /// <summary>
        /// Mirrors whether the renderers are enabled; SetVisible compares against it to skip
        /// redundant toggles.
        /// </summary>
        public bool Visible;
        private float nextCave;
        /// <summary>
        /// The materials are static, so every instance shares them and only the first Start builds
        /// them.
        /// </summary>
        private Renderer[] renderers; private static Material skin, glow;
        /// <summary>
        /// placed means the server has a valid spot; seenOnce means some player has seen the enemy
        /// since that placement.
        /// </summary>
        private bool placed, seenOnce;
        private float placedAt, lastWatched, lockStart;
        /// <summary>
        /// Client id of the player who stared the enemy out; it becomes the hunt target and the new
        /// owner.
        /// </summary>
        private ulong lockedBy;
        // hunt phase (local when following)
        public string Phase = "";  // "","circle","dive","pull","wait"
        /// <summary>
        /// phaseTime counts seconds in the current Phase and is reset by SetPhase; orbit is an
        /// angle in radians around the target, and orbitDir is +1 or -1.
        /// </summary>
        private float phaseTime, nextDive, orbit, orbitDir = 1f;
        /// <summary>
        /// lastOutside is the target's last outdoor position and anchors the hover while the target
        /// is indoors.
        /// </summary>
        private Vector3 pullTo, lastOutside;

        public override void Awake() { gameObject.hideFlags = HideFlags.None; base.Awake(); }
        public override void Start()
        {
            base.Start();
            // Place and Fly write the transform directly, so base steering and agent-driven
            // position and rotation are turned off to stop them fighting it.
            moveTowardsDestination = false;
            if (agent != null) { agent.updatePosition = false; agent.updateRotation = false; }
            if (skin == null) BuildMaterials();
            renderers = GetComponentsInChildren<MeshRenderer>();
            // Only the child named Eyes gets the glowing material; every other renderer gets the
            // skin.
            foreach (var r in renderers) r.sharedMaterial = r.name == "Eyes" ? glow : skin;
            // borrow a vanilla enemy's audio bus so volume follows the in-game world settings, not the 2D menu mixer
            AudioMixerGroup bus = StartOfRound.Instance.levels.SelectMany(l => l.Enemies).Select(e => e.enemyType?.enemyPrefab?.GetComponent<EnemyAI>())
                .FirstOrDefault(e => e != null && e.creatureSFX != null && e.creatureSFX.outputAudioMixerGroup != null)?.creatureSFX.outputAudioMixerGroup;
            // If no level enemy has a mixer group, bus is null and both sources play without a
            // group.
            foreach (var a in new[] { creatureSFX, creatureVoice }) a.outputAudioMixerGroup = bus;
            // Starts hidden; Update decides visibility every frame.
            SetVisible(false);
        }
        private static void BuildMaterials()
        {
            var tex = McAssets.Texture("entity/player/wide/steve", false);
            // paint the eyes white
            var mark = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            // GetPixels32 returns rows bottom to top, so (h - 1 - 12) addresses row 12 counted
            // from the top.
            var px = tex.GetPixels32(); int h = tex.height, w = tex.width;
            foreach (int x in new[] { 9, 10, 13, 14 }) px[(h - 1 - 12) * w + x] = new Color32(255, 255, 255, 255);
            // Apply uploads the edited pixels to the GPU; without it the copy would render blank.
            mark.SetPixels32(px); mark.Apply();
            skin = new Material(Crafting.BlockMaterial()) { name = "MineCompanyHerobrine" };
            // Both texture slots are set so the texture shows whichever property the base shader
            // reads.
            skin.SetTexture("_BaseColorMap", mark); skin.SetTexture("_MainTex", mark);
            // Shader.Find returns null when the shader is not available, which selects the
            // fallback branch.
            var unlit = Shader.Find("HDRP/Unlit");
            if (unlit != null)
            {
                glow = new Material(unlit) { name = "MineCompanyHerobrineEyes" };
                glow.SetColor("_UnlitColor", Color.white); glow.SetColor("_EmissiveColor", Color.white * 4f);
            }
            else
            {
                // Fallback: a copy of the skin with a plain white texture and stronger emission to
                // make up for the lit shading.
                glow = new Material(skin) { name = "MineCompanyHerobrineEyes" };
                glow.SetTexture("_BaseColorMap", Texture2D.whiteTexture); glow.SetColor("_EmissiveColor", Color.white * 8f);
            }
        }
        /// <summary>Night, eclipse, no clock at all, or anywhere below the world.</summary>
        public static bool Dark(Vector3 at) =>
            at.y < -80f || (!NetherLevel.IsNether && (TimeOfDay.Instance == null ||
                TimeOfDay.Instance.currentLevelWeather == LevelWeatherType.Eclipsed ||
                TimeOfDay.Instance.normalizedTimeOfDay >= Plugin.HerobrineDarkFrom));
        /// <summary>
        /// Living, controlled players; used both for choosing a placement target and for sighting
        /// checks.
        /// </summary>
        private static IEnumerable<PlayerControllerB> Alive() =>
            StartOfRound.Instance.allPlayerScripts.Where(p => p.isPlayerControlled && !p.isPlayerDead);
        /// <summary>The player whose client owns this enemy, or null.</summary>
        private PlayerControllerB Target()
        {
            // While the server owns the enemy, this matches the player whose client id equals the
            // server's owner id, which is why Fly checks lockedBy on the server.
            return StartOfRound.Instance.allPlayerScripts.FirstOrDefault(q => q.isPlayerControlled && q.actualClientId == OwnerClientId);
        }
        public override void DoAIInterval()
        {
            if (StartOfRound.Instance.allPlayersDead) return;
            switch (currentBehaviourStateIndex)
            {
                // Server-only re-placement loop. If the enemy is seen at t=10 and last watched at
                // t=12.3, the interval at t=12.9 (0.6 s unwatched) moves it. If it is never seen,
                // it moves after 40 s.
                case Passive:
                    if (IsServer)
                    {
                        if (!placed) Place();
                        else if (Dark(transform.position) && Alive().Any(p => p.HasLineOfSightToPosition(eye.position, 40f, 60, -1f, -1)))
                        { seenOnce = true; lastWatched = Time.time; }
                        else if (seenOnce && Time.time - lastWatched > 0.5f) Place();
                        else if (!seenOnce && Time.time - placedAt > 40f) Place();
                    }
                    break;
                // If the staring client has disconnected, ownership stays with the server and Fly
                // ends the hunt at once.
                case Locking:
                    // after the lock, hunt whoever stared him out
                    if (IsServer && Time.time - lockStart > LockTime) { SwitchToBehaviourState(Aggro); if (StartOfRound.Instance.ClientPlayerList.ContainsKey(lockedBy)) ChangeOwnershipOfEnemy(lockedBy); }
                    break;
            }
            base.DoAIInterval();
        }
        /// <summary>Server: place Steve somewhere a random dark-world player can walk to.</summary>
        private void Place()
        {
            var players = Alive().ToList();
            // With nobody alive, placed stays false, so the next interval tries again.
            if (players.Count == 0) return;
            // Darkness outside is tested at the origin, where the below-world depth rule cannot
            // apply.
            bool outsideDark = Dark(Vector3.zero);
            // prefer players inside, or outside while it is dark there
            var candidates = players.Where(p => p.isInsideFactory || outsideDark).ToList();
            // If nobody qualifies, every player is outdoors in daylight. The first player is used,
            // and because outsideDark is false, inside nodes are searched.
            var p = candidates.Count > 0 ? candidates[UnityEngine.Random.Range(0, candidates.Count)] : players[0];
            bool useInside = p.isInsideFactory || !outsideDark;
            // A random sort key shuffles the nodes, so FirstOrDefault returns a random qualifying
            // node.
            var nodes = (useInside ? RoundManager.Instance.insideAINodes : RoundManager.Instance.outsideAINodes)
                .Where(n => n != null).Select(n => n.transform.position).OrderBy(_ => UnityEngine.Random.value).ToList();
            const float clear = 2f;
            // Height above a node that is tested for sightlines, in scaled units; for example, a
            // BlockSize of 1 gives H = 30 / 16 = 1.875.
            float H = 30f * Plugin.BlockSize / 16f;
            // 10-40 m away and unseen, then past 6 m and unseen, then anywhere reachable
            bool unseen(Vector3 n) => !players.Any(q => q.HasLineOfSightToPosition(n + Vector3.up * H, 70f, 80, -1f, -1));
            bool nearby(Vector3 n) { float d = Vector3.Distance(n, p.transform.position); return d > 10f && d < 40f; }
            bool farEnough(Vector3 n) => Vector3.Distance(n, p.transform.position) > 6f;
            // snap a node onto the navmesh
            Vector3 Snap(Vector3 n) => NavMesh.SamplePosition(n, out var h, clear, NavMesh.AllAreas) ? h.position : Vector3.zero;
            // If the target is not within 3 m of the navmesh, haveFrom is false, every candidate
            // fails and nothing is placed.
            NavMeshHit fromHit; bool haveFrom = NavMesh.SamplePosition(p.transform.position, out fromHit, 3f, NavMesh.AllAreas);
            var path = new NavMeshPath();
            // The one path object is reused for every candidate; partial paths are rejected, so
            // the target can walk to the spot.
            bool reachable(Vector3 n) => n != Vector3.zero && haveFrom && NavMesh.CalculatePath(fromHit.position, n, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete;
            // First tier: 10–40 m from the target and unseen.
            var pick = (from r in nodes where nearby(r) where unseen(r) select Snap(r)).FirstOrDefault(reachable);
            // Second tier: over 6 m away and unseen.
            if (pick == Vector3.zero) pick = (from r in nodes where farEnough(r) where unseen(r) select Snap(r)).FirstOrDefault(reachable);
            // Last tier: any reachable node, even in plain view.
            if (pick == Vector3.zero) pick = (from r in nodes select Snap(r)).FirstOrDefault(reachable);
            // If every tier fails, the old position stays and placed stays false, so the next
            // interval retries.
            if (pick == Vector3.zero) return;
            transform.position = pick;
            Plugin.Log.LogInfo($"Herobrine: placed {Vector3.Distance(pick, p.transform.position):F0} m from {p.playerUsername} ({(useInside ? "inside" : "outside")}), reachable on foot");
            // face the target
            var look = p.transform.position - transform.position; look.y = 0;
            // Skipped when the target stands almost directly above, where the look direction is
            // degenerate.
            if (look.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(look);
            placed = true; seenOnce = false; placedAt = Time.time;
            // Non-owners stay hidden while they lerp toward the new server position (see the
            // moving check in Update).
            SyncPositionToClients();
        }
        internal void OnStared(ulong client)
        {
            // Only a passive enemy can be locked, so repeated stare messages are ignored.
            if (currentBehaviourStateIndex != Passive) return;
            lockedBy = client; lockStart = Time.time;
            Plugin.Log.LogInfo($"Herobrine: stared out by client {client}");
            SwitchToBehaviourState(Locking);
        }
        public override void Update()
        {
            base.Update();
            if (shownState != currentBehaviourStateIndex)
            {
                // On the server this clears placed, so DoAIInterval picks a fresh spot for the
                // next cycle.
                if (currentBehaviourStateIndex == Passive && shownState == Aggro) placed = false; // hunt done, reposition for next time
                // shownState records the state already applied, so this block runs once per state
                // change on every client.
                shownState = currentBehaviourStateIndex; Phase = "";
                bool hunt = shownState == Aggro;
                ArmL.localRotation = ArmR.localRotation = Quaternion.Euler(hunt ? -90 : 0, 0, 0); // reaching forward
            }
            var lp = GameNetworkManager.Instance?.localPlayerController;
            if (currentBehaviourStateIndex == Aggro)
            {
                // Only the owner simulates the hunt; other clients see the position synced by the
                // base class.
                if (IsOwner) Fly();      // hunt runs where the target is
                // Hidden while the target is dead, indoors or the enemy is waiting overhead.
                var b = Target(); SetVisible(b != null && !b.isPlayerDead && !b.isInsideFactory && Phase != "wait");
                // Plays a cave sound every 6–12 s while visible.
                if (Visible && Time.time > nextCave) { nextCave = Time.time + UnityEngine.Random.Range(6f, 12f); PlayCave(creatureVoice); }
                return;
            }
            // On a non-owner, more than 3 m from serverPosition means it is still travelling to a
            // new spot and must not be seen gliding.
            bool moving = !IsOwner && Vector3.Distance(transform.position, serverPosition) > 3f; // still catching up with a new spot
            SetVisible(Dark(transform.position) && !moving);
            if (lp != null && Visible)  // face whoever is being watched
            { var d = lp.transform.position - transform.position; d.y = 0; if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d), 4f * Time.deltaTime); }
            // Stare resets and stops building while the local player is absent, dead or already
            // screen-locked.
            if (lp == null || !lp.isPlayerControlled || lp.isPlayerDead || HerobrineScreen.Locked) { Stare = 0; return; }
            bool seen = Visible && currentBehaviourStateIndex == Passive && lp.HasLineOfSightToPosition(eye.position, 30f, 60, -1f, -1);
            // Example: 1.5 s of watching gives Stare 1.5, and looking away for 0.75 s brings it
            // back to 0.
            Stare = seen ? Stare + Time.deltaTime : Mathf.Max(0, Stare - 2f * Time.deltaTime);
            // Fuzz grows from 0.08 toward 0.78; at Stare 1 it is 0.5 × 0.7 + 0.08 = 0.43.
            if (Stare > 0) HerobrineScreen.Fuzz(Mathf.Clamp01(Stare / StareTime) * 0.7f + 0.08f);
            if (Stare >= StareTime)
            {
                // The lock is applied locally right away, and the network id lets the receiver
                // find this enemy among spawned objects.
                Stare = 0; HerobrineScreen.Lock(this, LockTime);
                ulong id = NetworkObjectId;
                Net.Action("herobrine", w => w.WriteValueSafe(ref id));
            }
        }
        private void SetVisible(bool on) { if (renderers == null || on == Visible) return; Visible = on; foreach (var r in renderers) r.enabled = on; }
        /// <summary>
        /// The integer Random.Range excludes its upper bound, giving cave1 to cave19, the same set
        /// Init loads.
        /// </summary>
        internal static void PlayCave(AudioSource a) { var c = McSounds.Get("ambient/cave/cave" + UnityEngine.Random.Range(1, 20)); if (c != null) a.PlayOneShot(c); }
        // ----- hunt: random wide circle, swoop to the target's chest, pause, pull back, circle -----
        /// <summary>Owner side: circle the target, dive at their chest, pull back, repeat; ends when the target is gone.</summary>
        private void Fly()
        {
            var t = Target();
            // the server waits while ownership passes to the player who stared him out
            if (IsServer && lockedBy != OwnerClientId && StartOfRound.Instance.ClientPlayerList.ContainsKey(lockedBy)) return;
            // The staring client has left, so the hunt is treated as having no target.
            if (IsServer && lockedBy != OwnerClientId) t = null;
            if (t == null || t.isPlayerDead || !t.isPlayerControlled)
            {
                Phase = ""; SwitchToBehaviourState(Passive); placed = false;
                // A client owner hands ownership back to the server before the next cycle.
                if (!IsServer) ChangeOwnershipOfEnemy(0); // hand the enemy back to the server
                return;
            }
            float dt = Time.deltaTime;
            phaseTime += dt;
            // Aim point 1.2 m above the target's feet.
            Vector3 chest = t.transform.position + Vector3.up * 1.2f;
            if (t.isInsideFactory) { if (Phase != "wait") { Phase = "wait"; phaseTime = 0; } // hidden while the target is indoors
                // Held 35 m above the door area without advancing phases until the target comes
                // back out.
                transform.position = lastOutside + Vector3.up * 35f; return; }              // held high above where they went in
            lastOutside = t.transform.position;
            // During the dive the origin is steered H below the chest, so the point H above the
            // origin is what meets the chest.
            float H = 16f * Plugin.BlockSize / 16f;
            switch (Phase)
            {
                // A new hunt or a return from indoors starts 30 m out and 25 m up at a random
                // angle, with the first dive after 3–5 s.
                case "": case "wait":
                    orbit = UnityEngine.Random.value * Mathf.PI * 2f;
                    transform.position = t.transform.position + new Vector3(Mathf.Cos(orbit), 0, Mathf.Sin(orbit)) * 30f + Vector3.up * 25f;
                    SetPhase("circle"); nextDive = UnityEngine.Random.Range(3f, 5f); break;
                case "circle":
                    // random wide circle: two perlin waves plus re-rolled direction
                    orbit += orbitDir * 1.2f * dt;
                    // A chance of 0.3 per second, so the direction flips roughly every 3.3 s on
                    // average.
                    if (UnityEngine.Random.value < 0.3f * dt) orbitDir = -orbitDir;
                    // PerlinNoise returns roughly 0 to 1, so the radius drifts around 14–20 m and
                    // the altitude around 10–17 m.
                    float R = 14f + 6f * Mathf.PerlinNoise(Time.time * 0.4f, 1f), alt = 10f + 7f * Mathf.PerlinNoise(Time.time * 0.6f, 5f);
                    Vector3 c = t.transform.position + new Vector3(Mathf.Cos(orbit), 0, Mathf.Sin(orbit)) * R + Vector3.up * alt;
                    // The 26 m/s cap smooths the jumps when the radius, altitude or direction
                    // changes.
                    transform.position = Vector3.MoveTowards(transform.position, c, 26f * dt);
                    if (phaseTime > nextDive) SetPhase("dive");
                    break;
                case "dive":
                    transform.position = Vector3.MoveTowards(transform.position, chest - Vector3.up * H, 30f * dt);
                    // A hit counts when the offset point comes within 1.6 m of the chest.
                    if (Vector3.Distance(transform.position + Vector3.up * H, chest) < 1.6f)
                    {
                        Hit(t, chest);
                        // pull back, then start a wide circle somewhere new (independently randomised)
                        var r = transform.position - t.transform.position; r.y = 0;
                        // Directly overhead there is no horizontal direction, so a random one is
                        // used.
                        if (r.sqrMagnitude < 0.01f) r = UnityEngine.Random.insideUnitSphere; r.y = 0;
                        // Pulls back 16 m horizontally away from the target and 14 m up.
                        pullTo = t.transform.position + r.normalized * 16f + Vector3.up * 14f;
                        SetPhase("pull");
                    }
                    else if (phaseTime > 3f) { pullTo = transform.position + Vector3.up * 12f; SetPhase("pull"); }
                    break;
                case "pull":
                    transform.position = Vector3.MoveTowards(transform.position, pullTo, 24f * dt);
                    if (phaseTime > 1.5f || Vector3.Distance(transform.position, pullTo) < 1f)
                    {
                        // The orbit resumes from the current bearing, so circling continues
                        // without a jump.
                        var v = transform.position - t.transform.position; orbit = Mathf.Atan2(v.z, v.x);
                        SetPhase("circle"); nextDive = UnityEngine.Random.Range(3f, 6f);
                    }
                    break;
            }
            var d = t.transform.position - transform.position; d.y = 0;
            if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(d);
        }
        private void SetPhase(string p) { Phase = p; phaseTime = 0; }
        private void Hit(PlayerControllerB t, Vector3 chest)
        {
            // The knockback points from the enemy toward the chest and is scaled by 12 when passed
            // to DamagePlayer.
            Vector3 from = (chest - transform.position).normalized;
            var s = McSounds.Get("damage/hit" + UnityEngine.Random.Range(1, 4)); if (s != null) creatureSFX.PlayOneShot(s);
            HerobrineScreen.Burst(0.6f);
            t.DamagePlayer(Plugin.HerobrineDamage, true, true, CauseOfDeath.Mauling, 0, false, from * 12f);
        }
        /// <summary>
        /// Left empty, so weapon hits have no effect; together with enemyHP 999 and canDie false,
        /// the enemy cannot be killed.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
        // ----- prefab -----
        internal static void Init()
        {
            // Preloads every clip that Hit and PlayCave request.
            var sounds = new List<string> { "damage/hit1", "damage/hit2", "damage/hit3" };
            for (int i = 1; i < 20; i++) sounds.Add("ambient/cave/cave" + i);
            McSounds.Load(sounds.ToArray());
            // sender becomes lockedBy through OnStared, so the client that reported the stare is
            // the one hunted.
            Net.Actions["herobrine"] = (sender, r) =>
            {
                r.ReadValueSafe(out ulong id);
                // Ignores ids that are not spawned or do not belong to this enemy.
                if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var o) && o.TryGetComponent(out HerobrineAI h))
                    h.OnStared(sender);
            };
            var prefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("MineCompany_Herobrine");
            // Converts model units to metres: 16 units equal one BlockSize.
            float sc = Plugin.BlockSize / 16f;
            var agent = prefab.AddComponent<NavMeshAgent>();
            // The agent never moves anything: its speed is 0 and it does not update the transform.
            agent.radius = 0.4f; agent.height = 32f * sc; agent.speed = 0f; agent.updatePosition = false; agent.updateRotation = false;
            var ai = prefab.AddComponent<HerobrineAI>();
            var model = new GameObject("Model").transform; model.SetParent(prefab.transform, false);
            var body = new CreeperMesh(sc, 64);
            body.Box(new Vector3(-4, 24, -4), new Vector3(8, 8, 8), 0, 0);
            body.Box(new Vector3(-4, 12, -2), new Vector3(8, 12, 4), 16, 16);
            body.Box(new Vector3(0, 0, -2), new Vector3(4, 12, 4), 0, 16);
            body.Box(new Vector3(-4, 0, -2), new Vector3(4, 12, 4), 16, 48);
            CreeperAI.Part(model, "Body", body.Mesh("HerobrineBody"), Vector3.zero);
            var right = new CreeperMesh(sc, 64); right.Box(new Vector3(0, -10, -2), new Vector3(4, 12, 4), 40, 16);
            var left = new CreeperMesh(sc, 64); left.Box(new Vector3(-4, -10, -2), new Vector3(4, 12, 4), 32, 48);
            // The arm pivots sit at shoulder height (22 units), and the arm meshes extend downward
            // from there, so rotating a pivot swings the whole arm.
            ai.ArmR = CreeperAI.Part(model, "ArmR", right.Mesh("HerobrineArm"), new Vector3(4, 22, 0) * sc);
            ai.ArmL = CreeperAI.Part(model, "ArmL", left.Mesh("HerobrineArm"), new Vector3(-4, 22, 0) * sc);
            ai.Model = model;
            var eyes = new Mesh { name = "HerobrineEyes" };
            var ev = new List<Vector3>(); var et = new List<int>();
            // Each tuple gives the x span of one slit. The quads sit at z = 4.05, just in front of
            // the head's face at 4, so they draw over it.
            foreach (var e in new[] { (1f, 3f), (-3f, -1f) }) // two glowing eye slits
            {
                int s = ev.Count;
                ev.Add(new Vector3(e.Item2, 27, 4.05f) * sc); ev.Add(new Vector3(e.Item2, 28, 4.05f) * sc);
                ev.Add(new Vector3(e.Item1, 28, 4.05f) * sc); ev.Add(new Vector3(e.Item1, 27, 4.05f) * sc);
                // Two triangles per quad.
                et.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
            }
            eyes.SetVertices(ev); eyes.SetTriangles(et, 0);
            eyes.SetNormals(ev.Select(_ => Vector3.forward).ToList());
            // Every UV is zero; the eye material's colour comes from its colour settings.
            eyes.SetUVs(0, ev.Select(_ => new Vector2(0, 0)).ToList());
            eyes.RecalculateBounds();
            CreeperAI.Part(model, "Eyes", eyes, Vector3.zero);
            var focus = new GameObject("Eye").transform; focus.SetParent(prefab.transform, false);
            // eye is the point that every line-of-sight test targets, at the front of the head.
            focus.localPosition = new Vector3(0, 28, 4) * sc; ai.eye = focus;
            ai.creatureSFX = CreeperAI.Audio(prefab, 40);
            ai.creatureVoice = CreeperAI.Audio(prefab, 90);
            // The names are built in index order so they line up with Passive, Locking and Aggro.
            ai.enemyBehaviourStates = new[] { "Passive", "Locking", "Aggro" }.Select(n => new EnemyBehaviourState { name = n, parameterString = "" }).ToArray();
            ai.enemyHP = 999; ai.AIIntervalTime = 0.2f;
            ai.syncMovementSpeed = 0.1f; ai.updatePositionThreshold = 0.3f; ai.exitVentAnimationTime = 0;
            Type = ScriptableObject.CreateInstance<EnemyType>();
            Type.name = "MineCompanyHerobrine"; Type.enemyName = "Herobrine"; Type.enemyPrefab = prefab;
            Type.probabilityCurve = AnimationCurve.Linear(0, 1, 1, 1);
            Type.numberSpawnedFalloff = AnimationCurve.Constant(0, 1, 1);
            // At most one can exist, it cannot die, and stun time is multiplied by 0.
            Type.MaxCount = 1; Type.PowerLevel = 1f; Type.canDie = false; Type.stunTimeMultiplier = 0; Type.doorSpeedMultiplier = 1;
            Type.SizeLimit = NavSizeLimit.NoLimit; ai.enemyType = Type;
            // With a rarity of 0 the type is still built but never registered for natural
            // spawning.
            if (Plugin.HerobrineRarity > 0) LethalLib.Modules.Enemies.RegisterEnemy(Type, Plugin.HerobrineRarity, LethalLib.Modules.Levels.LevelTypes.All, LethalLib.Modules.Enemies.SpawnType.Default, null, null);
            Plugin.Log.LogInfo($"Registered Herobrine (rarity {Plugin.HerobrineRarity})");
        }
    }
}
