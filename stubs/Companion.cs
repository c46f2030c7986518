// Stand-in for the companion plugin ZalneNex Tweaks (zalnenex.tweaks 2.1.8): its plugin class
// (namespace ZalneNexTweaks, which declares no Balance), the bootstrap helpers Kill and HookReport,
// the server's Balance flags, ModSplit (the ZalneNex family labels and the tooltip method),
// ZalneNexPad (the controller's LT + X) and ZalneNexTerrain (square tool sizes and the hoe
// sharpness file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ZalneNexTweaks
{
    [BepInPlugin("zalnenex.tweaks", "ZalneNex Tweaks", "2.1.8")]
    public class ZalneNexTweaksPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            World.WorldStarted += AddItems;
            new Harmony("zalnenex.tweaks").CreateClassProcessor(typeof(ZalneNexTerrain.Player_Update_HoeSharpness)).Patch();
            Logger.LogInfo("ZalneNex Tweaks 2.1.8 loaded.");
        }

        void OnDestroy() => World.WorldStarted -= AddItems;

        /// <summary>Its own item, the map, registered through Jotunn.</summary>
        void AddItems()
        {
            UnityEngine.GameObject map = World.Prefab("ZalneNexMap", typeof(ItemDrop));
            map.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_zalnenexmap", m_description = "A map of the server's world.", m_itemType = ItemDrop.ItemData.ItemType.Misc };
            ObjectDB.instance.m_items.Add(map);
            ZNetScene.instance.m_prefabs.Add(map);
            Jotunn.Utils.ModQuery.Add(this, map);
        }
    }
}

namespace ZalneNexBalance
{
    /// <summary>The balance flags the server sends; a client of its own world keeps the defaults.</summary>
    public class Balance
    {
        public static Balance Current = new Balance();
        public bool AutoRepair = true;
        public bool BuildingHealth = true;
        public bool BuildSearchByMod = true;
        public bool ShipPassengerZoom = true;
        public Dictionary<string, Dictionary<string, string>> Extra = new Dictionary<string, Dictionary<string, string>>();
    }

    /// <summary>ZalneNexTweaks.disable.txt in the config folder names, one a line, the plugins to switch off.</summary>
    public static class Kill
    {
        public const string FileName = "ZalneNexTweaks.disable.txt";

        public static bool Off(string guid, ManualLogSource log)
        {
            string path = Path.Combine(Paths.ConfigPath, FileName);
            if (!File.Exists(path)) return false;
            bool off = File.ReadAllLines(path).Any(l => l.Trim() == guid);
            if (off) log.LogWarning(guid + " is switched off by " + FileName + ".");
            return off;
        }
    }

    /// <summary>Applies patch classes one at a time and reports what took.</summary>
    public class HookReport
    {
        readonly ManualLogSource m_log;
        readonly string m_name;
        readonly List<string> m_applied = new List<string>(), m_failed = new List<string>();

        public HookReport(ManualLogSource log, string name) { m_log = log; m_name = name; }

        public int Patch(Harmony harmony, Type patchClass)
        {
            List<MethodInfo> patched = harmony.CreateClassProcessor(patchClass).Patch();
            int n = patched != null ? patched.Count : 0;
            if (n > 0) m_applied.Add(patchClass.Name);
            return n;
        }

        public void Failed(Type patchClass, Exception e)
        {
            m_failed.Add(patchClass.Name);
            m_log.LogWarning(m_name + ": patch " + patchClass.Name + " failed: " + (e.InnerException ?? e).Message);
        }

        public void Summary()
        {
            m_log.LogInfo(m_name + ": " + m_applied.Count + " patches applied (" + string.Join(", ", m_applied) + ")" + (m_failed.Count > 0 ? ", " + m_failed.Count + " failed (" + string.Join(", ", m_failed) + ")" : ", none failed") + ".");
        }
    }

    /// <summary>The ZalneNex family plugins and the prefabs that are theirs (by name prefix).</summary>
    public static class ModSplit
    {
        static readonly string[,] s_family =
        {
            { "zalnenex.architecture", "ZalneNex Architecture", "ZNArch_" },
            { "zalnenex.tools", "ZalneNex Tools", "ZNTool_" },
            { "zalnenex.drinks", "ZalneNex Drinks", "ZNDrink_" },
        };

