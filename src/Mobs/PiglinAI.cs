using System.Linq;
using GameNetcodeStuff;
using LethalLib.Modules;
using MineCompany.Items;
using MineCompany.Nether;
using UnityEngine;
using UnityEngine.AI;

namespace MineCompany.Mobs;

// The zombified piglin: a zombie that stays neutral until it's hit, or until a player close by
// and in its sight carries gold.
public class PiglinAI : ZombieAI
{
    public const float GoldRange = 12f; // The gold has to be this close, and in sight, to make one angry

    public static EnemyType Type;
    public Transform EarR, EarL;
    static Mesh swordMesh;
    static Material swordSkin;

    // The piglin only goes for you once you've hit it or it can see gold
    protected override bool Neutral => true;
    protected override string SkinTexture => "entity/piglin/zombified_piglin";
    protected override int Damage => Plugin.PiglinDamage;
    protected override float CallRange => 30f;    // Calls the others from further off
    protected override int Followers => Random.Range(2, 5);    // Two to four at a time

    protected override string IdleSound => "mob/zombified_piglin/zpig" + Random.Range(1, 5);
    protected override string ChaseSound => "mob/zombified_piglin/zpigangry" + Random.Range(1, 5);
    protected override string HurtSound => "mob/zombified_piglin/zpighurt" + Random.Range(1, 3);
    protected override string DeathSound => "mob/zombified_piglin/zpigdeath";

    /// <summary>
    /// Returns the player who sets it off, or null to stay neutral; with gold aggro turned off,
    /// gold never provokes it.
    /// </summary>
    protected override PlayerControllerB Provoked()
    {
        if (!Plugin.PiglinGoldAggro) return null;
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            // The first targetable player in reach who carries gold
            if (PlayerIsTargetable(p, false, false, true) && StillProvoked(p))
                return p;
        return null;
    }

