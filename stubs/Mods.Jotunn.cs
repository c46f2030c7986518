// Stand-in for Jotunn (com.jotunn.jotunn), the mod library: its plugin class and ModQuery, which
// answers which loaded mod added a prefab. The mod stand-ins register the prefabs they add with
// ModQuery.Add, as Jotunn's managers record them in the game.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin { }
}

namespace Jotunn.Utils
{
    public interface IModPrefab
    {
        GameObject Prefab { get; }
        BepInPlugin SourceMod { get; }
    }

    public static class ModQuery
    {
        sealed class ModPrefab : IModPrefab
        {
            public GameObject Prefab { get; set; }
            public BepInPlugin SourceMod { get; set; }
        }

        static bool s_enabled;
        static readonly Dictionary<string, IModPrefab> s_prefabs = new Dictionary<string, IModPrefab>();

        /// <summary>From now on, prefabs are credited to the mod that added them.</summary>
        public static void Enable() => s_enabled = true;

        /// <summary>A mod added this prefab to the game.</summary>
        public static void Add(BaseUnityPlugin mod, GameObject prefab) => s_prefabs[prefab.name] = new ModPrefab { Prefab = prefab, SourceMod = mod.Info.Metadata };

        public static IModPrefab GetPrefab(string name) => s_enabled && s_prefabs.TryGetValue(name, out IModPrefab p) ? p : null;
    }
}