        static int Row(string guid)
        {
            for (int i = 0; i < s_family.GetLength(0); i++) if (s_family[i, 0] == guid) return i;
            return -1;
        }

        public static IEnumerable<string> Guids => Enumerable.Range(0, s_family.GetLength(0)).Select(i => s_family[i, 0]);
        public static bool IsFamily(string guid, string prefab) => Row(guid) >= 0 && prefab != null && prefab.StartsWith(s_family[Row(guid), 2], StringComparison.Ordinal);
        public static string NameOf(string guid) => Row(guid) >= 0 ? s_family[Row(guid), 1] : guid;
        public static string LabelLine(string guid) => "\n<color=orange>" + NameOf(guid) + "</color>";
        public static MethodBase TooltipMethod() => AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip");
    }
}

namespace ZalneNexPad
{
    public static class Pad
    {
        /// <summary>X pressed this frame while the left trigger is held.</summary>
        public static bool LtX_Down() => ZInput.GetButton("JoyLTrigger") && ZInput.GetButtonDown("JoyButtonX");
    }
}

namespace ZalneNexTerrain
{
    /// <summary>The sized square tools the companion built and their size in metres (none is configured here).</summary>
    public static class SquareSizes
    {
        static readonly Dictionary<string, int> s_sizes = new Dictionary<string, int>();
        public static bool IsAtm(string prefabName) => prefabName != null && s_sizes.ContainsKey(prefabName);
        public static float Half(string prefabName) => IsAtm(prefabName) ? s_sizes[prefabName] * 0.5f : 0f;
        /// <summary>The centre of a square of that size: whole metres for even sizes, half metres for odd ones.</summary>
        public static float Snap(float v, int size) => size % 2 == 0 ? (float)Math.Round(v, MidpointRounding.AwayFromZero) : (float)Math.Floor(v) + 0.5f;
    }

    public static class SizedTools
    {
        /// <summary>True while the companion rebuilds its sized tools (never here: it has none to rebuild).</summary>
        public static bool Rebuilding;
    }

    /// <summary>
    /// The smoothing tools' sharpness (smooth power), remembered per tool: read back when the tool is
    /// picked and written when it changes, in a file, or only for the session while the server's
    /// [terrain] sharpness_session_only is "true".
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    public static class Player_Update_HoeSharpness
    {
        public static string FilePath => Path.Combine(Paths.ConfigPath, "ZalneNexTweaks.sharpness.txt");
        public static int FileReads, FileWrites;
        static readonly Dictionary<string, float> s_session = new Dictionary<string, float>();
        static string s_key;
        static float s_power;

        static bool SessionOnly => ZalneNexBalance.Balance.Current.Extra.TryGetValue("terrain", out var t) && t.TryGetValue("sharpness_session_only", out string v) && v == "true";

        static Dictionary<string, float> ReadFile()
        {
            FileReads++;
            var saved = new Dictionary<string, float>();
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                    if (line.Split('=') is string[] kv && kv.Length == 2 && float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) saved[kv[0]] = f;
            return saved;
        }

        static void Postfix(Player __instance)
        {
            Piece piece = __instance == Player.m_localPlayer ? __instance.GetSelectedPiece() : null;
            TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
            if (op == null || !op.m_settings.m_smooth) { s_key = null; return; }
            string key = Utils.GetPrefabName(piece.gameObject);
            if (key != s_key)
            {
                s_key = key;
                if ((SessionOnly ? s_session : ReadFile()).TryGetValue(key, out float had)) op.m_settings.m_smoothPower = had;
                s_power = op.m_settings.m_smoothPower;
                return;
            }
            if (op.m_settings.m_smoothPower == s_power) return;
            s_power = s_session[key] = op.m_settings.m_smoothPower;
            if (SessionOnly) return;
            Dictionary<string, float> all = ReadFile();
            all[key] = s_power;
            File.WriteAllLines(FilePath, all.Select(kv => kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture)));
            FileWrites++;
        }
    }
}
