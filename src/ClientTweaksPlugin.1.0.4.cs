/*
 * Boots a BepInEx client plugin. Awake first asks ZalneNexBalance.Kill.Off whether this plugin is
 * switched off. If it is not, Awake binds the config in Features and applies each Harmony patch
 * class through Register, so a class that throws is reported and skipped. Some patches and
 * MonoBehaviour components are added only when their own setup call or a plugin check succeeds,
 * and hooks.Summary runs after the last registration. Features holds the shared config entries: On
 * needs both the master switch and the feature's own switch, and Describe builds the one-line
 * state logged at load and on every change.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    /// <summary>
    /// Soft dependencies only shape load order: BepInEx loads those plugins first when they are
    /// present and still starts this one without them. zalnenex.tweaks has a minimum version and no
    /// flags, so it is a hard dependency, and BepInEx skips this plugin if it is missing or older
    /// than 2.0.0.
    /// </summary>
    [BepInDependency("modmaker.valheim.intermission", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zalnenex.tweaks",
        "2.0.0")]
    [BepInDependency("gizmomaker.valheim.comfymods.gizmo", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zalnenex.arrowturn", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, "ZalneNex Client Tweaks", "1.0.4")]
    public class ClientTweaksPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id and as the key passed to Kill.Off, so changing it
        /// changes both.
        /// </summary>
        public const string GUID = "zalnenex.clienttweaks";
        public const string NAME = "ZalneNex Client Tweaks";
        public const string VERSION = "1.0.4";

        /// <summary>
        /// These repeat the hard dependency that the attribute above spells out separately, so both
        /// places must be edited together.
        /// </summary>
        internal const string TweaksGuid = "zalnenex.tweaks";
        internal const string TweaksMinVersion = "2.0.0";
        /// <summary>
        /// GUIDs of the older plugins; Kill.Off is asked about each, and a true answer marks the
        /// matching feature as killed in Features.
        /// </summary>
        internal const string OldBuildingHealthGuid = "zalnenex.buildinghealth";
        internal const string OldGridGuid = "zalnenex.buildgrid";

        /// <summary>
        /// Both stay null until Awake assigns them first thing, so static code that logs through
        /// Log must not run before Awake.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ClientTweaksPlugin Instance;

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // A true answer disables the component before anything is bound or patched; a disabled
            // component also gets no Update calls, so SelfTest.Poll never runs.
            if (ZalneNexBalance.Kill.Off(GUID, Logger))
            {
                enabled = false;
                return;
            }

            // Config is bound before any Register call, so patches that consult Features.On find
            // the entries set rather than null.
            Features.Bind(Config);
            Features.KilledBuildingHealth = ZalneNexBalance.Kill.Off(OldBuildingHealthGuid, Logger);
            Features.KilledGrid = ZalneNexBalance.Kill.Off(OldGridGuid, Logger);

            // A throw here only loses build search by mod; the warning keeps the message and
            // loading goes on.
            try
            {
                ModSource.Enable();
            }
            catch (Exception ex)
            {
                Log.LogWarning("Build search by mod not enabled: " + ex.Message);
            }

            // One Harmony instance and one HookReport are shared by every Register call, so the
            // final summary covers all patch classes.
            Harmony harmony = new Harmony(GUID);
            ZalneNexBalance.HookReport hooks = new ZalneNexBalance.HookReport(Logger, NAME);

            Register(harmony, hooks, typeof(Player_Update_Clock));

            if (!Features.KilledBuildingHealth)
            {
                // Stand aside while the old Building Health Display mod is installed
                // instead of running next to it.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("hudmaker.BuildingHealthDisplay"))
                {
                    BuildingHealthHud.OldModPresent = true;
                    Log.LogInfo("Building health: the old Building Health Display mod is installed - standing aside. Remove that mod to use this one.");
                }
                else
                {
                    Register(harmony, hooks, typeof(BuildingHealthHud));
                }
            }

            Register(harmony, hooks, typeof(Hud_SetupPieceInfo_Stats));
            Register(harmony, hooks, typeof(GameCamera_UpdateCamera_PassengerZoom));
            Register(harmony, hooks, typeof(BuildUiPieceButton_Setup_ModTerm));
            Register(harmony, hooks, typeof(CraftingStation_Interact_Repair));

            // The && skips BuildGrid.Bind entirely when the grid is killed; the two grid patches
            // and the component are added only when Bind also returns true.
            if (!Features.KilledGrid && BuildGrid.Bind(Info.Metadata))
            {
                Register(harmony, hooks, typeof(Player_UpdatePlacementGhost_Grid));
                Register(harmony, hooks, typeof(Player_PieceRayTest_Grid));
                gameObject.AddComponent<BuildGrid>();
            }

            // Added whatever the RepairKey switch says; that switch is not checked here.
            gameObject.AddComponent<RepairKey>();

            // Intermission's loading pictures replace the vanilla sleep and death
            // screens. While Intermission is installed these patches bring the
            // vanilla screens back.
            if (VanillaScreens.Setup())
            {
                Register(harmony, hooks, typeof(Hud_Awake_VanillaScreens));
                Register(harmony, hooks, typeof(Hud_UpdateBlackScreen_VanillaScreens));
            }

            // Setup's result decides only the rotation-axis patch; the component below depends on
            // GizmoCycle.Active, which is checked separately.
            if (GizmoCycle.Setup())
            {
                Register(harmony, hooks, typeof(GizmoPlayerPatch_GetRotationAxis_Lock));
            }

            if (GizmoCycle.Active)
            {
                gameObject.AddComponent<GizmoCycle>();
            }

            // Called after the last Register so the report includes every patch class tried above.
            hooks.Summary();

            // GridState.ToggleKey is read only when BuildGrid.Ready, and the Gizmo keys only when
            // GizmoCycle.Active. With neither, the bracket at the end holds just the repair key.
            Log.LogInfo(NAME + " " + VERSION + " loaded: " + Features.Describe()
                + (BuildGrid.Ready ? " (grid key " + GridState.ToggleKey.Value + ")" : "")
                + " (repair key " + Features.RepairKeyShortcut.Value
                + (GizmoCycle.Active
                    ? ", Gizmo cycle key " + Features.GizmoKey.Value
                        + ", Gizmo starts " + (Features.GizmoStartEnabled.Value ? "on" : "OFF")
                    : "")
                + ").");
        }

        // One failed patch drops that one feature, not the plugin.
        // Names of the patch classes that applied.
        internal static readonly System.Collections.Generic.List<string> Registered =
            new System.Collections.Generic.List<string>();

        /// <summary>
        /// A class goes into Registered only when Patch returns a positive count, so a class that
        /// applied nothing is left out. Any exception goes to hooks.Failed, and Awake continues
        /// with the next registration.
        /// </summary>
        private static void Register(Harmony h, ZalneNexBalance.HookReport hooks, Type patch)
        {
            try
            {
                if (hooks.Patch(h, patch) > 0) Registered.Add(patch.Name);
            }
            catch (Exception ex)
            {
                hooks.Failed(patch, ex);
            }
        }

        /// <summary>
        /// Polls every frame while the component is enabled.
        /// </summary>
        private void Update()
        {
            SelfTest.Poll(this);
        }
    }

    /// <summary>
    /// Static store for every config entry. The fields are null until Bind runs, which On, Describe
    /// and Word check for.
    /// </summary>
    internal static class Features
    {
        internal static ConfigEntry<bool> All;
        internal static ConfigEntry<bool> Sundial;
        internal static ConfigEntry<bool> BuildingHealth;
        internal static ConfigEntry<bool> PieceStats;
        internal static ConfigEntry<bool> PassengerZoom;
        internal static ConfigEntry<bool> BuildSearchByMod;
        internal static ConfigEntry<bool> AutoRepair;
        internal static ConfigEntry<bool> BuildGrid;
        internal static ConfigEntry<bool> RepairKey;
        internal static ConfigEntry<bool> VanillaSleepScreen;
        internal static ConfigEntry<bool> VanillaDeathScreen;
        internal static ConfigEntry<bool> VanillaTeleportScreen;
        internal static ConfigEntry<bool> GizmoCycle;
        internal static ConfigEntry<bool> GizmoStartEnabled;
        internal static ConfigEntry<bool> GizmoCarry;
        /// <summary>
        /// These four settings are keys or options rather than feature switches, so they are not in
        /// the change-logging list below.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> RepairKeyShortcut;
        internal static ConfigEntry<KeyCode> GizmoKey;

        // Set in Awake before anything reads Describe(), so the log line shows the
        // state the mod will actually run in, not just what is written in the config.
        internal static bool KilledBuildingHealth;
        internal static bool KilledGrid;

        internal static void Bind(ConfigFile c)
        {
            // All only gates On: with it false, each feature's own value is left as it is, so
            // setting it back to true restores them.
            All = c.Bind("General", "Enabled", true,
                "Master switch. false = every feature below is off (each one's own switch is kept).");

            Sundial = c.Bind("Features", "Sundial", true,
                "A sundial icon next to the season icon (top right) with the 24-hour game time under it. Turned off for everyone if the server's [clock] enabled is false.");
            BuildingHealth = c.Bind("Features", "BuildingHealth", true,
                "Looking at a building piece: its health bar goes red -> yellow -> green and two lines show health and structural integrity (e.g. 120/200 (60%)).");
            PieceStats = c.Bind("Features", "PieceStats", true,
                "In the build menu, the selected piece's description ends with its health, material, support, weaknesses and comfort.");
            PassengerZoom = c.Bind("Features", "PassengerZoom", true,
                "Sitting on a ship as a passenger, you can zoom the camera out as far as the person steering.");
            BuildSearchByMod = c.Bind("Features", "BuildSearchByMod", true,
                "The build menu search also finds pieces by the mod that added them (kingdom, architect, balrond, vanilla...). Changes show the next time the build menu fills its buttons (switch tools).");
            AutoRepair = c.Bind("Features", "AutoRepair", true,
                "Using a crafting station repairs every item in your inventory that the station could repair.");
            BuildGrid = c.Bind("Features", "BuildGrid", true,
                "The world grid: J (controller LT + X with a hammer, hoe or cultivator out) shows grid lines and snaps building pieces to them. Its key, size and snap settings are in zalnenex.buildgrid.cfg.");
            RepairKey = c.Bind("Features", "RepairKey", true,
                "With the hammer out, one key press ([Keys] RepairKey, ` (BackQuote) by default) picks Repair without opening the build menu; press it again to go back to the piece you had.");
            RepairKeyShortcut = c.Bind("Keys", "RepairKey",
                new KeyboardShortcut(KeyCode.BackQuote),
                "The repair key. Ignored while you type in chat, the console or a text box, or have a menu, the inventory, the map or the build menu open. Gizmo (ZalneNex Extras) used ` to switch its rotation mode; ZalneNex Extras moves that to H. If your own Gizmo config still has changeRotationMode = BackQuote, change one of the two keys.");
            VanillaSleepScreen = c.Bind("Features", "VanillaSleepScreen", true,
                "With Intermission's loading pictures (ZalneNex Extras): while you sleep you see the vanilla sleep screen (black, \"Sleeping\", dream text) instead of a loading picture and tip. Does nothing without Intermission.");
            VanillaDeathScreen = c.Bind("Features", "VanillaDeathScreen", true,
                "With Intermission's loading pictures: while you lie dead (about 10 seconds) the screen is plain black, as in vanilla. Once your body is gone and the game waits to respawn you, a fresh loading picture and tip come in. Does nothing without Intermission.");
            VanillaTeleportScreen = c.Bind("Features", "VanillaTeleportScreen", true,
                "With Intermission's loading pictures: portal teleports show vanilla's own teleport screen (the swirl), and a respawn at home shows vanilla's respawn screen, instead of a loading picture. The first spawn after loading a world keeps the loading picture. Does nothing without Intermission.");
            GizmoCycle = c.Bind("Features", "GizmoCycle", true,
                "With Gizmo (ZalneNex Extras): [Gizmo] ToggleKey (Right Alt) steps Gizmo through OFF (vanilla rotation) -> TURN -> TILT FORWARD/BACK -> TILT SIDE TO SIDE -> OFF. false = Gizmo works as the mod ships (always on, its own keys). Does nothing without Gizmo.");
            GizmoKey = c.Bind("Gizmo", "ToggleKey", KeyCode.RightAlt,
                "Each press steps Gizmo: OFF (vanilla 22.5-degree scroll rotation, no circles) -> TURN (scroll spins the piece left/right, green circle) -> TILT FORWARD/BACK (red circle, like holding Gizmo's xRotationKey) -> TILT SIDE TO SIDE (blue circle, like holding its zRotationKey) -> OFF -> TURN ... Holding Gizmo's own X / Z keys still works in every step. Ignored while the inventory, a menu, chat, the console, the map or a text box is open.");
            GizmoStartEnabled = c.Bind("Gizmo", "StartEnabled", false,
                "false = the game starts with Gizmo OFF (vanilla rotation); the first ToggleKey press goes to TURN. true = the game starts with Gizmo on as normal (all its own keys), and the first press switches it off.");
            GizmoCarry = c.Bind("Gizmo", "CarryRotation", true,
                "When switching between OFF and a Gizmo step, keep the held piece facing the same way (only the left/right facing carries over - vanilla has no tilt). false = vanilla starts at 0 and Gizmo keeps its own last rotation.");

            // Each change is logged together with the new feature summary.
            foreach (ConfigEntry<bool> entry in new ConfigEntry<bool>[]
                {
                    All, Sundial, BuildingHealth, PieceStats, PassengerZoom,
                    BuildSearchByMod, AutoRepair, BuildGrid, RepairKey,
                    VanillaSleepScreen, VanillaDeathScreen, VanillaTeleportScreen, GizmoCycle
                })
            {
                ConfigEntry<bool> item = entry;
                // The handler captures item, so each one logs its own section, key and new value
                // followed by the full summary. For example, turning Sundial off logs "[Features]
                // Sundial = False -> Sundial off, BuildingHealth on, ...".
                item.SettingChanged += (s, e) => ClientTweaksPlugin.Log.LogInfo(
                    "[" + item.Definition.Section + "] " + item.Definition.Key + " = " + item.Value
                    + " -> " + Describe());
            }
        }

        internal static bool On(ConfigEntry<bool> e)
        {
            // All four checks must pass, and a null entry before Bind gives false instead of
            // throwing. With All true and Sundial false the result is false; with All false it is
            // false whatever Sundial holds.
            return All != null && All.Value && e != null && e.Value;
        }

        internal static string Describe()
        {
            // A null All means Bind has not run. With the master switch off, the per-feature words
            // are skipped, because On would report every one as off.
            if (All == null) return "not set up";
            if (!All.Value) return "all features OFF (Enabled = false)";

            // A killed feature reads "killed" whatever its switch holds, so the log shows the
            // Kill.Off result over the config value.
            return "Sundial " + Word(Sundial)
                + ", BuildingHealth " + (KilledBuildingHealth ? "killed" : Word(BuildingHealth))
                + ", PieceStats " + Word(PieceStats)
                + ", PassengerZoom " + Word(PassengerZoom)
                + ", BuildSearchByMod " + Word(BuildSearchByMod)
                + ", AutoRepair " + Word(AutoRepair)
                + ", BuildGrid " + (KilledGrid ? "killed" : Word(BuildGrid))
                + ", RepairKey " + Word(RepairKey)
                + ", VanillaSleepScreen " + Word(VanillaSleepScreen)
                + ", VanillaDeathScreen " + Word(VanillaDeathScreen)
                + ", VanillaTeleportScreen " + Word(VanillaTeleportScreen)
                + ", GizmoCycle " + Word(GizmoCycle);
        }

        private static string Word(ConfigEntry<bool> e)
        {
            // A null entry reads as "off", matching On.
            return e != null && e.Value ? "on" : "off";
        }
    }
}
