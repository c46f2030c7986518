/*
 * A Harmony patch on ComfyGizmo's GetRotationAxis that is applied only when GizmoCycle reports
 * ComfyGizmo present and ArrowTurn absent, and a target resolves. The target is the method
 * GizmoCycle already holds, or else ComfyGizmo.PlayerPatch.GetRotationAxis with no parameters,
 * looked up by name.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // Hands ComfyGizmo's GetRotationAxis to GizmoCycle. Not patched when ComfyGizmo is missing
    // or when ArrowTurn is present.
    [HarmonyPatch]
    internal static class GizmoPlayerPatch_GetRotationAxis_Lock
    {
        private static bool Prepare()
        {
            return GizmoCycle.GizmoPresent && !GizmoCycle.ArrowTurnPresent && TargetMethod() != null;
        }

        private static MethodBase TargetMethod()
        {
            if (GizmoCycle.M_getRotationAxis != null)
            {
                return GizmoCycle.M_getRotationAxis;
            }

            Type type = AccessTools.TypeByName("ComfyGizmo.PlayerPatch");
            if (type == null)
            {
                return null;
            }
            return AccessTools.Method(type, "GetRotationAxis", Type.EmptyTypes);
        }

        /// <summary>
        /// GizmoCycle.AxisPrefix fills the result, and its return value decides whether
        /// ComfyGizmo's own method still runs.
        /// </summary>
        private static bool Prefix(ref Vector3 __result)
        {
            return GizmoCycle.AxisPrefix(ref __result);
        }
    }
}
