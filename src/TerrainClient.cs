/*
 * Declares the two terrain switches and the gates that other code reads instead of the raw
 * entries. Each gate requires the general Features.All switch as well as its own entry. Until Bind
 * has run, the entries are null and both gates return false.
 */
using BepInEx.Configuration;

namespace FenbeTec
{
    // Terrain brush tweaks for AdvancedTerrainModifiers' terrain tools: the square outline for the
    // square brushes (SquareMarkerFix) and the remembered Shift + scroll brush size (RememberBrush,
    // see BrushMemory).
    internal static class TerrainClient
    {
        internal const string AtmGuid = "Searica.Valheim.TerrainTools";

        internal static ConfigEntry<bool> SquareMarkerFix;
        internal static ConfigEntry<bool> RememberBrush;

        internal static void Bind(ConfigFile c)
        {
            SquareMarkerFix = c.Bind("Terrain", "SquareMarkerFix", true,
                "Cultivate (square) and Cultivate (path, square) from AdvancedTerrainModifiers: when ATM's own "
                + "square outline did not start on the tool, its round rings are hidden and a 2 x 2 m square is "
                + "drawn instead, on whole metres like ATM. Never drawn on top of ATM's own square. false = the "
                + "outline exactly as ATM draws it.");
            // Defaults to true, so memory is active unless the user turns it off; BrushMemory
            // reads it through BrushOn.
            RememberBrush = c.Bind("Terrain", "RememberBrush", true,
                "AdvancedTerrainModifiers' Shift + scroll brush size is remembered for each round terrain tool "
                + "until Valheim closes: switching tools, putting the tool away, dying, teleporting or logging "
                + "out no longer resets it. Each tool keeps its own size, never above ATM's Max Radius. "
                + "Sharpness (Ctrl + scroll) is remembered per tool for the session by ZalneNex Tweaks. false = ATM's "
                + "own behaviour (back to the default size whenever the build menu opens or the tool is put away).");
        }

        /// <summary>
        /// The null checks let this be read before Bind or before Features.All exists without
        /// throwing.
        /// </summary>
        internal static bool SquareOn
        {
            get { return Features.All != null && Features.All.Value && SquareMarkerFix != null && SquareMarkerFix.Value; }
        }

        /// <summary>
        /// Tick reads this every frame, and it turns false as soon as either switch is off.
        /// </summary>
        internal static bool BrushOn
        {
            get { return Features.All != null && Features.All.Value && RememberBrush != null && RememberBrush.Value; }
        }

    }
}
