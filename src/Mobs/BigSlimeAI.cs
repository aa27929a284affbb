using System.Collections.Generic;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace MineCompany.Mobs;

// A wandering slime. Most of the time it drifts around the facility, and it hops after any
// player it can see. Walk into it and it swallows you whole, rolls off to a spot far from the
// main entrance and spits you out. Any hit makes it drop whoever it is carrying.

[HarmonyPatch]
public class BigSlimeAI : EnemyAI
{
    public const int Wander = 0;
    public const int Hunt = 1;
    public const int Carry = 2;

    public const float HopTime = 0.55f;
    public const float CarryHop = 0.22f;
    public const float Cooldown = 15f;

    public static EnemyType Type;

    public Transform Model;

    internal PlayerControllerB Carried;

    private const string Msg = "MineCompany.Slime";
    private const byte SwallowOp = 0;
    private const byte SpitOp = 1;

    private Vector3 carryTo;
    private float nextHop;
    private float nextSay;
    private float carryUntil;
    private float noCatchUntil;
    private float nextSquish;
    private float lastSent;
    private float hopStart = -1f;   // the model eases in and out over the whole jump, not a beat at each end
    private float landed = -1f;     // when the last hop ended, for the squash on landing

    private static Material skin;
    private static Material jelly;

    public override void Awake()
    {
        gameObject.hideFlags = 0; // clones would otherwise keep the hidden flags of the network prefab
        base.Awake();
    }

    public override void Start()
    {
        base.Start();

        // Positions above -80 in height count as outside.
        isOutside = transform.position.y > -80f;
        allAINodes = isOutside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;

        // The slime has no vanilla material of its own to borrow.
        if (skin == null)
        {
            Texture2D t = McAssets.Texture("entity/slime/slime", false);
            skin = new Material(Crafting.BlockMaterial()) { name = "MineCompanySlime" };
            skin.SetTexture("_BaseColorMap", t);
            skin.SetTexture("_MainTex", t);
            McAssets.Cutout(skin, false, 0.1f);
            jelly = new Material(Crafting.BlockMaterial()) { name = "MineCompanySlimeJelly" };
            jelly.SetTexture("_BaseColorMap", t);
            jelly.SetTexture("_MainTex", t);
            McAssets.Translucent(jelly, true);
        }
        foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>())
        {
            // Only the renderer named "Jelly" gets the translucent material; every other renderer
            // gets the opaque skin.
            mr.sharedMaterial = mr.name == "Jelly" ? jelly : skin;
        }

