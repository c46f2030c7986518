using UnityEngine;
using Xunit;

namespace FenbeTec.Tests
{
    // The Gizmo cycle with the Gizmo stand-in, and standing aside for Arrow Turn.
    [Collection("game")]
    public class GizmoTests
    {
        public GizmoTests(GameFixture game) { }

        static float Yaw => Play.Field<GameObject>(Play.Me, "m_placementGhost").transform.rotation.eulerAngles.y;

        static float TurnOnce()
        {
            float before = Yaw;
            ZInput.SetScroll(1f);
            Play.Frames();
            return Mathf.Repeat(Yaw - before, 360f);
        }

        [Fact]
        public void KeyStepsThroughOffTurnAndTilts()
        {
            ItemDrop.ItemData hammer = Play.Equip("Hammer");
            Assert.True(Play.Me.SetSelectedPiece(Play.PieceOf(hammer, "woodwall")));
            Play.Stand(new Vector3(0f, World.GroundLevel, -20f), new Vector3(0f, -1f, 2f));
            try
            {
                Assert.Equal(GizmoCycle.GZ_OFF, GizmoCycle.State);
                Assert.False(GizmoCycle.IsGizmoPatched());
                Assert.Equal(22.5f, TurnOnce(), 2);
                float facing = Yaw;

                Play.Press(KeyCode.RightAlt);
                Assert.Equal("Gizmo: turn", Play.LastMessage);
                Assert.True(GizmoCycle.IsGizmoFullyPatched());
                Assert.Equal(facing, Yaw, 2);
                Assert.Equal(Vector3.up, GizmoCycle.AxisNow());
                Assert.Equal(180f / 16f, TurnOnce(), 2);
                ZInput.SetKey(KeyCode.LeftShift, true);
                try { Assert.Equal(Vector3.right, GizmoCycle.AxisNow()); }
                finally { ZInput.SetKey(KeyCode.LeftShift, false); }

                Play.Press(KeyCode.RightAlt);
                Assert.Equal("Gizmo: tilt forward/back", Play.LastMessage);
                Assert.Equal(Vector3.right, GizmoCycle.AxisNow());
                Menu.m_visible = true;
                Play.Press(KeyCode.RightAlt);
                Menu.m_visible = false;
                Assert.Equal(GizmoCycle.GZ_TILT_X, GizmoCycle.State);
                Play.Press(KeyCode.RightAlt);
                Assert.Equal("Gizmo: tilt side to side", Play.LastMessage);
                Assert.Equal(Vector3.forward, GizmoCycle.AxisNow());
                Play.Press(KeyCode.RightAlt);
                Assert.Equal("Gizmo off (vanilla rotation)", Play.LastMessage);
                Assert.False(GizmoCycle.IsGizmoPatched());
                Assert.Equal(Vector3.up, GizmoCycle.AxisNow());
            }
            finally { Menu.m_visible = false; GizmoCycle.RestoreTo(false, GizmoCycle.GZ_OFF, GizmoCycle.GZ_NORMAL); Play.PutAway(hammer); }
        }

        [Fact]
        public void SwitchOffPutsGizmoBackAsItShips()
        {
            try
            {
                Features.GizmoCycle.Value = false;
                Play.Frames();
                Assert.Equal(GizmoCycle.GZ_NORMAL, GizmoCycle.State);
                Assert.True(GizmoCycle.IsGizmoFullyPatched());
                Play.Press(KeyCode.RightAlt);
                Assert.Equal(GizmoCycle.GZ_NORMAL, GizmoCycle.State);
            }
            finally { Features.GizmoCycle.Value = true; Play.Frames(); GizmoCycle.RestoreTo(false, GizmoCycle.GZ_OFF, GizmoCycle.GZ_NORMAL); }
        }

        [Theory]
        [InlineData("RightAlt", true)]
        [InlineData("None", false)]
        public void StandsAsideForArrowTurnWithAToggleKey(string key, bool asides)
        {
            string log = Play.RunExample(1f, new[] { ("zalnenex.arrowturn.cfg", "[Gizmo]\nToggleKey = " + key + "\n") }, "zalnenex.arrowturn");
            Assert.Contains("Loading [ZalneNex Arrow Turn 1.0.0]", log);
            Assert.Equal(asides, log.Contains("cycles Gizmo itself (its [Gizmo] ToggleKey is set) - standing aside"));
            Assert.Equal(!asides, log.Contains("GizmoPlayerPatch_GetRotationAxis_Lock"));
            Assert.Equal(!asides, log.Contains("Gizmo cycle key RightAlt"));
        }
    }
}
