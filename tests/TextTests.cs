/*
 * Checks the text the mod adds to the game: the hovered piece's health, a stats line at the end of
 * piece descriptions, an orange label naming the mod that added an item or piece, and build search
 * by mod name. Each fact works in the live game that the "game" collection shares and restores its
 * switch in a finally block. One fact starts an example run with OldBuildingHealthDisplay, which
 * is registered under BuildingHealthHud.OldModGuid, to check that the mod's own health display
 * gives way to it.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace FenbeTec.Tests
{
    /// <summary>Stands in for the old Building Health Display mod (loaded, with the rest of this assembly's plugins, only by the example runs that name it).</summary>
    [BepInPlugin(BuildingHealthHud.OldModGuid, "Building Health Display", "1.0.0")]
    public class OldBuildingHealthDisplay : BaseUnityPlugin { }

    // Building health, piece stats, the mod label and build search by mod.
    [Collection("game")]
    public class TextTests
    {
        public TextTests(GameFixture game) { }

        [Fact]
        public void BuildingHealthShowsOnTheHoveredPiece()
        {
            Play.Stand(new Vector3(0f, World.GroundLevel, 0f), Vector3.forward);
            // The wall is spawned 3 m ahead and 1.8 m up, in the player's line of sight.
            GameObject wall = World.Spawn("woodwall", new Vector3(0f, World.GroundLevel + 1.8f, 3f));
            try
            {
                Play.Frames(0.1f);
                Assert.Same(wall.GetComponent<Piece>(), Play.Me.GetHoveringPiece());
                Assert.Equal("400/400 (100%)", BuildingHealthHud.ShownHealthText());
                // 300 damage on the 400-health wall leaves 100, shown as 25%.
                wall.GetComponent<WearNTear>().Damage(new HitData { m_damage = { m_damage = 300f } });
                Play.Frames(0.1f);
                Assert.Equal("100/400 (25%)", BuildingHealthHud.ShownHealthText());
                Assert.Equal(0.25f, Hud.instance.m_pieceHealthBar.m_value);
                // Only the green channel of the bar is compared, against the halfway mix of red
                // and yellow expected at 25%.
                Assert.Equal(Color.Lerp(Color.red, Color.yellow, 0.5f).g, Hud.instance.m_pieceHealthBar.m_color.g);
                // The integrity line is a separate text object found by name under the health
                // root, with its own figures.
                Assert.Equal("88/100 (88%)", Hud.instance.m_pieceHealthRoot.Find("_IntegrityText").GetComponent<TMPro.TextMeshProUGUI>().text);
                Features.BuildingHealth.Value = false;
                Play.Frames(0.1f);
                // With the switch off no health text is shown, so ShownHealthText returns null.
                Assert.Null(BuildingHealthHud.ShownHealthText());
            }
            finally { Features.BuildingHealth.Value = true; Object.Destroy(wall); }
        }

        [Fact]
        public void OldBuildingHealthModMakesItStandAside()
        {
            // An empty file list plus this assembly's path makes the example load the old mod
            // under its id.
            string log = Play.RunExample(1f, new (string, string)[0], typeof(OldBuildingHealthDisplay).Assembly.Location);
            Assert.Contains("Loading [Building Health Display 1.0.0]", log);
            Assert.Contains("the old Building Health Display mod is installed - standing aside", log);
            // Once it stands aside, the patch class is missing from the log.
            Assert.DoesNotContain("BuildingHealthHud,", log);
        }

        [Fact]
        public void PieceStatsEndThePieceDescription()
        {
            ItemDrop.ItemData hammer = Play.Equip("Hammer");
            try
            {
                Assert.True(Play.Me.SetSelectedPiece(Play.PieceOf(hammer, "woodwall")));
                Play.Frames(0.1f);
                // Health, the material with its support, and the weaknesses follow the description
                // after a blank line, each group in its own colour.
                Assert.Equal("A wall of wood.\n\n<color=#8fd16a>Health 400</color> - Wood structure (support 100) - <color=#e8826a>weak to chop (very), fire</color>", Play.PieceDescription);
                Features.PieceStats.Value = false;
                Play.Frames(0.1f);
                Assert.Equal("A wall of wood.", Play.PieceDescription);
            }
            finally { Features.PieceStats.Value = true; Play.PutAway(hammer); }
        }

        static string Tooltip(string prefab, bool crafting)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            // The tooltip is built from a clone that carries its drop prefab, at quality 1.
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            return ItemDrop.ItemData.GetTooltip(item, 1, crafting, 0f);
        }

        [Fact]
        public void ModLabelNamesTheAddingMod()
        {
            const string tweaks = "\n<color=orange>ZalneNex Tweaks</color>", valheim = "\n<color=orange>Valheim</color>";
            Assert.EndsWith(tweaks, Tooltip("ZalneNexMap", false));
            // In the crafting view the label is left off.
            Assert.DoesNotContain(tweaks, Tooltip("ZalneNexMap", true));
            // Game items get no label unless ShowVanilla is on, and then they read Valheim.
            Assert.DoesNotContain("<color=orange>", Tooltip("Wood", false));
            ModLabel.ShowVanilla.Value = true;
            try { Assert.EndsWith(valheim, Tooltip("Wood", false)); }
            finally { ModLabel.ShowVanilla.Value = false; }
            ItemDrop.ItemData hoe = Play.Equip("Hoe");
            try
            {
                Assert.True(Play.Me.SetSelectedPiece(Play.PieceOf(hoe, "mud_road_v2_sq")));
                Play.Frames(0.1f);
                // Pieces get the label too; here it names the mod that adds the square road.
                Assert.EndsWith("\n<color=orange>AdvancedTerrainModifiers</color>", Play.PieceDescription);
            }
            finally { Play.PutAway(hoe); }
            ModLabel.Switch.Value = false;
            try { Assert.DoesNotContain(tweaks, Tooltip("ZalneNexMap", false)); }
            finally { ModLabel.Switch.Value = true; }
            // With a plugin registered under WmatGuid the label is left off, just as with its own
            // switch off.
            Chainloader.PluginInfos[ModLabel.WmatGuid] = new PluginInfo();
            try { Assert.DoesNotContain(tweaks, Tooltip("ZalneNexMap", false)); }
            finally { Chainloader.PluginInfos.Remove(ModLabel.WmatGuid); }
        }

        [Fact]
        public void BuildSearchFindsPiecesByMod()
        {
            ItemDrop.ItemData hoe = Play.Equip("Hoe");
            try
            {
                Hud.instance.TogglePieceSelection();
                // A lower-case mod name finds only that mod's pieces, in this order; "vanilla"
                // finds the game's own pieces.
                Assert.Equal(new[] { "mud_road_v2_sq", "paved_road_v2_square" }, Hud.instance.m_buildUi.Search("advancedterrainmodifiers").Select(p => p.name));
                Assert.Contains("mud_road_v2", Hud.instance.m_buildUi.Search("vanilla").Select(p => p.name));
                Hud.HidePieceSelection();
                Features.BuildSearchByMod.Value = false;
                Hud.instance.TogglePieceSelection();
                // With the switch off, neither mod search matches anything.
                Assert.Empty(Hud.instance.m_buildUi.Search("advancedterrainmodifiers"));
                Assert.Empty(Hud.instance.m_buildUi.Search("vanilla"));
            }
            finally { Features.BuildSearchByMod.Value = true; Hud.HidePieceSelection(); Play.PutAway(hoe); }
        }
    }
}
