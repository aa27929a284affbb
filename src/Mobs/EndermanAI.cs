/*
 * Runs an enemy that moves through three states: roaming (wandering, teleporting and carrying off
 * nearby scrap), a short stare, and a hunt. Each client checks on its own whether the local
 * player's camera points at the face, and reports that through Net.Action. The server then moves
 * the enemy into Stare, and after ShakeTime into Hunt. It calms back to Roam after CalmAfter
 * seconds without close contact, or once the target can no longer be reached. Grabs and drops run
 * locally and are mirrored to the other clients by a named message whose handler is registered
 * after StartOfRound.Start. Init builds the whole prefab in code and registers the enemy type,
 * while Update plays sounds, animates and watches for stares on every client.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Nether;
using UnityEngine;
using UnityEngine.AI;
using Unity.Collections;
using Unity.Netcode;
using LethalLib.Modules;

namespace MineCompany.Mobs;

/// The Enderman: wanders and teleports around, carries off loose scrap, and
/// hunts whoever looks straight at its face. Gone in daylight outside.
[HarmonyLib.HarmonyPatch]
public class EndermanAI : EnemyAI
{
    /// <summary>
    /// State indexes for SwitchToBehaviourState. They must stay in the same order as the Roam,
    /// Stare, Hunt names that Init puts into enemyBehaviourStates.
    /// </summary>
    public const int Roam = 0, Stare = 1, Hunt = 2;
    /// <summary>
    /// StareTime is the seconds of unbroken looking before a client reports. ShakeTime is how long
    /// Stare lasts before Hunt. CalmAfter is the seconds without coming within 4 units of the
    /// target before the hunt ends.
    /// </summary>
    public const float StareTime = 0.35f, StareRange = 48, ShakeTime = 1f, CalmAfter = 30, HuntSpeed = 7;
    /// <summary>
    /// Channel name shared by Register, Unregister and Send, so all three must use this same
    /// string.
    /// </summary>
    const string Msg = "MineCompany.Ender";
    /// <summary>
    /// Set once by Init and given to the prefab's enemyType.
    /// </summary>
    public static EnemyType Type;
    /// <summary>
    /// Filled in by Init while it builds the model. Animate moves the legs, arms, head and eyes,
    /// and Hands is where a carried item is parented.
    /// </summary>
    public Transform Model, Head, Jaw, Eyes, ArmR, ArmL, LegR, LegL, Hands;
    /// <summary>
    /// Most of these floats hold Time.time stamps, but stared adds up seconds of looking. carried
    /// records whether the one mid-carry blink has happened, and shownState is the last state whose
    /// sound was played.
    /// </summary>
    internal GrabbableObject Held; float stared, nextStareSend, stareStart, lastContact, nextBlink, nextSteal, carryUntil, lastHit, nextSay, legPhase,
        huntStart; int shownState; bool carried;
    /// the scrap he's walking over to take
    GrabbableObject going;
    Vector3 lastSeenAt;
    /// <summary>
    /// Static, so every enderman shares one set of materials, built by the first instance to run
    /// Start.
    /// </summary>
    static Material skin, eyes, puff;
    /// last position, so the walk cycle follows how fast he actually moves
    Vector3 animLast;

    public override void Awake()
    {
        gameObject.hideFlags = HideFlags.None;
        base.Awake();
    }

    /// <summary>
    /// Side and node list are fixed here at spawn, before any AI tick uses them.
    /// </summary>
    public override void Start()
    {
        base.Start();
        // Inside or outside is judged by height alone, and the AI node list then follows from it.
        isOutside = transform.position.y > -80;
        allAINodes = isOutside ? RoundManager.Instance.outsideAINodes : RoundManager.Instance.insideAINodes;
        // Runs only while the shared materials are still null, which means once per process.
        if (skin == null)
        {
            var tex = McAssets.Texture("entity/enderman/enderman");
            skin = new Material(Crafting.BlockMaterial()) { name = "MineCompanyEnderman" };
            skin.SetTexture("_BaseColorMap", tex); skin.SetTexture("_MainTex", tex);
            // If HDRP/Unlit is not found, the eyes and puff fall back to lit copies of the skin
            // material, and the texture and color go to the _BaseColor slots instead.
            var unlit = Shader.Find("HDRP/Unlit");                  // the eyes glow
            var eyeTex = McAssets.Texture("entity/enderman/enderman_eyes");
            eyes = unlit != null ? new Material(unlit) : new Material(skin);
            eyes.name = "MineCompanyEndermanEyes";
            eyes.SetTexture(unlit != null ? "_UnlitColorMap" : "_BaseColorMap", eyeTex);
            if (unlit != null)
            { eyes.SetColor("_UnlitColor", Color.white); }
            McAssets.Cutout(eyes, false, 0.5f);
            puff = unlit != null ? new Material(unlit) : new Material(skin);
            puff.name = "MineCompanyPortalPuff";
            if (unlit != null)
            { puff.SetColor("_UnlitColor", new Color(0.6f, 0.15f, 0.9f)); }
            else { puff.SetColor("_BaseColor", new Color(0.6f, 0.15f, 0.9f)); }
        }
        // Every MeshRenderer gets the skin except the Eyes part. Eyes reuses the head mesh, so the
        // material is the only thing that sets it apart.
        foreach (var r in GetComponentsInChildren<MeshRenderer>())
        { r.sharedMaterial = r.transform == Eyes ? eyes : skin; }

        // Borrows the mixer group of the first enemy prefab, in any level, that has one, so these
        // sounds pass through the game's own mixing. If none is found the group is null and the
        // sources play straight to the listener.
        var sfxMixer = StartOfRound.Instance.levels.SelectMany(l => l.Enemies).Select(e => e.enemyType?.enemyPrefab?.GetComponent<EnemyAI>()).FirstOrDefault(e => e != null && e.creatureSFX != null && e.creatureSFX.outputAudioMixerGroup != null)?.creatureSFX.outputAudioMixerGroup;
        foreach (var s in new AudioSource[] { creatureSFX, creatureVoice })
        { s.outputAudioMixerGroup = sfxMixer; }
        // Random first delays keep several endermen from speaking, blinking or stealing in step.
        // For example, the first sound comes 3 to 10 seconds after spawn.
        nextSay = Time.time + UnityEngine.Random.Range(3f, 10); nextBlink = Time.time + UnityEngine.Random.Range(12f, 30);
        nextSteal = Time.time + UnityEngine.Random.Range(10f, 25);
        lastSeenAt = transform.position;
        agent.speed = 2.5f;
    }

    /// <summary>
    /// Runs once per AI tick, every 0.2 s as set by AIIntervalTime in Init. A dead enemy, or a
    /// round where every player is dead, only gets the base tick.
    /// </summary>
    public override void DoAIInterval()
    {
        if (isEnemyDead || StartOfRound.Instance.allPlayersDead)
        { base.DoAIInterval(); return; }
        switch (currentBehaviourStateIndex)
        {
            case Roam: Wander(); break;
            case Stare:
                agent.speed = 0;            // it stands watching, then comes at you
                movingTowardsTargetPlayer = false;
                // Example: if the stare began at t=10, the first tick after t=11 starts the hunt.
                if (Time.time - stareStart > ShakeTime)
                {
                    // grace from now, or the next AI tick finds them past CalmAfter
                    huntStart = lastContact = Time.time; nextBlink = Time.time + 1.5f;
                    SwitchToBehaviourState(Hunt);
                }
                break;
            case Hunt: Chase(); break;
        }
        base.DoAIInterval();
    }

    /// <summary>
    /// The order of checks matters. Daylight removal comes first, then an item already carried,
    /// then walking to a chosen item, then picking a new one, and finally blinking and searching.
    /// </summary>
    void Wander()
    {
        agent.speed = 2.5f;
        movingTowardsTargetPlayer = false;
        var today = TimeOfDay.Instance;           // outside in daylight he vanishes
        // He vanishes only outside, outside the nether, in weather other than Eclipsed, and before
        // normalized time reaches Plugin.HerobrineDarkFrom.
        bool daylight = isOutside && !NetherLevel.IsNether && today != null && today.currentLevelWeather != LevelWeatherType.Eclipsed
            && today.normalizedTimeOfDay < Plugin.HerobrineDarkFrom;
        if (daylight)
        {
            Plugin.Log.LogInfo($"Enderman {NetworkObjectId}: daylight, gone");
            Puff(transform.position);
            // Passing true destroys the object instead of leaving a body.
            KillEnemyOnOwnerClient(true);
            return;
        }
        if (Held != null)                                           // off he wanders with his prize
        {
            // One blink to a node at least 20 units away falls in the last 6 seconds of a carry.
            // Example: grabbed at t=100 with a carry of 12 s gives carryUntil=112. He blinks once
            // after t=106 and drops the item after t=112.
            if (!carried && Time.time > carryUntil - 6)
            { carried = true; Blink(FarSpot(20)); }
            if (Time.time > carryUntil) Drop();
            if (!currentSearch.inProgress) StartSearch(transform.position);
            return;
        }
        if (going != null)
        {
            // The item can be picked up or moved into the ship while he walks to it. Checking it
            // again each tick lets go of it, and the next tick goes back to normal roaming.
            if (!Stealable(going)) { going = null; return; }
            SetDestinationToPosition(going.transform.position, false);
            // He has to come within 1.6 units before the grab happens.
            if (Vector3.Distance(transform.position, going.transform.position) < 1.6f) Grab(going);
            return;
        }
        if (Plugin.EndermanStealsScrap && Time.time > nextSteal)
        {
            // The timer is reset to 20 to 40 seconds whether or not an item is found.
            nextSteal = Time.time + UnityEngine.Random.Range(20f, 40);
            // Scans every GrabbableObject in the scene and keeps the nearest one within 15 units
            // that Stealable accepts.
            going = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Where(Stealable).Where(g => Vector3.Distance(g.transform.position, transform.position) < 15).OrderBy(g => Vector3.Distance(g.transform.position, transform.position)).FirstOrDefault();
            if (going != null)
            {
                // Stops the roaming search so it does not fight the SetDestinationToPosition calls
                // on the next ticks.
                if (currentSearch.inProgress) StopSearch(currentSearch);
                return;
            }
        }
        if (Time.time > nextBlink)                                   // one more blink
        { nextBlink = Time.time + UnityEngine.Random.Range(15f, 35); Blink(FarSpot(10)); }
        if (!currentSearch.inProgress) StartSearch(transform.position);
    }

    /// <summary>
    /// Makes the next roam tick look for scrap right away, but only if EndermanStealsScrap is on
    /// and he is not already carrying or walking to an item.
    /// </summary>
    internal void StealSoon() => nextSteal = Time.time;

    /// what the enderman steals: a scrap item lying free in his own part of the
    /// map, not held by anyone and not in the ship or elevator.
    bool Stealable(GrabbableObject g) => g != null && g.itemProperties != null
        && g.itemProperties.isScrap && g.grabbable && !g.isHeld && !g.isHeldByEnemy
        && !g.isInShipRoom && !g.isInElevator && !g.deactivated && g.isInFactory != isOutside
        && g.playerHeldBy == null;


    /// <summary>
    /// Owner-side hunting: gives up, or rushes the target and blinks near them.
    /// </summary>
    void Chase()
    {
        var player = targetPlayer;
        if (player == null || !PlayerIsTargetable(player, false, false, true) || player.isInsideFactory == isOutside
            || Time.time - lastContact > CalmAfter)
        {
            Plugin.Log.LogInfo($"Enderman {NetworkObjectId}: calm again");
            targetPlayer = null; movingTowardsTargetPlayer = false;
            SwitchToBehaviourState(Roam); return;
        }
        if (currentSearch.inProgress) StopSearch(currentSearch);
        agent.speed = HuntSpeed;
        agent.acceleration = 30;
        SetMovingTowardsTargetPlayer(player);
        // blink close to the target when far away or out of sight
        float dist = Vector3.Distance(transform.position, player.transform.position);
        // A clear line from his eye transform to the player's camera counts as seen.
        bool seen = !Physics.Linecast(eye.position, player.gameplayCamera.transform.position,
            StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        // Only being within 4 units refreshes contact. Just seeing the target does not push back
        // the calm-down.
        if (dist < 4) lastContact = Time.time;
        // Once the blink timer is up, he blinks if the target is more than 9 units away or out of
        // sight. If the timer has been up for 3 seconds, he blinks anyway. The timer is set again
        // even when the chosen spot lands 9 units or more from the target and no blink takes
        // place.
        if ((Time.time > nextBlink && (dist > 9 || !seen)) || Time.time > nextBlink + 3)
        {
            nextBlink = Time.time + UnityEngine.Random.Range(4f, 7);
            var to = RoundManager.Instance.GetRandomNavMeshPositionInRadiusSpherical(player.transform.position, UnityEngine.Random.Range(3f, 6));
            if (Vector3.Distance(to, player.transform.position) < 9) Blink(to);
        }
    }

    /// a random AI node at least min away
    Vector3 FarSpot(float min)
    {
        // If no node is farther than min, he gets back his own position, and Blink then ignores it
        // because it is less than 1 unit away.
        var nodes = allAINodes.Where(n => n != null && Vector3.Distance(n.transform.position, transform.position) > min).ToList();
        if (nodes.Count == 0) return transform.position;
        return RoundManager.Instance.GetNavMeshPosition(nodes[UnityEngine.Random.Range(0, nodes.Count)].transform.position, default, 3f);
    }

    /// teleport, server side, with a puff at both ends
    internal void Blink(Vector3 to)
    {
        // Only the server moves him, and a jump of less than 1 unit is skipped.
        if (!IsServer || isEnemyDead || Vector3.Distance(to, transform.position) < 1) return;
        Puff(transform.position);
        agent.Warp(to);
        // Clients then see a position more than 4 units away, and Update snaps them there with
        // their own puffs.
        SyncPositionToClients();
        Puff(to);
        lastSeenAt = to;
    }

    /// an arrow at him: he blinks a few meters away
    internal void Dodge()
    {
        // Picks a random navmesh point 5 to 10 units away, and Blink drops it if the point is less
        // than 1 unit off.
        if (!IsServer || isEnemyDead) return;
        var to = RoundManager.Instance.GetRandomNavMeshPositionInRadiusSpherical(transform.position, UnityEngine.Random.Range(5f, 10));
        Blink(to);
        Plugin.Log.LogInfo($"Enderman {NetworkObjectId}: dodged an arrow");
    }

    // a player stared at him, reported to the server

    internal void OnStared(ulong client)
    {
        // Called on the server with the client id of whoever looked. It only acts while roaming,
        // so repeated reports during Stare or Hunt do nothing.
        if (currentBehaviourStateIndex != Roam || isEnemyDead) return;
        // The client id is matched to a player who is currently controlled. An id with no such
        // player is ignored.
        var player = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p.actualClientId == client && p.isPlayerControlled);
        if (player == null) return;
        if (Held != null) Drop();
        going = null;
        targetPlayer = player; stareStart = Time.time;      // his whole attention
        if (currentSearch.inProgress) StopSearch(currentSearch);
        SwitchToBehaviourState(Stare);
        Plugin.Log.LogInfo($"Enderman {NetworkObjectId}: stared at by {player.playerUsername}");
    }

    /// picks the item up into his hands, on every client
    void Grab(GrabbableObject g)
    {
        // Resets carried so the mid-carry blink in Wander can happen again for this item.
        going = null;
        carried = false;
        // Applies the grab here first, then Send tells every client except the host, so no one
        // applies it twice.
        carryUntil = Time.time + UnityEngine.Random.Range(10f, 16);
        ulong self = NetworkObjectId, item = g.NetworkObjectId;
        OnGrab(item);
        Send(GrabOp, self, item, default);
        Plugin.Log.LogInfo($"Enderman {NetworkObjectId}: took {g.itemProperties.itemName} at {g.transform.position}");
    }

    void Drop()
    {
        if (Held == null) return;
        // Aims 0.8 units ahead and snaps that point to the navmesh within 2 units. It then casts
        // down from 1 unit above, up to 5 units, to find the actual floor.
        var to = RoundManager.Instance.GetNavMeshPosition(transform.position + transform.forward * 0.8f, default, 2f);
        if (UnityEngine.Physics.Raycast(to + Vector3.up, Vector3.down, out var hit, 5, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        { to = hit.point; }
        to += Vector3.up * Held.itemProperties.verticalOffset; // so it sits like an item, not half in it
        // Both ids are read before OnDrop sets Held to null, and the log line also uses Held, so
        // these lines must come before OnDrop.
        ulong self = NetworkObjectId, item = Held.NetworkObjectId;
        Plugin.Log.LogInfo($"Enderman {NetworkObjectId}: dropped {Held.itemProperties.itemName} at {to}");
        OnDrop(to);
        Send(DropOp, self, item, to);
        nextSteal = Time.time + UnityEngine.Random.Range(25f, 45); // a long wander before the next item
    }

    void OnGrab(ulong item)                            // everyone
    {
        // Finds the item by its network id. An id that is not spawned, or has no GrabbableObject,
        // is ignored.
        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(item, out var obj)
            || !obj.TryGetComponent<GrabbableObject>(out var g)) return;
        Held = g;
        // Marking the item held by an enemy and not grabbable keeps players from taking it out of
        // his hands, and also makes Stealable turn it down.
        g.parentObject = Hands;                                   // rides in his hands
        g.hasHitGround = false;
        g.isHeldByEnemy = true;
        g.grabbable = false;
        g.EnablePhysics(false);
    }

    void OnDrop(Vector3 at)                       // everyone
    {
        // Held is cleared first, so a second drop does nothing.
        var g = Held; Held = null;
        if (g == null) return;
        g.parentObject = null;
        // Moves the item under the props container, keeping its world position. The start and
        // target positions are then put into that parent's local space, so the item falls from his
        // hands to the spot Drop chose.
        g.transform.SetParent(StartOfRound.Instance.propsContainer, true);
        g.EnablePhysics(true);
        g.fallTime = 0;
        g.startFallingPosition = g.transform.parent.InverseTransformPoint(g.transform.position);
        g.targetFloorPosition = g.transform.parent.InverseTransformPoint(at);
        g.floorYRot = -1;
        g.isHeldByEnemy = false;
        g.grabbable = true;
        // Matching the flag to his side means Stealable can accept the item again later.
        g.isInFactory = !isOutside;
    }

    /// <summary>
    /// Runs after every StartOfRound.Start, on every peer that has a NetworkManager.
    /// </summary>
    [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(StartOfRound), "Start")]
    static void Register()
    {
        NetworkManager.Singleton?.CustomMessagingManager
            ?.RegisterNamedMessageHandler(Msg, (sender, r) =>      // grab / drop, everyone else
            {
                // Reads the same four fields, in the same order, that Send writes.
                r.ReadValueSafe(out byte op);
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out ulong item);
                r.ReadValueSafe(out Vector3 at);
                if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)
                    || !obj.TryGetComponent<EndermanAI>(out var e)) return;
                // Any op other than GrabOp is treated as a drop.
                if (op == GrabOp) e.OnGrab(item);
                else e.OnDrop(at);
            });
        // Assigning by key replaces any earlier handler, so registering again on a later start
        // just overwrites this entry.
        Net.Actions["enderman"] = (sender, r) =>               // a look at him: server only
        {
            r.ReadValueSafe(out ulong id);
            if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)
                && obj.TryGetComponent<EndermanAI>(out var e))
            { e.OnStared(sender); }
        };
    }

    /// <summary>
    /// Removes the named handler before StartOfRound is destroyed, so the next Register does not
    /// find it still in place.
    /// </summary>
    [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
    static void Unregister()
        => NetworkManager.Singleton?.CustomMessagingManager?.UnregisterNamedMessageHandler(Msg);

    const byte GrabOp = 0, DropOp = 1;
    // grab / drop to every client but the host
    static void Send(byte op, ulong id, ulong item, Vector3 at)
    {
        var m = NetworkManager.Singleton;
        // Sends to every connected client but the server. With only the host present, nothing is
        // sent.
        var to = m.ConnectedClientsIds.Where(c => c != NetworkManager.ServerClientId).ToList();
        if (to.Count == 0) return;
        // The message needs 29 bytes: 1 for the op, 8 each for the two ids, and 12 for the
        // Vector3. That fits in the 48-byte buffer.
        using var w = new FastBufferWriter(48, Allocator.Temp);
        w.WriteValueSafe(op); w.WriteValueSafe(id); w.WriteValueSafe(item); w.WriteValueSafe(at);
        // Sequenced delivery keeps a grab and its drop in order on each client.
        m.CustomMessagingManager.SendNamedMessage(Msg, to, w, NetworkDelivery.ReliableSequenced);
    }

    public override void Update()
    {
        // a blink seen from a client: jump there instead of sliding across
        if (!IsOwner && serverPosition != Vector3.zero && Vector3.Distance(transform.position, serverPosition) > 4)
        { Puff(transform.position); transform.position = serverPosition; Puff(serverPosition); }
        base.Update();
        // Clients work out their side from height every frame, using the same threshold as Start.
        if (!IsOwner) isOutside = transform.position.y > -80;
        if (isEnemyDead) return;
        // shownState starts at 0, which is Roam, so no sound plays at spawn.
        if (currentBehaviourStateIndex != shownState)
        {
            if (currentBehaviourStateIndex == Stare) Say("mob/endermen/stare", 1f);
            // Random.Range with ints leaves out the upper bound, so this picks scream1 to scream4,
            // and the idle pick below gives idle1 to idle5.
            if (currentBehaviourStateIndex == Hunt) Say($"mob/endermen/scream{UnityEngine.Random.Range(1, 5)}", 1f);
            shownState = currentBehaviourStateIndex; // once per state change, on every client
        }
        bool angry = currentBehaviourStateIndex != Roam;
        if (Time.time > nextSay)                // idles, and screams when angry
        {
            // While angry he makes a sound every 2 to 4 seconds, and otherwise every 5 to 12.
            nextSay = Time.time + (angry ? UnityEngine.Random.Range(2f, 4) : UnityEngine.Random.Range(5f, 12));
            Say(angry ? $"mob/endermen/scream{UnityEngine.Random.Range(1, 5)}" : $"mob/endermen/idle{UnityEngine.Random.Range(1, 6)}", angry ? 0.9f : 0.6f);
        }
        // Only the owner turns him, since his agent speed is 0 in Stare. Other clients get the
        // rotation through the usual sync.
        if (IsOwner && currentBehaviourStateIndex == Stare && targetPlayer != null)   // stared at: turns to face them
        {
            var to = targetPlayer.transform.position - transform.position; to.y = 0;
            // Skips the turn when the target is almost directly above or below, so LookRotation is
            // never given a zero vector.
            if (to.sqrMagnitude > 0.01f)
            { transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), 360 * Time.deltaTime); }
        }
        Animate(angry);
        WatchForStare();
    }

    /// <summary>
    /// A sound that McSounds does not have is skipped quietly. The clip also plays through
    /// walkie-talkies.
    /// </summary>
    void Say(string sound, float volume)
    {
        var clip = McSounds.Get(sound);
        if (clip == null) return;
        creatureVoice.PlayOneShot(clip, volume);
        WalkieTalkie.TransmitOneShotAudio(creatureVoice, clip);
    }

    /// the walk, driven by how fast he actually moves
    void Animate(bool angry)
    {
        // px is one model pixel in world units, one sixteenth of a block.
        float px = Plugin.BlockSize / 16f;
        // Speed is worked out from the position change each frame, so it works on clients and the
        // host alike. The 0.001 floor keeps a zero deltaTime from dividing by zero.
        Vector3 d = (transform.position - animLast) / Mathf.Max(Time.deltaTime, 0.001f);
        Vector2 s = new Vector2(d.x, d.z);
        animLast = transform.position;
        float speed = Mathf.Min(s.magnitude, 10);                   // blink jump must not read as a huge stride
        // The phase moves 1.6 radians per unit walked. At 2 m/s that is 3.2 rad/s, or one full
        // stride about every 2 seconds.
        legPhase += Time.deltaTime * speed * 1.6f;
        // The swing is ±30°. Full swing is reached at 2 m/s. At 1 m/s
        // it is ±15°.
        float swing = Mathf.Sin(legPhase) * 30f * Mathf.Clamp01(speed / 2);
        LegR.localRotation = Quaternion.Euler(swing, 0, 0);
        LegL.localRotation = Quaternion.Euler(-swing, 0, 0);
        bool use = Held != null;
        // While carrying, both arms stay 35 degrees forward and roll 8 degrees outward. Otherwise
        // they swing opposite the legs at 60 percent of the leg swing.
        ArmR.localRotation = Quaternion.Euler(use ? -35 : -swing * 0.6f, 0, use ? -8 : 0);
        ArmL.localRotation = Quaternion.Euler(use ? -35 : swing * 0.6f, 0, use ? 8 : 0);
        // The head sits 40 px up, or 45 when angry, which opens a gap above the jaw that stays at
        // 40.
        Head.localPosition = new Vector3(0, (40 + (angry ? 5 : 0)) * px, 0);
        Eyes.localPosition = Head.localPosition;
        // trembles while staring
        var shake = currentBehaviourStateIndex == Stare ? UnityEngine.Random.insideUnitSphere * 0.05f : Vector3.zero;
        Model.localPosition = new Vector3(shake.x, 0, shake.z);
        if (angry && targetPlayer != null)
        {
            // tilts the head toward them, capped 40 up and 40 down
            var to = targetPlayer.gameplayCamera.transform.position - Head.position;
            var local = transform.InverseTransformDirection(to);
            // The pitch is minus the elevation angle toward the camera. Example: a camera 1 unit
            // up and 1 unit ahead gives atan2(1,1)=45 degrees, so a pitch of -45, clamped to -40.
            float pitch = -Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            Head.localRotation = Eyes.localRotation = Quaternion.Euler(Mathf.Clamp(pitch, -40, 40), 0, 0);
        }
        else Head.localRotation = Eyes.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// The head box runs 0 to 8 px above its pivot, so 4 px up is the middle of the face.
    /// </summary>
    internal Vector3 FacePosition => Head.position + Vector3.up * 4 * Plugin.BlockSize / 16f;  // middle of the face

    /// <summary>
    /// Runs on every client for its own local player, and only while he roams.
    /// </summary>
    void WatchForStare()
    {
        if (currentBehaviourStateIndex != Roam) { stared = 0; return; }
        var me = GameNetworkManager.Instance?.localPlayerController;
        // A player who is dead, not controlled, or on the other side of the factory cannot trigger
        // him.
        if (me == null || !me.isPlayerControlled || me.isPlayerDead || me.isInsideFactory == isOutside) { stared = 0; return; }
        var cam = me.gameplayCamera.transform;
        var to = FacePosition - cam.position;
        float d = to.magnitude;
        // The cone shrinks as distance grows. At 10 units the dot must be above 0.9975, about 4
        // degrees, and at 40 units above 0.999375, about 2 degrees. Closer than 0.5 units never
        // counts.
        bool on = d < StareRange && d > 0.5f && Vector3.Dot(cam.forward, to / d) > 1f - 0.025f / d
            && !Physics.Linecast(cam.position, FacePosition, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        // Any frame off the face sets the count back to zero, so the 0.35 seconds must be
        // unbroken.
        stared = on ? stared + Time.deltaTime : 0;
        if (stared < StareTime || Time.time < nextStareSend) return;
        // After a report, the next one comes at least 2 seconds later.
        nextStareSend = Time.time + 2;
        ulong id = NetworkObjectId;
        Net.Action("enderman", w => w.WriteValueSafe(id));
    }

    /// portal sound and a burst of purple specks
    void Puff(Vector3 at)
    {
        // Each of the two portal sounds has an even chance.
        var p = McSounds.Get(UnityEngine.Random.value < 0.5f ? "mob/endermen/portal" : "mob/endermen/portal2");
        if (p != null) AudioSource.PlayClipAtPoint(p, at + Vector3.up, 0.9f);
        // If no material exists yet, only the sound plays.
        if (puff == null) return;
        // Makes 18 small cubes without colliders, spread up to 3 units above the point.
        for (int i = 0; i < 18; i++)
        {
            var s = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(s.GetComponent<Collider>());
            s.GetComponent<MeshRenderer>().sharedMaterial = puff;
            s.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.transform.position = at + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(0f, 3), UnityEngine.Random.Range(-0.5f, 0.5f));
            s.transform.localScale = Vector3.one * 0.07f;
            s.AddComponent<Speck>().Velocity = new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(0.2f, 1.2f), UnityEngine.Random.Range(-0.6f, 0.6f));
        }
    }

    /// <summary>
    /// Each speck destroys itself after 1.2 seconds.
    /// </summary>
    class Speck : MonoBehaviour // a speck of purple dust, drifting and shrinking
    {
        public Vector3 Velocity; float age;
        void Update()
        {
            age += Time.deltaTime;
            if (age > 1.2f) { Destroy(gameObject); return; }
            transform.position += Velocity * Time.deltaTime;
            // Shrinks evenly to nothing, so at 0.6 seconds it is half size, 0.035.
            transform.localScale = Vector3.one * 0.07f * (1 - age / 1.2f);
        }
    }

    /// one hit a second, only while hunting
    public override void OnCollideWithPlayer(Collider other)
    {
        base.OnCollideWithPlayer(other);
        var player = MeetsStandardPlayerCollisionConditions(other, false, true);
        if (player == null || currentBehaviourStateIndex != Hunt || Time.time - lastHit < 1) return;
        lastHit = Time.time;
        // Deals Plugin.EndermanDamage and pushes the player along his facing direction.
        player.DamagePlayer(Plugin.EndermanDamage, true, true, CauseOfDeath.Mauling, 0, false, transform.forward * 4);
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead) return;
        // HP goes down on every peer that runs this, but only the owner acts on the result below.
        enemyHP -= force;
        Say($"mob/endermen/hit{UnityEngine.Random.Range(1, 5)}", 1f);
        if (!IsOwner) return;
        // He drops the item where he stands before dying, so it is not left parented to his hands.
        if (enemyHP <= 0) { if (Held != null) Drop(); KillEnemyOnOwnerClient(); return; } // dead: drop the item where he is
        // A hit from a player makes that player the target and resets lastContact, so CalmAfter
        // counts from this hit.
        if (playerWhoHit != null)
        {
            if (Held != null) Drop();
            going = null;
            targetPlayer = playerWhoHit; huntStart = lastContact = Time.time;
            if (currentSearch.inProgress) StopSearch(currentSearch);
            if (currentBehaviourStateIndex != Hunt) SwitchToBehaviourState(Hunt);
        }
        // sometimes blinks away when hit
        if (UnityEngine.Random.value < 0.25f)
        {
            Blink(RoundManager.Instance.GetRandomNavMeshPositionInRadiusSpherical(transform.position, UnityEngine.Random.Range(6f, 12)));
            // Pushes back the next hunt blink so he does not blink again right after this one.
            nextBlink = Time.time + 1.5f;
        }
    }

    /// <summary>
    /// The server lets go of the item before the base death handling runs.
    /// </summary>
    public override void KillEnemy(bool destroy = false)
    {
        if (IsServer && Held != null) Drop();
        base.KillEnemy(destroy);
        // A destroyed enemy gets no death sound and no fallen pose.
        if (destroy) return;
        Say("mob/endermen/death", 1f);
        if (Model != null)
        { Model.localRotation = Quaternion.Euler(0, 0, 90); }
    }

    /// builds the prefab and registers the enemy
    internal static void Init()
    {
        // Preloads every sound name that the rest of the class asks McSounds for.
        McSounds.Load("mob/endermen/idle1", "mob/endermen/idle2", "mob/endermen/idle3", "mob/endermen/idle4", "mob/endermen/idle5",
            "mob/endermen/scream1", "mob/endermen/scream2", "mob/endermen/scream3", "mob/endermen/scream4", "mob/endermen/stare",
            "mob/endermen/hit1", "mob/endermen/hit2", "mob/endermen/hit3", "mob/endermen/hit4", "mob/endermen/death",
            "mob/endermen/portal", "mob/endermen/portal2");

        var prefab = NetworkPrefabs.CreateNetworkPrefab("MineCompany_Enderman");
        float px = Plugin.BlockSize / 16f;
        var agent = prefab.AddComponent<NavMeshAgent>();
        agent.radius = 0.35f; agent.height = 46 * px; agent.speed = 2.5f; agent.acceleration = 14;
        agent.angularSpeed = 540; agent.stoppingDistance = 0.3f; agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
        var ai = prefab.AddComponent<EndermanAI>();

        var model = new GameObject("Model").transform;
        // Each limb is a 2 by 30 by 2 px box hanging from its pivot, with top px above it. Legs
        // use 0, and arms use 2, so the arms rise 2 px above the shoulder.
        Transform Limb(string name, Vector3 at, float top)          // top is the face above the pivot
        {
            var c = new CreeperMesh(px, 32);
            c.Box(new Vector3(-1, top - 30, -1), new Vector3(2, 30, 2), 56, 0); // hangs below the pivot, so it swings from the hip
            return CreeperAI.Part(model, name, c.Mesh("EndermanLimb"), at * px);
        }
        model.SetParent(prefab.transform, false);
        var body = new CreeperMesh(px, 32);
        // The body spans 28 to 40 px up, and the legs hang 30 px down from hips at 28.
        body.Box(new Vector3(-4, 28, -2), new Vector3(8, 12, 4), 32, 16);
        CreeperAI.Part(model, "Body", body.Mesh("EndermanBody"), Vector3.zero);
        var jaw = new CreeperMesh(px, 32);
        // The jaw sits at 40 to 48 px, where the head rests when calm. When angry, the head moves
        // up and the jaw shows below it.
        jaw.Box(new Vector3(-4, 40, -4), new Vector3(8, 8, 8), 0, 16);
        ai.Jaw = CreeperAI.Part(model, "Jaw", jaw.Mesh("EndermanJaw"), Vector3.zero);
        ai.Jaw.localScale = new Vector3(0.97f, 1, 0.97f);            // against z-fighting
        var head = new CreeperMesh(px, 32);
        head.Box(new Vector3(-4, 0, -4), new Vector3(8, 8, 8), 0, 0);
        var headMesh = head.Mesh("EndermanHead");
        ai.Head = CreeperAI.Part(model, "Head", headMesh, new Vector3(0, 40, 0) * px);
        // The eyes are a second copy of the head mesh, scaled 1.01 so their texture sits just
        // outside the skin.
        ai.Eyes = CreeperAI.Part(model, "Eyes", headMesh, new Vector3(0, 40, 0) * px);   // same mesh, its own texture
        ai.Eyes.localScale = Vector3.one * 1.01f;
        ai.LegR = Limb("LegR", new Vector3(2, 28, 0), 0);
        ai.LegL = Limb("LegL", new Vector3(-2, 28, 0), 0);
        ai.ArmR = Limb("ArmR", new Vector3(5, 38, 0), 2);
        ai.ArmL = Limb("ArmL", new Vector3(-5, 38, 0), 2);
        var hands = new GameObject("Hands").transform;          // the carried item rides here
        hands.SetParent(model, false);
        hands.localPosition = new Vector3(0, 26, 10) * px;
        ai.Hands = hands;
        ai.Model = model;

        // Chase casts its line-of-sight check from this point.
        var eye = new GameObject("Eye").transform;
        eye.SetParent(prefab.transform, false);
        eye.localPosition = new Vector3(0, 44 * px, 4 * px);
        ai.eye = eye;

        // the hitbox covers his whole body
        var col = new GameObject("Collision") { layer = 19, tag = "Enemy" };
        col.transform.SetParent(prefab.transform, false);
        var box = col.AddComponent<BoxCollider>();
        // The trigger is 10 px square and runs from the feet up to 48 px.
        box.isTrigger = true; box.center = new Vector3(0, 24 * px, 2 * px);
        box.size = new Vector3(10 * px, 48 * px, 10 * px);
        // A kinematic Rigidbody lets the trigger report contacts without physics moving it.
        var rb = col.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.useGravity = false;
        col.AddComponent<EnemyAICollisionDetect>().mainScript = ai;

        var node = new GameObject("ScanNode") { layer = 22 };
        node.transform.SetParent(prefab.transform, false);
        node.transform.localPosition = new Vector3(0, 30 * px, 0);
        var nodeBox = node.AddComponent<BoxCollider>();
        nodeBox.isTrigger = true; nodeBox.size = Vector3.one;
        var props = node.AddComponent<ScanNodeProperties>();
        props.headerText = "Enderman"; props.subText = "Don't look at its face";
        props.nodeType = 1; props.maxRange = 40; props.minRange = 1; props.requiresLineOfSight = true; props.creatureScanID = -1;

        ai.creatureSFX = CreeperAI.Audio(prefab, 20);
        ai.creatureVoice = CreeperAI.Audio(prefab, 35);
        // The order here must match the Roam, Stare and Hunt constants.
        ai.enemyBehaviourStates = new[] { "Roam", "Stare", "Hunt" }.Select(n => new EnemyBehaviourState { name = n, parameterString = "" }).ToArray();
        ai.enemyHP = Plugin.EndermanHP;
        ai.AIIntervalTime = 0.2f; ai.syncMovementSpeed = 0.12f; ai.updatePositionThreshold = 0.3f;
        ai.exitVentAnimationTime = 0.5f;

        Type = ScriptableObject.CreateInstance<EnemyType>();
        Type.name = "MineCompanyEnderman";
        Type.enemyName = "Enderman"; Type.enemyPrefab = prefab;
        // A flat curve of 1 keeps the spawn weight the same all day.
        Type.probabilityCurve = AnimationCurve.Linear(0, 1, 1, 1); Type.numberSpawnedFalloff = AnimationCurve.Constant(0, 1, 1);
        Type.MaxCount = 2;
        Type.PowerLevel = 2;
        Type.canDie = true; Type.stunTimeMultiplier = 1; Type.doorSpeedMultiplier = 1; Type.SizeLimit = NavSizeLimit.NoLimit;
        ai.enemyType = Type;
        // Inside and outside are registered separately, and a rarity of 0 leaves that spawn type
        // out.
        if (Plugin.EndermanRarity > 0)
        { Enemies.RegisterEnemy(Type, Plugin.EndermanRarity, Levels.LevelTypes.All, Enemies.SpawnType.Default); }
        if (Plugin.EndermanOutsideRarity > 0)
        { Enemies.RegisterEnemy(Type, Plugin.EndermanOutsideRarity, Levels.LevelTypes.All, Enemies.SpawnType.Outside); }
        Plugin.Log.LogInfo($"Registered the enderman (rarity {Plugin.EndermanRarity} inside, {Plugin.EndermanOutsideRarity} outside, every moon, modded ones too)");
    }
}
