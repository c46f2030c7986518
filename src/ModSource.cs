/*
 * Enable sets up what Terms needs. It resolves Jotunn's ModQuery through reflection, calls its
 * Enable method and sets s_ready only if all three members were found and the call did not throw.
 * Terms maps a prefab name to the owning plugin's name through GetPrefab and the SourceMod
 * property. Hits stay cached and are never cleared here, while misses are dropped whenever
 * ZNetScene.instance changes. A prefab with no known mod gets the two fallback terms.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Jotunn's prefab source mod (optional) - used by the build menu search by mod
// name (BuildUiPieceButton_Setup_ModTerm.cs). Jotunn is reached via reflection only.
namespace FenbeTec
{
    internal static class ModSource
    {
        private static MethodInfo s_getPrefab;   // ModQuery.GetPrefab(string) -> IModPrefab
        private static PropertyInfo s_sourceMod; // IModPrefab.SourceMod -> BepInPlugin
        private static bool s_ready;
        internal static bool Ready => s_ready;

        internal static void Enable()
        {
            // Without Jotunn this returns with s_ready false, so Terms always hands back the
            // fallback terms.
            Type modQuery = AccessTools.TypeByName("Jotunn.Utils.ModQuery");
            if (modQuery == null)
            {
                ClientTweaksPlugin.Log.LogWarning("Jotunn not found - build menu search by mod is off.");
                return;
            }

            MethodInfo enable = AccessTools.Method(modQuery, "Enable");
            s_getPrefab = AccessTools.Method(modQuery, "GetPrefab", new Type[] { typeof(string) });
            // Two namespaces are tried for the interface, and the first match wins.
            Type prefabIface = AccessTools.TypeByName("Jotunn.Utils.IModPrefab") ?? AccessTools.TypeByName("Jotunn.Entities.IModPrefab");
            s_sourceMod = prefabIface != null ? prefabIface.GetProperty("SourceMod") : null;
            if (enable == null || s_getPrefab == null || s_sourceMod == null)
            {
                ClientTweaksPlugin.Log.LogWarning("Jotunn found, but its ModQuery.Enable / GetPrefab / IModPrefab.SourceMod changed - build menu search by mod is off.");
                return;
            }

            try
            {
                // s_ready is set only after ModQuery.Enable returns without throwing, so GetPrefab
                // is never used before that call.
                enable.Invoke(null, null);
                s_ready = true;
            }
            catch (Exception e)
            {
                ClientTweaksPlugin.Log.LogWarning("Build menu search by mod is off: " + e.Message);
            }
        }

        // The source mod's name as a searchable term (vanilla pieces get "valheim" and
        // "vanilla"). Lowercase, spaces stripped.
        //
        // Memoized by prefab name. Misses are remembered until the scene changes.
        private static readonly Dictionary<string, string> s_cache = new Dictionary<string, string>();
        private static readonly HashSet<string> s_misses = new HashSet<string>();
        private static UnityEngine.Object s_missesFor;

        internal static string[] Terms(string prefabName)
        {
            // The reference comparison means a new scene, or the scene going away, clears the
            // misses so those names are looked up again.
            if (!ReferenceEquals(s_missesFor, ZNetScene.instance))
            {
                s_misses.Clear();
                s_missesFor = ZNetScene.instance;
            }

            string mod;
            if (s_misses.Contains(prefabName))
            {
                mod = "";
            }
            else if (!s_cache.TryGetValue(prefabName, out mod))
            {
                mod = "";
                if (s_ready)
                {
                    try
                    {
                        object modPrefab = s_getPrefab.Invoke(null, new object[] { prefabName });
                        if (modPrefab != null)
                        {
                            BepInEx.BepInPlugin plugin = s_sourceMod.GetValue(modPrefab, null) as BepInEx.BepInPlugin;
                            if (plugin != null && !string.IsNullOrEmpty(plugin.Name))
                            {
                                // For example, a plugin named "My Mod" becomes the term "mymod".
                                mod = plugin.Name.ToLowerInvariant().Replace(" ", "");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Quiet.Once("BuildSearchByMod: ModSource.Terms", e);
                        mod = "";
                    }
                }

                // Misses are remembered only while Jotunn is ready; before that nothing is stored,
                // so a name is looked up again once s_ready turns true.
                if (mod.Length > 0)
                {
                    s_cache[prefabName] = mod;
                }
                else if (s_ready)
                {
                    s_misses.Add(prefabName);
                }
            }
            // The fallback covers vanilla pieces, a missing Jotunn and failed lookups alike, and a
            // new array is built on every call.
            return mod.Length > 0 ? new[] { mod } : new[] { "valheim", "vanilla" };
        }
    }
}
