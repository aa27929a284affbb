using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using MineCompany.Items;
using MineCompany.Mobs;
using MineCompany.Voxel;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Dev;

/// <summary>
/// Test walk-through: checks the shop items are listed in the store, spawns them, then tries
/// the ender pearl, the totem, TNT against a wall, the bow on a zombie, the shield against a
/// skeleton and a Piglin, logging the results and taking screenshots.
/// </summary>
internal static class ShopTest
{
  private static int hits;
  private static void Log(string s) => Plugin.Log.LogInfo($"[shoptest] {s}");

  // While on() holds, counts every hit the player takes and tops health back up to 100.
  private static IEnumerator KeepAlive(PlayerControllerB p, System.Func<bool> on)
  {
    // on() is read once per frame; once it returns false the loop ends and health is no longer
    // topped up.
    while (on())
    {
      // The loss is measured against 100 and health is reset every frame, so each frame below 100
      // counts as one hit, however many blows landed that frame.
      if (p.health < 100) { hits++; Log($"  hit: {100 - p.health} damage"); }
      p.health = 100;
      yield return null;
    }
  }

  // The first shop item with this id that is neither held nor deactivated.
  internal static McShopItem ShopItem(string id) =>
    Object.FindObjectsOfType<McShopItem>().FirstOrDefault(g => g.Def?.Id == id && !g.isHeld && !g.deactivated);