    protected override bool StillProvoked(PlayerControllerB p)
    {
        // Checked cheapest first: distance, then the inventory, then the line-of-sight raycast.
        if (Vector3.Distance(p.transform.position, transform.position) > GoldRange) return false;
        // Any slot holding a gold nugget, raw gold or gold ingot counts, not only the held item.
        if (!p.ItemSlots.Any(i => i != null && gold.Contains(Content.Of(i.itemProperties) is Def d ? d.Id : null))) return false;
        // Sight runs from the piglin's eye to the player's camera; any wall or floor between them
        // keeps it calm.
        return !Physics.Linecast(eye.position, p.gameplayCamera.transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    // The gold sword, held in the right hand
    protected override void Dress()
    {
        // The sword mesh and material are built once and shared by every piglin.
        if (swordMesh == null)
        {
            Texture2D tex = McAssets.Texture("item/golden_sword");
            swordMesh = ItemMesh.Build(tex, Plugin.BlockSize / 16f * 0.9f);
            // The item's own texture goes on as it is
            swordSkin = new Material(Crafting.BlockMaterial()) { name = "MineCompanyItem golden_sword" };
            swordSkin.SetTexture("_BaseColorMap", tex);
            swordSkin.SetTexture("_MainTex", tex);
        }

        var sword = new GameObject("Sword");
        sword.transform.SetParent(ArmR, false);
        float px = Plugin.BlockSize / 16f;
        // The offset is given in model pixels and scaled to world units by px.
        sword.transform.localPosition = new Vector3(2f, -9.5f, 5.76f) * px;
        // The sword laid along the hand, tilted 10 degrees about x
        Vector3 fwd = new Vector3(1f, 1f, 0f).normalized, up = new Vector3(-1f, 1f, 0f).normalized;
        // Inverting the look rotation turns the item's diagonal (1,1,0) onto the hand's forward
        // axis before the tilt.
        sword.transform.localRotation = Quaternion.Euler(-10f, 0f, 0f) * Quaternion.Inverse(Quaternion.LookRotation(fwd, up));
        sword.AddComponent<MeshFilter>().sharedMesh = swordMesh;
        sword.AddComponent<MeshRenderer>().sharedMaterial = swordSkin;
    }

    protected override void Arms(float legSwing)
    {
        // State indices 1 and 2 are the angry states; the arm pose depends on this order of
        // states.
        bool angry = currentBehaviourStateIndex == Chase || currentBehaviourStateIndex == Warn; // Searching or chasing
        // The sword arm swings up high while angry, and with the stride otherwise
        ArmR.localRotation = Quaternion.Euler(angry ? -70f + Mathf.Sin(Time.time * 9f) * 25f : -legSwing, 0f, 0f);
        ArmL.localRotation = Quaternion.Euler(legSwing, 0f, 0f);
        // The ears flap 6 degrees either way around a 30-degree rest angle, mirrored between the
        // two sides.
        float ear = Mathf.Sin(Time.time * 3f) * 6f; // The ears flap gently
        EarR.localRotation = Quaternion.Euler(0f, 0f, 30f + ear);
        EarL.localRotation = Quaternion.Euler(0f, 0f, -30f - ear);
    }

    internal static void Init()
    {
        // Sound names must match the ones the sound properties build: zpig1 to 4, zpigangry1 to 4,
        // zpighurt1 and 2.
        McSounds.Load("mob/zombified_piglin/zpig1", "mob/zombified_piglin/zpig2", "mob/zombified_piglin/zpig3", "mob/zombified_piglin/zpig4",
            "mob/zombified_piglin/zpigangry1", "mob/zombified_piglin/zpigangry2", "mob/zombified_piglin/zpigangry3", "mob/zombified_piglin/zpigangry4",
            "mob/zombified_piglin/zpighurt1", "mob/zombified_piglin/zpighurt2", "mob/zombified_piglin/zpigdeath");
        float px = Plugin.BlockSize / 16f;
        // Head, snout and tusks
        var head = new CreeperMesh(px, 64);
        // Box takes a corner, a size in pixels and the texture origin on the 64-pixel sheet.
        head.Box(new Vector3(-5, 24, -4), new Vector3(10, 8, 8), 0, 0);
        head.Box(new Vector3(-2, 24, 4), new Vector3(4, 4, 1), 31, 1);
        head.Box(new Vector3(2, 24, 4), new Vector3(1, 2, 1), 2, 4);
        head.Box(new Vector3(-3, 24, 4), new Vector3(1, 2, 1), 2, 0);
        PiglinAI piglin = ZombieAI.Build<PiglinAI>("Zombified piglin", head, "Neutral, unless you hit one or carry gold", Plugin.PiglinHP, false);
        // The ears are parts of their own, hung from the sides of the head so they can flap
        var earR = new CreeperMesh(px, 64); earR.Box(new Vector3(0, -5, -2), new Vector3(1, 5, 4), 39, 6);
        var earL = new CreeperMesh(px, 64); earL.Box(new Vector3(-1, -5, -2), new Vector3(1, 5, 4), 51, 6);
        // Pivots sit at the head's sides, 4.5 pixels out and 30 up, so the rotation in Arms swings
        // each ear from its top.
        piglin.EarR = CreeperAI.Part(piglin.Model, "EarR", earR.Mesh("PiglinEar"), new Vector3(4.5f, 30, 0) * px);
        piglin.EarL = CreeperAI.Part(piglin.Model, "EarL", earL.Mesh("PiglinEar"), new Vector3(-4.5f, 30, 0) * px);
        Type = piglin.enemyType;
        Type.MaxCount = 3; // Three at the most at once
        // They keep to the Nether: one rarity inside, one outside
        NetherLevel.AddSpawn(Type, Plugin.PiglinRarity, true, false);
        NetherLevel.AddSpawn(Type, Plugin.PiglinOutsideRarity, false, true);
        Plugin.Log.LogInfo($"Registered the zombified piglin (Nether only: rarity {Plugin.PiglinRarity} inside, {Plugin.PiglinOutsideRarity} outside)");
    }

    /// <summary>
    /// Item ids that count as gold for StillProvoked.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> gold = new System.Collections.Generic.HashSet<string> { "gold_nugget", "raw_gold", "gold_ingot" };
}
