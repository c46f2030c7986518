/*
 * Starts the client add-on. Awake first lets Kill.Off veto the whole plugin, then binds
 * configuration. It then applies each Harmony patch class through Register, which records
 * successes in Registered and hands failures to a HookReport, so one broken patch does not stop
 * the others. Several patch groups are applied only when a setup call returns true or an older
 * standalone mod is absent, and helper components are added to the plugin's own GameObject. After
 * all patches, the report summary and one status line are logged, and Update polls SelfTest each
 * frame.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ZalneNexBalance;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    /// <summary>
    /// Client add-on entry point. zalnenex.tweaks is required at TweaksMinVersion or newer; the
    /// soft dependencies only make those plugins load first when they are installed.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(TweaksGuid, TweaksMinVersion)]
    [BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("redseiko.valheim.intermission", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("zalnenex.arrowturn", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("bruce.valheim.comfymods.gizmo", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    public class ClientTweaksPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the BepInEx plugin id, the Harmony instance id and the key passed to Kill.Off.
        /// </summary>
        public const string GUID = "zalnenex.clienttweaks";
        public const string NAME = "ZalneNex Client Tweaks";
        public const string VERSION = "1.1.8";

        internal const string TweaksGuid = "zalnenex.tweaks";
        /// <summary>
        /// Minimum version for the hard dependency above; BepInEx will not load this plugin
        /// alongside an older zalnenex.tweaks.
        /// </summary>
        internal const string TweaksMinVersion = "2.1.8";
        /// <summary>
        /// Passed to Kill.Off in Awake; a true result marks the matching feature as killed in
        /// Features, which skips its patches and makes Describe show "killed".
        /// </summary>
        internal const string OldBuildingHealthGuid = "zalnenex.buildinghealth";
        internal const string OldGridGuid = "zalnenex.buildgrid";
        internal static ManualLogSource Log;
        internal static ClientTweaksPlugin Instance;
        /// <summary>
        /// Holds the names of patch classes whose Patch call returned a positive count; failed or
        /// empty patches are left out.
        /// </summary>
        internal static readonly List<string> Registered = new List<string>();

        void Awake()
        {
            Log = Logger;
            Instance = this;
            // Checked before anything is bound or patched: when it returns true the component is
            // disabled, so Update stops calling SelfTest.Poll, and Awake returns with no patches
            // applied.
            if (Kill.Off(GUID, Logger))
            {
                enabled = false;
                return;
            }
            // Binding must come before the closing log line, which reads RepairKeyShortcut.Value
            // and GizmoKey.Value; those entries are null until Bind runs.
            Features.Bind(Config);
            TerrainClient.Bind(Config);
            DeathRecap.Bind(Config);
            Features.KilledBuildingHealth = Kill.Off(OldBuildingHealthGuid, Logger);
            Features.KilledGrid = Kill.Off(OldGridGuid, Logger);
            // A failure here only loses search-by-mod; it is logged as a warning and loading
            // continues.
            try { ModSource.Enable(); }
            catch (Exception e) { Log.LogWarning("Build search by mod not enabled: " + e.Message); }

            var harmony = new Harmony(GUID);
            var hooks = new HookReport(Logger, NAME);

            Register(harmony, hooks, typeof(Player_Update_Clock));
            if (!Features.KilledBuildingHealth)
            {
                // When the older standalone mod is loaded, this mod's health patches are not
                // applied and OldModPresent is set instead.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(BuildingHealthHud.OldModGuid))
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
            // The grid patches and component are added only when the grid was not killed and
            // BuildGrid.Bind, given this plugin's metadata, returns true.
            if (!Features.KilledGrid && BuildGrid.Bind(Info.Metadata))
            {
                Register(harmony, hooks, typeof(Player_UpdatePlacementGhost_Grid));
                Register(harmony, hooks, typeof(Player_PieceRayTest_Grid));
                gameObject.AddComponent<BuildGrid>();
            }
            gameObject.AddComponent<RepairKey>();
            Register(harmony, hooks, typeof(ItemData_GetTooltip_ModLabel));
            Register(harmony, hooks, typeof(Hud_SetupPieceInfo_ModLabel));
            // All five loading-art patches depend on Setup; if it returns false, none of them is
            // applied.
            if (LoadingArt.Setup())
            {
                Register(harmony, hooks, typeof(Hud_Awake_LoadingArt));
                Register(harmony, hooks, typeof(Hud_UpdateBlackScreen_LoadingArt));
                Register(harmony, hooks, typeof(FejdStartup_Awake_LoadingArt));
                Register(harmony, hooks, typeof(SceneLoader_Start_LoadingArt));
                Register(harmony, hooks, typeof(SceneLoader_Update_LoadingArt));
            }
            if (GizmoCycle.Setup())
            {
                Register(harmony, hooks, typeof(GizmoPlayerPatch_GetRotationAxis_Lock));
            }
            // Active is read separately from Setup's result, so the GizmoCycle component can be
            // added even when the rotation-lock patch was not applied.
            if (GizmoCycle.Active)
                gameObject.AddComponent<GizmoCycle>();
            Register(harmony, hooks, typeof(Player_UpdatePlacementGhost_SquareMarker));
            Register(harmony, hooks, typeof(Player_SetupPlacementGhost_SquareMarker));
            Register(harmony, hooks, typeof(Player_Update_BrushMemory));
            Register(harmony, hooks, typeof(Player_OnDeath_DeathRecap));
            Register(harmony, hooks, typeof(Hud_UpdateBlackScreen_DeathRecap));
            // Called once after the last Register, so the summary covers every patch attempt.
            hooks.Summary();

            // The grid key text appears only when BuildGrid.Ready is true. The Gizmo key and start
            // state go inside the repair-key parentheses, and only when GizmoCycle.Active is true,
            // e.g. "(repair key BackQuote, Gizmo cycle key RightAlt, Gizmo starts OFF)".
            Log.LogInfo(NAME + " " + VERSION + " loaded: " + Features.Describe() + (BuildGrid.Ready ? " (grid key " + GridState.ToggleKey.Value + ")" : "") + " (repair key " + Features.RepairKeyShortcut.Value + (GizmoCycle.Active ? ", Gizmo cycle key " + Features.GizmoKey.Value + ", Gizmo starts " + (Features.GizmoStartEnabled.Value ? "on" : "OFF") : "") + ").");
        }

        static void Register(Harmony h, HookReport hooks, Type patch)
        {
            // A patch counts as registered only if Patch returns more than zero. An exception from
            // any patch class goes to hooks.Failed instead of escaping Awake, so later
            // registrations still run.
            try { if (hooks.Patch(h, patch) > 0) Registered.Add(patch.Name); }
            catch (Exception e) { hooks.Failed(patch, e); }
        }

        void Update()
        {
            // Runs each frame only while the plugin stays enabled, which stops after the Kill.Off
            // veto in Awake.
            SelfTest.Poll(this);
        }
    }
}
