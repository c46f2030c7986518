/*
 * Adds client-side features to the game through Harmony patches, reaching Unity UI types only by
 * reflection. Ui wraps reflected access to the Hud's loading-screen fields, Image properties and
 * CanvasGroup alpha. Several patches forward Hud, FejdStartup and SceneLoader events to
 * LoadingArt. ArrowTurnCfg reads another plugin's Gizmo setting, from its live config or its cfg
 * file, to decide whether the Gizmo cycle stands aside. DeathRecap snapshots skill levels in a
 * prefix on Player.OnDeath and builds the recap text in the postfix. A Hud.UpdateBlackScreen
 * postfix then moves the recap through the Idle, OnScreen and Holding phases, all kept in static
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // UI types are reached through reflection, so there is no hard reference to the Unity UI assembly.
    internal static class Ui
    {
        /// <summary>
        /// Null when the type name cannot be resolved; every Image getter and setter below then
        /// does nothing or returns its default.
        /// </summary>
        internal static readonly Type ImageType =
            AccessTools.TypeByName("UnityEngine.UI.Image");
        /// <summary>
        /// The lookup includes the return type, so a same-named property of another type is not
        /// matched. A null result turns the matching accessor into a no-op.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo s_sprite = ImageType != null ? ImageType.GetProperty("sprite", typeof(Sprite)) : null;
        private static readonly System.Reflection.PropertyInfo s_color = ImageType != null ? ImageType.GetProperty("color", typeof(Color)) : null;
        private static readonly System.Reflection.PropertyInfo s_preserve = ImageType != null ? ImageType.GetProperty("preserveAspect", typeof(bool)) : null;
        /// <summary>
        /// Private Hud fields looked up by name; if a lookup yields null, HudImage or HudScreen
        /// returns null.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_hudImage = AccessTools.Field(typeof(Hud), "m_loadingImage");
        private static readonly System.Reflection.FieldInfo s_hudScreen = AccessTools.Field(typeof(Hud), "m_loadingScreen");

        internal static Component HudImage(Hud hud)
        {
            if (hud == null || s_hudImage == null) { return null; }
            // The "as" cast yields null, rather than throwing, when the field holds something that
            // is not a Component.
            return s_hudImage.GetValue(hud) as Component;
        }
        internal static Component HudScreen(Hud hud)
        {
            if (hud == null || s_hudScreen == null) { return null; }
            return s_hudScreen.GetValue(hud) as Component;
        }
        internal static Sprite GetSprite(Component img) { return img != null && s_sprite != null ? s_sprite.GetValue(img, null) as Sprite : null; }
        internal static void SetSprite(Component img, Sprite s) { if (img != null && s_sprite != null) { s_sprite.SetValue(img, s, null); } }
        /// <summary>
        /// Falls back to white when there is no image or no color property.
        /// </summary>
        internal static Color GetColor(Component img) { return img != null && s_color != null ? (Color)s_color.GetValue(img, null) : Color.white; }
        internal static void SetColor(Component img, Color c) { if (img != null && s_color != null) { s_color.SetValue(img, c, null); } }
        /// <summary>
        /// Reads false when the image or the property is missing.
        /// </summary>
        internal static bool GetPreserve(Component img) { return img != null && s_preserve != null && (bool)s_preserve.GetValue(img, null); }
        internal static void SetPreserve(Component img, bool v) { if (img != null && s_preserve != null) { s_preserve.SetValue(img, v, null); } }
        // Reflection property lookups by type and name, cached.
        // Returns null when the type has no such property (no throw).
        private static readonly Dictionary<Type, Dictionary<string, System.Reflection.PropertyInfo>> s_props =
            new Dictionary<Type, Dictionary<string, System.Reflection.PropertyInfo>>();

        /// <summary>
        /// Caches by runtime type, then by name, and stores failed lookups as null so a miss is not
        /// reflected again. The type argument only matters on the first lookup of a name for a
        /// given runtime type; later calls reuse that result whatever type they pass.
        /// </summary>
        private static System.Reflection.PropertyInfo Prop(Component c, string prop, Type type)
        {
            if (c == null) { return null; }
            Type t = c.GetType();
            Dictionary<string, System.Reflection.PropertyInfo> byName;
            // Ordinal comparer, so property names match case-sensitively.
            if (!s_props.TryGetValue(t, out byName)) { byName = new Dictionary<string, System.Reflection.PropertyInfo>(StringComparer.Ordinal); s_props[t] = byName; }
            System.Reflection.PropertyInfo p;
            if (!byName.TryGetValue(prop, out p)) { p = t.GetProperty(prop, type); byName[prop] = p; }
            return p;
        }

        /// <summary>
        /// Skips silently when the property is missing or read-only, so optional flags can be set
        /// on any component without checks.
        /// </summary>
        internal static void SetBool(Component c, string prop, bool v)
        {
            System.Reflection.PropertyInfo p = Prop(c, prop, typeof(bool));
            if (p != null && p.CanWrite) { p.SetValue(c, v, null); }
        }

        /// <summary>
        /// Returns 1 when the component is null or has no float alpha. AfterBlackScreen reads such
        /// a screen as fully up.
        /// </summary>
        internal static float GetAlpha(Component canvasGroup)
        {
            System.Reflection.PropertyInfo p = Prop(canvasGroup, "alpha", typeof(float));
            return p != null ? (float)p.GetValue(canvasGroup, null) : 1f;
        }

        internal static void SetAlpha(Component canvasGroup, float a)
        {
            System.Reflection.PropertyInfo p = Prop(canvasGroup, "alpha", typeof(float));
            if (p != null) { p.SetValue(canvasGroup, a, null); }
        }
    }

    [HarmonyPatch(typeof(Hud), "Awake")]
    internal static class Hud_Awake_LoadingArt
    {
        /// <summary>
        /// A false result makes Harmony skip this patch class. The same check guards every patch in
        /// this file.
        /// </summary>
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Hud), "Awake") != null;
        }

        private static void Postfix(Hud __instance)
        {
            // Catching here keeps a failure in LoadingArt from reaching Hud.Awake; the exception
            // is handed to Quiet.Once with a label.
            try { LoadingArt.OnHudAwake(__instance); }
            catch (Exception e) { Quiet.Once("LoadingArt: Hud.Awake", e); }
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
    internal static class Hud_UpdateBlackScreen_LoadingArt
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Hud), "UpdateBlackScreen") != null;
        }

        /// <summary>
        /// Priority.Last orders this postfix after higher-priority postfixes on UpdateBlackScreen.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Hud __instance)
        {
            try { LoadingArt.AfterBlackScreen(__instance); }
            catch (Exception e) { Quiet.Once("LoadingArt: Hud.UpdateBlackScreen", e); }
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    internal static class FejdStartup_Awake_LoadingArt
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(FejdStartup), "Awake") != null;
        }

        private static void Postfix(FejdStartup __instance)
        {
            try { LoadingArt.OnMenuAwake(__instance); }
            catch (Exception e) { Quiet.Once("LoadingArt: FejdStartup.Awake", e); }
        }
    }

    [HarmonyPatch(typeof(SceneLoader), "Start")]
    internal static class SceneLoader_Start_LoadingArt
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(SceneLoader), "Start") != null;
        }

        /// <summary>
        /// Runs before Start's body. Unlike the Hud and FejdStartup patches, the SceneLoader calls
        /// are not wrapped in try/catch, so anything they throw reaches SceneLoader.
        /// </summary>
        private static void Prefix(SceneLoader __instance)
        {
            LoadingArt.OnBootStart(__instance);
        }
    }

    [HarmonyPatch(typeof(SceneLoader), "Update")]
    internal static class SceneLoader_Update_LoadingArt
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(SceneLoader), "Update") != null;
        }

        /// <summary>
        /// A postfix on Update, so BootTick is called once for each SceneLoader update.
        /// </summary>
        private static void Postfix(SceneLoader __instance)
        {
            LoadingArt.BootTick(__instance);
        }
    }


    internal static class ArrowTurnCfg
    {
        internal const string Guid = "zalnenex.arrowturn";
        // Tests only: when non-null, values resolve here instead of BepInEx config.
        internal static Dictionary<string, string> TestValues = null;

        internal static bool Present
        {
            // True when test values are set or when the chainloader has a plugin registered under
            // this GUID.
            get { return TestValues != null || Chainloader.PluginInfos.ContainsKey(Guid); }
        }

        // Raw string of <section>.<key>: live config first, then the cfg file on disk.
        internal static string Read(string section, string key)
        {
            string v;
            // With test values only the dictionary is consulted, keyed "section.key"; a missing
            // key returns null with no fallback.
            if (TestValues != null)
            {
                return TestValues.TryGetValue(section + "." + key, out v) ? v : null;
            }
            try
            {
                PluginInfo pi;
                // The live route returns the bound entry's BoxedValue as text. It falls through to
                // the file when the plugin is absent, has no instance, lacks the key, or holds a
                // null value.
                if (Chainloader.PluginInfos.TryGetValue(Guid, out pi) && pi != null
                    && pi.Instance != null)
                {
                    ConfigDefinition cd = new ConfigDefinition(section, key);
                    if (pi.Instance.Config.ContainsKey(cd))
                    {
                        object boxed = pi.Instance.Config[cd].BoxedValue;
                        if (boxed != null) { return boxed.ToString(); }
                    }
                }
            }
            catch (Exception e) { Quiet.Once("ArrowTurnCfg: plugin config", e); }
            try
            {
                // The fallback reads <guid>.cfg in BepInEx's config folder; a missing file returns
                // null.
                string path = Path.Combine(Paths.ConfigPath, Guid + ".cfg");
                if (!File.Exists(path)) { return null; }
                string current = null;
                // A line-by-line INI scan: a "[Name]" line sets the current section, blank and '#'
                // lines are skipped, and the first matching key in the wanted section wins.
                // Example: "[Gizmo]" followed by "ToggleKey = None" returns "None". Section and
                // key compare case-sensitively.
                foreach (string raw in File.ReadAllLines(path))
                {
                    string l = raw.Trim();
                    if (l.StartsWith("[") && l.EndsWith("]"))
                    {
                        current = l.Substring(1, l.Length - 2).Trim();
                        continue;
                    }
                    if (l.Length == 0 || l.StartsWith("#") || current != section) { continue; }
                    int eq = l.IndexOf('=');
                    // Requiring eq > 0 ignores lines that begin with '=', which have no key.
                    if (eq > 0 && l.Substring(0, eq).Trim() == key) { return l.Substring(eq + 1).Trim(); }
                }
            }
            catch (Exception e) { Quiet.Once("ArrowTurnCfg: cfg file", e); }
            return null;
        }

        internal static bool HasGizmo()
        {
            if (!Present) { return false; }
            string v = Read("Gizmo", "ToggleKey");
            // Only an explicit None, trimmed and case-insensitive, counts as off. "none" gives
            // false, "G" gives true, and a null (unreadable or absent) also gives true.
            return v == null || !string.Equals(v.Trim(), "None", StringComparison.OrdinalIgnoreCase);
        }

        // One line for the log: who owns the Gizmo cycle and why.
        internal static string Describe()
        {
            if (!Present) { return "ZalneNex Arrow Turn not loaded - nothing stands aside"; }
            return "ZalneNex Arrow Turn is loaded - the Gizmo cycle "
                + (HasGizmo()
                    ? "stands aside (Arrow Turn's [Gizmo] ToggleKey is set or unreadable)"
                    : "is Client Tweaks' (Arrow Turn's ToggleKey = None)");
        }
    }


    internal static class DeathRecap
    {
        internal const string BoxName = "ZalneNexDeathRecap";
        /// <summary>
        /// Recaps with more rows than this, heading included, use the tall layout in Fit.
        /// </summary>
        internal const int MaxLines = 16;
        internal const string LossColor = "#ff6b5b";
        internal const string NoLossColor = "#9a9a9a";
        internal const float BoxAlpha = 0.9f;
        /// <summary>
        /// Once shown, the box is force-hidden after this many seconds, whatever the phase.
        /// </summary>
        internal const float SafetySeconds = 60f;
        internal const float FadeSeconds = 1f;
        private const float PadX = 30f;
        private const float PadY = 18f;
        private const float BaseFont = 26f;
        private const float MinFont = 14f;
        private const float LineHeight = 1.35f;
        private const float TallTop = 0.96f;
        private const float NormalTop = 0.8f;
        /// <summary>
        /// Fallback height when the box's parent rect is missing or no taller than 100.
        /// </summary>
        private const float UsableHeight = 1000f;
        /// <summary>
        /// Pre-death levels by skill type: filled in Before, consumed and cleared in After.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, float> s_before = new Dictionary<Skills.SkillType, float>();
        private static readonly System.Reflection.FieldInfo s_respawnAfterDeath = AccessTools.Field(
            typeof(Game), "m_respawnAfterDeath");
        private static readonly System.Reflection.FieldInfo s_tipField = AccessTools.Field(
            typeof(Hud), "m_loadingTip");
        /// <summary>
        /// Null if CanvasGroup cannot be resolved; s_group then stays null and the alpha calls do
        /// nothing.
        /// </summary>
        private static readonly Type s_groupType = AccessTools.TypeByName("UnityEngine.CanvasGroup");

        internal static ConfigEntry<bool> Switch;
        internal static ConfigEntry<float> HoldSeconds;

        internal static bool On { get { return Features.On(Switch); } }

        internal static float Hold
        {
            // Clamped to 0–50, so 80 gives 50; 3 is used before Bind has run.
            get { return HoldSeconds != null ? Mathf.Clamp(HoldSeconds.Value, 0f, 50f) : 3f; }
        }

        // Rows armed and not yet shown / currently shown / fading.
        internal static string Pending;
        internal static string LastShown;
        /// <summary>
        /// Holds one of Idle, OnScreen or Holding, declared further down.
        /// </summary>
        internal static int Phase;
        /// <summary>
        /// Counts the heading plus every skill row; Fit compares it to MaxLines.
        /// </summary>
        internal static int PendingRows;
        private static GameObject s_box;
        private static Component s_text;
        private static Component s_group;
        private static Component s_bg;
        /// <summary>
        /// s_shownAt is stamped when the box appears; s_holdAt is stamped when the loading screen
        /// has gone and the hold countdown starts.
        /// </summary>
        private static float s_shownAt;
        private static float s_holdAt;

        internal static GameObject Box { get { return s_box; } }
        internal static Component Background { get { return s_bg; } }
        internal static Component TextComp { get { return s_text; } }

        // Tests only: show or hide now with a fixed text and row count.
        internal static bool TestLayout(string text, int rows, bool show)
        {
            // Returns false until Build has created the box and its text.
            if (s_box == null || s_text == null) { return false; }
            if (show)
            {
                Pending = text;
                PendingRows = rows;
                SetProp(s_text, "text", text);
                Fit();
                if (s_group != null) { Ui.SetAlpha(s_group, 1f); }
            }
            else
            {
                // Hiding here clears Pending but leaves Phase as it is.
                Pending = null;
            }
            s_box.SetActive(show);
            return true;
        }

        internal static float GroupAlpha
        {
            // -1 signals that there is no CanvasGroup.
            get { return s_group != null ? Ui.GetAlpha(s_group) : -1f; }
        }

        internal static void Bind(ConfigFile c)
        {
            Switch = c.Bind("Features", "DeathRecap", true,
                "After you die, a box lists every skill you lost and how much (biggest first), e.g. \"Swords 42.3 -> 40.2 (-2.1)\", then every other skill in grey with (0), or says no skills were lost. It shows on the black death screen and the respawn loading screen, then a few seconds in the world ([DeathRecap] HoldSecondsInWorld). Once per death. false = vanilla (no list).");
            HoldSeconds = c.Bind("DeathRecap", "HoldSecondsInWorld", 3f,
                "Seconds the skill loss list stays on screen after you have respawned (the loading screen gone), fading out over the last second. 0 = it goes with the loading screen. Max 50.");
        }

        // Player.OnDeath, once for your own Player: record every skill's level.
        internal static void Before(Player p)
        {
            // Clearing first means no stale snapshot survives a disabled feature or another
            // player's death; After then sees an empty snapshot and returns.
            s_before.Clear();
            if (!On || p == null || p != Player.m_localPlayer) { return; }
            Skills s = p.GetSkills();
            if (s == null) { return; }
            foreach (Skills.Skill sk in s.GetSkillList())
            {
                if (sk == null || sk.m_info == null) { continue; }
                s_before[sk.m_info.m_skill] = sk.m_level;
            }
        }

        internal static void After(Player p)
        {
            // The empty-snapshot check makes After a no-op unless Before recorded levels for this
            // death.
            if (!On || p == null || p != Player.m_localPlayer || s_before.Count == 0) { return; }
            Skills s = p.GetSkills();
            if (s == null) { return; }
            List<KeyValuePair<float, string>> lost = new List<KeyValuePair<float, string>>();
            List<KeyValuePair<string, string>> kept = new List<KeyValuePair<string, string>>();
            foreach (Skills.Skill sk in s.GetSkillList())
            {
                if (sk == null || sk.m_info == null) { continue; }
                float old;
                // Skills absent from the snapshot, such as ones gained at death, are skipped.
                if (!s_before.TryGetValue(sk.m_info.m_skill, out old)) { continue; }
                float delta = old - sk.m_level;
                // Drops under 0.05 count as kept, and so do gains, whose delta is negative. 42.34
                // → 42.30 (delta 0.04) is a grey "(0)" row; 42.3 → 40.2 (delta 2.1) is a lost row
                // ending "(-2.1)".
                if (delta < 0.05f)
                {
                    string row = SkillName(sk.m_info.m_skill);
                    kept.Add(new KeyValuePair<string, string>(row,
                        "<color=" + NoLossColor + ">" + row + "   " +
                        old.ToString("0.0") + " -> " + sk.m_level.ToString("0.0") + "   (0)</color>"));
                }
                else
                {
                    lost.Add(new KeyValuePair<float, string>(delta,
                        SkillName(sk.m_info.m_skill) + "   " +
                        old.ToString("0.0") + " -> " + sk.m_level.ToString("0.0") + "   <color=" + LossColor + ">(-" + delta.ToString("0.0") + ")</color>"));
                }
            }
            // Clearing the snapshot makes a second After without a new Before do nothing.
            s_before.Clear();
            // Lost rows sort by delta, largest first; kept rows sort by display name in ordinal
            // order, so uppercase letters come before lowercase.
            lost.Sort(delegate(KeyValuePair<float, string> a, KeyValuePair<float, string> b)
            {
                return b.Key.CompareTo(a.Key);
            });
            kept.Sort(delegate(KeyValuePair<string, string> a, KeyValuePair<string, string> b)
            {
                return string.CompareOrdinal(a.Key, b.Key);
            });
            List<string> rows = new List<string>();
            foreach (KeyValuePair<float, string> l in lost) { rows.Add(l.Value); }
            foreach (KeyValuePair<string, string> k in kept) { rows.Add(k.Value); }
            List<string> lines = new List<string>();
            // The heading is line one, so Pending holds 1 + skills rows lines.
            lines.Add(lost.Count == 0 ? "<size=120%>No skills lost</size>" : "<size=120%>Skills lost</size>");
            for (int i = 0; i < rows.Count; i++) { lines.Add(rows[i]); }
            // A second death before the first recap showed replaces it.
            PendingRows = lines.Count;
            // A recap still showing is hidden; the new one shows next.
            if (Phase != Idle) { Hide(false); }
            Pending = string.Join("\n", lines.ToArray());
            ClientTweaksPlugin.Log.LogInfo("Death recap: " + (lost.Count == 0 ? "no skills lost" : lost.Count + " skills lost") + ".");
        }

        // Display name: the client's translation, else the enum name.
        private static string SkillName(Skills.SkillType t)
        {
            // Swords, for example, becomes the key "$skill_swords". A result that is empty, starts
            // with "[", or equals the key is treated as untranslated and the enum name is used
            // instead.
            string key = "$skill_" + t.ToString().ToLowerInvariant();
            string raw = Localization.instance != null ? Localization.instance.Localize(key) : key;
            return !string.IsNullOrEmpty(raw) && !raw.StartsWith("[", StringComparison.Ordinal) && raw != key
                ? raw : t.ToString();
        }

        internal const int Idle = 0;
        internal const int OnScreen = 1;
        internal const int Holding = 2;

        /// <summary>
        /// Called after every Hud.UpdateBlackScreen. Idle waits for a respawn screen, OnScreen
        /// waits for that screen to go away, and Holding counts down and fades out.
        /// </summary>
        internal static void AfterBlackScreen(Hud hud)
        {
            if (hud == null) { return; }
            float now = Time.unscaledTime;
            Component screen = Ui.HudScreen(hud);
            // Alpha is only read while the loading screen is active in the hierarchy; otherwise it
            // counts as 0.
            bool screenUp = screen != null && screen.gameObject.activeInHierarchy;
            float screenAlpha = screenUp ? Ui.GetAlpha(screen) : 0f;
            bool loadingUp = hud.m_loadingProgress != null && hud.m_loadingProgress.activeInHierarchy;

            if (Phase == Idle)
            {
                // While nothing is to show, make sure the box is gone and do nothing else.
                if (s_box != null && s_box.activeSelf) { s_box.SetActive(false); }
                if (Pending == null) { return; }
                // The box shows only when the screen alpha is above 0.5 or the loading progress is
                // up. With alpha 0.3 and no progress, it keeps waiting with Pending intact.
                if (!(screenAlpha > 0.5f || loadingUp)) { return; }
                Game game = Game.instance;
                // The respawn flag is read by reflection. A missing game, field or flag returns
                // without clearing Pending, so the recap waits for a later frame.
                if (game == null || s_respawnAfterDeath == null || !(bool)s_respawnAfterDeath.GetValue(game))
                {
                    // Not a respawn after death: nothing to show.
                    return;
                }
                // Disabled while pending, or failing to build: the pending text is discarded, not
                // retried.
                if (!On) { Pending = null; return; }
                if (!Build(hud, screen)) { Pending = null; return; }
                SetProp(s_text, "text", Pending);
                Fit();
                // Being last sibling draws the box over the rest of the loading screen.
                s_box.transform.SetAsLastSibling();
                Ui.SetAlpha(s_group, 1f);
                s_box.SetActive(true);
                LastShown = Pending;
                Phase = OnScreen;
                s_shownAt = now;
                return;
            }
            // Every non-idle frame ends with Hide(true), which clears Pending, when the feature is
            // off, the box or text is gone, or 60 s have passed since showing.
            if (!On || s_box == null || s_text == null || now - s_shownAt > SafetySeconds) { Hide(true); return; }
            // Stay above the other loading screen parts.
            Transform t = s_box.transform;
            if (t.parent != null && t.GetSiblingIndex() != t.parent.childCount - 1) { t.SetAsLastSibling(); }
            if (Phase == OnScreen)
            {
                // Leaving needs alpha at or below 0.02, well below the 0.5 needed to show, so the
                // box stays up through the screen's fade-out.
                if (screenAlpha > 0.02f || loadingUp) { return; }
                Phase = Holding;
                s_holdAt = now;
            }
            // Reached in the same frame that Holding begins. With Hold 3 and 2.4 s elapsed, left
            // is 0.6, so alpha is 0.6. Any left of 1 or more keeps alpha at 1, and Hold 0 hides at
            // once.
            float left = Hold - (now - s_holdAt);
            if (left <= 0f) { Hide(true); return; }
            Ui.SetAlpha(s_group, Mathf.Clamp01(left / FadeSeconds));
        }

        /// <summary>
        /// Hide(false) keeps Pending so it can be shown later; Hide(true) discards it.
        /// </summary>
        private static void Hide(bool clear)
        {
            if (s_box != null && s_box.activeSelf) { s_box.SetActive(false); }
            Phase = Idle;
            if (clear) { Pending = null; }
        }

        // The box: a dark panel in the loading screen's parent holding a copy of the loading
        // tip text. Built again when that parent changes.
        private static bool Build(Hud hud, Component screen)
        {
            // The loading screen's parent is preferred, with the loading progress object's parent
            // as fallback.
            Transform parent = screen != null ? screen.transform.parent : null;
            if (parent == null && hud.m_loadingProgress != null) { parent = hud.m_loadingProgress.transform.parent; }
            if (parent == null) { Quiet.Once("DeathRecap: no parent for the box (LoadingBlack not found)", new Exception("not found")); return false; }
            // An existing box under the same parent is reused; a changed parent destroys it and
            // builds a new one.
            if (s_box != null && s_text != null && s_box.transform.parent == parent) { return true; }
            if (s_box != null) { GameObject.Destroy(s_box); }
            // Copying the loading tip gives the recap the same text component type and font,
            // configured below by property name through reflection.
            Component tip = s_tipField != null ? s_tipField.GetValue(hud) as Component : null;
            if (tip == null || Ui.ImageType == null) { Quiet.Once("DeathRecap: the loading tip text or UI Image type is not there", new Exception("not found")); return false; }

            s_box = new GameObject(BoxName, typeof(RectTransform));
            s_box.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)s_box.transform;
            // Anchored at the top center at 80% of the parent's height, with the pivot at the top
            // so the box grows downward.
            rt.anchorMin = new Vector2(0.5f, NormalTop);
            rt.anchorMax = new Vector2(0.5f, NormalTop);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(700f, 600f);
            // With ignoreParentGroups, the parent's CanvasGroup alpha does not also fade the box;
            // its own alpha drives the hold fade. Raycasts are off so it takes no clicks.
            s_group = s_groupType != null ? s_box.AddComponent(s_groupType) : null;
            Ui.SetBool(s_group, "blocksRaycasts", false);
            Ui.SetBool(s_group, "interactable", false);
            Ui.SetBool(s_group, "ignoreParentGroups", true);
            s_bg = s_box.AddComponent(Ui.ImageType);
            Ui.SetColor(s_bg, new Color(0f, 0f, 0f, BoxAlpha));
            Ui.SetBool(s_bg, "raycastTarget", false);

            // Instantiate copies the tip's GameObject under the box; it is activated explicitly in
            // case the tip was inactive.
            s_text = UnityEngine.Object.Instantiate(tip, s_box.transform);
            s_text.gameObject.name = "ZalneNexDeathRecapText";
            s_text.gameObject.SetActive(true);
            RectTransform textRect = s_text.transform as RectTransform;
            if (textRect != null)
            {
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.pivot = new Vector2(0.5f, 0.5f);
                // Stretches the text over the box, inset by 30 px left and right and 18 px top and
                // bottom.
                textRect.offsetMin = new Vector2(PadX, PadY);
                textRect.offsetMax = new Vector2(-PadX, -PadY);
            }
            // SetProp writes only when the value's type fits the property, so a fontSize of
            // another type is skipped, not converted.
            SetProp(s_text, "fontSize", BaseFont);
            SetProp(s_text, "enableAutoSizing", false);
            SetProp(s_text, "enableWordWrapping", false);
            SetProp(s_text, "richText", true);
            SetProp(s_text, "color", Color.white);
            SetProp(s_text, "raycastTarget", false);
            System.Reflection.PropertyInfo align = s_text.GetType().GetProperty("alignment");
            // Enum.ToObject turns the number into whatever enum type the alignment property has.
            if (align != null) { align.SetValue(s_text, Enum.ToObject(align.PropertyType, 0x0102), null); }
            // Built hidden; AfterBlackScreen or TestLayout activates it after Fit.
            s_box.SetActive(false);
            ClientTweaksPlugin.Log.LogInfo("Death recap box built under " + PathOf(parent) + " (child " + s_box.transform.GetSiblingIndex() + ").");
            return true;
        }

        // Width and height from the measured text (width capped at 1400). More than MaxLines
        // rows: the font shrinks from 26 down to 14 so the list fits, and the box is anchored
        // higher (0.96 instead of 0.8).
        private static void Fit()
        {
            RectTransform rt = s_box != null ? s_box.transform as RectTransform : null;
            if (rt == null) { return; }
            // 700x600 stays as the size when measuring fails or returns 1 or less in either
            // dimension.
            Vector2 size = new Vector2(700f, 600f);
            bool tall = PendingRows > MaxLines;
            float font = BaseFont;
            RectTransform parent = rt.parent as RectTransform;
            // Parent height 1080: usable is 1080*0.96-10 = 1026.8 when tall, 1080*0.8-10 = 854
            // otherwise.
            float usable = (parent != null && parent.rect.height > 100f)
                ? parent.rect.height * (tall ? TallTop : NormalTop) - 10f
                : UsableHeight;
            // With 1026.8 usable and 40 rows: (1026.8-36-6)/(40*1.35) = 984.8/54 ≈ 18.2. With 20
            // rows it is 36.5, clamped to 26.
            if (tall) { font = Mathf.Clamp((usable - 2f * PadY - 6f) / (PendingRows * LineHeight), MinFont, BaseFont); }
            SetProp(s_text, "fontSize", font);
            rt.anchorMin = new Vector2(0.5f, tall ? TallTop : NormalTop);
            rt.anchorMax = new Vector2(0.5f, tall ? TallTop : NormalTop);
            try
            {
                System.Reflection.MethodInfo measure = s_text.GetType().GetMethod(
                    "GetPreferredValues", new Type[] { typeof(string) });
                object measured = measure != null ? measure.Invoke(s_text, new object[] { Pending }) : null;
                if (measured is Vector2)
                {
                    Vector2 pref = (Vector2)measured;
                    if (pref.x > 1f && pref.y > 1f)
                    {
                        // A preferred size of 500x400 gives 500+60+8 = 568 wide (clamped to
                        // 380–1400) and 400+36+6 = 442 high (clamped to 60–usable).
                        size = new Vector2(
                            Mathf.Clamp(pref.x + 2f * PadX + 8f, 380f, 1400f),
                            Mathf.Clamp(pref.y + 2f * PadY + 6f, 60f, Mathf.Max(60f, usable)));
                    }
                }
            }
            catch (Exception e) { Quiet.Once("DeathRecap: measuring the text", e); }
            rt.sizeDelta = size;
        }

        private static string PathOf(Transform t)
        {
            string r = t != null ? t.name : "?";
            // Builds "root/.../name" by walking up the parents; a null transform gives "?".
            for (Transform p = t != null ? t.parent : null; p != null; p = p.parent) { r = p.name + "/" + r; }
            return r;
        }

        private static void SetProp(Component c, string name, object v)
        {
            System.Reflection.PropertyInfo p = c != null ? c.GetType().GetProperty(name) : null;
            // Lookup is by name only, uncached unlike Ui.Prop; null may be written to any writable
            // property.
            if (p != null && p.CanWrite && (v == null || p.PropertyType.IsInstanceOfType(v))) { p.SetValue(c, v, null); }
        }
    
    }
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_DeathRecap
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Player), "OnDeath") != null;
        }

        /// <summary>
        /// Prefix and postfix wrap the same OnDeath call, so the snapshot holds the levels just
        /// before death's changes.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            try { DeathRecap.Before(__instance); }
            catch (Exception e) { Quiet.Once("DeathRecap: before death", e); }
        }

        private static void Postfix(Player __instance)
        {
            try { DeathRecap.After(__instance); }
            catch (Exception e) { Quiet.Once("DeathRecap: after death", e); }
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
    internal static class Hud_UpdateBlackScreen_DeathRecap
    {
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Hud), "UpdateBlackScreen") != null;
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Hud __instance)
        {
            // This DeathRecap postfix shares UpdateBlackScreen with the LoadingArt postfix above;
            // both use Priority.Last.
            try { DeathRecap.AfterBlackScreen(__instance); }
            catch (Exception e) { Quiet.Once("DeathRecap: respawn screen", e); }
        }
    }

}
