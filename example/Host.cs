// The host's part: what BepInEx's chainloader and the game do to load the plugin, and no more. The
// tests load the plugin through this same code.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace FenbeTec.Example
{
    public static class Host
    {
        static GameObject s_manager;
        static readonly ManualLogSource s_log = new ManualLogSource("BepInEx");

        /// <summary>The plugins the example loads, in load order: the companion, the other mods, then Client Tweaks.</summary>
        public static readonly Type[] Plugins =
        {
            typeof(ZalneNexTweaks.ZalneNexTweaksPlugin),
            typeof(Jotunn.Main),
            typeof(ComfyGizmo.ComfyGizmo),
            typeof(TerrainTools.TerrainTools),
            typeof(Valheim_Build_Camera.ValheimBuildCamera),
            typeof(ClientTweaksPlugin),
        };

        /// <summary>Roots BepInEx in the given folder (config/ under it).</summary>
        public static void SetRoot(string bepinexRoot)
        {
            Paths.ConfigPath = Path.Combine(Path.GetFullPath(bepinexRoot), "config");
            Directory.CreateDirectory(Paths.ConfigPath);
        }

        /// <summary>Loads one plugin as the chainloader does: its hard dependencies must be loaded at their minimum version.</summary>
        public static BaseUnityPlugin Load(Type type)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            foreach (BepInDependency dep in type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>())
            {
                if (dep.Flags != BepInDependency.DependencyFlags.HardDependency) continue;
                if (!Chainloader.PluginInfos.TryGetValue(dep.DependencyGUID, out PluginInfo have) || have.Metadata.Version < dep.MinimumVersion)
                {
                    s_log.LogWarning("Could not load [" + meta.Name + " " + meta.Version + "] because it needs " + dep.DependencyGUID + " " + dep.MinimumVersion + " or newer");
                    return null;
                }
            }
            if (s_manager == null) s_manager = new GameObject("BepInEx_Manager");
            var info = new PluginInfo { Metadata = meta };
            Chainloader.PluginInfos[meta.GUID] = info;
            s_log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            info.Instance = (BaseUnityPlugin)s_manager.AddComponent(type);
            return info.Instance;
        }

        /// <summary>The plugin classes of an assembly, or the stand-in plugin with that GUID.</summary>
        public static Type[] Extra(string dllOrGuid)
        {
            Type[] types;
            try { types = (dllOrGuid.EndsWith(".dll") ? System.Reflection.Assembly.LoadFrom(dllOrGuid) : typeof(World).Assembly).GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && Attribute.GetCustomAttribute(t, typeof(BepInPlugin)) is BepInPlugin m
                && (dllOrGuid.EndsWith(".dll") || m.GUID == dllOrGuid)).ToArray();
        }

        /// <summary>The whole start: load the plugins (extra ones first), the boot screen, the main menu, then a world with the local player in it.</summary>
        public static Player Start(string bepinexRoot, params Type[] extra)
        {
            SetRoot(bepinexRoot);
            foreach (Type t in extra.Concat(Plugins)) Load(t);
            World.Boot();
            World.MainMenu();
            World.StartWorld();
            return World.WaitForPlayer();
        }
    }

    public static class Program
    {
        /// <summary>dotnet run --project example -- [BepInEx root folder] [simulated seconds] [plugin .dll or stand-in GUID to load first ...]</summary>
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : "BepInEx";
            float seconds = args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 30f;
            bool started = Host.Start(root, args.Skip(2).SelectMany(Host.Extra).ToArray()) != null;
            System.Console.WriteLine("[Example] local player in the world: " + started + "; running " + seconds + " s of game time");
            StandIn.Frames.Run(seconds);
            System.Console.WriteLine("[Example] done after " + StandIn.Frames.Now.ToString("0.0") + " s of game time");
            return started ? 0 : 1;
        }
    }
}
