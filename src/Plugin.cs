/*
 * BepInEx entry point for the mod. Awake binds the config entries, creates a persistent root
 * object with an inactive staging child for CatchPal, records which optional plugins are loaded,
 * and registers extra ZDO keys for two of them. It then applies Harmony patches whose selection
 * depends on those flags, so detection must come before PerformPatches. Afterwards it attaches the
 * PrefabManager component and hooks Jotunn events so items are registered once vanilla prefabs
 * exist and again after every configuration sync. The other files read the static fields and flags
 * declared here.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;
using Jotunn.Managers;
using BepInEx.Logging;
using PortablePals;

namespace PortablePals
{
    /// <summary>
    /// Jotunn requires every peer to have the mod with matching major and minor versions; soft
    /// dependencies only order loading after those plugins when present and don't block loading
    /// without them.
    /// </summary>
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [BepInDependency("Yggdrah.BetterRiding", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Raelaziel.OdinHorse", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("RustyMods.VikingNPC", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("warpalicious.MonsterModifiers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(AllTameableGUID, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.creaturelevelcontrol", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("ixtania.valheim.PortablePals", "PortablePals", "0.3.3")]
    [BepInDependency("ixtania.CreatureGenetics",BepInDependency.DependencyFlags.SoftDependency)]

    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Applied because PerformPatches runs PatchAll on Plugin itself; it only writes a log line
        /// when the scene shuts down.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
        static void Postfix() {
            DBG.blogInfo("Reseting PortablePals");
        }
        public static ConfigEntry<int> nexusID;
        public static string assetPath = "Assets/PortablePals/";

        public static ConfigEntry<string> cfg;

        //Pal Stone Options
        //Normal Pal Stone
        public static ConfigEntry<int> durability;
        public static ConfigEntry<bool> repairable;
        public static ConfigEntry<bool> destroyOnBreak;
        public static ConfigEntry<string> recipe;
        public static ConfigEntry<string> craftingStation;

        public static ConfigEntry<float> cooldown;
        /// <summary>
        /// Read by DBG.blogDebug and tryblogDebug on every call, so toggling it takes effect at
        /// once.
        /// </summary>
        public static ConfigEntry<bool> debugout;
        public static ConfigEntry<string> recipe_Heal;

        //Heal Pal Stone
        public static ConfigEntry<float> percentHealPerMin;
        public static ConfigEntry<string> recipe_Speed;
        
        //Speed Pal Stone
        public static ConfigEntry<float> speedIncrease;
        public static ConfigEntry<int> Speed_buffLength;
        public static ConfigEntry<string> recipe_Armor;
        
        //Armour Pal Stone
        public static ConfigEntry<int> Armor_buffLength;
        public static ConfigEntry<float> T2Durability;
        /// <summary>
        /// Read once in PerformPatches, so changing it later doesn't add or remove the overlay
        /// patches.
        /// </summary>
        public static ConfigEntry<bool> EmptyStoneOverlay;
        public static ConfigEntry<string> ModCompatZDOs;
        /// <summary>
        /// Every DBG logging helper goes through this logger.
        /// </summary>
        public static ManualLogSource logger;
        public static GameObject Root;
        public static PrefabManager prefabManager;

        //mod compatibility
        
        public static bool hasCLLC = false;
        public const string CLLCGUID = "org.bepinex.plugins.creaturelevelcontrol";
        public static bool hasAT = false;
        public const string AllTameableGUID = "ixtania.valheim.AllTameable";
        public static bool hasCG = false;
        public const string CreatureGeneticsGUID = "ixtania.CreatureGenetics";
        public static bool hasMonMod = false;
        public const string MonModGUID = "warpalicious.MonsterModifiers";
        public static bool hasSLS = false;
        public const string SLSGUID = "MidnightsFX.StarLevelSystem";
        public static bool hasYBR = false;
        public const string BetterRidingGUID = "Yggdrah.BetterRiding";
        /// <summary>
        /// Shared with Patches.AddItems so the localizer loads once per process, not on every
        /// ObjectDB wake.
        /// </summary>
        public static bool localizeLoaded = false;

        void Awake()
        {
            // Assigned before anything else so the DBG calls further down can log.
            logger = Logger;

            /* ==========SERVER STUFF========== */

            /* ANIMAL PALSTONE */////////////////////
            /* Crafting */
            recipe = Config.Bind("2: Crafting", "Crafting Recipe", "FreezeGland:15,Crystal:8,WolfClaw:5,Obsidian:10", new ConfigDescription("What is the recipe for craft, separate amount with : and different items with ,",
                        null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Entries marked IsAdminOnly are server-controlled settings that Jotunn synchronizes
            // to clients.
            craftingStation = Config.Bind("2: Crafting", "Crafting Station", "piece_workbench:3", new ConfigDescription("What is the required Crafting Station and Level, separated by a : " +
                        "such as piece_workbench:3 would be lvl 3 Workbench (vanilla stations are: piece_workbench, forge, piece_cauldron, piece_stonecutter, piece_artisanstation, blackforge, piece_magetable",
                        null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            durability = Config.Bind("2: Crafting", "Durability", 10, new ConfigDescription("Durability of Basic PalStone, 0 is indestuctable", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            repairable = Config.Bind("2: Crafting", "Repairable", true, new ConfigDescription("If durability is used, can stone be repaired?", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            destroyOnBreak = Config.Bind("2: Crafting", "destroyOnBreak", false, new ConfigDescription("If durability is used, will the stone be destroyed when out of durability (sets repairable to false)", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            cooldown = Config.Bind("2: Crafting", "Cooldown", 20f, new ConfigDescription("Cooldown between uses in seconds", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Plain string descriptions carry no admin flag, so these two general settings stay
            // local to each player.
            debugout = Config.Bind("1: General", "Debug Output", false, "Determines if debug is output to bepinex log");
            EmptyStoneOverlay = Config.Bind("1: General", "Use Item Overlay", true, "Determines if you want to have an item overlay to show which palstones are empty");

            T2Durability = Config.Bind("2: Crafting", "Tier 2 Durability", 2f, new ConfigDescription("Durability Multiplier for Special PalStones, 1 is same, 2 would be double", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            /* HEALING PALSTONE */////////////////////
            /* Crafting */
            recipe_Heal = Config.Bind("3: Healing Stone", "Crafting Recipe", "PalStone:1,LinenThread:10,DragonTear:2,MeadHealthMinor:5", new ConfigDescription("What is the recipe for crafting the Healing Pal Stone, separate amount with : and different items with ,",
                        null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            /* Healing Mechanic */
            percentHealPerMin = Config.Bind("3: Healing Stone", "Healing Per Minute", 0.05f, new ConfigDescription("What percent does a creature trapped in a healing pal stone gain per minute as a decimal (0.05 is 5% per minute)", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            /* SPEED PALSTONE */////////////////////
            /* Crafting */
            recipe_Speed = Config.Bind("4: Speed Stone", "Crafting Recipe", "PalStone:1,LinenThread:10,DragonTear:2,MeadStaminaMinor:5", new ConfigDescription("What is the recipe for crafting the Speed Pal Stone, separate amount with : and different items with ,",
                        null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            /* Speed Mechanic */
            speedIncrease = Config.Bind("4: Speed Stone", "Percent Speed Increase", 0.2f, new ConfigDescription("What percent does a creature released from a speed stone gain as a decimal (0.2 is 20% speed increase)", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Shown in the speed stone's tooltip in seconds, next to the speed percentage.
            Speed_buffLength = Config.Bind("4: Speed Stone", "Buff Length", 180, new ConfigDescription("How long does the speed buff last in seconds", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));


            /* ARMOUR PALSTONE */////////////////////
            /* Crafting */
            recipe_Armor = Config.Bind("5: Armour Stone", "Crafting Recipe", "PalStone:1,LinenThread:10,DragonTear:2,LoxPelt:15", new ConfigDescription("What is the recipe for crafting the Speed Pal Stone, separate amount with : and different items with ,",
                        null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Armor_buffLength = Config.Bind("5: Armour Stone", "Buff Length", 180, new ConfigDescription("How long does the armour buff last in seconds", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));


            /* MOD COMPATABILITY */////////////////////
            /* Crafting */
            ModCompatZDOs = Config.Bind("6: Mod Compatibility", "Mod ZDOs", "", new ConfigDescription("Can add zdos that are used by mods and save them to the palstone, separate zdos with , (comma). Some mods may require more complex compatibility.",
                        null, new ConfigurationManagerAttributes { IsAdminOnly = true }));


            /* ==========SERVER STUFF========== */

            Root = new GameObject("PortablePals Root");
            // Keeps Root, and with it the staging object and the PrefabManager component, alive
            // across scene loads.
            DontDestroyOnLoad(Root);
            CatchPal.Staging = new GameObject("Staging Area");
            CatchPal.Staging.transform.SetParent(Root.transform);
            // An inactive parent makes everything placed under Staging inactive in the hierarchy,
            // so objects held there don't run or render.
            CatchPal.Staging.SetActive(false);

            //check for compatibility
            if (Chainloader.PluginInfos.ContainsKey(CLLCGUID))
            {
                DBG.blogDebug("Has CLLC");
                hasCLLC = true;
            }
            // AllTameable takes priority: Creature Genetics is only looked for when AllTameable is
            // absent, so at most one of hasAT and hasCG is true.
            if (Chainloader.PluginInfos.ContainsKey(AllTameableGUID))
            {
                DBG.blogDebug("Has AllTameable");
                hasAT = true;
            }
            else if (Chainloader.PluginInfos.ContainsKey(CreatureGeneticsGUID))
            {
                DBG.blogDebug("Has Creature Genetics");
                hasCG = true;
            }
            // MonsterModifiers counts under either of two plugin IDs.
            if (Chainloader.PluginInfos.ContainsKey("KorCaptain.MonsterModifiers")||Chainloader.PluginInfos.ContainsKey(MonModGUID))
            {
                DBG.blogDebug("Has MonsterModifiers");
                hasMonMod = true;
            }
            if (Chainloader.PluginInfos.ContainsKey(SLSGUID))
            {
                DBG.blogDebug("Has StarLevelSystem");
                hasSLS = true;
            }
            if (Chainloader.PluginInfos.ContainsKey("Raelaziel.OdinHorse"))
            {
                // No flag is kept for this plugin; it only registers HorseMaterial as an Int
                // through SaveZDO_API.
                CompatPatches.SaveZDO_API.CategorizedZDOs.addOrUpdateCustomData("HorseMaterial", CompatPatches.SaveZDO_API.zdoType.Int);
            }
            if (Chainloader.PluginInfos.ContainsKey(BetterRidingGUID))
            {
                // The riding plugin also sets a flag and registers two keys, playerID as a long
                // and ownerName as a string.
                hasYBR = true;
                CompatPatches.SaveZDO_API.CategorizedZDOs.addOrUpdateCustomData("playerID", CompatPatches.SaveZDO_API.zdoType.Long);
                CompatPatches.SaveZDO_API.CategorizedZDOs.addOrUpdateCustomData("ownerName", CompatPatches.SaveZDO_API.zdoType.String);
            }

            // Must run after the detection above, because it reads those flags to choose which
            // compatibility patches to apply.
            PerformPatches();

            // Added only after patching; the component lives on the persistent Root.
            prefabManager = Root.AddComponent<PrefabManager>();

            DBG.blogInfo("PortablePals Loaded");

            // ItemReg runs once Jotunn reports vanilla prefabs available, so item registration can
            // reference game prefabs.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += PrefabManager.ItemReg;
            // Both the initial and later syncs call ItemRegFromServer, so items are rebuilt from
            // the synced values each time; the two branches differ only in the log message.
            SynchronizationManager.OnConfigurationSynchronized += (obj, attr) =>
            {
                if (attr.InitialSynchronization)
                {
                    Jotunn.Logger.LogMessage("Initial Config sync event received");
                }
                else
                {
                    Jotunn.Logger.LogMessage("Config sync event received");
                }

                PrefabManager.ItemRegFromServer();
            };
        }

        public void PerformPatches()
        {
            // The Harmony ID matches the plugin GUID; every patch below is applied under it.
            Harmony harmony = new Harmony("ixtania.valheim.PortablePals");

            DBG.blogInfo("Patching Select");
            // Patches, CatchPal and Plugin are always patched; the rest depend on the flags set in
            // Awake.
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(CatchPal));
            harmony.PatchAll(typeof(Plugin));
            if (hasCLLC)
            {
                harmony.PatchAll(typeof(CompatPatches.CLLC_Patches));
                DBG.blogDebug("Patched CLLCPatches");
            }
            if (hasAT)
            {
                harmony.PatchAll(typeof(CompatPatches.AllTame_API.AT_DNA_Patches));
                DBG.blogDebug("Patched ATPatches");
            }
            // With the overlay setting on, Creature Genetics' overlay patches are used only when
            // that mod is present and reports them enabled; otherwise the built-in InventoryBadges
            // patches apply, and with the setting off neither set is applied.
            if (EmptyStoneOverlay.Value)
            {
                if (hasCG && CompatPatches.CreatureGenetics_API.CheckIfOverlayPatchesEnabled())
                {
                    harmony.PatchAll(typeof(CompatPatches.CreatureGenetics_API));
                    harmony.PatchAll(typeof(CompatPatches.CreatureGenetics_API.Patches));
                    DBG.blogDebug("Patched CG Patches");
                }
                else
                {
                    harmony.PatchAll(typeof(SharedContent.InventoryBadges));
                }
            }
            
            if (hasSLS)
            {
                harmony.PatchAll(typeof(CompatPatches.SLS));
                DBG.blogDebug("Patched SLSPatches");
            }
            // VikingNPC is checked directly against the loaded plugins here rather than through a
            // flag.
            if (Chainloader.PluginInfos.ContainsKey("RustyMods.VikingNPC"))
            {
                DBG.blogInfo("Patching RustyMods.VikingNPC");
                harmony.PatchAll(typeof(CompatPatches.VikingNPC));
            }

            // Captures the methods patched by the calls above for the debug listing; the
            // repair-level transpiler is applied on its own.
            var originalMethods = harmony.GetPatchedMethods();
            harmony.PatchAll(typeof(Patches.FixMaxRepairLevel));
            foreach (var method in originalMethods)
            {
                DBG.blogDebug(method.ReflectedType + ":" + method.Name + " is patched");
            }
        }
    }
}