        // The mixer group is borrowed from the first vanilla enemy prefab that has one, so its
        // sounds follow the game's volume settings. It stays null if none is found.
        AudioMixerGroup group = StartOfRound.Instance.levels.SelectMany(l => l.Enemies).Select(e => e.enemyType?.enemyPrefab?.GetComponent<EnemyAI>())
            .FirstOrDefault(e => e != null && e.creatureSFX != null && e.creatureSFX.outputAudioMixerGroup != null)?.creatureSFX.outputAudioMixerGroup;
        foreach (AudioSource a in new[] { creatureSFX, creatureVoice })
        {
            a.outputAudioMixerGroup = group;
        }
        nextHop = Time.time + Random.Range(0.5f, 1.5f);
        agent.speed = 0f;
    }

    public override void OnDestroy()
    {
        // A slime removed while carrying still releases its captive where they are.
        if (Carried != null)
        {
            OnSpit(Carried.transform.position);
        }
        base.OnDestroy();
    }

    public override void DoAIInterval()
    {
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
        {
            base.DoAIInterval();
            return;
        }
        if (currentBehaviourStateIndex == Carry)
        {
            // The carry ends on any of these: the captive is lost, dead or no longer controlled,
            // the carry time runs out, or it is within 2 m of the target spot.
            if (Carried == null || Carried.isPlayerDead || !Carried.isPlayerControlled || Time.time > carryUntil
                || Vector3.Distance(transform.position, carryTo) < 2f)
            {
                Spit();
            }
            else
            {
                SetDestinationToPosition(carryTo);
            }
            base.DoAIInterval();
            return;
        }
        // When Fight returns true, this interval is taken up by that, and hunting and wandering
        // are skipped.
        if (Feuds.Fight(this, 2.2f, 1f, 1))
        {
            base.DoAIInterval();
            return;
        }

        // Hunt whoever it can see, otherwise wander
        PlayerControllerB target = Seen();
        if (target != null)
        {
            if (currentBehaviourStateIndex != Hunt) { SwitchToBehaviourState(Hunt); }
            if (currentSearch.inProgress) { StopSearch(currentSearch); } // or it drops out next interval
            SetMovingTowardsTargetPlayer(target);
        }
        else
        {
            if (currentBehaviourStateIndex != Wander)
            {
                SwitchToBehaviourState(Wander);
                movingTowardsTargetPlayer = false;
            }
            if (!currentSearch.inProgress) { StartSearch(transform.position); }
        }
        base.DoAIInterval();
    }

    // Its current target while within 20 m, or any player within 14 m in clear line of sight
    private PlayerControllerB Seen()
    {
        // The current target is kept out to 20 m even without line of sight. New targets need 14 m
        // and a clear line, so a chase does not flicker at the edge of sight.
        if (targetPlayer != null && PlayerIsTargetable(targetPlayer) && Vector3.Distance(targetPlayer.transform.position, transform.position) < 20f)
        {
            return targetPlayer;
        }
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (!PlayerIsTargetable(p) || Vector3.Distance(p.transform.position, transform.position) > 14f) { continue; }
            // Any collider or room geometry between the eye and the player's camera blocks sight.
            // Triggers are ignored.
            if (Physics.Linecast(eye.position, p.gameplayCamera.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) { continue; }
            return p;
        }
        return null;
    }

    // A point on a nav node, preferring the far ones so it actually comes out somewhere new
    private Vector3 FarSpot()
    {
        Vector3 entrance = RoundManager.FindMainEntrancePosition(true, isOutside);
        NavMeshPath path = new NavMeshPath();
        List<Vector3> nodes = allAINodes.Where(n => n != null).Select(n => n.transform.position)
            .OrderByDescending(n => Vector3.Distance(n, entrance)).ToList();
        // The farthest quarter of the nodes is shuffled and tried first, then the rest follow in
        // falling distance. Max(1, …) still gives one candidate when there are fewer than four
        // nodes.
        foreach (Vector3 raw in nodes.Take(Mathf.Max(1, nodes.Count / 4)).OrderBy(_ => Random.value).Concat(nodes.Skip(nodes.Count / 4)))
        {
            Vector3 spot = RoundManager.Instance.GetNavMeshPosition(raw, default(NavMeshHit), 2f);
            // Only a complete path counts, so the captive is never taken somewhere the agent
            // cannot reach.
            if (agent.CalculatePath(spot, path) && path.status == NavMeshPathStatus.PathComplete) { return spot; }
        }
        // Reached with no nodes at all or no reachable node. The carry then ends almost at once,
        // because the distance check in DoAIInterval is under 2 m.
        return transform.position;
    }

    // The touch is reported by the machine of the player who walked into it
    internal void OnTouched(int playerIndex)
    {
        // An index out of range gives null rather than throwing.
        PlayerControllerB p = StartOfRound.Instance.allPlayerScripts.ElementAtOrDefault(playerIndex);
        if (Plugin.AutoTest) { Plugin.Log.LogInfo($"Big slime {NetworkObjectId}: touched by player {playerIndex} ({p?.playerUsername}), state {currentBehaviourStateIndex}, {(p != null ? Vector3.Distance(p.transform.position, transform.position) : -1f):F1} m off, cooling {Time.time < noCatchUntil}"); }
        // Carrying, dead and cooling-down slimes ignore touches.
        if (isEnemyDead || currentBehaviourStateIndex == Carry || Time.time < noCatchUntil)
        {
            return;
        }
        // A player already inside some slime cannot be taken by another.
        if (p == null || !p.isPlayerControlled || p.isPlayerDead || Holding(p) != null)
        {
            return;
        }
        // The reporting client's word is checked against the positions here; a touch from over 4 m
        // away is dropped.
        if (Vector3.Distance(p.transform.position, transform.position) > 4f) { return; }

        carryTo = FarSpot();
        carryUntil = Time.time + Plugin.SlimeCarryTime;
        if (currentSearch.inProgress) { StopSearch(currentSearch); }
        movingTowardsTargetPlayer = false;
        targetPlayer = null;
        SwitchToBehaviourState(Carry);
        SetDestinationToPosition(carryTo);
        nextHop = Time.time; // start the roll now rather than after the idle
        // The host applies the swallow to itself first, then tells the other clients.
        OnSwallow(p);
        Send(SwallowOp, NetworkObjectId, playerIndex, Vector3.zero);
        Plugin.Log.LogInfo($"Big slime {NetworkObjectId}: swallowed {p.playerUsername}; off to {carryTo}, {Vector3.Distance(carryTo, RoundManager.FindMainEntrancePosition(true, isOutside)):F0} m from the entrance");
    }

    private void Spit()
    {
        if (Carried == null)
        {
            SwitchToBehaviourState(Wander);
            return;
        }
        // It spits them out behind it, then goes back to wandering
        var behind = RoundManager.Instance.GetNavMeshPosition(transform.position - transform.forward * 2f, new NavMeshHit(), 3f);
        // Read before OnSpit clears Carried.
        int who = (int)Carried.playerClientId;
        Plugin.Log.LogInfo($"Big slime {NetworkObjectId}: spat out {Carried.playerUsername} at {behind}, {Vector3.Distance(behind, RoundManager.FindMainEntrancePosition(true, isOutside)):F0} m from the entrance");
        OnSpit(behind);
        Send(SpitOp, NetworkObjectId, who, behind);
        // For 15 s after a spit, touches are ignored, so the same player is not swallowed again
        // straight away.
        noCatchUntil = Time.time + Cooldown;
        if (!isEnemyDead)
        {
            SwitchToBehaviourState(Wander);
        }
    }

    internal static BigSlimeAI Holding(PlayerControllerB p)
    {
        return Object.FindObjectsOfType<BigSlimeAI>().FirstOrDefault(s => s.Carried == p);
    }

    private void OnSwallow(PlayerControllerB p)
    {
        Carried = p;
        Squelch(1f);
        // Only the captive's own machine changes its controller state; the others just track
        // Carried and play the sound.
        if (p != GameNetworkManager.Instance.localPlayerController) { return; }
        if (p.currentlyHeldObjectServer != null && p.currentlyHeldObjectServer.itemProperties.twoHanded)
        {
            p.DiscardHeldObject();
        }
        p.inSpecialInteractAnimation = true;
        p.inAnimationWithEnemy = this;
        SlimeView.On = true;
    }

    private void OnSpit(Vector3 at)
    {
        PlayerControllerB p = Carried;
        // Carried is cleared before anything else, so a second spit, from OnDestroy or LateUpdate,
        // does nothing.
        Carried = null;
        if (p == null) { return; }
        Squelch(1f);
        if (p != GameNetworkManager.Instance.localPlayerController) { return; }
        p.inSpecialInteractAnimation = false;
        if (p.inAnimationWithEnemy == this) { p.inAnimationWithEnemy = null; }
        SlimeView.On = false;
        if (!p.isPlayerDead)
        {
            // Dead bodies are not teleported.
            p.TeleportPlayer(at, false, 0f, false, true);
        }
    }

    private void LateUpdate()
    {
        PlayerControllerB p = Carried;
        // Only the captive's own machine moves their body and applies damage.
        if (p == null || p != GameNetworkManager.Instance.localPlayerController)
        {
            return;
        }
        if (p.isPlayerDead)
        {
            OnSpit(transform.position);
            return;
        }
        // Keep the carried body on the model and stop any fall building up while it is inside
        p.transform.position = Model.position + Vector3.up * 0.1f;
        // Clearing the fall values every frame stops a fall-damage landing when the player is spat
        // out.
        p.fallValue = 0f; p.fallValueUncapped = 0f;
        p.ResetFallGravity();

        // A little damage every two seconds, never taking the player below ten health
        if (Time.time > nextSquish)
        {
            nextSquish = Time.time + 2f;
            // Three damage every 2 s, applied only while health is above 10.
            if (p.health > 10)
            {
                p.DamagePlayer(3, true, true, CauseOfDeath.Suffocation);
            }
        }
    }

    public override void Update()
    {
        base.Update();
        if (isEnemyDead)
        {
            return;
        }

        float t = Time.time;
        bool carrying = currentBehaviourStateIndex == Carry;
        float hopSeconds = carrying ? CarryHop : HopTime;
        // The owner sets the cadence of the jumps; no network packets for each one.
        // Every jump starts when the client can see it start: on the owner at the beat, and on
        // anyone else the moment the position arrives that means one happened.
        if (IsOwner)
        {
            // A new hop starts only once the previous one has finished and the idle gap has
            // passed.
            if (hopStart < 0f && t > nextHop) { hopStart = t; HopSound(); }
            if (hopStart >= 0f && t - hopStart > hopSeconds)
            {
                hopStart = -1f;
                landed = t;
                // Gaps between hops: 0.05–0.15 s while carrying, 0.35–0.7 s while hunting, 1.2–2.5
                // s while wandering.
                nextHop = t + (carrying ? Random.Range(0.05f, 0.15f) : currentBehaviourStateIndex == Hunt ? Random.Range(0.35f, 0.7f) : Random.Range(1.2f, 2.5f));
            }
            // The owner moves it only while it is in the air
            agent.speed = hopStart >= 0f ? (carrying ? 20f : currentBehaviourStateIndex == Hunt ? 4.5f : 2.5f) : 0f;
            agent.acceleration = carrying ? 200f : 60f;
            agent.angularSpeed = carrying ? 1000f : 400f;
        }
        else
        {
            // A synced position more than 0.15 m away means the owner has started a hop, so the
            // local animation begins then.
            if (Vector3.Distance(transform.position, serverPosition) > 0.15f && hopStart < 0f) { hopStart = t; HopSound(); }
            if (hopStart >= 0f && t - hopStart > hopSeconds) { hopStart = -1f; landed = t; }
        }
        // One continuous move up and back down for the whole jump: eased in and out so it
        // starts and settles gently. The body stretches up in the middle, like a real bounce.
        if (Model != null)
        {
            // p stays at 1 between hops, which leaves lift at 0 and the model resting on the
            // ground.
            float p = hopStart >= 0f ? Mathf.Clamp01((t - hopStart) / hopSeconds) : 1f;
            // 4p(1-p) is a parabola that is 0 at take-off and landing and peaks at 1 when p = 0.5.
            // The jump therefore tops out at 1.2 units, or 0.6 while carrying.
            float lift = 4f * p * (1f - p) * (carrying ? 0.6f : 1.2f);
            // Stretch is 1.22 at mid-jump (p = 0.5). Once landed it squashes to 0.8 and recovers
            // linearly over 1/6 s from the landing; after that the Max clamps to 0 and the stretch
            // rests at exactly 1.
            float stretch = p < 1f ? 1f + 0.22f * Mathf.Sin(p * Mathf.PI) : 1f - 0.2f * Mathf.Max(0f, 1f - (t - landed) * 6f);
            Model.localPosition = Vector3.up * lift;
            // Scaling x and z by 1/sqrt(stretch) keeps the volume constant. At stretch 1.22 the
            // sides shrink to about 0.905, and 0.905² × 1.22 ≈ 1.
            Model.localScale = new Vector3(1f / Mathf.Sqrt(stretch), stretch, 1f / Mathf.Sqrt(stretch));
        }

        if (t > nextSay)
        {
            nextSay = t + Random.Range(4f, 9f);
            Squelch(0.6f);
        }
    }

    private void HopSound()
    {
        var clip = McSounds.Get("mob/slime/big" + Random.Range(1, 5));
        if (clip != null)
        {
            creatureSFX.PlayOneShot(clip, currentBehaviourStateIndex == Carry ? 0.5f : 0.8f);
        }
    }

    private void Squelch(float volume)
    {
        var clip = McSounds.Get("mob/slime/attack" + Random.Range(1, 3));
        if (clip != null)
        {
            creatureVoice.PlayOneShot(clip, volume);
        }
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        PlayerControllerB p = MeetsStandardPlayerCollisionConditions(other, false, true);
        if (p == null || p != GameNetworkManager.Instance.localPlayerController || currentBehaviourStateIndex == Carry)
        {
            return;
        }
        // Only the touched player's own machine reports it, at most once a second
        if (Holding(p) != null || Time.time - lastSent < 1f) { return; }
        lastSent = Time.time;
        ulong id = NetworkObjectId;
        int who = (int)p.playerClientId;
        // This message is handled by the "slime" action registered in Register, which calls
        // OnTouched.
        Net.Action("slime", w => { w.WriteValueSafe(in id); w.WriteValueSafe(in who); });
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead)
        {
            return;
        }

        // The hit lowers HP on every client, but only the owner acts on the result.
        enemyHP -= force;
        Squelch(1f);
        if (Plugin.AutoTest) { Plugin.Log.LogInfo($"Big slime {NetworkObjectId}: hit for {force}, {enemyHP} left{(Carried != null ? ", lets go of " + Carried.playerUsername : "")}"); }
        // Only the owner spits and kills, so those happen once.
        if (!IsOwner) { return; }

        if (currentBehaviourStateIndex == Carry)
        {
            Spit();
        }
        if (enemyHP <= 0)
        {
            KillEnemyOnOwnerClient();
        }
    }

    public override void KillEnemy(bool destroy = false)
    {
        // The captive is released before the base kill runs, so they are not left held by a dead
        // slime.
        if (IsServer && Carried != null) { Spit(); }
        base.KillEnemy(destroy);
        if (destroy) { return; } // OnDestroy spits whatever it is holding out
        Squelch(1f);
        EnableEnemyMesh(false, false, false);
        if (Model != null)
        {
            Model.gameObject.SetActive(false);
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
    private static void Register()
    {
        SlimeView.Ensure();
        NetworkManager.Singleton?.CustomMessagingManager?.RegisterNamedMessageHandler(Msg, (sender, r) =>
        {
            // The fields must be read in the same order and types that Send writes them: byte,
            // ulong, int, Vector3.
            r.ReadValueSafe(out byte op); r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int index); r.ReadValueSafe(out Vector3 at);
            if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) || !no.TryGetComponent(out BigSlimeAI s)) { return; }
            if (op == SwallowOp)
            {
                var p = StartOfRound.Instance.allPlayerScripts.ElementAtOrDefault(index);
                if (p != null) { s.OnSwallow(p); }
            }
            else
            {
                s.OnSpit(at);
            }
        });
        Net.Actions["slime"] = (sender, r) =>
        {
            r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int index);
            if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) && no.TryGetComponent(out BigSlimeAI s)) { s.OnTouched(index); }
        };
    }

    [HarmonyPatch(typeof(StartOfRound), "OnDestroy"), HarmonyPrefix]
    private static void Unregister()
    {
        NetworkManager.Singleton?.CustomMessagingManager?.UnregisterNamedMessageHandler(Msg);
    }

    private static void Send(byte op, ulong id, int index, Vector3 at)
    {
        NetworkManager net = NetworkManager.Singleton;
        // The server is left out because it has already applied the change locally before sending.
        // With no other clients there is nothing to send.
        List<ulong> targets = net.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
        if (targets.Count == 0) { return; }
        // Op, id, index and position take 1 + 8 + 4 + 12 = 25 bytes, which fits in the 48
        // reserved.
        using (var w = new FastBufferWriter(48, Allocator.Temp))
        {
            w.WriteValueSafe(in op); w.WriteValueSafe(in id); w.WriteValueSafe(in index); w.WriteValueSafe(in at);
            // ReliableSequenced keeps a swallow and its later spit arriving in order on every
            // client.
            net.CustomMessagingManager.SendNamedMessage(Msg, targets, w, NetworkDelivery.ReliableSequenced);
        }
    }

    internal static void Init()
    {
        McSounds.Load("mob/slime/big1", "mob/slime/big2", "mob/slime/big3", "mob/slime/big4",
            "mob/slime/attack1", "mob/slime/attack2");

        GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("MineCompany_BigSlime");
        // The size of one model unit
        float sx = Plugin.BlockSize / 16f * 4f;

        var agent = prefab.AddComponent<NavMeshAgent>();
        agent.radius = 0.9f;
        agent.height = 8f * sx;
        agent.speed = 0f;
        agent.acceleration = 60f;
        agent.angularSpeed = 400f;
        agent.stoppingDistance = 0.2f;
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;

        var ai = prefab.AddComponent<BigSlimeAI>();

        Transform model = new GameObject("Model").transform;
        model.SetParent(prefab.transform, false);

        // The opaque core
        CreeperMesh core = new CreeperMesh(sx, 32);
        core.Box(new Vector3(-3, 1, -3), new Vector3(6, 6, 6), 0, 16);
        // The face: a pair of eyes and a mouth
        core.Box(new Vector3(-3.25f, 4, 2.5f), new Vector3(2, 2, 2), 32, 0);
        core.Box(new Vector3(1.25f, 4, 2.5f), new Vector3(2, 2, 2), 32, 4);
        core.Box(new Vector3(0, 2, 2.5f), new Vector3(1, 1, 1), 32, 8);
        CreeperAI.Part(model, "Core", core.Mesh("SlimeCore"), Vector3.zero);
        // The translucent outer cube around it
        CreeperMesh jelly = new CreeperMesh(sx, 32);
        jelly.Box(new Vector3(-4, 0, -4), new Vector3(8, 8, 8), 0, 0);
        CreeperAI.Part(model, "Jelly", jelly.Mesh("SlimeJelly"), Vector3.zero);
        ai.Model = model;

        // Where it looks from: high up on the front of the cube
        Transform eye = new GameObject("Eye").transform;
        eye.SetParent(prefab.transform, false);
        eye.localPosition = new Vector3(0, 6 * sx, 2 * sx);
        ai.eye = eye;

        // Walking into it is how this thing is meant to work: a trigger a little larger than the cube
        GameObject hit = new GameObject("Collision") { layer = LayerMask.NameToLayer("Enemies"), tag = "Enemy" };
        hit.transform.SetParent(prefab.transform, false);
        var box = hit.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0, 4 * sx, 0);
        // At 9 units, the trigger reaches half a unit past the 8-unit jelly on each side.
        box.size = Vector3.one * 9f * sx;
        var rb = hit.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        // Routes the collision into EnemyAI.OnCollideWithPlayer, the way the vanilla enemies work
        hit.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

        // A scan node over the whole cube
        GameObject node = new GameObject("ScanNode") { layer = 22 };
        node.transform.SetParent(prefab.transform, false);
        node.transform.localPosition = new Vector3(0, 4 * sx, 0);
        var nodebox = node.AddComponent<BoxCollider>();
        nodebox.isTrigger = true;
        nodebox.size = Vector3.one * 8f * sx;
        var props = node.AddComponent<ScanNodeProperties>();
        props.headerText = "Big slime";
        props.subText = "Swallows you whole. Hit it to free a friend";
        props.nodeType = 1;
        props.maxRange = 40;
        props.minRange = 1;
        props.requiresLineOfSight = true;
        props.creatureScanID = -1;

        ai.creatureSFX = CreeperAI.Audio(prefab, 25);
        ai.creatureVoice = CreeperAI.Audio(prefab, 20);
        ai.enemyBehaviourStates = new[] { "Wander", "Hunt", "Carry" }.Select(n => new EnemyBehaviourState { name = n, parameterString = "" }).ToArray();
        ai.enemyHP = Plugin.SlimeHP;
        ai.AIIntervalTime = 0.2f;
        ai.syncMovementSpeed = 0.1f;
        ai.updatePositionThreshold = 0.3f;
        ai.exitVentAnimationTime = 0.5f;

        Type = ScriptableObject.CreateInstance<EnemyType>();
        Type.name = "MineCompanyBigSlime";
        Type.enemyName = "Big slime";
        Type.enemyPrefab = prefab;
        // A flat curve gives the same spawn chance all through the day.
        Type.probabilityCurve = AnimationCurve.Linear(0, 1, 1, 1);
        Type.numberSpawnedFalloff = AnimationCurve.Constant(0, 1, 1);
        Type.MaxCount = 2;
        Type.PowerLevel = 1f;
        Type.canDie = true;
        Type.stunTimeMultiplier = 1f;
        Type.doorSpeedMultiplier = 1f;
        Type.SizeLimit = NavSizeLimit.NoLimit;
        ai.enemyType = Type;

        // A rarity of 0 or less leaves it unregistered, so it never spawns.
        if (Plugin.SlimeRarity > 0)
        {
            Enemies.RegisterEnemy(Type, Plugin.SlimeRarity, LethalLib.Modules.Levels.LevelTypes.All,
                Enemies.SpawnType.Default, null, null);
        }
        Plugin.Log.LogInfo("Registered the big slime (rarity " + Plugin.SlimeRarity + " inside, every moon)");
    }
}
