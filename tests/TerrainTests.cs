/*
 * Checks the square terrain marker and the brush size kept per piece, using the hoe in the live
 * game that the "game" collection shares. Pieces are picked through the build menu. The ghost's
 * children are counted for rings and bars. The radius comes from RadiusModifier's last value while
 * that tool is in use, and from the piece's base radius otherwise. The TerrainClient switches are
 * restored, and the saved sizes cleared, in finally blocks.
 */
using TerrainTools.Core;
using UnityEngine;
using Xunit;

namespace FenbeTec.Tests
{
    // The square marker and the remembered brush size, with the terrain tools stand-in.
    [Collection("game")]
    public class TerrainTests
    {
        public TerrainTests(GameFixture game) { }

        static GameObject Ghost => Play.Field<GameObject>(Play.Me, "m_placementGhost");

        /// <summary>Picks a piece as a player does: through the build menu.</summary>
        static void Pick(ItemDrop.ItemData tool, string piece)
        {
            // Opening and closing the menu around the pick goes through the game's own menu path,
            // which a bare SetSelectedPiece would skip.
            Hud.instance.TogglePieceSelection();
            Play.Frames();
            Assert.True(Play.Me.SetSelectedPiece(Play.PieceOf(tool, piece)));
            Hud.HidePieceSelection();
            Play.Frames(0.1f);
        }

        static int RingsDrawn()
        {
            int n = 0;
            // Inactive children are included, so a hidden ring is found and then left out by the
            // enabled and active checks.
            foreach (ParticleSystemRenderer r in Ghost.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (r.enabled && r.gameObject.activeInHierarchy && SquareMarker.IsRing(r)) n++;
            return n;
        }

        static int Bars()
        {
            Transform ours = Ghost.transform.Find("ZalneNex_SquareMarker");
            // Zero when the marker object is missing or inactive, so a hidden marker counts as no
            // bars.
            return ours != null && ours.gameObject.activeInHierarchy ? ours.childCount : 0;
        }

        [Fact]
        public void SquareToolWithoutItsBoxGetsFourBars()
        {
            ItemDrop.ItemData hoe = Play.Equip("Hoe");
            // Standing at 0.3, 0.2, off the whole-metre points, lets the later checks see the
            // ghost rounded to whole numbers.
            Play.Stand(new Vector3(0.3f, World.GroundLevel, 0.2f), new Vector3(0f, -1f, 1.5f));
            try
            {
                Pick(hoe, "mud_road_v2_sq");
                // Right after the pick the tool's own overlay is still on, so neither bars nor the
                // ring show.
                Assert.Equal(0, Bars());
                Assert.Equal(0, RingsDrawn());
                Play.Me.SetSelectedPiece(Play.PieceOf(hoe, "mud_road_v2_sq"));
                ((Behaviour)AtmClient.OverlayOn(Ghost)).enabled = false;
                Play.Frames(0.1f);
                Assert.Equal(4, Bars());
                Assert.Equal(0, RingsDrawn());
                Vector3 at = Ghost.transform.position;
                Assert.Equal(Mathf.Round(at.x), at.x);
                Assert.Equal(Mathf.Round(at.z), at.z);
                // With the fix off, the single ring comes back in place of the bars.
                TerrainClient.SquareMarkerFix.Value = false;
                Play.Frames(0.1f);
                Assert.Equal(0, Bars());
                Assert.Equal(1, RingsDrawn());
                Pick(hoe, "mud_road_v2");
                Assert.Equal(0, Bars());
            }
            finally { TerrainClient.SquareMarkerFix.Value = true; Play.PutAway(hoe); }
        }

        static float Radius(ItemDrop.ItemData tool, string piece)
        {
            Pick(tool, piece);
            // The last modded radius is used while the radius tool is in use, and the piece's base
            // radius otherwise.
            return RadiusModifier.RadiusToolIsInUse ? RadiusModifier.lastModdedRadius : AtmClient.BaseRadius(Play.PieceOf(tool, piece).GetComponent<TerrainOp>());
        }

        static void ShiftScroll(float delta)
        {
            ZInput.SetKey(KeyCode.LeftShift, true);
            ZInput.SetScroll(delta);
            Play.Frames();
            ZInput.SetKey(KeyCode.LeftShift, false);
        }

        [Fact]
        public void EachRoundToolKeepsItsBrushSize()
        {
            ItemDrop.ItemData hoe = Play.Equip("Hoe");
            try
            {
                // Mud road starts at 2 and takes two shift-scroll steps up.
                Assert.Equal(2f, Radius(hoe, "mud_road_v2"));
                ShiftScroll(1f);
                ShiftScroll(1f);
                Play.Frames();
                Assert.Equal(1.5f, Ghost.transform.localScale.x);
                // Raise keeps its own size, 1.5, which the steps on mud road did not change.
                Assert.Equal(1.5f, Radius(hoe, "raise_v2"));
                ShiftScroll(-1f);
                // Mud road has kept the 3 from its two steps, while raise kept the 1 from its one
                // step down.
                Assert.Equal(3f, Radius(hoe, "mud_road_v2"));
                Assert.Equal(1f, Radius(hoe, "raise_v2"));
                // Unequipping and equipping the hoe again must not lose the saved size.
                Play.Me.UnequipItem(hoe);
                Play.Frames();
                Assert.True(Play.Me.EquipItem(hoe));
                Assert.Equal(1f, Radius(hoe, "raise_v2"));
                // Thirty steps up stop at 10.
                for (int i = 0; i < 30; i++) ShiftScroll(1f);
                Assert.Equal(10f, Radius(hoe, "raise_v2"));
                // With memory off, mud road falls back to its base of 2.
                TerrainClient.RememberBrush.Value = false;
                Assert.Equal(2f, Radius(hoe, "mud_road_v2"));
            }
            finally { TerrainClient.RememberBrush.Value = true; BrushMemory.Saved.Clear(); Play.PutAway(hoe); }
        }
    }
}
