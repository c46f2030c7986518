/*
 * Lets one key cycle Gizmo's placement rotation by finding Gizmo's types and members through
 * reflection and switching its Harmony patches at runtime. Setup checks that Gizmo is loaded and
 * that the Arrow Turn cycle is not, then Resolve fills the static Type, MethodInfo and
 * PropertyInfo fields. Update applies the start-up choice once and turns each key press into Step.
 * Step moves the shared State and Lock fields, and SetGizmo removes or re-applies Gizmo's patches
 * on three Player methods while carrying the rotation between Gizmo and the vanilla step counter.
 * AxisPrefix reads Lock on every call, so a new Lock takes effect the next time Gizmo asks for its
 * axis.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // Cycles the Comfy Gizmo deploy mode without an assembly reference to Gizmo:
    //   Gizmo (normal) -> Gizmo OFF -> turn -> tilt X -> tilt Z -> Gizmo OFF -> turn -> ...
    //
    //   * "Off" removes Gizmo's patches from Player.UpdatePlacement / UpdatePlacementGhost /
    //     SetupPlacementGhost, which leaves vanilla placement untouched. "On" re-applies them
    //     with a PatchAll of Gizmo's PlayerPatch type.
    //   * The turn/tilt steps lock the axis: a prefix on PlayerPatch.GetRotationAxis together
    //     with Gizmo's own SetActive*Scale calls. Held X/Z rotation keys hand back to Gizmo.
    //   * Gizmo off hands back to vanilla snapping; the held rotation is converted to the
    //     nearest vanilla rotation step.
    internal class GizmoCycle : MonoBehaviour
    {
        internal const string GizmoGuid = "bruce.valheim.comfymods.gizmo";

        internal const int GZ_NORMAL = 0;   // Gizmo on, spins free
        internal const int GZ_OFF = 1;      // Gizmo off, vanilla snapping
        internal const int GZ_TURN = 2;     // Gizmo on, forced turn axis (Y)
        internal const int GZ_TILT_X = 3;   // Gizmo on, forced tilt (X)
        internal const int GZ_TILT_Z = 4;   // Gizmo on, forced tilt (Z)

        /// <summary>
        /// Where the cycle is, as one of the GZ_ values. Step checks it against IsGizmoPatched
        /// before use, so a stale value only changes which step comes next.
        /// </summary>
        internal static int State = GZ_NORMAL;
        /// <summary>
        /// Only GZ_TURN, GZ_TILT_X and GZ_TILT_Z make AxisPrefix force an axis; any other value
        /// lets Gizmo choose. It is reset to GZ_NORMAL whenever Gizmo is switched off or the cycle
        /// is disabled.
        /// </summary>
        internal static int Lock = GZ_NORMAL;   // what the axis prefix forces now
        internal static bool GizmoPresent;
        // ZalneNex Arrow Turn cycles Gizmo itself when its [Gizmo] ToggleKey is set; then this
        // cycle stands aside.
        internal static bool ArrowTurnPresent;
        /// <summary>
        /// The last text passed to Message, kept for other code to read.
        /// </summary>
        internal static string LastMessage;
        /// <summary>
        /// Keeps "not yet" until ApplyStart runs on the first Update in which Active is true.
        /// </summary>
        internal static string StartResult = "not yet";

        /// <summary>
        /// s_lookedUp makes Resolve search only once and s_usable caches its result; s_startApplied
        /// gates ApplyStart to a single run; s_wasOn holds the feature switch as last seen, so
        /// Update can notice it changing.
        /// </summary>
        private static bool s_usable, s_lookedUp, s_startApplied, s_wasOn;

        // Resolved Gizmo internals.
        internal static Type PlayerPatchType, RotationManagerType, PluginConfigType;
        /// <summary>
        /// Filled by Resolve and left null when Gizmo lacks a member with that exact signature;
        /// Setup reports those gaps.
        /// </summary>
        internal static MethodInfo M_getRotationAxis, M_setXScale, M_setYScale, M_setZScale;
        internal static PropertyInfo P_xKey, P_zKey;
        /// <summary>
        /// The game's own methods, looked up when the type initialises. A patch owned by Gizmo's
        /// GUID on any of these three counts as Gizmo being on.
        /// </summary>
        internal static readonly MethodBase M_updatePlacement = AccessTools.Method(typeof(Player), "UpdatePlacement");
        internal static readonly MethodBase M_updatePlacementGhost = AccessTools.Method(typeof(Player), "UpdatePlacementGhost");
        internal static readonly MethodBase M_setupPlacementGhost = AccessTools.Method(typeof(Player), "SetupPlacementGhost");
        /// <summary>
        /// Private Player fields: the vanilla rotation step count, degrees per step and the
        /// placement ghost, read and written when the rotation is carried across.
        /// </summary>
        private static readonly FieldInfo F_placeRotation = AccessTools.Field(typeof(Player), "m_placeRotation");
        private static readonly FieldInfo F_placeRotationDegrees = AccessTools.Field(typeof(Player), "m_placeRotationDegrees");
        private static readonly FieldInfo F_placementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
        /// <summary>
        /// Invoked in CanTakeKey; a false result means the player is not taking input.
        /// </summary>
        private static readonly MethodInfo M_takeInput = AccessTools.Method(typeof(Player), "TakeInput");

        /// <summary>
        /// Returns true only when the pieces for the axis lock were also found; a false return
        /// after Resolve succeeded does not turn the cycle off.
        /// </summary>
        internal static bool Setup()
        {
            GizmoPresent = Chainloader.PluginInfos.ContainsKey(GizmoGuid);
            ArrowTurnPresent = ArrowTurnCfg.HasGizmo();
            if (!GizmoPresent)
            {
                ClientTweaksPlugin.Log.LogInfo("Gizmo cycle: Gizmo (" + GizmoGuid +
                    ") is not installed - the key does nothing; nothing patched.");
                return false;
            }
            if (ArrowTurnPresent)
            {
                ClientTweaksPlugin.Log.LogInfo("Gizmo cycle: ZalneNex Arrow Turn (" + ArrowTurnCfg.Guid +
                    ") cycles Gizmo itself (its [Gizmo] ToggleKey is set) - standing aside. Set it to None to use this.");
                return false;
            }
            // Resolve sets s_usable, which Active depends on, so this call decides whether the key
            // does anything at all.
            if (!Resolve())
                return false;

            // Without these the TURN / TILT steps act like normal Gizmo; OFF / ON still work.
            if (M_getRotationAxis == null || M_getRotationAxis.ReturnType != typeof(Vector3) || !M_getRotationAxis.IsStatic ||
                M_setXScale == null || M_setYScale == null || M_setZScale == null ||
                P_xKey == null || P_zKey == null)
            {
                // s_usable stays as Resolve set it, so Active remains true and the key still
                // switches Gizmo off and on; only the axis forcing is missing.
                ClientTweaksPlugin.Log.LogWarning("Gizmo cycle: Gizmo's GetRotationAxis / SetActive*Scale / X-Z rotation keys are not where this mod " +
                    "expects - OFF / ON still work, the TURN / TILT steps act like normal Gizmo.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The search runs once; later calls return the cached s_usable, so a failed lookup is
        /// never retried.
        /// </summary>
        internal static bool Resolve()
        {
            if (s_lookedUp) return s_usable;
            s_lookedUp = true;
            try
            {
                BepInEx.PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue(GizmoGuid, out info) || info == null || info.Instance == null)
                    return false;
                // Looks in Gizmo's own assembly first, then falls back to a name search across
                // loaded types.
                Assembly asm = info.Instance.GetType().Assembly;
                PlayerPatchType = asm.GetType("ComfyGizmo.PlayerPatch");
                RotationManagerType = asm.GetType("ComfyGizmo.RotationManager");
                PluginConfigType = asm.GetType("ComfyGizmo.PluginConfig");
                if (PlayerPatchType == null) PlayerPatchType = AccessTools.TypeByName("ComfyGizmo.PlayerPatch");
                if (RotationManagerType == null) RotationManagerType = AccessTools.TypeByName("ComfyGizmo.RotationManager");
                if (PluginConfigType == null) PluginConfigType = AccessTools.TypeByName("ComfyGizmo.PluginConfig");

                // Only the two types and the three Player methods are required here; the axis
                // getter, scale setters and key properties are optional and checked in Setup.
                s_usable = PlayerPatchType != null && RotationManagerType != null &&
                           M_updatePlacement != null && M_updatePlacementGhost != null && M_setupPlacementGhost != null;
                if (!s_usable)
                {
                    ClientTweaksPlugin.Log.LogWarning("Gizmo cycle: Gizmo " + info.Metadata.Version + " is installed but its layout is not the one this knows " +
                        "(ComfyGizmo.PlayerPatch / RotationManager) - the key does nothing.");
                    return false;
                }
                // Exact parameter lists keep overloads with other signatures from being picked.
                M_getRotationAxis = AccessTools.Method(PlayerPatchType, "GetRotationAxis", Type.EmptyTypes);
                M_setXScale = AccessTools.Method(RotationManagerType, "SetActiveXScale", new[] { typeof(float) });
                M_setYScale = AccessTools.Method(RotationManagerType, "SetActiveYScale", new[] { typeof(float) });
                M_setZScale = AccessTools.Method(RotationManagerType, "SetActiveZScale", new[] { typeof(float) });
                P_xKey = PluginConfigType != null ? AccessTools.Property(PluginConfigType, "XRotationKey") : null;
                P_zKey = PluginConfigType != null ? AccessTools.Property(PluginConfigType, "ZRotationKey") : null;
            }
            catch (Exception e) { s_usable = false; Quiet.Once("GizmoCycle: Gizmo lookup", e); }
            return s_usable;
        }

        // The cycle drives Gizmo only when it is installed and resolved and Arrow Turn does not cycle it.
        internal static bool Active
        {
            get { return GizmoPresent && !ArrowTurnPresent && s_usable; }
        }

        // True while Client Tweaks' own prefix is applied to Gizmo's GetRotationAxis.
        internal static bool AxisHooked
        {
            get
            {
                // Counts as hooked when any patch owned by this plugin's GUID is on Gizmo's
                // getter; Step uses this to warn that the lock will not show.
                if (M_getRotationAxis == null) return false;
                Patches info = Harmony.GetPatchInfo(M_getRotationAxis);
                return info != null && info.Owners.Contains(ClientTweaksPlugin.GUID);
            }
        }

        // ------------------------------------------------ input / lifecycle ---------------
        private void Update()
        {
            try
            {
                // Nothing runs, including ApplyStart, until Gizmo is present, resolved and not
                // cycled by Arrow Turn.
                if (!Active) return;
                bool on = Features.On(Features.GizmoCycle);
                if (!s_startApplied)
                {
                    s_startApplied = true;
                    // s_wasOn is set before the check below, so the first frame never counts as a
                    // switch change.
                    s_wasOn = on;
                    ApplyStart(on);
                }
                if (on != s_wasOn)
                {
                    s_wasOn = on;
                    // Switching back on only resumes key handling; Gizmo stays as BackToNormal
                    // left it.
                    if (!on) BackToNormal();   // switched off: Gizmo back to normal
                }
                if (!on) return;
                // A missing or None key setting disables the key without disabling the rest.
                KeyCode k = Features.GizmoKey != null ? Features.GizmoKey.Value : KeyCode.None;
                if (k == KeyCode.None || !ZInput.GetKeyDown(k)) return;
                OnKey(Player.m_localPlayer);
            }
            catch (Exception e) { Quiet.Once("GizmoCycle: key", e); }
        }

        // StartEnabled = false -> Gizmo switched off at game start; true -> Gizmo on as normal.
        // Runs once, from the first live Update.
        internal static void ApplyStart(bool on)
        {
            // With the cycle disabled Gizmo is not touched, and State stays GZ_NORMAL.
            if (!on) { StartResult = "cycle switched off - Gizmo left as it is"; return; }
            if (Features.GizmoStartEnabled != null && Features.GizmoStartEnabled.Value)
            {
                StartResult = "StartEnabled = true - Gizmo on as normal";
                return;
            }
            // If Gizmo's patches are already absent no switch is needed. showMessage is false, so
            // start-up shows no HUD message.
            if (!IsGizmoPatched() || SetGizmo(false, false))
            {
                State = GZ_OFF;
                Lock = GZ_NORMAL;
                StartResult = "StartEnabled = false - Gizmo switched OFF (patched now " + IsGizmoPatched() + ")";
            }
            else
                StartResult = "StartEnabled = false but Gizmo could not be switched off (see log)";
            ClientTweaksPlugin.Log.LogInfo("Gizmo cycle: " + StartResult + ".");
        }

        // Cycle switched back off (config): Gizmo back to normal.
        internal static void BackToNormal()
        {
            // Lock is cleared first so AxisPrefix stops forcing. Gizmo is re-patched only if it is
            // off, and State becomes GZ_NORMAL even if that fails; the log line reports the real
            // patch state.
            Lock = GZ_NORMAL;
            if (!IsGizmoPatched()) SetGizmo(true, false);
            State = GZ_NORMAL;
            ClientTweaksPlugin.Log.LogInfo("Gizmo cycle switched off - Gizmo is back to normal (patched " + IsGizmoPatched() + ").");
        }

        // The axis Gizmo is using right now.
        internal static Vector3 AxisNow()
        {
            // Calls Gizmo's getter, so while AxisPrefix is applied the forced axis is reported
            // too; gives zero when the getter was not resolved.
            return M_getRotationAxis == null ? Vector3.zero : (Vector3)M_getRotationAxis.Invoke(null, null);
        }

        // ------------------------------------------------ snapshot restore ----------------
        internal static void RestoreTo(bool patched, int state, int lockAxis)
        {
            // Patches are brought to match the snapshot, then State and Lock are overwritten
            // directly, with no message, even if SetGizmo failed.
            if (!Active) return;
            if (patched && !IsGizmoPatched()) SetGizmo(true, false);
            else if (!patched && IsGizmoPatched()) SetGizmo(false, false);
            State = state;
            Lock = lockAxis;
        }

        // ------------------------------------------------ the key -------------------------
        internal static bool OnKey(Player p)
        {
            // Returns true only when Step actually changed the mode.
            if (!Active || !Features.On(Features.GizmoCycle) || !CanTakeKey(p)) return false;
            return Step();
        }

        internal static bool CanTakeKey(Player p)
        {
            // The key is refused while any menu, console, text box, map or chat has focus; any
            // exception while checking also refuses it.
            if (p == null) return false;
            try
            {
                if (InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() ||
                    TextInput.IsVisible() || Minimap.IsOpen()) return false;
                if (Chat.instance != null && Chat.instance.HasFocus()) return false;
                if (M_takeInput != null && !(bool)M_takeInput.Invoke(p, null)) return false;
            }
            catch (Exception) { return false; }
            return true;
        }

        // NORMAL -> OFF -> TURN -> TILT X -> TILT Z -> OFF -> TURN ...
        private static bool Step()
        {
            // Example: State GZ_TURN but no Gizmo patches present, so state is treated as GZ_OFF
            // and the next step is GZ_TURN again instead of GZ_TILT_X.
            bool patched = IsGizmoPatched();
            int state = State;
            if (state != GZ_OFF && !patched) state = GZ_OFF;
            // Gizmo patched while State says off means it is on in normal mode, so the next press
            // switches it off.
            if (state == GZ_OFF && patched) state = GZ_NORMAL;
            // GZ_NORMAL and GZ_TILT_Z both lead to GZ_OFF, so once the cycle starts the key never
            // returns to free-spinning GZ_NORMAL.
            int next = state == GZ_OFF ? GZ_TURN
                     : state == GZ_TURN ? GZ_TILT_X
                     : state == GZ_TILT_X ? GZ_TILT_Z
                     : GZ_OFF;

            if (next == GZ_OFF)
            {
                Lock = GZ_NORMAL;
                // showMessage is true, so the HUD reports the switch-off or its failure.
                if (SetGizmo(false, true)) { State = GZ_OFF; return true; }
                return false;
            }

            // Gizmo itself has to be on for the ring/axis to exist.
            if (!patched && !SetGizmo(true, false))
            {
                // Gizmo stayed off, so the cycle is parked at GZ_OFF and the next press tries
                // GZ_TURN again.
                Lock = GZ_NORMAL;
                State = GZ_OFF;     // give up cleanly, nothing changed
                Message("Gizmo could not be switched on (see log)");
                return false;
            }
            // Both are set together, so Gizmo's next axis query is forced to the new step.
            State = next;
            Lock = next;
            string msg;
            switch (next)
            {
                case GZ_TURN: msg = "Gizmo: turn"; break;
                case GZ_TILT_X: msg = "Gizmo: tilt forward/back"; break;
                default: msg = "Gizmo: tilt side to side"; break;
            }
            // Without the prefix attached, the step still changes State and Lock but Gizmo keeps
            // choosing its own axis.
            if (!AxisHooked) msg += " (axis lock unavailable)";
            Message(msg);
            return true;
        }

        // Prefix on Gizmo's own GetRotationAxis: while a step-lock is on, force that axis and
        // its scale; held X/Z rotation keys hand back to Gizmo's normal logic.
        internal static bool AxisPrefix(ref Vector3 __result)
        {
            try
            {
                // Harmony prefix rule: returning true runs Gizmo's own GetRotationAxis, returning
                // false skips it and hands back __result.
                int locked = Lock;
                if (locked != GZ_TURN && locked != GZ_TILT_X && locked != GZ_TILT_Z) return true;
                if (!Features.On(Features.GizmoCycle)) return true;
                if (KeyHeld(P_xKey) || KeyHeld(P_zKey)) return true;    // Gizmo's X/Z rotation keys win
                MethodInfo setScale = locked == GZ_TURN ? M_setYScale : (locked == GZ_TILT_X ? M_setXScale : M_setZScale);
                // Each forced call re-applies the scale for the forced axis through Gizmo's own
                // setter.
                setScale.Invoke(null, new object[] { 1.5f });
                // GZ_TURN gives up (Y), GZ_TILT_X gives right (X), GZ_TILT_Z gives forward (Z).
                __result = locked == GZ_TURN ? Vector3.up : (locked == GZ_TILT_X ? Vector3.right : Vector3.forward);
                return false;
            }
            catch (Exception e) { Quiet.Once("GizmoCycle: axis lock (Gizmo picks the axis itself)", e); return true; }
        }

        /// <summary>
        /// Reads Gizmo's static config entry; only MainKey is checked, modifiers are ignored, and a
        /// missing entry or None counts as not held.
        /// </summary>
        private static bool KeyHeld(PropertyInfo keyProp)
        {
            ConfigEntry<KeyboardShortcut> entry = keyProp != null ? keyProp.GetValue(null, null) as ConfigEntry<KeyboardShortcut> : null;
            if (entry == null) return false;
            KeyCode k = entry.Value.MainKey;
            return k != KeyCode.None && ZInput.GetKey(k);
        }

        // ------------------------------------------------ Gizmo on/off --------------------
        // True if Gizmo's patch (on any of its methods) is currently applied.
        internal static bool IsGizmoPatched()
        {
            // Any single owned patch counts as on, so a partial state is still switched off fully;
            // IsGizmoFullyPatched below requires all three, which SetGizmo uses to reject a
            // partial switch-on.
            return HasOwner(M_updatePlacement) || HasOwner(M_updatePlacementGhost) || HasOwner(M_setupPlacementGhost);
        }

        internal static bool IsGizmoFullyPatched()
        {
            return HasOwner(M_updatePlacement) && HasOwner(M_updatePlacementGhost) && HasOwner(M_setupPlacementGhost);
        }

        /// <summary>
        /// Only patches owned by Gizmo's GUID count; patches by other owners on the same methods
        /// are ignored.
        /// </summary>
        private static bool HasOwner(MethodBase m)
        {
            if (m == null) return false;
            Patches info = Harmony.GetPatchInfo(m);
            return info != null && info.Owners.Contains(GizmoGuid);
        }

        // on=true  -> re-apply Gizmo's patches (PlayerPatch type), re-initialise RotationManager
        //             and, if enabled, carry the vanilla rotation over.
        // on=false -> un-patch Gizmo, snapshot the rotation first, call
        //             RotationManager.HideGizmos and convert the rotation to vanilla steps.
        internal static bool SetGizmo(bool on, bool showMessage)
        {
            Player p = Player.m_localPlayer;
            if (on)
            {
                if (!IsGizmoPatched())
                {
                    // The Harmony instance uses Gizmo's GUID, so the re-applied patches carry
                    // Gizmo's owner id and HasOwner and Unpatch find them again.
                    try { new Harmony(GizmoGuid).PatchAll(PlayerPatchType); }
                    catch (Exception e)
                    {
                        ClientTweaksPlugin.Log.LogWarning("Gizmo cycle: could not re-apply Gizmo's patches: " + Err(e) +
                            " - removing any half-applied ones, vanilla rotation stays.");
                        Unpatch();
                        return false;
                    }
                }
                // A partial result is undone so Gizmo is never left half on.
                if (!IsGizmoFullyPatched())
                {
                    ClientTweaksPlugin.Log.LogWarning("Gizmo cycle: Gizmo's patches did not all come back - removing them again, vanilla rotation stays.");
                    Unpatch();
                    return false;
                }
                try
                {
                    // Gizmo's rotation manager is initialised only when its default rotator is
                    // missing.
                    if (GetStatic(RotationManagerType, "_defaultRotator") == null)
                        CallStatic(RotationManagerType, "Initialize");          // recreates the circles
                    GameObject ghost = p != null && F_placementGhost != null ? F_placementGhost.GetValue(p) as GameObject : null;
                    // An existing ghost is passed to Gizmo's OnSetupPlacementGhost so Gizmo takes
                    // it over without waiting for a new ghost.
                    if (ghost != null) CallStatic(RotationManagerType, "OnSetupPlacementGhost", ghost);
                    if (Features.GizmoCarry != null && Features.GizmoCarry.Value && p != null)
                        CarryVanillaIntoGizmo(p);
                }
                catch (Exception e) { ClientTweaksPlugin.Log.LogWarning("Gizmo cycle: Gizmo is back on, but syncing its rotation failed: " + Err(e)); }
                if (showMessage) Message("Gizmo on");
                return true;
            }

            Quaternion held;
            // Taken before Unpatch, while the ghost still holds Gizmo's rotation.
            bool hadRotation = TryGetHeldRotation(p, out held);
            Unpatch();
            // Any owned patch left over counts as failure, and the vanilla rotation is then left
            // alone.
            if (IsGizmoPatched())
            {
                ClientTweaksPlugin.Log.LogWarning("Gizmo cycle: Gizmo's patches could not all be removed - Gizmo may still be partly active.");
                if (showMessage) Message("Gizmo could not be switched off (see log)");
                return false;
            }
            // HideGizmos is only called when the rotation manager was initialised.
            try { if (GetStatic(RotationManagerType, "_defaultRotator") != null) CallStatic(RotationManagerType, "HideGizmos"); }   // hide the circles
            catch (Exception e) { ClientTweaksPlugin.Log.LogWarning("Gizmo cycle: Gizmo is off, but hiding its circles failed: " + Err(e)); }
            try
            {
                if (p != null && F_placeRotation != null)
                {
                    // Example: held yaw 50 degrees with 22.5-degree vanilla steps gives 2.22,
                    // rounded to 2 steps; without carry the vanilla rotation resets to 0.
                    int steps = 0;
                    if (Features.GizmoCarry != null && Features.GizmoCarry.Value && hadRotation)
                        steps = Mathf.RoundToInt(Yaw(held) / VanillaStep(p));
                    F_placeRotation.SetValue(p, steps);
                }
            }
            catch (Exception e) { ClientTweaksPlugin.Log.LogWarning("Gizmo cycle: Gizmo is off, but resetting vanilla rotation failed: " + Err(e)); }
            if (showMessage) Message("Gizmo off (vanilla rotation)");
            return true;
        }

        private static void Unpatch()
        {
            // Each method is unpatched on its own, so one failure is logged and the others are
            // still tried; only patches owned by Gizmo's GUID are removed.
            Harmony h = new Harmony(GizmoGuid);
            MethodBase[] ms = { M_updatePlacement, M_updatePlacementGhost, M_setupPlacementGhost };
            for (int i = 0; i < ms.Length; i++)
            {
                if (ms[i] == null || !HasOwner(ms[i])) continue;
                try { h.Unpatch(ms[i], HarmonyPatchType.All, GizmoGuid); }
                catch (Exception e) { ClientTweaksPlugin.Log.LogWarning("Gizmo cycle: unpatching Gizmo from " + ms[i].Name + " failed: " + Err(e)); }
            }
        }

        // The current rotation: the placement ghost's, else Gizmo's own.
        private static bool TryGetHeldRotation(Player p, out Quaternion q)
        {
            // The ghost's rotation wins; otherwise Gizmo's rotator is asked. Returns false with
            // identity when neither is available or lookup throws.
            q = Quaternion.identity;
            try
            {
                GameObject ghost = p != null && F_placementGhost != null ? F_placementGhost.GetValue(p) as GameObject : null;
                if (ghost != null) { q = ghost.transform.rotation; return true; }
                if (GetStatic(RotationManagerType, "_defaultRotator") != null)
                {
                    object r = CallStatic(RotationManagerType, "GetRotation");
                    if (r is Quaternion) { q = (Quaternion)r; return true; }
                }
            }
            catch (Exception) { }
            return false;
        }

        // Put Gizmo's ring where the vanilla rotation is, in whole snap divisions.
        private static void CarryVanillaIntoGizmo(Player p)
        {
            // Example: SnapDivisions 8 gives stepDeg 22.5 and count 16. Vanilla -45 degrees wraps
            // to 315, 14 steps, which is above 8 and becomes -2, so the ring is rotated down
            // twice.
            if (F_placeRotation == null || PluginConfigType == null) return;
            float vanilla = (int)F_placeRotation.GetValue(p) * VanillaStep(p);
            PropertyInfo prop = AccessTools.Property(PluginConfigType, "SnapDivisions");
            ConfigEntry<int> div = prop != null ? prop.GetValue(null, null) as ConfigEntry<int> : null;
            if (div == null || div.Value <= 0) return;
            float stepDeg = 180f / div.Value;
            int count = Mathf.Max(1, Mathf.RoundToInt(360f / stepDeg));
            int up = Mathf.RoundToInt(Mathf.Repeat(vanilla, 360f) / stepDeg) % count;
            if (up > count / 2) up -= count;
            // The ring is reset to zero first, so the loop below sets an absolute rotation, not a
            // relative one.
            CallStatic(RotationManagerType, "ResetRotation");
            MethodInfo rotate = AccessTools.Method(RotationManagerType, "Rotate", new[] { typeof(Vector3) });
            if (rotate == null) return;
            // Negative counts rotate about Vector3.down, keeping the number of calls at half a
            // turn or less.
            Vector3 axis = up >= 0 ? Vector3.up : Vector3.down;
            for (int i = 0; i < Mathf.Abs(up); i++) rotate.Invoke(null, new object[] { axis });
        }

        private static float VanillaStep(Player p)
        {
            // 22.5 degrees is used when the field is missing, unreadable or holds 0.01 or less.
            float deg = 22.5f;
            try
            {
                if (F_placeRotationDegrees != null)
                {
                    float degrees = (float)F_placeRotationDegrees.GetValue(p);
                    if (degrees > 0.01f) deg = degrees;
                }
            }
            catch (Exception) { }
            return deg;
        }

        // Heading of a rotation around the vertical axis, in degrees.
        private static float Yaw(Quaternion q)
        {
            // Example: a 90-degree turn about Y maps forward to (1,0,0), and Atan2(1,0) gives 90.
            Vector3 f = q * Vector3.forward;
            f.y = 0f;
            if (f.sqrMagnitude > 0.0001f) return Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            // When forward points straight up or down, right lies 90 degrees clockwise of the
            // heading, so 90 is subtracted.
            Vector3 r = q * Vector3.right;
            r.y = 0f;
            return r.sqrMagnitude > 0.0001f ? Mathf.Atan2(r.x, r.z) * Mathf.Rad2Deg - 90f : 0f;
        }

        // ------------------------------------------------ reflection helpers --------------
        private static object GetStatic(Type t, string field)
        {
            // Returns null, not an exception, when the type or field is missing.
            FieldInfo fi = t != null ? AccessTools.Field(t, field) : null;
            return fi != null ? fi.GetValue(null) : null;
        }

        private static object CallStatic(Type t, string method, params object[] args)
        {
            MethodInfo mi = t != null ? AccessTools.Method(t, method) : null;
            // Throws instead, so callers inside try blocks log the missing method.
            if (mi == null) throw new MissingMethodException(t != null ? t.FullName : "?", method);
            // An empty argument list is passed as null for parameterless methods; overloads are
            // not told apart, since the lookup is by name only.
            return mi.Invoke(null, (args != null && args.Length > 0) ? args : null);
        }

        private static string Err(Exception e)
        {
            // Reflection calls wrap the real error in TargetInvocationException, so the inner
            // exception is reported instead.
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            return inner.GetType().Name + ": " + inner.Message;
        }

        private static void Message(string text)
        {
            // Every message is logged as well; a HUD failure is ignored so the log line still
            // stands.
            LastMessage = text;
            ClientTweaksPlugin.Log.LogInfo("Gizmo cycle: " + text + ".");
            try
            {
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
            }
            catch (Exception) { }
        }
    }
}
