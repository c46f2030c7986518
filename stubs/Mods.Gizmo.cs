// Stand-in for Gizmo (bruce.valheim.comfymods.gizmo): its plugin class and, in the same assembly,
// PlayerPatch (its patches on the player's placement, applied at load under its GUID), RotationManager
// and PluginConfig. With Gizmo on, scrolling turns the ghost by Gizmo's own snap step about the axis
// GetRotationAxis gives (X / Z rotation keys held, or up), in place of the game's 22.5-degree steps.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ComfyGizmo
{
    [BepInPlugin(Guid, "ComfyGizmo", "1.10.0")]
    public class ComfyGizmo : BaseUnityPlugin
    {
        public const string Guid = "bruce.valheim.comfymods.gizmo";

        void Awake()
        {
            PluginConfig.XRotationKey = Config.Bind("Keys", "xRotationKey", new KeyboardShortcut(KeyCode.LeftShift), "Hold to rotate about the X axis.");
            PluginConfig.ZRotationKey = Config.Bind("Keys", "zRotationKey", new KeyboardShortcut(KeyCode.LeftAlt), "Hold to rotate about the Z axis.");
            PluginConfig.SnapDivisions = Config.Bind("Gizmo", "snapDivisions", 16, "Rotation steps in a half turn.");
            new Harmony(Guid).PatchAll(typeof(PlayerPatch));
        }
    }

    public static class PluginConfig
    {
        public static ConfigEntry<KeyboardShortcut> XRotationKey { get; set; }
        public static ConfigEntry<KeyboardShortcut> ZRotationKey { get; set; }
        public static ConfigEntry<int> SnapDivisions { get; set; }
    }

    [HarmonyPatch(typeof(Player))]
    public static class PlayerPatch
    {
        static readonly AccessTools.FieldRef<Player, GameObject> s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        [HarmonyPrefix, HarmonyPatch("UpdatePlacement")]
        static void UpdatePlacementPrefix(Player __instance, bool takeInput)
        {
            float scroll = takeInput && __instance.InPlaceMode() ? ZInput.GetMouseScrollWheel() : 0f;
            if (scroll != 0f) RotationManager.Rotate(GetRotationAxis() * Mathf.Sign(scroll));
        }

        [HarmonyPostfix, HarmonyPatch("UpdatePlacementGhost")]
        static void UpdatePlacementGhostPostfix(Player __instance)
        {
            GameObject ghost = s_ghost(__instance);
            if (ghost != null) ghost.transform.rotation = (Quaternion)RotationManager.GetRotation();
        }

        [HarmonyPostfix, HarmonyPatch("SetupPlacementGhost")]
        static void SetupPlacementGhostPostfix(Player __instance)
        {
            if (RotationManager._defaultRotator == null) RotationManager.Initialize();
            RotationManager.OnSetupPlacementGhost(s_ghost(__instance));
        }

        static bool Held(ConfigEntry<KeyboardShortcut> key) => key != null && key.Value.MainKey != KeyCode.None && ZInput.GetKey(key.Value.MainKey);

        /// <summary>The axis a scroll turns about: X or Z while their key is held, else up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector3 GetRotationAxis() => Held(PluginConfig.XRotationKey) ? Vector3.right : Held(PluginConfig.ZRotationKey) ? Vector3.forward : Vector3.up;
    }

    public static class RotationManager
    {
        /// <summary>The rotator with its three circles; null until Initialize.</summary>
        public static GameObject _defaultRotator;
        static Quaternion s_rotation = Quaternion.identity;

        public static void Initialize()
        {
            _defaultRotator = new GameObject("GizmoRoot");
            _defaultRotator.SetActive(false);
        }

        public static void OnSetupPlacementGhost(GameObject ghost)
        {
            if (_defaultRotator != null) _defaultRotator.SetActive(ghost != null);
        }

        public static void HideGizmos() { if (_defaultRotator != null) _defaultRotator.SetActive(false); }
        public static object GetRotation() => s_rotation;
        public static void ResetRotation() => s_rotation = Quaternion.identity;
        // The active circle's size: the circles are not drawn here.
        public static void SetActiveXScale(float scale) { }
        public static void SetActiveYScale(float scale) { }
        public static void SetActiveZScale(float scale) { }

        /// <summary>One snap step (half a turn over SnapDivisions) about the axis.</summary>
        public static void Rotate(Vector3 axis)
        {
            float step = 180f / Mathf.Max(1, PluginConfig.SnapDivisions.Value);
            s_rotation = s_rotation * Quaternion.Euler(axis.x * step, axis.y * step, axis.z * step);
        }
    }
}

namespace ArrowTurn
{
    /// <summary>Stand-in for ZalneNex Arrow Turn (zalnenex.arrowturn): only its plugin class and its [Gizmo] ToggleKey.</summary>
    [BepInPlugin("zalnenex.arrowturn", "ZalneNex Arrow Turn", "1.0.0")]
    public class ArrowTurnPlugin : BaseUnityPlugin
    {
        void Awake() => Config.Bind("Gizmo", "ToggleKey", KeyCode.RightAlt, "Cycles Gizmo's modes; None leaves Gizmo to others.");
    }
}
