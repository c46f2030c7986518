// Stand-in for Cartur's build camera (com.jekkle.valheim.carturbuildcamera): its plugin class and
// its Utils, in one assembly. In build mode the game camera is freed from the player: it stays where
// it is put and looks along the mod's CameraYaw and CameraPitch.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Valheim_Build_Camera
{
    [BepInPlugin("com.jekkle.valheim.carturbuildcamera", "Valheim Build Camera", "1.5.0")]
    public class ValheimBuildCamera : BaseUnityPlugin
    {
        public static bool BuildCameraActive;
        public static float CameraPitch, CameraYaw;

        void Awake() => new Harmony("com.jekkle.valheim.carturbuildcamera").CreateClassProcessor(typeof(GameCamera_UpdateCamera_Patch)).Patch();

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        static class GameCamera_UpdateCamera_Patch
        {
            static bool Prefix(GameCamera __instance)
            {
                if (!BuildCameraActive) return true;
                __instance.transform.rotation = Quaternion.Euler(0f, CameraYaw, 0f) * Quaternion.Euler(CameraPitch, 0f, 0f);
                return false;
            }
        }
    }

    public static class Utils
    {
        public static bool InBuildMode() => ValheimBuildCamera.BuildCameraActive;

        /// <summary>Frees the camera where it is, keeping its heading.</summary>
        public static void EnableBuildMode()
        {
            if (GameCamera.instance == null) return;
            Vector3 e = GameCamera.instance.transform.rotation.eulerAngles;
            ValheimBuildCamera.CameraPitch = e.x > 180f ? e.x - 360f : e.x;
            ValheimBuildCamera.CameraYaw = e.y;
            ValheimBuildCamera.BuildCameraActive = true;
        }

        public static void DisableBuildMode() => ValheimBuildCamera.BuildCameraActive = false;
    }
}