  // A camera spot about 2.5 m from the mob with nothing in the way, tried in 30 degree steps;
  // falls back to a spot in front of it.
  private static Vector3 ClearView(Transform mob, StartOfRound s)
  {
    var from = mob.position + Vector3.up * 1.2f;
    for (int i = 0; i < 360; i += 30)
    {
      // The start direction is the mob's right leaning forward, so the first spot tried is beside
      // and ahead of it rather than straight behind.
      var dir = Quaternion.Euler(0, i, 0) * (mob.right + mob.forward * 0.6f).normalized;
      // The sphere cast reaches 2.8 m, a little past the 2.5 m spot, so a wall just beyond the
      // camera also counts as in the way.
      if (!Physics.SphereCast(from, 0.3f, dir, out _, 2.8f, s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
        return from + dir * 2.5f + Vector3.up * 0.3f;
    }
    // Reached only when all twelve directions are blocked; this spot is not checked for a clear
    // view.
    return from + mob.forward * 1.5f;
  }

  // Turn the player toward a point, ignoring the height difference.
  private static void FaceFlat(PlayerControllerB p, Vector3 at)
  {
    var d = at - p.transform.position;
    d.y = 0;
    // A direction shorter than 0.1 m is skipped, since LookRotation on a near-zero vector gives no
    // usable facing.
    if (d.sqrMagnitude > 0.01f) p.transform.rotation = Quaternion.LookRotation(d);
  }

  private static void Look(PlayerControllerB p, float pitch)
  {
    // cameraUp and the camera's local angle are both set so the two agree on the pitch.
    p.cameraUp = pitch;
    p.gameplayCamera.transform.localEulerAngles = new Vector3(pitch, 0, 0);
  }

  internal static IEnumerator Run(StartOfRound s)
  {
    var rm = RoundManager.Instance;
    var p = GameNetworkManager.Instance.localPlayerController;
    var outside = s.outsideShipSpawnPosition.position + new Vector3(0, 0, -8);
    p.TeleportPlayer(outside + Vector3.up, true, 180, false, true);
    yield return new WaitForSeconds(1.5f);

    // Check that every shop item is listed in the store.
    var terminal = Object.FindObjectOfType<Terminal>();
    foreach (var d in Items.Content.All.Where(d => d.Shop))
    {
      // A negative index means the item's Item is not in the terminal's buy list.
      var index = System.Array.IndexOf(terminal.buyableItemsList, d.Item);
      Log($"store: {d.Name} {(index < 0 ? "MISSING" : $"listed at {d.Item.creditsWorth}")}");
    }

    var fwd = p.transform.forward;
    var right = p.transform.right;
    // ToList forces the Select to run; without it the lazy query would never spawn anything. The
    // offset (i - 2) * 0.6 spaces items 0.6 m apart, so the third shop item stands straight ahead
    // of the player.
    Items.Content.All.Where(d => d.Shop).Select((d, i) =>
      Items.Content.Spawn(d, p.transform.position + fwd * 2 + right * (i - 2) * 0.6f + Vector3.up * 1.2f)).ToList();

    yield return new WaitForSeconds(2.5f);
    Look(p, 35);
    yield return null;
    AutoTest.Shot("s1-shop-items");

    var pearl = ShopItem("ender_pearl");
    yield return ItemTest.Grab(p, pearl);
    Look(p, 0);
    yield return new WaitForSeconds(0.5f);
    AutoTest.Shot("s2-pearl-held");
    Look(p, -12);
    yield return null;
    var start = p.transform.position;
    var was = p.health;
    // The pearl is thrown at a pitch of -12, slightly upward, and given 4 s to land before the
    // move is measured.
    p.currentlyHeldObjectServer.UseItemOnClient();
    yield return new WaitForSeconds(4);
    Log($"pearl: moved {Vector3.Distance(start, p.transform.position):F1} m (horizontal {Vector3.Distance(new Vector3(start.x, 0, start.z), new Vector3(p.transform.position.x, 0, p.transform.position.z)):F1}), health {was} -> {p.health}, pearls left {Object.FindObjectsOfType<EnderPearlItem>().Count(g => !g.deactivated)}");

    p.TeleportPlayer(outside + Vector3.up, true, 180, false, true);
    yield return new WaitForSeconds(1);
    yield return ItemTest.Grab(p, ShopItem("totem_of_undying"));
    yield return ItemTest.Grab(p, ShopItem("shield"));
    // The totem is grabbed first and the shield second, so the totem is in a slot but the shield
    // is expected in hand when KillPlayer runs.
    Log($"totem: slots {string.Join(", ", p.ItemSlots.Select(g => g == null ? "-" : g.itemProperties.itemName))}, holding {p.currentlyHeldObjectServer?.itemProperties.itemName}");
    p.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling, 0);
    yield return new WaitForSeconds(2);
    Log($"totem: after KillPlayer dead={p.isPlayerDead} health {p.health}, totems left {Object.FindObjectsOfType<TotemItem>().Count(g => !g.deactivated)}");
    // Health is reset here in case the totem left it below 100, before the TNT's damage is
    // compared.
    p.health = 100;

    // Build a short cobblestone wall, then aim the TNT at one of its blocks.
    Mining.AddStock(Block.Cobblestone, 3);
    Mining.Selected = Block.Cobblestone;
    for (int i = 0; i < 3; i++)
    {
      // The player is moved one block width sideways per block, with offsets -1, 0 and +1, so the
      // three blocks land side by side.
      p.TeleportPlayer(outside + Vector3.up + right * (i - 1) * Plugin.BlockSize, true, 180, false, true);
      yield return new WaitForSeconds(0.4f);
      Look(p, 35);
      yield return null;
      Mining.Place(p);
    }
    var wall = BlockGroup.Resolve(2);
    var wallBlocks = wall?.Count ?? 0;
    // Without a wall the aim point falls back to 2 m in front of the start, so the TNT step still
    // runs.
    var target = wall != null && wall.Count > 0 ? wall.Center(wall.Cells.First().Key) : outside + fwd * 2;
    var stand = target - fwd * 2.6f;
    // The stand height is pinned to the ground level plus 1, so the player does not end up at the
    // height of the wall block.
    stand.y = outside.y + 1;
    p.TeleportPlayer(stand, true, 180, false, true);
    yield return new WaitForSeconds(0.5f);
    yield return ItemTest.Grab(p, ShopItem("tnt"));
    HerobrineScreen.Aim(p, target, 1);
    yield return null;
    Log($"tnt: aiming at wall block {target}, {Vector3.Distance(p.gameplayCamera.transform.position, target):F1} m");
    p.currentlyHeldObjectServer.UseItemOnClient();
    var tnt = Object.FindObjectOfType<Thrown>();
    Log($"tnt: placed at {(tnt != null ? tnt.transform.position.ToString() : "none")} ({(tnt != null ? Vector3.Distance(tnt.transform.position, target) : -1):F1} m from the block), wall {wallBlocks} blocks");
    // The player is moved 12 m back before the fuse runs out, so the health change shows the
    // blast's reach at that distance.
    p.TeleportPlayer(outside + Vector3.up - fwd * 12, true, 180, false, true);
    yield return new WaitForSeconds(1.5f);
    if (tnt != null) yield return NetherTest.CleanShot(tnt.transform.position - fwd * 4 + Vector3.up * 2,
      Quaternion.LookRotation(tnt.transform.position - (tnt.transform.position - fwd * 4 + Vector3.up * 2)), "s3-tnt-lit");
    was = p.health;
    yield return new WaitForSeconds(4);
    Log($"tnt: {(Object.FindObjectOfType<Thrown>() == null ? "gone off" : "still lit")}, wall {wallBlocks} -> {BlockGroup.Resolve(2)?.Count ?? 0} blocks, player 12 m away health {was} -> {p.health}");

    // Inside the building: a zombie in clear sight, and the bow in hand.
    float t = 0;
    // Waits at most 30 s for the interior to finish generating, then goes on either way.
    while (!rm.dungeonCompletedGenerating && t < 30) { t += 0.5f; yield return new WaitForSeconds(0.5f); }
    Object.FindObjectsOfType<EntranceTeleport>().First(e => e.isEntranceToBuilding && e.entranceId == 0).TeleportPlayer();
    yield return new WaitForSeconds(1.5f);
    var me = p.transform.position;
    var alive = true;
    p.StartCoroutine(KeepAlive(p, () => alive));
    try
    {
      // Among the 80 nodes nearest the player, take the first that has another node 8-13 m
      // away on about the same level and in clear sight: the player stands at the one, the
      // mobs spawn at the other.
      var nodes = rm.insideAINodes.Select(n => rm.GetNavMeshPosition(n.transform.position)).Distinct().ToList();
      var pos = me;
      foreach (var n in nodes.OrderBy(node => Vector3.Distance(node, me)).Take(80))
      {
        var c = nodes.FirstOrDefault(m =>
        {
          var d = Vector3.Distance(m, n);
          // A node is only accepted with a partner 8-13 m away, within 1.5 m in height, and with a
          // line from the player's eye height at 1.6 m to the mob's chest at 1.2 m unblocked.
          return d > 8f && d < 13f && Mathf.Abs(m.y - n.y) < 1.5f &&
            !Physics.Linecast(n + Vector3.up * 1.6f, m + Vector3.up * 1.2f,
              s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        });
        // If no pair is found, me stays the entrance position and pos equals it, so the mobs spawn
        // on the player.
        if (c != default) { me = n; pos = c; break; }
      }
      p.TeleportPlayer(me, false);
      yield return new WaitForSeconds(0.5f);
      Log($"spots: player {me}, mobs {pos} ({Vector3.Distance(me, pos):F1} m)");
      var bow = Object.FindObjectsOfType<BowItem>().First();
      bow.transform.position = me + Vector3.up;
      yield return ItemTest.Grab(p, bow);
      rm.SpawnEnemyGameObject(pos, 0, -1, ZombieAI.Type).TryGet(out NetworkObject zombie);
      var z = zombie.GetComponent<ZombieAI>();
      yield return new WaitForSeconds(0.5f);
      var before = z.enemyHP;

      // Aim at the zombie's chest where it stands.
      void Aim() => HerobrineScreen.Aim(p, z.transform.position + Vector3.up * 1.1f, 1f);
      bool shotTaken = false;
      float drawt = 0;
      bool cansee() => !Physics.Linecast(p.gameplayCamera.transform.position, z.transform.position + Vector3.up * 1.1f,
        s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
      Aim();
      yield return null;
      bow.UseItemOnClient();
      // Draw for at least 1.1 s, then until the zombie is in view, 6 s at most.
      while (drawt < 6 && (drawt < 1.1f || !cansee()))
      {
        Aim();
        if (!shotTaken && drawt > 0.5f) { shotTaken = true; AutoTest.Shot("s4-bow-drawing"); }
        yield return null;
        drawt += Time.deltaTime;
      }
      Log($"bow: holding {p.currentlyHeldObjectServer?.itemProperties.itemName} before release; zombie {Vector3.Distance(z.transform.position, p.transform.position):F1} m, in view {!Physics.Linecast(p.gameplayCamera.transform.position, z.transform.position + Vector3.up * 1.1f, s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)}");
      bow.UseItemOnClient(false);
      yield return null;
      Log($"bow: holding {p.currentlyHeldObjectServer?.itemProperties.itemName} after release");
      yield return new WaitForSeconds(1.5f);
      // The arrow count reads battery charge times 20, so a full charge of 1 shows 20 arrows.
      Log($"bow: zombie {Vector3.Distance(pos, me):F1} m, hp {before} -> {z.enemyHP} (dead {z.isEnemyDead}), arrows left {Mathf.RoundToInt(bow.insertedBattery.charge * 20)}");
      AutoTest.Shot("s5-bow-held");
      if (!z.isEnemyDead) z.KillEnemyOnOwnerClient(true);
      bow.insertedBattery = new Battery(false, 1); // full quiver again
      Log($"bow: restrung to {Mathf.RoundToInt(bow.insertedBattery.charge * 20)}");

      // Switch to the shield, raise it facing a skeleton and count the hits.
      var shield = p.ItemSlots.OfType<ShieldItem>().First();
      p.SwitchToItemSlot(System.Array.IndexOf(p.ItemSlots, shield), null);
      yield return new WaitForSeconds(0.6f);
      p.TeleportPlayer(me, false);
      yield return new WaitForSeconds(0.5f);
      rm.SpawnEnemyGameObject(pos, 0, -1, SkeletonAI.Type).TryGet(out NetworkObject skeleton);
      var sk = skeleton.GetComponent<SkeletonAI>();
      shield.UseItemOnClient();
      // Hits is cleared only now, so damage taken during the bow step is not counted for the shield.
      hits = 0;
      float st = 0;
      while (st < 10)
      {
        FaceFlat(p, sk.transform.position);
        // A 0.1 s window catches one frame near 2 s for the screenshot; a slow frame could skip it.
        if (st > 2 && st < 2.1f) AutoTest.Shot("s6-shield-raised");
        yield return null;
        st += Time.deltaTime;
      }
      Log($"shield: facing the skeleton 10 s, hit {hits} times (state {sk.currentBehaviourStateIndex}, {Vector3.Distance(sk.transform.position, p.transform.position):F1} m, in view {!Physics.Linecast(p.gameplayCamera.transform.position, sk.transform.position + Vector3.up * 1.4f, s.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)}, holding {p.currentlyHeldObjectServer?.itemProperties.itemName})");
      // And with the back turned to the skeleton.
      hits = 0;
      st = 0;
      while (st < 10)
      {
        var away = p.transform.position;
        // away * 2 - skeleton is the skeleton's position mirrored through the player, so the player
        // faces straight away from it.
        FaceFlat(p, away * 2 - sk.transform.position);
        yield return null;
        st += Time.deltaTime;
      }
      Log($"shield: back turned 10 s, hit {hits} times");
      shield.UseItemOnClient(false);
      sk.KillEnemyOnOwnerClient(true);

      // A Piglin: calm at first, then hit to make it chase.
      var w = rm.GetNavMeshPosition(me + p.transform.forward * 3, default, 2f);
      rm.SpawnEnemyGameObject(w, 0, -1, PiglinAI.Type).TryGet(out NetworkObject piglin);
      var pig = piglin.GetComponent<PiglinAI>();
      yield return new WaitForSeconds(2);
      Vector3 camAt = ClearView(pig.transform, s);
      yield return NetherTest.CleanShot(camAt, Quaternion.LookRotation(pig.transform.position + Vector3.up * 1.1f - camAt), "s7-piglin-calm");
      pig.HitEnemyOnLocalClient(0, Vector3.forward, p);
      yield return new WaitForSeconds(1.5f);
      camAt = ClearView(pig.transform, s);
      yield return NetherTest.CleanShot(camAt, Quaternion.LookRotation(pig.transform.position + Vector3.up * 1.1f - camAt), "s8-piglin-angry");
      Log($"piglin: state {pig.currentBehaviourStateIndex} (chase {PiglinAI.Chase})");
      pig.KillEnemyOnOwnerClient(true);
    }
    // Ends the KeepAlive loop, however the run ends; health stops being restored from here on.
    finally { alive = false; }
    yield return new WaitForSeconds(0.5f);
  }
}
