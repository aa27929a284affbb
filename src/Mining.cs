/*
 * Lets the local player break and place voxel blocks in BlockGroups and keeps that player's block
 * inventory. Two Harmony patches drive it. A prefix on the shovel hit turns a swing into a mining
 * hit, and a postfix on the player's Update reads keys, shows station prompts, handles bare-hand
 * punching and creates the HUD. Both aim through Look, then call MineAt or Place, which apply
 * changes through Net.Edit. Mining progress, the punch cooldown and the tip message are static
 * fields shared by these paths, and the HUD draws the selection and tip from them.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using MineCompany.Voxel;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MineCompany
{
    [HarmonyPatch]
    public static class Mining
    {
        // ---- inventory (local, per player: each crew member carries their own) ----

        public static readonly Dictionary<Block, int> Stock = new();
        /// <summary>
        /// Air means nothing is selected; AddStock and Cycle move it to a block the player holds.
        /// </summary>
        public static Block Selected = Block.Air;

        /// <summary>
        /// Breaking uses the shorter reach, while placing reaches farther.
        /// </summary>
        private const float Reach = 3.6f;
        private const float PlaceReach = 4.5f;
        /// <summary>
        /// The cell and group being mined. hits counts toward breaking that cell and resets when
        /// either changes or the block breaks.
        /// </summary>
        private static Vector3Int target;
        private static Voxel.BlockGroup targetGroup;
        private static int hits;
        private static float nextPunch;
        /// <summary>
        /// Mining speed by pickaxe tier 0 to 4; TierNames uses the same index for messages.
        /// </summary>
        private static readonly float[] Speed = { 1f, 1f, 1.5f, 2f, 3f };
        private static readonly string[] TierNames = { "", "wooden", "stone", "iron", "diamond" };
        private static string tip;
        private static float tipUntil;

        /// <summary>
        /// Only one tip is held: a newer one replaces the old, and the HUD shows it until tipUntil.
        /// </summary>
        public static void Tip(string text, float seconds = 2f)
        {
            tip = text;
            tipUntil = Time.time + seconds;
        }

        public static void AddStock(Block b, int n)
        {
            // A missing key reads as 0, so the first add creates the entry.
            Stock.TryGetValue(b, out var v);
            Stock[b] = v + n;
            // The selection moves to the added block only when nothing usable is selected, so
            // picking things up keeps a valid choice.
            if (Selected == Block.Air || !Stock.TryGetValue(Selected, out var sel) || sel <= 0) Selected = b;
        }

        public static int Count(Block b) => Stock.TryGetValue(b, out var v) ? v : 0;

        public static bool Look(PlayerControllerB p, float range, out BlockGroup group, out Vector3Int hit,
            out Vector3Int before, out RaycastHit h)
        {
            group = null;
            hit = before = default;
            h = default;
            var cam = p.gameplayCamera.transform;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault | (1 << 2);
            bool found = false;
            // Triggers are collected so torch volumes can be struck, and other triggers and the
            // player's own colliders are skipped. Hits are sorted by distance so the nearest valid
            // one wins.
            foreach (var x in Physics.RaycastAll(cam.position, cam.forward, range, mask,
                         QueryTriggerInteraction.Collide).OrderBy(x => x.distance))
            {
                // Torches are a trigger volume, but a torch is a BLOCK: it has to be hit like every
                // other cube.
                if (x.collider.isTrigger && x.collider.GetComponent<Voxel.BlockGroup.TorchHit>() == null) continue;
                if (x.collider.transform.IsChildOf(p.transform)) continue;
                h = x;
                found = true;
                break;
            }
            if (!found) return false;

            // A torch reports its own group and cell for both hit and before, so mining targets
            // the torch itself.
            var torchHit = h.collider.GetComponent<Voxel.BlockGroup.TorchHit>();
            if (torchHit != null)
            {
                group = torchHit.Group;
                hit = before = torchHit.Cell;
                return true;
            }

            group = h.collider.GetComponentInParent<BlockGroup>();
            // A surface outside any group still counts as a hit with a null group: Place resolves
            // a group for it, and mining ignores it.
            if (group == null) return true;
            // The point is nudged 0.01 inward along the normal to find the struck cell and 0.01
            // outward for the cell in front of it.
            hit = group.CellAt(h.point - h.normal * 0.01f);
            before = group.CellAt(h.point + h.normal * 0.01f);
            // When the inward cell reads Air, the first solid neighbour is taken instead, checked
            // in the order right, left, up, down, +z, -z.
            if (group.Get(hit) == Block.Air)
            {
                foreach (var n in new[] { Vector3Int.right, Vector3Int.left, Vector3Int.up, Vector3Int.down,
                             new Vector3Int(0, 0, 1), new Vector3Int(0, 0, -1) })
                {
                    if (group.Get(hit + n) != Block.Air) { hit += n; break; }
                }
            }
            return true;
        }

        // ---- breaking ----

        [HarmonyPrefix, HarmonyPatch(typeof(Shovel), nameof(Shovel.HitShovel))]
        private static void Swing(Shovel __instance, bool cancel)
        {
            if (cancel) return;
            var p = __instance.previousPlayerHeldBy;
            // Only a swing by the local player mines here.
            if (p == null || p != GameNetworkManager.Instance.localPlayerController) return;
            int tier = 0; float speed; bool pick = false;
            // Only a pickaxe carries its tier and speed; other mod tools mine as tier 0 at speed
            // 1, and any other shovel at speed 2. A tool with no definition does nothing.
            if (__instance is Items.McTool tool)
            {
                if (tool.Def == null) return;
                pick = tool.Def.Kind == Items.Kind.Pickaxe;
                tier = pick ? tool.Def.Tier : 0;
                speed = pick ? Speed[Mathf.Clamp(tier, 0, 4)] : 1;
            }
            else speed = 2;
            if (!Look(p, Reach, out var g, out var cell, out _, out _)) return;
            if (g == null) return;
            MineAt(g, cell, tier, speed, pick);
        }

        public static bool MineAt(BlockGroup g, Vector3Int cell, int tier, float speed, bool pickaxe)
        {
            var b = g.Get(cell);
            if (b == Block.Air) return false;
            int hard = Blocks.Hardness[(byte)b];
            int need = Blocks.Tier[(byte)b];
            // Hardness 0 marks an unbreakable block. A required tier above 0 needs a pickaxe of at
            // least that tier.
            if (hard == 0) { Tip("Unbreakable"); return false; }
            if (need > 0 && !pickaxe) { Tip("Needs a pickaxe"); return false; }
            if (need > tier) { Tip("Needs a " + TierNames[Mathf.Clamp(need, 1, 4)] + " pickaxe"); return false; }
            // Hits count only while the same cell of the same group is struck; aiming elsewhere
            // restarts from zero.
            if (g != targetGroup || cell != target) { targetGroup = g; target = cell; hits = 0; }
            // Hardness divided by speed, rounded up, at least 1. Hardness 5 with a stone pickaxe
            // at 1.5 needs 4 hits, and the tip after the first hit shows #---.
            int hitsNeeded = Mathf.Max(1, Mathf.CeilToInt(hard / speed));
            if (++hits < hitsNeeded)
            {
                Tip(Name(b) + "  " + new string('#', hits) + new string('-', hitsNeeded - hits), 1.5f);
                return false;
            }
            hits = 0;
            Net.Edit(g, cell, Block.Air, true);
            // Ores add nothing to the stock here; other blocks add their drop unless it is Air.
            if (!Blocks.IsOre(b) && Blocks.Drop(b) != Block.Air)
            {
                var d = Blocks.Drop(b);
                AddStock(d, 1);
                Tip("+1 " + Name(d), 1f);
            }
            return true;
        }

        /// <summary>
        /// Multi-word blocks get spaced names, every torch orientation reads as Torch, and the rest
        /// use the enum name.
        /// </summary>
        public static string Name(Block b) => b switch
        {
            Block.CoalOre => "Coal ore",
            Block.IronOre => "Iron ore",
            Block.GoldOre => "Gold ore",
            Block.DiamondOre => "Diamond ore",
            Block.NetherBricks => "Nether bricks",
            Block.NetherQuartzOre => "Nether quartz ore",
            Block.NetherGoldOre => "Nether gold ore",
            Block.SoulSand => "Soul sand",
            Block.MagmaBlock => "Magma block",
            Block.RedSand => "Red sand",
            Block.SnowyGrass => "Snowy grass",
            Block.CoarseDirt => "Coarse dirt",
            Block.Torch or Block.TorchPX or Block.TorchNX or Block.TorchPZ or Block.TorchNZ => "Torch",
            _ => b.ToString(),
        };

        // ---- keys, hud, placing ----

        [HarmonyPostfix, HarmonyPatch(typeof(PlayerControllerB), "Update")]
        private static void Tick(PlayerControllerB __instance)
        {
            if (__instance != GameNetworkManager.Instance?.localPlayerController) return;
            // Ensure returns at once after the first call, so running it every frame costs little.
            Hud.Ensure();
            var p = __instance;
            var k = Keyboard.current;
            // An open crafting menu takes all input ahead of the other checks.
            if (CraftMenu.Open) { CraftMenu.Update(p); return; }

            // A menu (the terminal, Esc) owns input: nothing of ours runs while it
            // is open. A typed key is a character, never a block placement.
            if (k == null || p.isPlayerDead || p.isTypingChat || p.inTerminalMenu
                || (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen)) return;

            // The crafting stations have no interact trigger of their own, so the prompt is written here.
            var station = Crafting.LookingAt(p, out var at);
            // On a station, the interact action opens the crafting menu at a table and smelts at
            // the other station.
            if (station != default)
            {
                p.cursorTip.text = station == Crafting.Station.Table ? "Craft : [E]" : "Smelt ores : [E]";
                if (Interact())
                {
                    if (station == Crafting.Station.Table) CraftMenu.Show(p);
                    else Crafting.Smelt(at);
                }
            }

            // Cycling is handled before placing, so pressing both in one frame places the newly
            // selected block.
            if (k[Plugin.CycleKey].wasPressedThisFrame) Cycle();
            if (k[Plugin.PlaceKey].wasPressedThisFrame) Place(p);

            // Punching is a BARE HAND act.
            if (p.currentlyHeldObjectServer == null && !p.inSpecialInteractAnimation && !p.isClimbingLadder)
                Punch(p);
        }

        internal static bool Interact()
        {
            // Looks the action up by name on each call. It returns false while the settings or
            // input are not available.
            var act = IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("Interact", false);
            return act != null && act.WasPressedThisFrame();
        }

        private static void Punch(PlayerControllerB p)
        {
            if (!Look(p, Reach, out var g, out var cell, out _, out _)) return;
            if (g == null) return;
            var b = g.Get(cell);
            // Only hand-breakable blocks qualify: not Air, no pickaxe tier, and hardness above 0.
            if (b == Block.Air || Blocks.Tier[(byte)b] > 0 || Blocks.Hardness[(byte)b] == 0) return;
            // The prompt is written only when nothing else, such as a station prompt, set the
            // cursor tip this frame.
            if (string.IsNullOrEmpty(p.cursorTip.text)) p.cursorTip.text = "Punch : [LMB]";
            var act = IngamePlayerSettings.Instance?.playerInput?.actions?.FindAction("ActivateItem", false);
            if (act == null || !act.WasPressedThisFrame() || Time.time < nextPunch) return;
            // A 0.35 second cooldown paces punches, and each counts at speed 0.5, so hardness 3
            // needs 6 punches.
            nextPunch = Time.time + 0.35f;
            MineAt(g, cell, 0, 0.5f, false);
        }

        private static void Cycle()
        {
            // Held kinds are sorted by block value. If Selected is not among them, IndexOf gives
            // -1 and the first kind is chosen; after the last kind it wraps to the first.
            var have = Stock.Where(kv => kv.Value > 0).Select(kv => kv.Key).OrderBy(b => (byte)b).ToList();
            if (have.Count == 0) { Tip("No blocks. Mine some first"); return; }
            int i = have.IndexOf(Selected);
            Selected = have[(i + 1) % have.Count];
        }

        public static bool Place(PlayerControllerB p)
        {
            // An empty selection first tries cycling to another held block.
            if (Count(Selected) <= 0)
            {
                Cycle();
                if (Count(Selected) <= 0) return false;
            }
            if (!Look(p, PlaceReach, out var g, out _, out var before, out var h)) return false;
            // Placing against a torch is refused.
            if (h.collider.GetComponent<Voxel.BlockGroup.TorchHit>() != null) return false;

            // A torch attaches to floors and walls and keeps its orientation.
            var b = Selected;
            bool torch = Blocks.IsTorch(b);
            // With no group under the hit, one is resolved from whether a torch is placed and
            // whether the player or the hit point is in the ship. The placement cell is then
            // computed in that group's space.
            if (g == null)
            {
                var ss = StartOfRound.Instance;
                bool inShip = p.isInHangarShipRoom || ss.shipInnerRoomBounds.bounds.Contains(h.point);
                int kind = torch ? (inShip ? 4 : 3) : (inShip ? 1 : 2);
                g = Voxel.BlockGroup.Resolve(kind);
                if (g == null) { Tip("Can't build here"); return false; }
                before = g.CellAt(h.point + h.normal * 0.01f);
            }

            if (torch)
            {
                // The normal in group space decides the torch. Below -0.5 in y is refused, and 0.6
                // or more makes a floor torch. Otherwise the larger horizontal axis picks the wall
                // variant, so a normal of (0.9, 0, 0.1) gives TorchPX.
                var local = g.transform.InverseTransformDirection(h.normal);
                if (local.y < -0.5f) { Tip("Torches go on floors and walls"); return false; }
                if (local.y < 0.6f)
                    b = Mathf.Abs(local.x) > Mathf.Abs(local.z)
                        ? (local.x > 0 ? Block.TorchPX : Block.TorchNX)
                        : (local.z > 0 ? Block.TorchPZ : Block.TorchNZ);
                else
                    b = Block.Torch;
            }

            // The target cell must be empty.
            if (g.Get(before) != Block.Air) return false;
            // Nothing is standing in it. Triggers are ignored, so a torch's or water's trigger
            // volume does not refuse the cell.
            if (!torch && Physics.CheckBox(g.Center(before), g.HalfExtents * 0.96f, g.transform.rotation,
                    (1 << 3) | (1 << 19), QueryTriggerInteraction.Ignore))
            { Tip("Something is in the way"); return false; }

            // The stock of Selected is spent, not of b, so every torch orientation draws from one
            // torch count.
            Stock[Selected]--;
            Net.Edit(g, before, b, false);
            return true;
        }

        /// <summary>
        /// A hidden object that persists across scenes and draws the HUD with immediate-mode GUI.
        /// </summary>
        private class Hud : MonoBehaviour
        {
            private static Hud instance;
            private GUIStyle style;

            public static void Ensure()
            {
                if (instance != null) return;
                // HideAndDontSave and DontDestroyOnLoad keep this single object alive across scene
                // loads.
                var go = new GameObject("MineCompanyHud") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Hud>();
            }

            private void OnGUI()
            {
                // While crafting, the menu draws instead of the HUD.
                if (CraftMenu.Open) { CraftMenu.Draw(); return; }
                var p = GameNetworkManager.Instance?.localPlayerController;
                if (p == null || p.isPlayerDead || StartOfRound.Instance == null) return;
                if (style == null) style = new GUIStyle(GUI.skin.label)
                    { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                // Font size follows screen height, so 1080 pixels gives 26.
                style.fontSize = Mathf.RoundToInt(Screen.height / 42f);
                // Rows sit at 72% of the screen height, with the tip one line above the selection.
                float w = Screen.width, bottom = Screen.height * 0.72f, line = style.fontSize * 1.6f;

                if (Count(Selected) > 0)
                    Label(new Rect(0, bottom, w, line),
                        $"{Name(Selected)} x{Count(Selected)}    [{Plugin.PlaceKey}] place   [{Plugin.CycleKey}] switch");

                if (Mining.tip != null && Time.time < Mining.tipUntil)
                    Label(new Rect(0, bottom - line, w, line), Mining.tip);
            }

            private void Label(Rect r, string text)
            {
                // A dark copy offset by 2 pixels is drawn first as a shadow, then the orange text
                // over it.
                style.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
                GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, style);
                style.normal.textColor = new Color(1f, 0.55f, 0.2f, 1f);
                GUI.Label(r, text, style);
            }
        }
    }
}
