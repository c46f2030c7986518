/*
 * Checks start-up: the config file with every switch on, the patch classes the plugin registered,
 * and the loaded summary line. It also checks the log written when a switch changes, and two
 * example runs in which a kill file turns off either the whole plugin or only the grid.
 */
using System.IO;
using Xunit;

namespace FenbeTec.Tests
{
    [Collection("game")]
    public class StartTests
    {
        readonly GameFixture m_game;
        public StartTests(GameFixture game) { m_game = game; }

        [Fact]
        public void LoadsWithItsConfigAndPatches()
        {
            // Each key must begin a line with the value true; the leading newline stops one key
            // from matching the end of another key's name.
            string cfg = File.ReadAllText(Path.Combine(m_game.Root, "config", "zalnenex.clienttweaks.cfg"));
            foreach (string key in new[] { "Enabled", "Sundial", "BuildingHealth", "PieceStats", "PassengerZoom", "BuildSearchByMod", "AutoRepair", "BuildGrid", "RepairKey", "ModLabel", "LoadingArt", "GizmoCycle", "DeathRecap", "SquareMarkerFix", "RememberBrush" })
                Assert.Contains("\n" + key + " = true", cfg);
            foreach (string patch in new[] { "Player_Update_Clock", "BuildingHealthHud", "Hud_SetupPieceInfo_Stats", "GameCamera_UpdateCamera_PassengerZoom", "BuildUiPieceButton_Setup_ModTerm", "CraftingStation_Interact_Repair", "Player_UpdatePlacementGhost_Grid", "Player_PieceRayTest_Grid", "ItemData_GetTooltip_ModLabel", "Hud_SetupPieceInfo_ModLabel", "Hud_Awake_LoadingArt", "Hud_UpdateBlackScreen_LoadingArt", "FejdStartup_Awake_LoadingArt", "SceneLoader_Start_LoadingArt", "SceneLoader_Update_LoadingArt", "Player_UpdatePlacementGhost_SquareMarker", "Player_SetupPlacementGhost_SquareMarker", "Player_Update_BrushMemory", "Player_OnDeath_DeathRecap", "Hud_UpdateBlackScreen_DeathRecap" })
                Assert.Contains(patch, ClientTweaksPlugin.Registered);
            // The expected summary stops before its closing parenthesis, so only the start of the
            // line is fixed.
            Assert.Contains("ZalneNex Client Tweaks 1.1.8 loaded: Sundial on, BuildingHealth on, PieceStats on, PassengerZoom on, BuildSearchByMod on, AutoRepair on, BuildGrid on, RepairKey on, ModLabel on, LoadingArt on, GizmoCycle on (grid key J) (repair key BackQuote", m_game.Log);
        }

        [Fact]
        public void SettingASwitchLogsTheSummary()
        {
            int mark = m_game.Mark();
            // Turning Sundial off and on again logs the summary for the false value; the switch
            // ends the fact back on.
            Features.Sundial.Value = false;
            Features.Sundial.Value = true;
            Assert.Contains("[Features] Sundial = False -> Sundial off, BuildingHealth on", m_game.LogSince(mark));
        }

        [Fact]
        public void KillFileSwitchesThePluginOff()
        {
            // A kill file naming the plugin's id stops it before any patch is applied or the
            // summary is logged.
            string log = Play.RunExample(1f, new[] { ("ZalneNexTweaks.disable.txt", "zalnenex.clienttweaks\n") });
            Assert.Contains("zalnenex.clienttweaks is switched off", log);
            Assert.DoesNotContain("patches applied", log);
            Assert.DoesNotContain("Client Tweaks 1.1.8 loaded", log);
        }

        [Fact]
        public void KillFileLeavesTheGridOut()
        {
            // Naming only the grid's id keeps the rest of the plugin, but drops the grid patch and
            // the grid key from the summary.
            string log = Play.RunExample(1f, new[] { ("ZalneNexTweaks.disable.txt", "zalnenex.buildgrid\n") });
            Assert.Contains("BuildGrid killed", log);
            Assert.DoesNotContain("Player_UpdatePlacementGhost_Grid", log);
            Assert.DoesNotContain("(grid key", log);
        }
    }
}
