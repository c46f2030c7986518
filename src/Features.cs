/*
 * Holds the client's configuration entries and the checks built on them. Bind must run once before
 * anything reads the entries. It creates every switch and key in the General, Features, Keys and
 * Gizmo sections and binds ModLabel and LoadingArt into the same file. It also attaches a change
 * logger to each on/off feature switch. On combines the master switch with one feature switch and
 * stays false until Bind has run. Describe builds the status text used both in the load message
 * and after every logged change.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // Client-side quality-of-life features. Every feature is gated behind its
    // own config switch plus the master switch [General] Enabled.

    internal static class Features
    {
        /// <summary>
        /// All is the master switch that On and Describe test first; GizmoStartEnabled and
        /// GizmoCarry are not given the change logger in Bind.
        /// </summary>
        internal static ConfigEntry<bool> All, Sundial, BuildingHealth, PieceStats, PassengerZoom, BuildSearchByMod, AutoRepair, BuildGrid, RepairKey, GizmoCycle, GizmoStartEnabled, GizmoCarry;
        internal static ConfigEntry<KeyboardShortcut> RepairKeyShortcut;
        internal static ConfigEntry<KeyCode> GizmoKey;
        /// <summary>
        /// Set by the plugin right after Bind; when true, Describe reports that feature as "killed"
        /// whatever its own switch says.
        /// </summary>
        internal static bool KilledBuildingHealth, KilledGrid;

        internal static void Bind(ConfigFile c)
        {
            // Turning this off leaves each feature's own value untouched, so turning it back on
            // restores the earlier mix of switches.
            All = c.Bind("General", "Enabled", true, "Master switch. false = every feature below is off (each one's own switch is kept).");
            Sundial = c.Bind("Features", "Sundial", true, "A sundial icon next to the season icon (top right) with the 24-hour game time under it. Turned off for everyone if the server's [clock] enabled is false.");
            BuildingHealth = c.Bind("Features", "BuildingHealth", true, "Looking at a building piece: its health bar goes red -> yellow -> green and two lines show health and structural integrity (e.g. 120/200 (60%)).");
            PieceStats = c.Bind("Features", "PieceStats", true, "In the build menu, the selected piece's description ends with its health, material, support, weaknesses and comfort.");
            PassengerZoom = c.Bind("Features", "PassengerZoom", true, "Sitting on a ship as a passenger, you can zoom the camera out as far as the person steering.");
            BuildSearchByMod = c.Bind("Features", "BuildSearchByMod", true, "The build menu search also finds pieces by the mod that added them (kingdom, architect, balrond, vanilla...). Changes show the next time the build menu fills its buttons (switch tools).");
            AutoRepair = c.Bind("Features", "AutoRepair", true, "Using a crafting station repairs every item in your inventory that the station could repair.");
            BuildGrid = c.Bind("Features", "BuildGrid", true, "The world grid: J (controller LT + X with a hammer, hoe or cultivator out) shows grid lines and snaps building pieces to them. Its key, size and snap settings are in zalnenex.buildgrid.cfg.");
            RepairKey = c.Bind("Features", "RepairKey", true, "With the hammer out, one key press ([Keys] RepairKey, ` (BackQuote) by default) picks Repair without opening the build menu; press it again to go back to the piece you had.");
            RepairKeyShortcut = c.Bind("Keys", "RepairKey", new KeyboardShortcut(KeyCode.BackQuote), "The repair key. Ignored while you type in chat, the console or a text box, or have a menu, the inventory, the map or the build menu open. Gizmo (ZalneNex Extras) used ` to switch its rotation mode; ZalneNex Extras moves that to H. If your own Gizmo config still has changeRotationMode = BackQuote, change one of the two keys.");
            // ModLabel and LoadingArt bind their own entries here; their Switch entries must exist
            // before the loop below subscribes to them.
            ModLabel.Bind(c);
            LoadingArt.Bind(c);
            GizmoCycle = c.Bind("Features", "GizmoCycle", true, "With Gizmo (ZalneNex Extras): [Gizmo] ToggleKey (Right Alt) steps Gizmo through OFF (vanilla rotation) -> TURN -> TILT FORWARD/BACK -> TILT SIDE TO SIDE -> OFF. false = Gizmo works as the mod ships (always on, its own keys). Does nothing without Gizmo.");
            GizmoKey = c.Bind("Gizmo", "ToggleKey", KeyCode.RightAlt, "Each press steps Gizmo: OFF (vanilla 22.5-degree scroll rotation, no circles) -> TURN (scroll spins the piece left/right, green circle) -> TILT FORWARD/BACK (red circle, like holding Gizmo's xRotationKey) -> TILT SIDE TO SIDE (blue circle, like holding its zRotationKey) -> OFF -> TURN ... Holding Gizmo's own X / Z keys still works in every step. Ignored while the inventory, a menu, chat, the console, the map or a text box is open.");
            GizmoStartEnabled = c.Bind("Gizmo", "StartEnabled", false, "false = the game starts with Gizmo OFF (vanilla rotation); the first ToggleKey press goes to TURN. true = the game starts with Gizmo on as normal (all its own keys), and the first press switches it off.");
            GizmoCarry = c.Bind("Gizmo", "CarryRotation", true, "When switching between OFF and a Gizmo step, keep the held piece facing the same way (only the left/right facing carries over - vanilla has no tilt). false = vanilla starts at 0 and Gizmo keeps its own last rotation.");
            // Only on/off feature switches get the logger; GizmoStartEnabled, GizmoCarry and the
            // key entries change without a log line.
            foreach (var e in new[] { All, Sundial, BuildingHealth, PieceStats, PassengerZoom, BuildSearchByMod, AutoRepair, BuildGrid, RepairKey, ModLabel.Switch, LoadingArt.Switch, GizmoCycle })
            {
                // Each handler captures its own entry, so the message names the switch that
                // actually changed before appending the full Describe text.
                var entry = e;
                // For example, turning PieceStats off logs "[Features] PieceStats = False ->
                // Sundial on, BuildingHealth on, PieceStats off, ..." with the remaining features
                // following.
                entry.SettingChanged += (_, __) => ClientTweaksPlugin.Log.LogInfo("[" + entry.Definition.Section + "] " + entry.Definition.Key + " = " + entry.Value + " -> " + Describe());
            }
        }

        /// <summary>
        /// True only when Bind has run, the master switch is on, and the given entry is non-null
        /// and on. For example, All true with Sundial false gives false, and any call before Bind
        /// gives false.
        /// </summary>
        internal static bool On(ConfigEntry<bool> e) { return All != null && All.Value && e != null && e.Value; }

        internal static string Describe()
        {
            // Checks run in order: unbound first, then master off, then one word per feature; a
            // killed feature shows "killed" even when its switch is on.
            if (All == null) return "not set up";
            if (!All.Value) return "all features OFF (Enabled = false)";
            return "Sundial " + Word(Sundial) + ", BuildingHealth " + (KilledBuildingHealth ? "killed" : Word(BuildingHealth)) + ", PieceStats " + Word(PieceStats)
                + ", PassengerZoom " + Word(PassengerZoom) + ", BuildSearchByMod " + Word(BuildSearchByMod)
                + ", AutoRepair " + Word(AutoRepair) + ", BuildGrid " + (KilledGrid ? "killed" : Word(BuildGrid)) + ", RepairKey " + Word(RepairKey)
                + ", ModLabel " + Word(ModLabel.Switch) + ", LoadingArt " + Word(LoadingArt.Switch) + ", GizmoCycle " + Word(GizmoCycle);
        }

        /// <summary>
        /// A null entry reads as "off" instead of throwing.
        /// </summary>
        private static string Word(ConfigEntry<bool> e) { return e != null && e.Value ? "on" : "off"; }
    }
}
