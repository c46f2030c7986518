/*
 * Drives the build grid through the live game that the "game" collection shares. Each fact equips
 * a tool, places the player or camera through Play and runs frames. It then checks the shared
 * values the grid leaves behind: GridState, GridCentre, GridLines and GUI.Drawn. GridState.Enabled
 * and the equipped item carry over between facts in the collection, so every fact turns the grid
 * off and puts its tool away in a finally block. The config facts read the file the grid writes
 * under the fixture root, and they bind the grid against a second config path before putting the
 * real one back.
 */
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace FenbeTec.Tests
{
    // The build grid: its own config, the key, snapping, the rotation step, the readout and Cartur's camera.
    [Collection("game")]
    public class GridTests
    {
        readonly GameFixture m_game;
        public GridTests(GameFixture game) { m_game = game; }

        /// <summary>
        /// Reads the player's private placement ghost by field name, so assertions see the very
        /// transform the grid snapped and rotated.
        /// </summary>
        static GameObject Ghost => Play.Field<GameObject>(Play.Me, "m_placementGhost");

        /// <summary>The hammer out with the wood wall, the grid on, standing so that the camera aims at the point.</summary>
        static ItemDrop.ItemData GridOnAimingAt(Vector3 target)
        {
            ItemDrop.ItemData hammer = Play.Equip("Hammer");
            Assert.True(Play.Me.SetSelectedPiece(Play.PieceOf(hammer, "woodwall")));
            // The player stands 2 m short of the target along z and looks along the target minus a
            // point 1.8 m above the feet. For target (3.4, g, -7.6) that is standing at (3.4, g,
            // -9.6) and looking along (0, -1.8, 2).
            Play.Stand(target - Vector3.forward * 2f, target - (target - Vector3.forward * 2f + Vector3.up * 1.8f));
            // J toggles, so it is pressed only while the grid is off; pressing it every time would
            // turn an already-on grid off.
            if (!GridState.Enabled) Play.Press(KeyCode.J);
            // A tenth of a second of frames lets the ghost and readout update before the caller
            // asserts.
            Play.Frames(0.1f);
            return hammer;
        }

        [Fact]
        public void WritesItsOwnConfigWithTheDefaults()
        {
            // Each expected line is wrapped in newlines, so the key must stand on its own line
            // with exactly this default, not merely as a prefix such as "radius = 80".
            string cfg = File.ReadAllText(Path.Combine(m_game.Root, "config", BuildGrid.ConfigName));
            foreach (string line in new[] { "toggle_key = J", "radius = 8", "line_spacing = 1", "line_color = FFFFFF40", "snap_size = 1", "snap_position = true", "snap_rotation = true", "show_position = true" })
                Assert.Contains("\n" + line + "\n", cfg);
        }

        [Fact]
        public void AnUnreadableConfigLeavesTheGridOff()
        {
            string path = Paths.ConfigPath, other = Path.Combine(m_game.Root, "unreadable");
            // A directory under the config name gives a path that exists but cannot be read as a
            // file, the failure Bind has to meet.
            Directory.CreateDirectory(Path.Combine(other, BuildGrid.ConfigName));
            // The mark is a log position, so LogSince sees only lines written during this fact.
            int mark = m_game.Mark();
            try
            {
                Paths.ConfigPath = other;
                // Bind returns false on the failed read, and the log names the config file it
                // could not read.
                Assert.False(BuildGrid.Bind(ClientTweaksPlugin.Instance.Info.Metadata));
                Assert.Contains("Build grid off: could not read " + BuildGrid.ConfigName, m_game.LogSince(mark));
            }
            finally { Paths.ConfigPath = path; Assert.True(BuildGrid.Bind(ClientTweaksPlugin.Instance.Info.Metadata)); }
        }

        [Fact]
        public void KeyTogglesTheGridUnlessAWindowIsOpen()
        {
            ItemDrop.ItemData hammer = Play.Equip("Hammer");
            try
            {
                // The first press turns the grid on and shows a message; after 0.1 s of frames the
                // grid has drawn lines.
                Play.Press(KeyCode.J);
                Assert.True(GridState.Enabled);
                Assert.Equal("Build grid on", Play.LastMessage);
                Play.Frames(0.1f);
                Assert.True(GridLines.Count > 0);
                // While the inventory is open the key is ignored and Enabled stays true; only
                // after Hide does the next press switch it off.
                InventoryGui.instance.Show();
                Play.Press(KeyCode.J);
                Assert.True(GridState.Enabled);
                InventoryGui.instance.Hide();
                Play.Press(KeyCode.J);
                Assert.False(GridState.Enabled);
                Assert.Equal("Build grid off", Play.LastMessage);
            }
            finally { InventoryGui.instance.Hide(); GridState.Enabled = false; Play.PutAway(hammer); }
        }

        [Fact]
        public void SnapsTheAimedPointAndTurnsInQuarters()
        {
            var target = new Vector3(3.4f, World.GroundLevel, -7.6f);
            ItemDrop.ItemData hammer = GridOnAimingAt(target);
            try
            {
                // At snap size 1, x 3.4 rounds to 3 and z -7.6 to -8, while the height stays at
                // ground level.
                Assert.Equal(new Vector3(3f, World.GroundLevel, -8f), Ghost.transform.position);
                Assert.Contains("x 3  z -10  height 32.0 m", GUI.Drawn);
                float before = Ghost.transform.rotation.eulerAngles.y;
                ZInput.SetScroll(1f);
                Play.Frames();
                // One scroll step turns the ghost a quarter. Mathf.Repeat folds the difference
                // into 0..360, so a turn from 300 to 30 still reads as 90; it is checked to two
                // decimals.
                Assert.Equal(90f, Mathf.Repeat(Ghost.transform.rotation.eulerAngles.y - before, 360f), 2);
                // Turning the grid off gives back the unsnapped aimed point and clears the
                // readout.
                Play.Press(KeyCode.J);
                Play.Frames(0.1f);
                Assert.Equal(target, Ghost.transform.position);
                Assert.Empty(GUI.Drawn);
            }
            finally { GridState.Enabled = false; Play.PutAway(hammer); }
        }

        [Fact]
        public void FollowsTheBuildCameraAim()
        {
            ItemDrop.ItemData hammer = GridOnAimingAt(new Vector3(0f, World.GroundLevel, 2f));
            Transform cam = GameCamera.instance.transform;
            try
            {
                // With the camera mod's build mode on, the aim comes from the free camera. From 10
                // m above (20, g, 0), at pitch 45 and yaw 0, the ray meets the ground 10 m along
                // z, at (20, g, 10).
                Valheim_Build_Camera.Utils.EnableBuildMode();
                cam.position = new Vector3(20f, World.GroundLevel + 10f, 0f);
                Valheim_Build_Camera.ValheimBuildCamera.CameraPitch = 45f;
                Valheim_Build_Camera.ValheimBuildCamera.CameraYaw = 0f;
                // 1.2 s of frames lets the camera and grid settle before GridCentre is read.
                Play.Frames(1.2f);
                Assert.True(GridCentre.LastOnCamera);
                Assert.Equal(new Vector3(20f, World.GroundLevel, 10f), GridCentre.Last);
                Assert.Contains("x 20  z 10  height 32.0 m  (build camera)", GUI.Drawn);
                // Leaving build mode must clear LastOnCamera, so the grid goes back to the
                // player's own aim.
                Valheim_Build_Camera.Utils.DisableBuildMode();
                Play.Frames(1.2f);
                Assert.False(GridCentre.LastOnCamera);
            }
            finally { Valheim_Build_Camera.Utils.DisableBuildMode(); GridState.Enabled = false; Play.PutAway(hammer); }
        }
    }
}
