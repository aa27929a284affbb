/*
 * A summoned boss that grows in place for SpawnTime seconds, then explodes and fights while
 * hovering, shooting skulls and, once armoured, dashing through blocks at players. DoAIInterval
 * picks targets, goal points and state switches. Update on every client turns state changes into
 * sounds, skins and the explosion, and animates heads and model. Only the owner moves the body and
 * fires. Position and heading depend on the goal, target and dash fields written by DoAIInterval,
 * and the cavern bounds clamp every step indoors. Init builds the network prefab, meshes,
 * colliders and EnemyType once at load.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace MineCompany.Mobs;

/// <summary>
/// The Wither (summoned at the altar only). Spawning: stationary and invulnerable, counting his health
/// back up for ten seconds, then a huge explosion clears the room.
/// Fight: floats around shooting exploding skulls at things. Under half health the grey armour shell
/// goes on: he shoots faster, and now and then dashes at a player, breaking blocks with his body.
/// </summary>
public class WitherAI : EnemyAI
{
    /// <summary>
    /// Indices into enemyBehaviourStates, in the order Init names them.
    /// </summary>
    public const int Spawning = 0;
    public const int Fight = 1;
    public const int Dash = 2;

    /// <summary>
    /// The state Update last reacted to; -1 makes the very first Update play the spawn sound.
    /// </summary>
    private int shownState = -1;
    /// <summary>
    /// Live withers, kept by Start and OnDestroy so other code can reach them.
    /// </summary>
    internal static readonly List<WitherAI> All = new();
    public static EnemyType Type;

    /// <summary>
    /// Drives the growth, the health bar fill and the span during which hits are ignored.
    /// </summary>
    public const float SpawnTime = 10f;
    /// <summary>
    /// Targets only counts things whose aim point is closer than this to the eye.
    /// </summary>
    public const float Range = 45f;
    /// <summary>
    /// Hover speed in units per second; while spawning he drifts at a twelfth of it, 0.5 units per
    /// second.
    /// </summary>
    public const float Speed = 6f;
    /// <summary>
    /// A 1.3 second dash at this speed covers about 23.4 units unless Keep stops it at a cavern
    /// wall.
    /// </summary>
    public const float DashSpeed = 18f;

    public Transform Model, HeadC, HeadL, HeadR, ArmourShell;
    private Transform target;
    private Vector3 goal, dashDir;
    /// <summary>
    /// Absolute Time.time deadlines; nextGoal starts at 0, so the first fight interval picks a goal
    /// at once.
    /// </summary>
    private float born, nextGoal, nextShot, nextSide, nextDash, dashUntil, lastHitPlayer, nextSay,
        nextBreak, nextFlicker;
    /// <summary>
    /// Null when outside or when no cavern was found; then Keep leaves points alone and Ground
    /// casts from 40 units up.
    /// </summary>
    private Bounds? cavern;        // the altar's cavern, the fight stays inside it
    private Renderer[] renderers;  // the body and the heads, without the armour
    private static Material skin, invulnerable, armour;

    /// <summary>
    /// Integer halving: with WitherHP 300 the shell appears at 150 HP or less, and never while
    /// spawning or dead.
    /// </summary>
    internal bool Armored => currentBehaviourStateIndex != Spawning && !isEnemyDead && enemyHP <= Plugin.WitherHP / 2;
    /// <summary>
    /// Spawning fills from the birth time, e.g. 5 s after Start gives 0.5; afterwards it is the HP
    /// fraction.
    /// </summary>
    internal float Health01 => currentBehaviourStateIndex == Spawning
        ? Mathf.Clamp01((Time.time - born) / SpawnTime)
        : Mathf.Clamp01(enemyHP / (float)Plugin.WitherHP);

    public override void Awake()
    {
        gameObject.hideFlags = HideFlags.None;
        base.Awake();
    }

    public override void Start()
    {
        base.Start();
        // Any spawn point at or below y -80 counts as inside and uses the inside AI nodes.
        isOutside = transform.position.y > -80f;
        allAINodes = isOutside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
        if (agent != null)
        {
            // He is moved by writing transform.position, so the agent is kept from steering or
            // snapping him.
            agent.updatePosition = false;
            agent.updateRotation = false;
            agent.enabled = false;
        }

        // The three materials are static: the first wither builds them and later ones reuse them.
        if (skin == null)
        {
            skin = Skin("entity/wither/wither", 0.2f);
            invulnerable = Skin("entity/wither/wither_invulnerable", 0.6f);
            var armourTex = McAssets.Texture("entity/wither/wither_armor");
            armour = new Material(Crafting.BlockMaterial()) { name = "MineCompanyWitherArmour" };
            armour.SetTexture("_BaseColorMap", armourTex);
            armour.SetTexture("_MainTex", armourTex);
            McAssets.Glow(armour, armourTex, new Color(0.6f, 0.7f, 1f), 0.7f);
            McAssets.Cutout(armour, true, 0.3f);
        }
        // Skin swaps go through this list, so leaving out the shell keeps the armour material
        // intact.
        renderers = Model.GetComponentsInChildren<MeshRenderer>().Where(r => !r.transform.IsChildOf(ArmourShell)).ToArray();
        foreach (var r in ArmourShell.GetComponentsInChildren<MeshRenderer>()) r.sharedMaterial = armour;
        // Hidden until Update sees Armored.
        ArmourShell.gameObject.SetActive(false);

        // borrow the mixer group the game's own enemies use
        var mixer = StartOfRound.Instance.levels.SelectMany(l => l.Enemies).Select(e => e.enemyType?.enemyPrefab?.GetComponent<EnemyAI>())
            .FirstOrDefault(e => e != null && e.creatureSFX != null && e.creatureSFX.outputAudioMixerGroup != null)?.creatureSFX.outputAudioMixerGroup;
        // If no level enemy has a mixer group, both sources get null.
        foreach (var s in new[] { creatureSFX, creatureVoice }) s.outputAudioMixerGroup = mixer;

        // Every client times its own spawn phase from its own Start.
        born = Time.time;
        // Rising at 0.5 units per second, he reaches this point 3 units up about 6 s into the 10 s
        // spawn.
        goal = transform.position + Vector3.up * 3f;
        cavern = isOutside ? null : WitherAltar.CavernAt(transform.position);
        nextSay = Time.time + 4f;
        // Destroyed Unity objects compare equal to null, so stale entries are dropped before
        // adding.
        All.RemoveAll(w => w == null);
        All.Add(this);
        WitherBar.Ensure();
        Plugin.Log.LogInfo($"Wither {NetworkObjectId}: summoned {(isOutside ? "outside" : "inside, in " + (cavern != null ? "a cavern" : "no cavern"))} at {transform.position}");
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        All.Remove(this);
    }

    /// <summary>
    /// The texture goes on both the HDRP base colour slot and _MainTex; glow sets how brightly it
    /// lights.
    /// </summary>
    internal static Material Skin(string tex, float glow)
    {
        var texture = McAssets.Texture(tex);
        var material = new Material(Crafting.BlockMaterial()) { name = "MineCompany " + tex };
        material.SetTexture("_BaseColorMap", texture);
        material.SetTexture("_MainTex", texture);
        McAssets.Glow(material, texture, Color.white, glow);
        return material;
    }

    /// <summary>People and creatures it can hit with its skulls: in sight, on his floor, close enough.</summary>
    private IEnumerable<(Transform, Vector3)> Targets()
    {
        var mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            // isInsideFactory == isOutside is a player on the other side of the entrance.
            if (!p.isPlayerControlled || p.isPlayerDead || p.isInsideFactory == isOutside) continue;
            var at = p.transform.position + Vector3.up;
            // Players are checked against a line to their camera, creatures to the point above
            // their feet.
            if (Vector3.Distance(at, eye.position) < Range && !Physics.Linecast(eye.position, p.gameplayCamera.transform.position, mask, QueryTriggerInteraction.Ignore))
                yield return (p.transform, at);
        }
        foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
        {
            if (enemy == null || enemy == this || enemy.isEnemyDead || enemy is WitherAI || enemy.isOutside != isOutside || !enemy.enemyType.canDie) continue;
            var at = enemy.transform.position + Vector3.up;
            if (Vector3.Distance(at, eye.position) < Range && !Physics.Linecast(eye.position, at, mask, QueryTriggerInteraction.Ignore))
                yield return (enemy.transform, at);
        }
    }

    /// <summary>
    /// Aiming one unit above the root matches the aim points Targets returns.
    /// </summary>
    private static Vector3 AimAt(Transform t) => t.position + Vector3.up;

    /// <summary>
    /// Runs every AIIntervalTime (0.25 s, set in Init).
    /// </summary>
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (isEnemyDead) return;

        if (currentBehaviourStateIndex == Spawning)
        {
            if (Time.time - born > SpawnTime)  // the invulnerability wears off, then the fight
            {
                SwitchToBehaviourState(Fight);
                // Breaks blocks in a radius of 7 at the same switch that makes each client's
                // Update spawn the explosion.
                CreeperAI.BreakBlocks(transform.position, 7f);
                // First centre shot after 1 s, first side shot after 2 s, and no dash for at least
                // 6 s.
                nextShot = Time.time + 1f;
                nextSide = Time.time + 2f;
                nextDash = Time.time + 6f;
            }
            // Keeps syncing while spawning so clients follow the slow rise.
            SyncPositionToClients();
            return;
        }

        // Players' distances count at 80%, so a player 20 away (16) beats a creature 18 away.
        var targets = Targets().ToList();
        // the nearest target, people preferred
        target = targets.OrderBy(x => Vector3.Distance(x.Item2, transform.position) * (x.Item1.GetComponent<PlayerControllerB>() != null ? 0.8f : 1f))
            .Select(x => x.Item1).FirstOrDefault();
        // Null when the chosen target is a creature, which also rules out dashing.
        targetPlayer = target != null ? target.GetComponent<PlayerControllerB>() : null;

        // A dash lasts until dashUntil and then falls back to Fight.
        if (currentBehaviourStateIndex == Dash && Time.time > dashUntil) SwitchToBehaviourState(Fight);
        // Dashes need the armour, a player target within 30 units and the cooldown passed.
        if (currentBehaviourStateIndex == Fight && Armored && targetPlayer != null && Time.time > nextDash
            && Vector3.Distance(target.position, transform.position) < 30f)
        {
            // The direction is fixed here, so the dash runs straight and does not follow the
            // player.
            dashDir = (AimAt(target) - transform.position).normalized;
            dashUntil = Time.time + 1.3f;
            nextDash = Time.time + Random.Range(7f, 11f);
            SwitchToBehaviourState(Dash);
            Plugin.Log.LogInfo($"Wither {NetworkObjectId}: dashing at {targetPlayer.playerUsername}");
        }

        // where to hover: circling the chosen target, and not standing on top of it
        if (Time.time > nextGoal || (target != null && Vector3.Distance(goal, target.position) > 20f))
        {
            // A new goal every 3 to 6 s, or at once when the target has moved more than 20 units
            // from the current goal.
            nextGoal = Time.time + Random.Range(3f, 6f);
            Vector3 around;
            if (target != null)
            {
                // Flattened direction from target to him; when he is almost on top of it a random
                // one is used.
                var away = transform.position - target.position;
                away.y = 0;
                if (away.sqrMagnitude < 0.1f) away = Random.insideUnitSphere;
                away.y = 0;
                // Turned by up to 50 degrees either way and placed 7 to 12 units out, so he
                // circles rather than closing in.
                var dir = Quaternion.Euler(0f, Random.Range(-50f, 50f), 0f) * away.normalized;
                around = target.position + dir * Random.Range(7f, 12f);
            }
            else
            {
                // no one in sight: over to the nearest player if one is close enough, else to a random node
                var anyone = StartOfRound.Instance.allPlayerScripts.Where(p => p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory != isOutside)
                    .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
                // With no target in sight: near a living player within 150 units, else a random AI
                // node, else he stays put.
                around = anyone != null && Vector3.Distance(anyone.transform.position, transform.position) < 150f
                    ? anyone.transform.position + Random.insideUnitSphere * 8f
                    : allAINodes.Length > 0 ? allAINodes[Random.Range(0, allAINodes.Length)].transform.position : transform.position;
            }
            // The goal hovers 4 to 7 units above the floor found under it.
            goal = new Vector3(around.x, Ground(around) + Random.Range(4f, 7f), around.z);
        }
        // Clamped every interval, so goals made before the cavern bounds mattered still end up
        // inside.
        goal = Keep(goal);
        SyncPositionToClients();
    }

    /// <summary>His body stays inside his cavern, close to its floor.</summary>
    private Vector3 Keep(Vector3 p)
    {
        // Keeps 2.5 units from the side walls, at least 1.5 above the floor and 4.5 below the
        // ceiling; in a cavern from y 0 to 20 that allows y 1.5 to 15.5. The Max makes a cavern
        // under 6 high pin y at floor plus 1.5.
        if (cavern == null) return p;
        var b = cavern.Value;
        return new Vector3(Mathf.Clamp(p.x, b.min.x + 2.5f, b.max.x - 2.5f), Mathf.Clamp(p.y, b.min.y + 1.5f, Mathf.Max(b.min.y + 1.5f, b.max.y - 4.5f)), Mathf.Clamp(p.z, b.min.z + 2.5f, b.max.z - 2.5f));
    }

    /// <summary>The floor under a point (cast from the cavern's ceiling, or from high above it).</summary>
    private float Ground(Vector3 at)
    {
        // Starts half a unit under the cavern ceiling, or 40 up, and casts 120 down; a miss
        // returns the point's own height.
        var start = new Vector3(at.x, (cavern != null ? cavern.Value.max.y : at.y + 40f) - 0.5f, at.z);
        return Physics.Raycast(start, Vector3.down, out var hit, 120f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)
            ? hit.point.y : at.y;
    }

    private void Shoot(Transform head, Transform at)
    {
        if (at == null) return;
        // About one shot in eight is a blue skull, which uses BlueSpeed instead of SkullSpeed.
        var skull = Random.value < 0.12f;  // the occasional slow blue one
        // Fired from just in front of and above the head.
        var from = head.position + head.forward * 0.6f + Vector3.up * 0.4f;
        Fireball.Fire(this, skull ? Fireball.Kind.BlueSkull : Fireball.Kind.WitherSkull, from, (AimAt(at) - from).normalized * (skull ? Fireball.BlueSpeed : Fireball.SkullSpeed));
    }

    public override void Update()
    {
        // Runs on every client; only the IsOwner block moves or shoots.
        base.Update();
        var now = Time.time;
        var delta = Time.deltaTime;
        if (isEnemyDead) return;

        // Each state change is acted on once per client.
        if (currentBehaviourStateIndex != shownState)
        {
            // The spawn sound plays on the first state seen and on any return to Spawning.
            if (shownState < 0 || currentBehaviourStateIndex == Spawning) Say("mob/wither/spawn");
            if (shownState == Spawning && currentBehaviourStateIndex != Spawning)  // the explosion, then the real skin
            {
                // Only colliders that were enabled are switched off, so the finally turns back on
                // exactly those, even if the explosion throws.
                var active = GetComponentsInChildren<Collider>().Where(c => c.enabled).ToList();
                foreach (var c in active) c.enabled = false;  // its own explosion must not hit him
                try { Landmine.SpawnExplosion(transform.position + Vector3.up * 2f, true, 2f, 7f, 40, 0f, null, false); }
                finally { foreach (var c in active) c.enabled = true; }
                // The real skin replaces whatever the flicker left, and the growth ends at full
                // size.
                foreach (var r in renderers) r.sharedMaterial = skin;
                Model.localScale = Vector3.one;
            }
            shownState = currentBehaviourStateIndex;
        }

        var spawning = currentBehaviourStateIndex == Spawning;
        if (spawning)
        {
            // At 2.5 s, p is 0.25, the scale is 0.5125 and the flicker interval below is 0.395 s.
            var p = Mathf.Clamp01((now - born) / SpawnTime);
            Model.localScale = Vector3.one * Mathf.Lerp(0.35f, 1f, p);  // grows into the boss
            Model.localRotation = Quaternion.Euler(0f, now * 40f, 0f);
            // flickers between the resting skin and the invulnerable one, faster and faster
            if (now > nextFlicker)
            {
                nextFlicker = now + Mathf.Lerp(0.5f, 0.08f, p);
                // Toggles according to the first renderer's material, so all renderers switch
                // together.
                var glowing = renderers.Length > 0 && renderers[0].sharedMaterial != invulnerable;
                foreach (var r in renderers) r.sharedMaterial = glowing ? invulnerable : skin;
            }
        }
        else
        {
            Model.localRotation = Quaternion.identity;
        }
        // Each client decides from its own enemyHP.
        ArmourShell.gameObject.SetActive(Armored);

        // Other clients get position through SyncPositionToClients.
        if (IsOwner)
        {
            if (spawning) transform.position = Vector3.MoveTowards(transform.position, goal, (Speed / 12f) * delta);
            else if (currentBehaviourStateIndex == Dash)
            {
                // A dash is clamped to the cavern too, so it ends against the bounds.
                transform.position = Keep(transform.position + dashDir * DashSpeed * delta);
                if (now > nextBreak)
                {
                    // Every 0.15 s he breaks blocks around his body and hits creatures within 3
                    // units with force 2.
                    nextBreak = now + 0.15f;
                    CreeperAI.BreakBlocks(transform.position + Vector3.up * 1.5f, 2.2f);
                    foreach (var e in RoundManager.Instance.SpawnedEnemies.Where(e => e != null && e != this && !e.isEnemyDead && Vector3.Distance(e.transform.position, transform.position) < 3f))
                        e.HitEnemyOnLocalClient(2, dashDir);
                }
            }
            else
            {
                var to = goal - transform.position;
                // Steps never overshoot the goal, and he stops within 0.3 units of it.
                if (to.magnitude > 0.3f) transform.position = Keep(transform.position + to.normalized * Mathf.Min(to.magnitude, Speed * delta));
                if (target != null && now > nextShot)
                {
                    // 1.3 to 2 s between centre shots, 0.975 to 1.5 s when armoured.
                    nextShot = now + Random.Range(1.3f, 2f) * (Armored ? 0.75f : 1f);
                    Shoot(HeadC, target);
                }
                if (now > nextSide)
                {
                    // Every 2.2 to 3.4 s a random side head fires at any visible target, not just
                    // the chosen one.
                    nextSide = now + Random.Range(2.2f, 3.4f);
                    var choice = Targets().Select(x => x.Item1).ToList();
                    if (choice.Count > 0) Shoot(Random.value < 0.5f ? HeadL : HeadR, choice[Random.Range(0, choice.Count)]);
                }
            }
            // body faces the target, or where he is going
            var face = target != null ? target.position : goal;
            var toFace = face - transform.position;
            toFace.y = 0;
            // No turning while spawning, where the model spins instead; otherwise at most 120
            // degrees a second.
            if (!spawning && toFace.sqrMagnitude > 0.1f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toFace), 120f * delta);
        }

        // the middle head looks where it is shooting, the sides swagger around on their own beat
        var aim = target != null ? AimAt(target) : transform.position + transform.forward * 10f;
        if (!IsOwner && targetPlayer != null) aim = AimAt(targetPlayer.transform);  // connected clients follow whoever the owner fights
        // Eases toward the aim, so the head swings instead of snapping.
        HeadC.rotation = Quaternion.Slerp(HeadC.rotation, Quaternion.LookRotation(aim - HeadC.position), 6f * delta);
        // Sine and cosine sways at different rates keep the two side heads out of step.
        HeadL.localRotation = Quaternion.Euler(Mathf.Sin(now * 0.9f) * 15f, 25f + Mathf.Sin(now * 0.7f) * 30f, 0f);
        HeadR.localRotation = Quaternion.Euler(Mathf.Cos(now * 0.8f) * 15f, -25f + Mathf.Cos(now * 0.6f) * 30f, 0f);
        // and he hovers slightly
        Model.localPosition = Vector3.up * Mathf.Sin(now * 1.4f) * 0.25f;

        // Idle lines every 5 to 10 s, never during spawning; the integer Range picks 1 to 4.
        if (now > nextSay && !spawning)
        {
            nextSay = now + Random.Range(5f, 10f);
            Say("mob/wither/idle" + Random.Range(1, 5));
        }
    }

    /// <summary>Through his voice and over the walkie-talkies.</summary>
    private void Say(string sound, float volume = 1f)
    {
        // An unloaded sound is skipped silently.
        var clip = McSounds.Get(sound);
        if (clip == null) return;
        creatureVoice.PlayOneShot(clip, volume);
        WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip, 1f);
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        // Only a dash does contact damage.
        if (currentBehaviourStateIndex != Dash) return;
        var player = MeetsStandardPlayerCollisionConditions(other, false, true);
        // A one-second cooldown, shared by all players, limits dash hits.
        if (player == null || Time.time - lastHitPlayer < 1f) return;
        lastHitPlayer = Time.time;
        // Knocks the player along his facing, with Gravity as the cause of death.
        player.DamagePlayer(Plugin.WitherDashDamage, true, true, CauseOfDeath.Gravity, 0, false, transform.forward * 12f);
        WitherEffect.Apply(Plugin.WitherSeconds);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        // The extra second past SpawnTime also blocks hits just after the switch to Fight.
        if (isEnemyDead || currentBehaviourStateIndex == Spawning || Time.time - born < SpawnTime + 1f) return;  // nothing gets through while he counts
        // Armour does not change how much a hit takes away.
        enemyHP -= force;
        Say("mob/wither/hurt" + Random.Range(1, 5));
        if (Plugin.AutoTest) Plugin.Log.LogInfo($"Wither {NetworkObjectId}: hit for {force}, {enemyHP} left{(Armored ? " (armoured)" : "")}");
        // Only the owner turns a lethal hit into the kill.
        if (IsOwner && enemyHP <= 0) KillEnemyOnOwnerClient();
    }

    public override void KillEnemy(bool destroy = false)
    {
        base.KillEnemy(destroy);
        // A destroying kill skips the sound, explosion and the drop.
        if (destroy) return;
        Say("mob/wither/death");
        // Zero range and damage make this explosion purely visual.
        Landmine.SpawnExplosion(transform.position + Vector3.up * 2f, true, 0f, 0f, 0, 0f, null, false);
        EnableEnemyMesh(false);
        Model.gameObject.SetActive(false);
        // the prize: the star falls where he fought (spawned by the server)
        if (!IsServer) return;
        var at = transform.position + Vector3.up;
        // The star lands 0.6 above the floor within 60 units below, else one unit above where he
        // was.
        if (Physics.Raycast(at, Vector3.down, out var hit, 60f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            at = hit.point + Vector3.up * 0.6f;
        Items.Content.Spawn(Items.Content.Get("nether_star"), at, -1, !isOutside);
        Plugin.Log.LogInfo($"Wither {NetworkObjectId}: killed; the Nether star fell at {at}");
    }

    /// <summary>
    /// Builds the prefab and EnemyType once; the constants and fields used at runtime rely on these
    /// parts.
    /// </summary>
    internal static void Init()
    {
        // Shared by the skin mesh and the armour mesh, so the shell has the same shape as the
        // body.
        static void Body(CreeperMesh s)
        {
            s.Box(new Vector3(-10, 16, -1.5f), new Vector3(20, 3, 3), 0, 16);
            s.Box(new Vector3(-1.5f, 6, -1.5f), new Vector3(3, 10, 3), 0, 22);
            foreach (var y in new float[] { 13.5f, 11f, 8.5f }) s.Box(new Vector3(-5.5f, y, -0.5f), new Vector3(11, 2, 2), 24, 22);
            s.Box(new Vector3(-1.5f, 0, -1.5f), new Vector3(3, 6, 3), 12, 22);
        }

        McSounds.Load("mob/wither/idle1", "mob/wither/idle2", "mob/wither/idle3", "mob/wither/idle4", "mob/wither/hurt1", "mob/wither/hurt2", "mob/wither/hurt3", "mob/wither/hurt4", "mob/wither/death", "mob/wither/shoot", "mob/wither/spawn", "random/bowhit1", "random/bowhit2", "random/bowhit3", "random/bowhit4");
        var prefab = NetworkPrefabs.CreateNetworkPrefab("MineCompany_Wither");
        // One model pixel is a sixteenth of a block, enlarged 1.75 times.
        var s = Plugin.BlockSize / 16f * 1.75f;
        var agent = prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
        // The agent never moves him; Start disables it.
        agent.radius = 1f; agent.height = 4f; agent.speed = 0f; agent.updatePosition = false; agent.updateRotation = false;
        var ai = prefab.AddComponent<WitherAI>();

        var model = new GameObject("Model").transform;
        model.SetParent(prefab.transform, false);
        ai.Model = model;
        var m = new CreeperMesh(s, 64);
        Body(m);
        CreeperAI.Part(model, "Body", m.Mesh("WitherBody"), Vector3.zero);
        var hc = new CreeperMesh(s, 64);
        hc.Box(new Vector3(-4f, 0, -4f), new Vector3(8, 8, 8));
        var hs = new CreeperMesh(s, 64);
        hs.Box(new Vector3(-3f, 0, -3f), new Vector3(6, 6, 6), 32);
        // The middle head sits on top; the side heads sit 10 pixels out to either side, slightly
        // lower.
        ai.HeadC = CreeperAI.Part(model, "HeadC", hc.Mesh("WitherHead"), new Vector3(0, 19, 0) * s);
        ai.HeadL = CreeperAI.Part(model, "HeadL", hs.Mesh("WitherSideHead"), new Vector3(10, 17.5f, 0) * s);
        ai.HeadR = CreeperAI.Part(model, "HeadR", hs.Mesh("WitherSideHead"), new Vector3(-10, 17.5f, 0) * s);
        var shell = new GameObject("Armour").transform;  // under half health: the helmet and the armoured body on top
        shell.SetParent(model, false);
        var a = new CreeperMesh(s * 1.08f, 64);   // a touch bigger, so the grey reads as worn over the skin rather than being it
        Body(a);  // the full body, and the helmet over the middle head
        a.Box(new Vector3(-4f, 18f, -4f), new Vector3(8, 8, 8));
        // Lowered slightly so the larger shell stays centred over the body.
        CreeperAI.Part(shell, "ArmourBody", a.Mesh("WitherArmour"), new Vector3(0, -0.6f, 0) * s);
        ai.ArmourShell = shell;

        var eye = new GameObject("Eye").transform;
        eye.SetParent(prefab.transform, false);
        // The eye is where Targets measures range and line of sight, 23 pixels up and 4 forward.
        eye.localPosition = new Vector3(0, 23, 4) * s;
        ai.eye = eye;

        // the hitbox around the whole body and heads
        var coll = new GameObject("Collision") { layer = 19, tag = "Enemy" };
        coll.transform.SetParent(prefab.transform, false);
        // A trigger on a kinematic rigidbody, covering 24 by 28 by 12 pixels from the feet up,
        // passes hits to the AI through EnemyAICollisionDetect.
        var collider = coll.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.center = new Vector3(0, 14, 0) * s;
        collider.size = new Vector3(24, 28, 12) * s;
        var body = coll.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        coll.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

        // the scanner names him
        var node = new GameObject("ScanNode") { layer = 22 };
        node.transform.SetParent(prefab.transform, false);
        node.transform.localPosition = new Vector3(0, 16, 0) * s;
        var box = node.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = Vector3.one * 2f;
        var scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = "Wither";
        scan.subText = "Attacks everything. Arrows fail below half health";
        scan.nodeType = 1;
        scan.maxRange = 90;
        scan.minRange = 1;
        scan.requiresLineOfSight = true;
        scan.creatureScanID = -1;

        // Separate sources with reaches of 80 and 120 units: the voice carries further.
        ai.creatureSFX = CreeperAI.Audio(prefab, 80f);
        ai.creatureVoice = CreeperAI.Audio(prefab, 120f);
        // The order must match Spawning, Fight and Dash.
        ai.enemyBehaviourStates = new[] { "Spawning", "Fight", "Dash" }.Select(n => new EnemyBehaviourState { name = n, parameterString = "" }).ToArray();
        // Starts at full WitherHP, the same value Armored and Health01 divide by.
        ai.enemyHP = Plugin.WitherHP;
        ai.AIIntervalTime = 0.25f;
        ai.syncMovementSpeed = 0.12f;
        ai.updatePositionThreshold = 0.25f;
        ai.exitVentAnimationTime = 0f;
        Type = ScriptableObject.CreateInstance<EnemyType>();
        Type.name = "MineCompanyWither";
        Type.enemyName = "Wither";
        Type.enemyPrefab = prefab;
        Type.probabilityCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        Type.numberSpawnedFalloff = AnimationCurve.Constant(0, 1, 1);
        // No more than one at a time.
        Type.MaxCount = 1;
        Type.PowerLevel = 3;
        Type.canDie = true;
        Type.stunTimeMultiplier = 0f;  // stuns do not hold him
        Type.doorSpeedMultiplier = 1f;
        Type.SizeLimit = NavSizeLimit.NoLimit;
        ai.enemyType = Type;
        Plugin.Log.LogInfo("Registered the Wither (summoned only)");
    }
}
