/*
 * Appends one coloured line naming the owning mod to item hover tooltips and to the build menu's
 * piece description. Two Harmony postfixes feed a prefab name into LineFor. The item postfix gets
 * that name through ItemPrefab, and the piece postfix takes it from the piece's GameObject.
 * LineFor prefers ModSplit's line for its own families and otherwise asks Jotunn's ModQuery
 * through reflection, caching the answer per ZNetScene instance; Append then adds the result at
 * most once. Active stands the whole feature down while the plugin under WmatGuid is loaded, and
 * Run is a self-test that flips config entries, renders real texts and restores everything in its
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // Tooltips end with a line naming the mod that added the thing, as "Which Mod Added This?" did, via Jotunn's ModQuery (one
    // owner per prefab). For ZalneNex' own prefabs the line is ModSplit's (ZalneNexTweaks), so it never comes out doubled.

    internal static class ModLabel
    {
        /// <summary>
        /// This is the Harmony owner id of that plugin's patches. It is used to detect whether the
        /// plugin is loaded, and Lift and Run use it to find and reapply its postfixes.
        /// </summary>
        internal const string WmatGuid = "com.maxsch.valheim.WhichModAddedThis";
        internal const string EpicLootGuid = "randyknapp.mods.epicloot";
        internal const string VanillaName = "Valheim";
        internal static ConfigEntry<bool> Switch;          // Features: the label at all
        internal static ConfigEntry<bool> ShowVanilla;     // [ModLabel] the game's own things get a "Valheim" line too
        /// <summary>
        /// Only Run sets this, and Run's finally always clears it again.
        /// </summary>
        internal static bool TestIgnoreWmat;               // set while the self-test has lifted WhichModAddedThis' postfixes

        private static MethodInfo s_getPrefab;             // Jotunn.Utils.ModQuery.GetPrefab(name) -> IModPrefab (null: prefab not registered through Jotunn)
        private static PropertyInfo s_sourceMod;           // IModPrefab.SourceMod -> BepInPlugin
        /// <summary>
        /// Set on the first Resolve even if that resolution fails, so the reflection lookup is
        /// attempted once per session.
        /// </summary>
        private static bool s_resolved;
        private static UnityEngine.Object s_ownerFor;       // the ZNetScene `s_owner` was collected for
        /// <summary>
        /// Maps a prefab name to its owner's name, or to null when no owner was found. It is
        /// cleared whenever ZNetScene.instance is no longer the object in s_ownerFor, so a newly
        /// created scene starts with an empty cache.
        /// </summary>
        private static readonly Dictionary<string, string> s_owner = new Dictionary<string, string>();
        /// <summary>
        /// These two are used only by the self-test; the piece postfix resolves its own copy of the
        /// description field.
        /// </summary>
        private static readonly MethodInfo s_setup = AccessTools.Method(typeof(Hud), "SetupPieceInfo", new Type[] { typeof(Piece) });
        private static readonly FieldInfo s_desc = AccessTools.Field(typeof(Hud), "m_pieceDescription");

        internal static void Bind(ConfigFile c)
        {
            // ShowVanilla is null-checked by LineFor and by the piece postfix, so those callers
            // still work if they run before Bind.
            Switch = c.Bind("Features", "ModLabel", true,
                "Item tooltips and the build menu's piece info end with an orange line naming the mod that added the thing (as WhichModAddedThis did). "
                + "ZalneNex pieces, tools and drinks say ZalneNex Architecture / Tools / Drinks. Stands aside while WhichModAddedThis itself is still installed.");
            ShowVanilla = c.Bind("ModLabel", "ShowVanilla", false,
                "true = the game's own items and pieces get a \"Valheim\" line too, exactly as WhichModAddedThis did. "
                + "false = only modded things are labelled.");
        }

        internal static bool Active
        {
            // Evaluated on every call, so toggling the config entry takes effect on the next
            // tooltip or hover frame.
            get { return Features.On(Switch) && (TestIgnoreWmat || !Chainloader.PluginInfos.ContainsKey(WmatGuid)); }
        }

        // with EpicLoot installed, orange would collide with its item name colours, so the line is light blue
        internal static string Colour()
        {
            // The result is placed straight into a rich-text color tag by Line, so it must be a
            // colour name or an #RRGGBBAA hex value.
            if (!Chainloader.PluginInfos.ContainsKey(EpicLootGuid)) return "orange";
            return "#ADD8E6FF";
        }

        /// <summary>ModSplit names the sources of ZalneNex' own prefabs; for those its line is used, never a second one.</summary>
        internal static string FamilyGuid(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            // Guids are tried in order, and the first loaded plugin whose family contains the
            // prefab wins. When no family plugin is loaded the result is always null.
            foreach (string guid in ZalneNexBalance.ModSplit.Guids)
                if (Chainloader.PluginInfos.ContainsKey(guid) && ZalneNexBalance.ModSplit.IsFamily(guid, prefab)) return guid;
            return null;
        }

        /// <summary>the line for a prefab's owner, ModSplit's line for its own families, null for none.</summary>
        internal static string LineFor(string prefab)
        {
            // The order is ModSplit family, then the ModQuery owner, then the vanilla fallback, so
            // family prefabs never reach ModQuery. For example, "Wood" with no owner and
            // ShowVanilla true gives "\n<color=orange>Valheim</color>" when no EpicLootGuid plugin
            // is loaded.
            string family = FamilyGuid(prefab);
            if (family != null) return ZalneNexBalance.ModSplit.LabelLine(family);
            string owner = Owner(prefab);
            if (owner == null)
            {
                // Vanilla here means anything ModQuery does not credit, including the shared-name
                // fallback from ItemPrefab, which is not a prefab name in general.
                if (ShowVanilla == null || !ShowVanilla.Value || string.IsNullOrEmpty(prefab)) return null;
                owner = VanillaName;
            }
            return Line(owner);
        }

        /// <summary>the name of the mod that registered a prefab (Jotunn's ModQuery), null for none.</summary>
        internal static string Owner(string prefab)
        {
            // Early nulls here are not cached, so the lookup is retried once ModSource is ready.
            if (string.IsNullOrEmpty(prefab) || !ModSource.Ready) return null;
            if (!ReferenceEquals(s_ownerFor, ZNetScene.instance)) { s_owner.Clear(); s_ownerFor = ZNetScene.instance; }
            string cached;
            if (s_owner.TryGetValue(prefab, out cached)) return cached;
            string name = null;
            if (!s_resolved) Resolve();
            // If Resolve could not find ModQuery, the name stays null and that null is cached like
            // any other miss.
            if (s_getPrefab != null && s_sourceMod != null)
            {
                object prefabMod = s_getPrefab.Invoke(null, new object[] { prefab });
                if (prefabMod != null)
                {
                    // If SourceMod returns anything other than a BepInPlugin, the cast yields null
                    // and the prefab counts as unowned.
                    BepInPlugin plugin = s_sourceMod.GetValue(prefabMod, null) as BepInPlugin;
                    if (plugin != null && !string.IsNullOrEmpty(plugin.Name)) name = plugin.Name;
                }
            }
            s_owner[prefab] = name; // negative results cached too: this runs per frame per hovered item
            return name;
        }

        private static void Resolve()
        {
            // Set before any lookup, so a missing Jotunn type leaves the member fields null and no
            // further attempt is made.
            s_resolved = true;
            Type modQuery = AccessTools.TypeByName("Jotunn.Utils.ModQuery");
            if (modQuery == null) return;
            s_getPrefab = AccessTools.Method(modQuery, "GetPrefab", new Type[] { typeof(string) });
            // Both namespaces are tried for the interface; the first one found is used.
            Type modPrefab = AccessTools.TypeByName("Jotunn.Utils.IModPrefab") ?? AccessTools.TypeByName("Jotunn.Entities.IModPrefab");
            s_sourceMod = modPrefab != null ? modPrefab.GetProperty("SourceMod") : null;
            if (s_getPrefab == null || s_sourceMod == null)
                ClientTweaksPlugin.Log.LogWarning("Mod label: Jotunn's ModQuery.GetPrefab / IModPrefab.SourceMod changed - no mod lines.");
        }

        internal static string Line(string modName)
        {
            // The leading newline puts the name on its own line. For example, Line("MyMod") gives
            // "\n<color=orange>MyMod</color>". Append matches this exact text, so Colour must
            // return the same value between calls for the duplicate check to hold.
            return "\n<color=" + Colour() + ">" + modName + "</color>";
        }

        /// <summary>the line (or nothing) at the end — idempotent: a text that already carries it is left as is.</summary>
        internal static string Append(string text, string line)
        {
            // The Contains check lets the same text pass through repeatedly without growing, as
            // happens when piece info is set up every frame. A null line returns the very same
            // string reference, which the piece postfix uses to skip its setter.
            if (text == null || line == null || text.Contains(line)) return text;
            // TrimEnd drops trailing whitespace and newlines, so the label sits directly under the
            // last text line rather than after a blank one.
            return text.TrimEnd() + line;
        }

        /// <summary>the prefab name an ItemData came from: the drop prefab, or the ObjectDB item sharing its data, else the shared name.</summary>
        internal static string ItemPrefab(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            if (item.m_shared == null) return null;
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                // The index is rebuilt when ObjectDB.instance changes, or when it is still empty
                // because an earlier build found no items.
                if (s_sharedFor != db || s_sharedName.Count == 0)
                {
                    s_sharedName.Clear(); s_sharedFor = db;
                    foreach (GameObject go in db.m_items)
                    {
                        if (go == null) continue;
                        ItemDrop drop = go.GetComponent<ItemDrop>();
                        // The ContainsKey guard keeps the first prefab that carries a given
                        // SharedData; later prefabs sharing it are ignored.
                        if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && !s_sharedName.ContainsKey(drop.m_itemData.m_shared))
                            s_sharedName[drop.m_itemData.m_shared] = go.name;
                    }
                }
                string name;
                if (s_sharedName.TryGetValue(item.m_shared, out name)) return name;
            }
            // This is the last resort when no ObjectDB entry carries this SharedData. ModQuery is
            // then asked about this name instead of a prefab name.
            return item.m_shared.m_name;
        }

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, string> s_sharedName = new Dictionary<ItemDrop.ItemData.SharedData, string>();
        private static ObjectDB s_sharedFor;

        // self-test: ModSplit's lines exactly once for the families, one mod line for modded things, none for vanilla
        internal static void Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            // Each check call passes a test name, a pass flag and a detail text; skip records a
            // test name with a reason.
            if (!ModSource.Ready) { skip("modlabel", "Jotunn's ModQuery is not enabled (Jotunn missing?) - nothing to label"); return; }
            if (ObjectDB.instance == null || ZNetScene.instance == null || Hud.instance == null) { skip("modlabel", "no world loaded"); return; }
            check("modlabel patches", ClientTweaksPlugin.Registered.Contains("ItemData_GetTooltip_ModLabel") && ClientTweaksPlugin.Registered.Contains("Hud_SetupPieceInfo_ModLabel"),
                "attached: " + string.Join(", ", ClientTweaksPlugin.Registered.ToArray()));
            MethodBase tooltip = ZalneNexBalance.ModSplit.TooltipMethod();
            // These three values are restored in the finally, along with TestIgnoreWmat and any
            // lifted postfixes.
            bool wasSwitch = Switch.Value, wasVanilla = ShowVanilla.Value, wasAll = Features.All.Value;
            var wmatPatches = new List<KeyValuePair<MethodBase, Patch>>();
            try
            {
                // Forcing the master switch on and ShowVanilla off gives every check the same
                // baseline, whatever the user's config holds.
                Features.All.Value = true;
                ShowVanilla.Value = false;
                // Lift returns each removed Patch, so the finally can reapply it with its original
                // priority, before and after settings.
                if (Chainloader.PluginInfos.ContainsKey(WmatGuid))
                {
                    // WMAT postfixes the same two methods: lift them for the duration of the check
                    Patch tooltipPatch = Lift(tooltip), setupPatch = Lift(s_setup);
                    if (tooltipPatch != null) wmatPatches.Add(new KeyValuePair<MethodBase, Patch>(tooltip, tooltipPatch));
                    if (setupPatch != null) wmatPatches.Add(new KeyValuePair<MethodBase, Patch>(s_setup, setupPatch));
                    // Without this flag Active would stay false while that plugin is installed,
                    // and every "shows once" check would find no line.
                    TestIgnoreWmat = true;
                    log("modlabel: WhichModAddedThis is installed - its postfixes lifted for the check (" + wmatPatches.Count + " of 2)");
                }
                // a modded item, a family item and Wood
                GameObject modded = null, vanillaItem = null, family = null;
                string moddedOwner = null;
                foreach (GameObject go in ObjectDB.instance.m_items)
                {
                    if (go == null || go.GetComponent<ItemDrop>() == null) continue;
                    // Calling Owner here also fills the owner cache for the checks that follow.
                    string prefab = go.name, familyGuid = FamilyGuid(prefab), owner = Owner(prefab);
                    if (modded == null && familyGuid == null && owner != null) { modded = go; moddedOwner = owner; }
                    if (family == null && familyGuid != null) family = go;
                    // Only Wood qualifies as the vanilla sample here, and only if neither ModSplit
                    // nor ModQuery claims it. The fallback below takes Wood whatever its owner.
                    if (vanillaItem == null && owner == null && familyGuid == null && prefab == "Wood") vanillaItem = go;
                }
                if (vanillaItem == null) vanillaItem = ObjectDB.instance.GetItemPrefab("Wood");
                if (modded == null) skip("modlabel modded item", "no item in ObjectDB is credited to a mod by ModQuery");
                else
                {
                    string line = Line(moddedOwner);
                    // Rendering with the switch off first shows that a line found afterwards comes
                    // from the postfix and not from the item's own text.
                    Switch.Value = false;
                    string off = ItemText(modded, false);
                    check("modlabel FAIL-FIRST switch off: modded item " + modded.name + " has no line", off != null && Count(off, line) == 0, "'" + moddedOwner + "' line x" + Count(off, line) + " (want 0)");
                    Switch.Value = true;
                    string on = ItemText(modded, false);
                    check("modlabel modded item " + modded.name + " shows '" + moddedOwner + "' once", Count(on, line) == 1, "x" + Count(on, line) + ", last line " + (on != null && on.EndsWith(line, StringComparison.Ordinal)) + " (another mod's later postfix may add after it)");
                    // the crafting list never carries the line
                    string recipe = ItemText(modded, true);
                    // ItemText passes crafting as true here, so the postfix must return without
                    // appending.
                    check("modlabel crafting-list tooltip has no line", recipe != null && Count(recipe, line) == 0, "x" + Count(recipe, line));
                    ItemDrop.ItemData clone = modded.GetComponent<ItemDrop>().m_itemData.Clone();
                    // Clearing the drop prefab makes ItemPrefab take its shared-data path, which
                    // this check then compares with the prefab name.
                    clone.m_dropPrefab = null; // falls back to the shared data's item
                    check("modlabel item without a drop prefab still labelled", ItemPrefab(clone) == modded.name, "resolved to '" + ItemPrefab(clone) + "'");
                }
                if (vanillaItem == null) skip("modlabel vanilla item", "no Wood in ObjectDB");
                else
                {
                    Switch.Value = false;
                    string off = ItemText(vanillaItem, false);
                    Switch.Value = true;
                    string on = ItemText(vanillaItem, false);
                    // The texts are compared with the switch on and off. Equal texts and an equal
                    // number of colour tags mean the postfix added nothing for Wood.
                    check("modlabel vanilla item Wood: no line (ShowVanilla false)", on != null && on == off && Count(on, "</color>") == Count(off, "</color>"), "tooltip unchanged by the label " + (on == off) + ", owner '" + (Owner("Wood") ?? "none") + "'");
                    ShowVanilla.Value = true;
                    string owned = ItemText(vanillaItem, false);
                    check("modlabel ShowVanilla true: Wood says Valheim once", Count(owned, Line(VanillaName)) == 1, "x" + Count(owned, Line(VanillaName)));
                    ShowVanilla.Value = false;
                }
                if (family == null) skip("modlabel ZalneNex family item", "no ZalneNex Architecture / Tools / Drinks plugin loaded");
                else
                {
                    // The check counts the mod name followed by "</color>" rather than the exact
                    // line, so a second line with the same name in any colour still counts as a
                    // double.
                    string guid = FamilyGuid(family.name), line = ZalneNexBalance.ModSplit.LabelLine(guid), txt = ItemText(family, false);
                    check("modlabel family item " + family.name + " shows '" + ZalneNexBalance.ModSplit.NameOf(guid) + "' exactly once",
                        Count(txt, ZalneNexBalance.ModSplit.NameOf(guid) + "</color>") == 1,
                        "x" + Count(txt, ZalneNexBalance.ModSplit.NameOf(guid) + "</color>") + " (ModSplit's and ours must never double); same line as ModSplit " + (Count(txt, line) == 1));
                }
                // one source line per item, whoever owns it
                foreach (string name in new string[] { "ZalneNexMap", "CultivatorBlackMetal" })
                {
                    // For each name, LineFor picks whichever source applies. The check fails when
                    // LineFor returns null or when its line does not appear exactly once.
                    GameObject go = ObjectDB.instance.GetItemPrefab(name);
                    if (go == null) { skip("modlabel source of " + name, "not in this game"); continue; }
                    string line = LineFor(name), txt = ItemText(go, false);
                    string who = FamilyGuid(name) != null ? ZalneNexBalance.ModSplit.NameOf(FamilyGuid(name)) + " (ModSplit family)" : (Owner(name) ?? "none") + " (ModQuery)";
                    check("modlabel " + name + " shows one source line: " + who, line != null && Count(txt, line) == 1, "x" + (line != null ? Count(txt, line) : 0));
                }
                // the build menu's piece info: a modded piece gets the line below its description, a vanilla one none
                Piece modPiece = null, vanillaPiece = null;
                string modPieceOwner = null;
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    Piece piece = go.GetComponent<Piece>();
                    if (piece == null) continue;
                    // Family pieces are excluded, so the modded piece exercises the ModQuery path
                    // and not ModSplit's.
                    if (modPiece == null && FamilyGuid(go.name) == null) { string owner = Owner(go.name); if (owner != null) { modPiece = piece; modPieceOwner = owner; } }
                    if (vanillaPiece == null && go.name == "woodwall") vanillaPiece = piece;
                    // The scan stops as soon as both samples are found.
                    if (modPiece != null && vanillaPiece != null) break;
                }
                if (modPiece == null) skip("modlabel modded piece", "no piece is credited to a mod by ModQuery");
                else
                {
                    string line = Line(modPieceOwner);
                    Switch.Value = false;
                    // PieceText runs the real SetupPieceInfo, so the piece postfix fires; with the
                    // switch off, Active is false and the postfix returns early.
                    string off = PieceText(modPiece);
                    check("modlabel FAIL-FIRST switch off: modded piece " + modPiece.name + " has no line", off != null && Count(off, line) == 0, "x" + Count(off, line));
                    Switch.Value = true;
                    string on = PieceText(modPiece);
                    check("modlabel modded piece " + modPiece.name + " shows '" + modPieceOwner + "' once", Count(on, line) == 1, "x" + Count(on, line));
                }
                if (vanillaPiece == null) skip("modlabel vanilla piece", "no woodwall");
                else
                {
                    Switch.Value = false;
                    string off = PieceText(vanillaPiece);
                    Switch.Value = true;
                    string on = PieceText(vanillaPiece);
                    check("modlabel vanilla piece woodwall: no line", on != null && on == off, "unchanged " + (on == off));
                }
            }
            finally
            {
                Switch.Value = wasSwitch;
                ShowVanilla.Value = wasVanilla;
                Features.All.Value = wasAll;
                TestIgnoreWmat = false;
                foreach (KeyValuePair<MethodBase, Patch> put in wmatPatches)
                {
                    try
                    {
                        // The postfix is reapplied through a Harmony instance with WmatGuid, so it
                        // is owned as before. A failure is logged and the other patch is still
                        // tried.
                        new Harmony(WmatGuid).Patch(put.Key, postfix: new HarmonyMethod(put.Value.PatchMethod, put.Value.priority,
                            put.Value.before, put.Value.after));
                    }
                    catch (Exception e) { log("modlabel: could not put WhichModAddedThis' postfix back on " + put.Key.Name + ": " + e.Message); }
                }
                // Calling SetupPieceInfo with a null piece resets the HUD after the test. The
                // piece postfix returns at once for null, and any exception is swallowed.
                try { if (Hud.instance != null && s_setup != null) s_setup.Invoke(Hud.instance, new object[] { null }); } // whatever this left: cleared
                catch (Exception) { }
            }
        }

        private static Patch Lift(MethodBase original)
        {
            // GetPatchInfo returns null for a method nobody has patched, and then there is nothing
            // to lift.
            Patches patches = original != null ? Harmony.GetPatchInfo(original) : null;
            if (patches == null) return null;
            foreach (Patch patch in patches.Postfixes)
                if (patch.owner == WmatGuid) { new Harmony(WmatGuid).Unpatch(original, patch.PatchMethod); return patch; }
            return null;
        }

        private static int Count(string text, string what)
        {
            if (text == null || string.IsNullOrEmpty(what)) return 0;
            int n = 0;
            // Counting skips past each match, so matches never overlap: Count("aaaa", "aa") is 2,
            // not 3.
            for (int i = 0; (i = text.IndexOf(what, i, StringComparison.Ordinal)) >= 0; i += what.Length) n++;
            return n;
        }

        // the tooltip method called by reflection on a clone of the prefab's item data: the item's own quality and world level,
        // no stack override, defaults for anything else
        private static string ItemText(GameObject prefab, bool crafting)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            MethodBase method = ZalneNexBalance.ModSplit.TooltipMethod();
            if (drop == null || method == null) return null;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // Arguments are filled by parameter name, so the call adapts to whatever signature
            // ModSplit.TooltipMethod returns. Unknown parameters get their declared default, or
            // the type's zero value or null.
            ParameterInfo[] ps = method.GetParameters();
            object[] args = new object[ps.Length];
            for (int k = 0; k < ps.Length; k++)
            {
                ParameterInfo p = ps[k];
                // The first parameter is taken to be the ItemData, matching the postfix's item
                // argument.
                if (k == 0) args[k] = item;
                else if (p.Name == "crafting") args[k] = crafting;
                else if (p.Name == "qualityLevel") args[k] = Convert.ChangeType(item.m_quality, p.ParameterType, CultureInfo.InvariantCulture);
                else if (p.Name == "worldLevel") args[k] = Convert.ChangeType(item.m_worldLevel, p.ParameterType, CultureInfo.InvariantCulture);
                else if (p.Name == "stackOverride") args[k] = Convert.ChangeType(-1, p.ParameterType, CultureInfo.InvariantCulture);
                else if (!ReferenceEquals(p.RawDefaultValue, DBNull.Value) && !ReferenceEquals(p.RawDefaultValue, Missing.Value)) args[k] = p.RawDefaultValue;
                else args[k] = p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
            }
            // A null target is passed, so this only works if TooltipMethod returns a static
            // method.
            return method.Invoke(null, args) as string;
        }

        // the build menu's piece info: SetupPieceInfo(Piece), then the description's text
        private static string PieceText(Piece p)
        {
            if (Hud.instance == null || s_setup == null || s_desc == null) return null;
            // The invocation runs every Harmony postfix on SetupPieceInfo, so the text read back
            // already carries any appended line.
            s_setup.Invoke(Hud.instance, new object[] { p });
            object desc = s_desc.GetValue(Hud.instance);
            PropertyInfo text = desc != null ? desc.GetType().GetProperty("text") : null;
            return text != null ? text.GetValue(desc, null) as string : null;
        }
    }

    /// <summary>
    /// The hover tooltip's last line is the owning mod (ModLabel) — but never the crafting list's tooltips (crafting:true).
    /// </summary>
    [HarmonyPatch]
    internal static class ItemData_GetTooltip_ModLabel
    {
        /// <summary>
        /// When no tooltip method is found, Prepare returns false and Harmony skips this patch
        /// entirely.
        /// </summary>
        private static bool Prepare() { return ZalneNexBalance.ModSplit.TooltipMethod() != null; }
        private static MethodBase TargetMethod() { return ZalneNexBalance.ModSplit.TooltipMethod(); }

        // after Epic Loot's tooltip postfix: append to whatever the tooltip's result is now
        [HarmonyPriority(0)]
        [HarmonyAfter(ModLabel.EpicLootGuid)]
        private static void Postfix(ItemDrop.ItemData item, bool crafting, ref string __result)
        {
            // Crafting-list tooltips, missing items, null results and an inactive feature all
            // leave the text untouched.
            if (crafting || item == null || __result == null || !ModLabel.Active) return;
            // Any exception is reported only once through Quiet.Once, and the tooltip keeps its
            // unmodified result.
            try { __result = ModLabel.Append(__result, ModLabel.LineFor(ModLabel.ItemPrefab(item))); }
            catch (Exception e) { Quiet.Once("ModLabel: item tooltip", e); }
        }
    }

    /// <summary>
    /// The build menu's piece info: the description text's last line is the owning mod (ModLabel). A null piece: nothing to do.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
    internal static class Hud_SetupPieceInfo_ModLabel
    {
        private static readonly FieldInfo s_desc = AccessTools.Field(typeof(Hud), "m_pieceDescription");
        private static PropertyInfo s_text;
        private static Piece s_lastPiece;
        private static string s_lastLine;
        private static bool s_lastShowVanilla;
        /// <summary>
        /// Time.unscaledTime keeps advancing while the game's time scale is zero, so the one-second
        /// refresh still happens when the game is paused.
        /// </summary>
        private static float s_lastUntil;

        private static bool Prepare() { return s_desc != null && AccessTools.Method(typeof(Hud), "SetupPieceInfo", new Type[] { typeof(Piece) }) != null; }

        // SetupPieceInfo runs every frame the build hover holds, so the line is looked up once per piece and at most once a second
        [HarmonyPriority(0)]
        private static void Postfix(Hud __instance, Piece piece)
        {
            if (piece == null || __instance == null || !ModLabel.Active) return;
            try
            {
                bool showVanilla = ModLabel.ShowVanilla != null && ModLabel.ShowVanilla.Value;
                float now = Time.unscaledTime;
                // The line is recomputed when the hovered piece changes, when ShowVanilla is
                // toggled, or once a second. For example, after a lookup at t=10.0, hovering the
                // same piece reuses the line until t reaches 11.0.
                if (!ReferenceEquals(piece, s_lastPiece) || showVanilla != s_lastShowVanilla || now >= s_lastUntil)
                {
                    s_lastPiece = piece; s_lastShowVanilla = showVanilla; s_lastUntil = now + 1f;
                    // The cached line may be null, meaning nothing to append; that null is reused
                    // for the rest of the second as well.
                    s_lastLine = ModLabel.LineFor(Utils.GetPrefabName(piece.gameObject));
                }
                string line = s_lastLine;
                if (line == null) return;
                object desc = s_desc.GetValue(__instance);
                if (desc == null) return;
                // The property is looked up on the first description object seen and reused for
                // every later one.
                if (s_text == null) s_text = desc.GetType().GetProperty("text");
                if (s_text == null) return;
                string cur = s_text.GetValue(desc, null) as string ?? "";
                string next = ModLabel.Append(cur, line);
                // Append returns the same reference when nothing changed, so the text is written
                // only when a line was actually added.
                if (!ReferenceEquals(next, cur)) s_text.SetValue(desc, next, null);
            }
            catch (Exception e) { Quiet.Once("ModLabel: piece info", e); }
        }
    }
}
