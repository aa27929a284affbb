/*
 * Entry point of the mod. When the loader creates the plugin, Awake binds each user setting to the
 * config file and starts the content, mob, shop and crafting modules. It also registers the Nether
 * moon behind an error guard, optionally registers automated test routines, hooks world generation
 * to scene loads and applies the Harmony patches in the assembly. Each setting lives in a private
 * static entry and is read through an internal static property that falls back to a default while
 * the entry is still unbound; several of these properties clamp the value to a floor or to the 0–1
 * range. Awake interleaves binding with the Init calls, so each mob's settings are bound before
 * that mob's Init runs.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MineCompany.Dev;
using MineCompany.Items;
using MineCompany.Mobs;
using MineCompany.Nether;
using MineCompany.Voxel;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace MineCompany
{
    /// <summary>
    /// The two hard dependencies make the loader start those plugins before this one and skip this
    /// plugin entirely if either is missing.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake; Name and Version also appear in the load
        /// message at the end of Awake.
        /// </summary>
        public const string Guid = "fenleto.MineCompany";
        public const string Name = "MineCompany";
        public const string Version = "0.9.1";

        /// <summary>
        /// Both are set at the very start of Awake and stay null until then, so static code that
        /// runs before the plugin wakes cannot use them.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        /// <summary>
        /// Each entry stays null until Awake binds it. The properties below read them with
        /// null-conditional access, so a setting asked for earlier yields the hard-coded fallback
        /// instead of throwing.
        /// </summary>
        static ConfigEntry<string> mcDir;
        static ConfigEntry<bool> forceFallback;
        static ConfigEntry<float> blockSize;
        static ConfigEntry<float> treeDensity;
        static ConfigEntry<float> treeRadius;
        static ConfigEntry<float> oreRoom;
        static ConfigEntry<float> chestRoom;
        static ConfigEntry<float> doorBlock;
        static ConfigEntry<float> torchLumens;
        static ConfigEntry<int> pickaxeRarity;
        static ConfigEntry<int> maxTorchLights;
        static ConfigEntry<int> creeperRarity;
        static ConfigEntry<int> creeperHP;
        static ConfigEntry<float> creeperRush;
        static ConfigEntry<float> creeperKill;
        static ConfigEntry<float> herobrineDark;
        static ConfigEntry<int> herobrineRarity;
        static ConfigEntry<int> herobrineDamage;
        static ConfigEntry<int> silverfishRarity;
        static ConfigEntry<int> silverfishDamage;
        static ConfigEntry<int> zombieRarity;
        static ConfigEntry<int> zombieHP;
        static ConfigEntry<int> zombieDamage;
        static ConfigEntry<int> skeletonRarity;
        static ConfigEntry<int> skeletonOutside;
        static ConfigEntry<int> skeletonHP;
        static ConfigEntry<int> skeletonDamage;
        static ConfigEntry<int> netherPrice;
        static ConfigEntry<int> lavaDamage;
        static ConfigEntry<int> piglinRarity;
        static ConfigEntry<int> piglinOutside;
        static ConfigEntry<int> piglinHP;
        static ConfigEntry<int> piglinDamage;
        static ConfigEntry<int> ghastRarity;
        static ConfigEntry<int> ghastHP;
        static ConfigEntry<int> ghastDamage;
        static ConfigEntry<int> magmaRarity;
        static ConfigEntry<int> magmaHP;
        static ConfigEntry<int> magmaDamage;
        static ConfigEntry<int> blazeRarity;
        static ConfigEntry<int> blazeHP;
        static ConfigEntry<int> blazeDamage;
        static ConfigEntry<bool> blazeLight;
        static ConfigEntry<bool> blazeFire;
        static ConfigEntry<bool> magmaAmbush;
        static ConfigEntry<bool> piglinGold;
        static ConfigEntry<bool> enderSteal;
        static ConfigEntry<int> enderRarity;
        static ConfigEntry<int> enderOutside;
        static ConfigEntry<int> enderNether;
        static ConfigEntry<int> enderHP;
        static ConfigEntry<int> enderDamage;
        static ConfigEntry<float> netherLight;
        static ConfigEntry<float> glowstoneLumens;
        static ConfigEntry<float> netherFog;
        static ConfigEntry<float> netherEmissive;
        static ConfigEntry<bool> netherFortress;
        static ConfigEntry<int> witherHP;
        static ConfigEntry<int> witherSkullDamage;
        static ConfigEntry<int> witherDash;
        static ConfigEntry<int> witherScrap;
        static ConfigEntry<int> wsRarity;
        static ConfigEntry<int> wsHP;
        static ConfigEntry<int> wsDamage;
        static ConfigEntry<int> slimeRarity;
        static ConfigEntry<int> slimeHP;
        static ConfigEntry<float> witherSeconds;
        static ConfigEntry<float> witherTick;
        static ConfigEntry<float> skullDrop;
        static ConfigEntry<float> slimeCarry;
        static ConfigEntry<float> otherShare;
        static ConfigEntry<Key> placeKey;
        static ConfigEntry<Key> cycleKey;
        static ConfigEntry<int> furnacePrice;
        static ConfigEntry<int> smeltsPerCoal;
        static ConfigEntry<int> pearlPrice;
        static ConfigEntry<int> totemPrice;
        static ConfigEntry<int> tntPrice;
        static ConfigEntry<int> bowPrice;
        static ConfigEntry<int> shieldPrice;

        /// <summary>
        /// Checks the disk on every read rather than caching, so creating or deleting the marker
        /// file changes the answer at the next access; Awake reads it twice, once to decide on test
        /// registration and once for the log suffix.
        /// </summary>
        internal static bool AutoTest => System.IO.File.Exists(AutoTestFile);
        /// <summary>
        /// The marker sits directly in the loader's root folder.
        /// </summary>
        internal static string AutoTestFile => System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "minecompany-autotest.txt");
        /// <summary>
        /// The fallback after ?? equals the default passed to Config.Bind for the same setting, so
        /// an unchanged setting reads the same before and after binding; SkeletonRarity reads 20
        /// both ways.
        /// </summary>
        internal static int SkeletonRarity => skeletonRarity?.Value ?? 20;
        internal static int SkeletonOutsideRarity => skeletonOutside?.Value ?? 10;
        /// <summary>
        /// Health values are floored at 1, so a setting of 0 or below still gives a mob that takes
        /// one hit: a setting of -2 gives Mathf.Max(1, -2) = 1. Damage and rarity values are
        /// returned without clamping.
        /// </summary>
        internal static int SkeletonHP => Mathf.Max(1, skeletonHP?.Value ?? 3);
        internal static int SkeletonDamage => skeletonDamage?.Value ?? 15;
        internal static int ZombieRarity => zombieRarity?.Value ?? 20;
        internal static int ZombieHP => Mathf.Max(1, zombieHP?.Value ?? 4);
        internal static int ZombieDamage => zombieDamage?.Value ?? 20;
        internal static int SilverfishRarity => silverfishRarity?.Value ?? 25;
        internal static int SilverfishDamage => silverfishDamage?.Value ?? 10;
        internal static int HerobrineRarity => herobrineRarity?.Value ?? 8;
        internal static int HerobrineDamage => herobrineDamage?.Value ?? 20;
        /// <summary>
        /// Like most float settings here, this is passed through as bound, so a value outside its
        /// described range, such as a negative time of day, is not corrected by the accessor.
        /// </summary>
        internal static float HerobrineDarkFrom => herobrineDark?.Value ?? 0.6f;
        internal static int CreeperRarity => creeperRarity?.Value ?? 30;
        internal static int CreeperHP => Mathf.Max(1, creeperHP?.Value ?? 4);
        internal static float CreeperRushSpeed => creeperRush?.Value ?? 16f;
        internal static float CreeperKillRange => creeperKill?.Value ?? 4.5f;
        /// <summary>
        /// Unlike the other accessors this has no fallback and returns null until Awake binds the
        /// entry.
        /// </summary>
        internal static string MinecraftDirConfig => mcDir?.Value;
        /// <summary>
        /// Written as a null test plus Value, which gives false before binding, the same as the
        /// bound default.
        /// </summary>
        internal static bool ForceFallbackArt => forceFallback != null && forceFallback.Value;
        internal static float BlockSize => blockSize?.Value ?? 1.25f;
        internal static int PiglinRarity => piglinRarity?.Value ?? 35;
        internal static int PiglinOutsideRarity => piglinOutside?.Value ?? 25;
        internal static int PiglinHP => Mathf.Max(1, piglinHP?.Value ?? 5);
        internal static int PiglinDamage => piglinDamage?.Value ?? 25;
        internal static int GhastRarity => ghastRarity?.Value ?? 30;
        internal static int GhastHP => Mathf.Max(1, ghastHP?.Value ?? 6);
        internal static int GhastDamage => ghastDamage?.Value ?? 40;
        internal static int MagmaCubeRarity => magmaRarity?.Value ?? 25;
        internal static int MagmaCubeHP => Mathf.Max(1, magmaHP?.Value ?? 4);
        internal static int MagmaCubeDamage => magmaDamage?.Value ?? 30;
        internal static int BlazeRarity => blazeRarity?.Value ?? 25;
        internal static int BlazeHP => Mathf.Max(1, blazeHP?.Value ?? 4);
        internal static int BlazeDamage => blazeDamage?.Value ?? 10;
        internal static bool BlazeHuntsLight => blazeLight?.Value ?? true;
        internal static bool BlazeFirePatches => blazeFire?.Value ?? true;
        internal static bool MagmaCubeAmbush => magmaAmbush?.Value ?? true;
        internal static bool PiglinGoldAggro => piglinGold?.Value ?? true;
        internal static int EndermanRarity => enderRarity?.Value ?? 15;
        internal static int EndermanOutsideRarity => enderOutside?.Value ?? 10;
        internal static int EndermanNetherRarity => enderNether?.Value ?? 25;
        internal static int EndermanHP => Mathf.Max(1, enderHP?.Value ?? 8);
        internal static int EndermanDamage => enderDamage?.Value ?? 30;
        internal static bool EndermanStealsScrap => enderSteal?.Value ?? true;
        /// <summary>
        /// The Wither's floor is 2 rather than 1, so a configured 1, 0 or negative value reads as
        /// 2.
        /// </summary>
        internal static int WitherHP => Mathf.Max(2, witherHP?.Value ?? 60);
        internal static int WitherSkullDamage => witherSkullDamage?.Value ?? 20;
        internal static int WitherDashDamage => witherDash?.Value ?? 30;
        internal static int WitherSkullScrapRarity => witherScrap?.Value ?? 6;
        internal static float WitherSeconds => witherSeconds?.Value ?? 5f;
        /// <summary>
        /// The setting is a float but is rounded to whole damage: 2.6 gives 3, 1.4 gives 1, and a
        /// negative setting stays negative.
        /// </summary>
        internal static int WitherTick => Mathf.RoundToInt(witherTick?.Value ?? 2f);
        /// <summary>
        /// Clamped to 0–1, so a setting of 1.5 reads as 1 and -0.2 reads as 0.
        /// </summary>
        internal static float WitherSkullDropChance => Mathf.Clamp01(skullDrop?.Value ?? 1f);
        internal static int WitherSkeletonRarity => wsRarity?.Value ?? 20;
        internal static int WitherSkeletonHP => Mathf.Max(1, wsHP?.Value ?? 5);
        internal static int WitherSkeletonDamage => wsDamage?.Value ?? 20;
        internal static int SlimeRarity => slimeRarity?.Value ?? 12;
        internal static int SlimeHP => Mathf.Max(1, slimeHP?.Value ?? 6);
        /// <summary>
        /// Never below 3 seconds: a setting of 1 reads as 3.
        /// </summary>
        internal static float SlimeCarryTime => Mathf.Max(3f, slimeCarry?.Value ?? 22f);
        internal static float OtherEnemyShare => Mathf.Clamp01(otherShare?.Value ?? 0.3f);
        internal static int NetherPrice => netherPrice?.Value ?? 450;
        internal static int LavaDamage => lavaDamage?.Value ?? 20;
        internal static float NetherLight => netherLight?.Value ?? 4f;
        /// <summary>
        /// Fog distance is floored at 5 m, so a setting of 0 reads as 5; the emissive strength on
        /// the next line is clamped to 0–1 like the chances above.
        /// </summary>
        internal static float NetherFog => Mathf.Max(5f, netherFog?.Value ?? 140f);
        internal static float NetherEmissive => Mathf.Clamp01(netherEmissive?.Value ?? 0.75f);
        internal static float GlowstoneLumens => glowstoneLumens?.Value ?? 3000f;
        internal static bool NetherFortress => netherFortress?.Value ?? true;
        internal static float TreeDensity => treeDensity?.Value ?? 1f;
        internal static float TreeRadius => treeRadius?.Value ?? 150f;
        /// <summary>
        /// These three room and doorway chances are not clamped, unlike the skull drop chance, so a
        /// setting of 1.4 is returned as 1.4.
        /// </summary>
        internal static float OreRoomChance => oreRoom?.Value ?? 0.30f;
        internal static float ChestRoomChance => chestRoom?.Value ?? 0.06f;
        internal static float DoorBlockChance => doorBlock?.Value ?? 0.08f;
        internal static int PickaxeScrapRarity => pickaxeRarity?.Value ?? 6;
        internal static int MaxTorchLights => maxTorchLights?.Value ?? 24;
        internal static float TorchLumens => torchLumens?.Value ?? 450f;
        internal static int FurnacePrice => furnacePrice?.Value ?? 60;
        internal static int PearlPrice => pearlPrice?.Value ?? 10;
        internal static int TotemPrice => totemPrice?.Value ?? 250;
        internal static int TntPrice => tntPrice?.Value ?? 50;
        internal static int BowPrice => bowPrice?.Value ?? 120;
        internal static int ShieldPrice => shieldPrice?.Value ?? 90;
        /// <summary>
        /// Unlike the settings above, these four are plain mutable static fields with no config
        /// entry and no binding in Awake, so any assignment changes the value for every later
        /// reader.
        /// </summary>
        internal static Vector3 TablePosition = new Vector3(3.4f, 0f, -3.75f);
        internal static Vector3 FurnacePosition = new Vector3(2.2f, 0f, -3.75f);
        internal static float TableYaw = 180f;
        internal static float FurnaceYaw = 180f;
        /// <summary>
        /// Floored at 1, so a setting of 0 or below reads as 1.
        /// </summary>
        internal static int SmeltsPerCoal => Mathf.Max(1, smeltsPerCoal?.Value ?? 2);
        /// <summary>
        /// The key fallbacks V and X match the defaults bound in Awake.
        /// </summary>
        internal static Key PlaceKey => placeKey?.Value ?? Key.V;
        internal static Key CycleKey => cycleKey?.Value ?? Key.X;

        // Kept out of Awake so the plugin still loads if the Nether moon cannot register.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void InitNether()
        {
            // Because InitNether is marked NoInlining, the JIT compiles it apart from Awake, so a
            // type these calls need that cannot be resolved fails when InitNether is first called,
            // inside Awake's try, rather than when Awake itself is compiled.
            NetherLevel.Init();
            NetherDoor.Init();
            Fireball.Init();
            PiglinAI.Init();
            GhastAI.Init();
            MagmaCubeAI.Init();
            BlazeAI.Init();
            WitherSkeletonAI.Init();
            WitherAI.Init();
            // Runs last, and InitNether is called after EndermanAI.Init in Awake, so
            // EndermanAI.Type is read only after that Init has run. EndermanNetherRarity is bound
            // by then, so a configured value such as 0 reaches AddSpawn in place of the fallback
            // 25.
            NetherLevel.AddSpawn(EndermanAI.Type, EndermanNetherRarity, inside: true, outside: true);
        }

        /// <summary>
        /// Called once by Unity on the plugin component. Config.Bind returns the value already
        /// stored in the config file when the key exists and otherwise writes the given default, so
        /// user edits survive restarts and new settings appear with their defaults after one run.
        /// </summary>
        void Awake()
        {
            // Set before anything else so the Init calls and the catch block below can use Log and
            // Instance.
            Instance = this;
            Log = Logger;
            // Each Bind takes section, key, default and description; section and key are the names
            // stored in the config file, so renaming either one leaves a user's saved value under
            // the old name unread.
            mcDir = Config.Bind("Art", "MinecraftFolder", "", "Your .minecraft folder (blank = %APPDATA%/.minecraft). Textures are read from your own install; nothing of Mojang's ships with the mod.");
            forceFallback = Config.Bind("Art", "ForceFallbackArt", false, "Use the mod's own look-alike textures even if Minecraft is installed.");
            blockSize = Config.Bind("World", "BlockSize", 1.25f, "Metres per block (1.25 makes a player two blocks tall). Must match for everyone in a lobby.");
            treeDensity = Config.Bind("World", "TreeDensity", 1f, "How many trees grow outside (1 = about 60 on grass moons, fewer on snow and barren moons; 0 = none). Host and clients should match.");
            treeRadius = Config.Bind("World", "TreeRadius", 150f, "Trees grow within this many metres of the ship.");
            oreRoom = Config.Bind("World", "OreRoomChance", 0.30f, "Chance (0-1) that a facility room has an ore chunk.");
            chestRoom = Config.Bind("World", "ChestRoomChance", 0.06f, "Chance (0-1) that a facility room without ore has a loot chest.");
            // The chance is returned unclamped by DoorBlockChance, so values outside 0–1 pass
            // through as configured.
            doorBlock = Config.Bind("World", "DoorBlockChance", 0.08f, "Chance (0-1) that an open facility doorway is walled off with planks or dirt (breakable with anything, even bare hands).");
            pickaxeRarity = Config.Bind("World", "PickaxeScrapRarity", 6, "How often worn pickaxes turn up as facility scrap (LC scrap rarity; 0 = never).");
            // MaxTorchLights is returned unclamped, so a configured 0 or negative count reaches
            // its readers as is.
            maxTorchLights = Config.Bind("Torches", "MaxTorchLights", 24, "Most torches that give light at once (each is a real light, which costs frame time).");
            torchLumens = Config.Bind("Torches", "Brightness", 450f, "Torch light in lumens.");
            placeKey = Config.Bind("Keys", "PlaceBlock", Key.V, "Place the selected block.");
            cycleKey = Config.Bind("Keys", "SwitchBlock", Key.X, "Switch to the next block in your stock.");
            furnacePrice = Config.Bind("Crafting", "FurnacePrice", 60, "Credits the furnace costs at the terminal (ship upgrades).");
            smeltsPerCoal = Config.Bind("Crafting", "SmeltsPerCoal", 2, "Raw ores one coal smelts.");
            // The creeper entries are bound here but CreeperAI.Init comes only after Content.Init,
            // McShopItem.Init and the Herobrine bindings; what matters is that all four entries
            // exist before it runs.
            creeperRarity = Config.Bind("Mobs", "CreeperRarity", 30, "How often creepers spawn in the facility (LC enemy rarity; 0 = never).");
            creeperHP = Config.Bind("Mobs", "CreeperHealth", 4, "Shovel hits a creeper takes.");
            creeperRush = Config.Bind("Mobs", "CreeperRushSpeed", 16f, "How fast (m/s) a creeper moves while nobody is looking at it and it is still far away.");
            creeperKill = Config.Bind("Mobs", "CreeperBlastKillRange", 4.5f, "Players this close (m) to a creeper's blast die; a bit further they are hurt.");
            // The shop prices are bound before McShopItem.Init below, so the price properties
            // already return configured values when it runs.
            pearlPrice = Config.Bind("Shop", "EnderPearlPrice", 10, "Credits an ender pearl costs at the terminal. Shop prices must match for everyone in a lobby.");
            totemPrice = Config.Bind("Shop", "TotemPrice", 250, "Credits a Totem of Undying costs.");
            tntPrice = Config.Bind("Shop", "TntPrice", 50, "Credits a block of TNT costs.");
            bowPrice = Config.Bind("Shop", "BowPrice", 120, "Credits a bow (with 20 arrows) costs.");
            shieldPrice = Config.Bind("Shop", "ShieldPrice", 90, "Credits a shield costs.");
            // Content.Init runs after the art, world, torch, key, crafting and shop entries are
            // bound; settings bound further down still return their fallbacks if read at this
            // point.
            Content.Init();
            McShopItem.Init();
            herobrineRarity = Config.Bind("Mobs", "HerobrineRarity", 8, "How often Herobrine haunts a round (LC enemy rarity, at most one; 0 = never).");
            herobrineDamage = Config.Bind("Mobs", "HerobrineDamage", 20, "Damage each of Herobrine's dives does once he has been angered.");
            // The bound default 0.6 matches the fallback in HerobrineDarkFrom; the accessor does
            // not clamp it.
            herobrineDark = Config.Bind("Mobs", "HerobrineDarkFrom", 0.6f, "Time of day (0 = landing, 1 = midnight) from which it is dark enough outside for Herobrine to show himself there. The facility is always dark enough.");
            CreeperAI.Init();
            silverfishRarity = Config.Bind("Mobs", "SilverfishRarity", 25, "How often silverfish spawn in the facility (LC enemy rarity; 0 = never). Infected players still hatch them at the ship.");
            silverfishDamage = Config.Bind("Mobs", "SilverfishDamage", 10, "Damage of a silverfish bite. Two bites infect you.");
            HerobrineAI.Init();
            SilverfishAI.Init();
            // ZombieAI.Init follows its three entries directly; the same bind-then-Init pattern
            // repeats below for skeletons, endermen and slimes.
            zombieRarity = Config.Bind("Mobs", "ZombieRarity", 20, "How often a group of 2-6 zombies spawns in the facility (LC enemy rarity; 0 = never). Only the first of a group counts towards the enemy cap.");
            zombieHP = Config.Bind("Mobs", "ZombieHealth", 4, "Shovel hits a zombie takes.");
            zombieDamage = Config.Bind("Mobs", "ZombieDamage", 20, "Damage of a zombie's hit (one a second while it touches you).");
            ZombieAI.Init();
            skeletonRarity = Config.Bind("Mobs", "SkeletonRarity", 20, "How often skeletons spawn in the facility (LC enemy rarity; 0 = never).");
            skeletonOutside = Config.Bind("Mobs", "SkeletonOutsideRarity", 10, "How often skeletons spawn outside (0 = never). Out in daylight under open sky they burn.");
            skeletonHP = Config.Bind("Mobs", "SkeletonHealth", 3, "Shovel hits a skeleton takes.");
            skeletonDamage = Config.Bind("Mobs", "SkeletonDamage", 15, "Damage of a skeleton's arrow.");
            SkeletonAI.Init();
            enderRarity = Config.Bind("Enderman", "Rarity", 15, "How often endermen spawn inside, on every moon (LC enemy rarity; 0 = never).");
            enderOutside = Config.Bind("Enderman", "OutsideRarity", 10, "How often endermen spawn outside, on every moon (0 = never).");
            // Read in InitNether further down, which registers endermen with the Nether level for
            // both inside and outside spawns.
            enderNether = Config.Bind("Enderman", "NetherRarity", 25, "How often endermen spawn on the Nether, inside and out (0 = only at the share every other enemy gets there).");
            enderHP = Config.Bind("Enderman", "Health", 8, "Shovel hits an enderman takes.");
            enderDamage = Config.Bind("Enderman", "Damage", 30, "Damage of an angry enderman's hit.");
            enderSteal = Config.Bind("Enderman", "StealsScrap", true, "Calm endermen pick up scrap lying around and teleport off with it.");
            EndermanAI.Init();
            // All Nether route, Nether mob and Wither entries are bound before InitNether runs,
            // since the Nether calls come only after the slime block.
            netherPrice = Config.Bind("Nether", "RoutePrice", 450, "Credits the route to 66 Nether costs. Must match for everyone in a lobby.");
            lavaDamage = Config.Bind("Nether", "LavaDamage", 20, "Damage lava does four times a second.");
            netherLight = Config.Bind("Nether", "Glow", 4f, "Brightness (lux) of the Nether's dim red light from above.");
            netherFog = Config.Bind("Nether", "FogDistance", 140f, "How far (m) you see through the Nether's smoke before it hides half of what's there.");
            netherEmissive = Config.Bind("Nether", "GlowStrength", 0.75f, "How brightly lava, glowstone, shroomlights and portals glow, 0-1 (their own colour at full strength).");
            glowstoneLumens = Config.Bind("Nether", "GlowstoneBrightness", 3000f, "Light of each glowstone cluster in lumens.");
            // NetherFortress falls back to true, the same as this bound default.
            netherFortress = Config.Bind("Nether", "FortressInterior", true, "The Nether's inside is a nether fortress built from blocks, with caverns in the four nether biomes. Off: LC's Facility, re-skinned with nether bricks. Must match for everyone in a lobby.");
            piglinRarity = Config.Bind("Nether mobs", "PiglinRarity", 35, "How often a group of 3-5 zombified piglins spawns in the Nether's fortress (0 = never).");
            piglinOutside = Config.Bind("Nether mobs", "PiglinOutsideRarity", 25, "How often zombified piglins spawn out on the Nether's wastes (0 = never).");
            piglinHP = Config.Bind("Nether mobs", "PiglinHealth", 5, "Shovel hits a zombified piglin takes.");
            piglinDamage = Config.Bind("Nether mobs", "PiglinDamage", 25, "Damage of an angry zombified piglin's sword.");
            ghastRarity = Config.Bind("Nether mobs", "GhastRarity", 30, "How often ghasts spawn over the Nether's lava (0 = never).");
            ghastHP = Config.Bind("Nether mobs", "GhastHealth", 6, "Damage a ghast takes before it dies (a blast does 6: one fireball knocked back into it kills it).");
            ghastDamage = Config.Bind("Nether mobs", "GhastFireballDamage", 40, "Damage of a ghast's fireball blast (right on top of it kills).");
            magmaRarity = Config.Bind("Nether mobs", "MagmaCubeRarity", 25, "How often big magma cubes spawn in the Nether's fortress (0 = never).");
            magmaHP = Config.Bind("Nether mobs", "MagmaCubeHealth", 4, "Shovel hits a big magma cube takes (medium ones half, small ones 1).");
            magmaDamage = Config.Bind("Nether mobs", "MagmaCubeDamage", 30, "Damage a big magma cube's touch does (medium 2/3, small 1/3).");
            blazeRarity = Config.Bind("Nether mobs", "BlazeRarity", 25, "How often blazes spawn in the Nether's fortress (0 = never).");
            blazeHP = Config.Bind("Nether mobs", "BlazeHealth", 4, "Shovel hits a blaze takes.");
            blazeDamage = Config.Bind("Nether mobs", "BlazeFireballDamage", 10, "Damage of each of a blaze's small fireballs.");
            blazeLight = Config.Bind("Nether mobs", "BlazeHuntsLight", true, "Blazes see a player with a light on from far away and one in the dark only up close, and put out the fortress lamps around them (false: they see everyone within 22 m).");
            blazeFire = Config.Bind("Nether mobs", "BlazeFirePatches", true, "A blaze's fireball that lands on the floor leaves fire burning there for a few seconds.");
            magmaAmbush = Config.Bind("Nether mobs", "MagmaCubeAmbush", true, "Magma cubes hide as magma blocks against the fortress walls and spring out when you come close.");
            piglinGold = Config.Bind("Nether mobs", "PiglinGoldAggro", true, "Zombified piglins turn on whoever they see carrying gold (gold nuggets, raw gold, gold ingots, golden tools).");
            // OtherEnemyShare clamps this to 0–1, so a setting of 1.2 reads as 1.
            otherShare = Config.Bind("Nether mobs", "OtherEnemyShare", 0.3f, "Every other enemy (LC's, the overworld Minecraft mobs, other mods') can spawn on the Nether too. Their share of the spawn odds there, inside and outside, 0-1 (0 = only nether mobs); the four nether mobs get the rest.");
            wsRarity = Config.Bind("Nether mobs", "WitherSkeletonRarity", 20, "How often wither skeletons spawn in the Nether's fortress (0 = never). They are blind and hunt by sound: sprinting, talking and mining draw them, crouch-walking doesn't.");
            wsHP = Config.Bind("Nether mobs", "WitherSkeletonHealth", 5, "Shovel hits a wither skeleton takes.");
            wsDamage = Config.Bind("Nether mobs", "WitherSkeletonDamage", 20, "Damage of a wither skeleton's sword (and it withers you).");
            skullDrop = Config.Bind("Wither", "SkullDropChance", 1f, "Chance (0-1) that a killed wither skeleton drops its skull.");
            witherScrap = Config.Bind("Wither", "SkullScrapRarity", 6, "How often wither skeleton skulls lie about the Nether's fortress as scrap (0 = never).");
            witherSeconds = Config.Bind("Wither", "WitherSeconds", 5f, "How long the Wither effect (from wither skeletons and the Wither's skulls) lasts.");
            witherTick = Config.Bind("Wither", "WitherDamagePerSecond", 2f, "Damage the Wither effect does each second.");
            // The accessor floors this at 2, so a configured 1 reads as 2.
            witherHP = Config.Bind("Wither", "Health", 60, "Damage the Wither takes before it dies (a shovel hit is 1, an arrow 1-2). Below half, arrows glance off its armour.");
            witherSkullDamage = Config.Bind("Wither", "SkullDamage", 20, "Damage of a wither skull's blast.");
            witherDash = Config.Bind("Wither", "DashDamage", 30, "Damage of the armoured Wither's charge.");
            slimeRarity = Config.Bind("Slime", "Rarity", 12, "How often big slimes spawn inside, on every moon (0 = never). One that lands on you swallows you and hops off with you, far from the entrance.");
            slimeHP = Config.Bind("Slime", "Health", 6, "Hits a big slime takes. Any hit makes it spit out whoever it carries.");
            slimeCarry = Config.Bind("Slime", "CarryTime", 22f, "Most seconds a big slime carries a player before spitting them out.");
            // BigSlimeAI.Init sits outside the Nether try block, so an exception here leaves Awake
            // and skips every step after it.
            BigSlimeAI.Init();
            // Any exception from the Nether calls, including one thrown while the runtime loads
            // InitNether's types, is logged and swallowed. Calls after the failing one inside
            // InitNether are skipped, but crafting, test registration, the scene hook and patching
            // still run.
            try { InitNether(); }
            catch (System.Exception e) { Log.LogError("The Nether moon could not be registered (is LethalLevelLoader 1.7 installed?): " + e); }
            // Runs after the Nether block, so it runs whether or not the Nether registered.
            Crafting.Init();
            // Tests are registered only if the marker file exists when Awake runs; creating the
            // file later does not register them in this session, even though AutoTest is re-read
            // on each access.
            if (AutoTest)
            {
                // Each entry pairs a name with a method that takes the round object and returns a
                // coroutine. Names need not map to distinct methods: showcase and
                // showcase-herobrine both use ShowcaseTest.Run, and shipsave and shipsave2 split
                // saving and checking into two entries.
                var tests = new (string name, System.Func<StartOfRound, System.Collections.IEnumerator> run)[]
                {
                    ("items", ItemTest.Run), ("trees", TreeTest.Run), ("inside", InsideTest.Run), ("craft", CraftTest.Run), ("creeper", CreeperTest.Run), ("herobrine", HerobrineTest.Run),
                    ("silverfish", SilverfishTest.Run), ("zombie", ZombieTest.Run), ("skeleton", SkeletonTest.Run),
                    ("shop", ShopTest.Run), ("shipsave", ShipSaveTest.Save), ("shipsave2", ShipSaveTest.Check),
                    ("moonprobe", MoonProbe.Run), ("dungeonprobe", DungeonProbe.Run), ("nether", NetherTest.Run), ("fortress", FortressTest.Run), ("walk", WalkTest.Run), ("nethermobs", NetherMobsTest.Run), ("scary", ScaryTest.Run), ("enderman", EndermanTest.Run), ("wither", WitherTest.Run), ("slime", SlimeTest.Run), ("skulluse", SkullUseTest.Run), ("lavalook", LavaLookTest.Run),
                    ("showcase", ShowcaseTest.Run), ("showcase-herobrine", ShowcaseTest.Run), ("mp", MpTest.Host),
                };
                // Written as Dev.AutoTest because inside Plugin the plain name AutoTest binds to
                // the bool property above; entries are appended in array order.
                foreach (var (name, run) in tests) Dev.AutoTest.Hooks.Add((name, run));
            }
            // Subscribed once and never removed, so WorldGen.OnLevelLoaded is called for each
            // scene that loads for the rest of the session, additive loads included, with the load
            // mode ignored.
            SceneManager.sceneLoaded += (scene, mode) => WorldGen.OnLevelLoaded(scene);
            // Applies each Harmony patch class found in this assembly under the plugin's Guid,
            // after all Init calls and the scene hook above.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            // The AUTOTEST suffix checks the marker file again, so it agrees with the registration
            // check above unless the file changed in between.
            Log.LogInfo($"{Name} {Version} loaded" + (AutoTest ? " (AUTOTEST)" : ""));
        }
    }
}
