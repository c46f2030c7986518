/*
 * Checks the dial picture that takes the place of loading pictures, and the sundial status effect,
 * in the live game that the "game" collection shares. The loading facts build the boot and main
 * menu pictures through World, flip LoadingArt.Switch and compare sprite names. The HUD fact
 * clears the local player so the HUD shows its loading picture. The dial fact sets SkyforgeDial's
 * private static fields by reflection to replay a paint that races the background build. The
 * sundial fact pins the time of day, then closes each gate in turn, calling
 * Player_Update_Clock.CheckNow so each change applies at once.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FenbeTec.Tests
{
    // Loading art (LoadingArt) and the sundial (Player_Update_Clock).
    [Collection("game")]
    public class ScreenTests
    {
        public ScreenTests(GameFixture game) { }

        /// <summary>
        /// A null sprite counts as not the dial, so a picture left without a sprite fails the check
        /// instead of throwing.
        /// </summary>
        static bool IsDial(Sprite s) => s != null && s.name == "ZalneNexLoadingDial";

        [Fact]
        public void BootAndMenuPicturesBecomeTheDial()
        {
            Assert.True(IsDial(World.Boot().sprite));
            Image menu = World.MainMenu();
            Assert.True(IsDial(menu.sprite));
            Assert.True(menu.preserveAspect);
            // The menu picture's grandparent object is destroyed, so the menu built here does not
            // linger into later checks.
            Object.Destroy(menu.transform.parent.parent.gameObject);
            LoadingArt.Switch.Value = false;
            try
            {
                // With the switch off, the game's own boot and menu sprites stay in place.
                Assert.Equal("loading_boot", World.Boot().sprite.name);
                Image plain = World.MainMenu();
                Assert.Equal("loading_menu", plain.sprite.name);
                Object.Destroy(plain.transform.parent.parent.gameObject);
            }
            finally { LoadingArt.Switch.Value = true; }
        }

        [Fact]
        public void APaintWhileTheWorkerBuildsWaitsForIt()
        {
            var hidden = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
            // Both buffers hold N by N pixels at four bytes each.
            byte[] want = new byte[SkyforgeDial.N * SkyforgeDial.N * 4], got = new byte[want.Length];
            // The reference paint is made first, at time 0.3 with the painter's sunrise and
            // sunset, so later paints can be compared byte for byte.
            SkyforgeDial.Paint(0.3, DialPainter.Sunrise, DialPainter.Sunset, want);
            // Three rounds repeat the race, since in one pass the build could finish before the
            // paint starts.
            for (int i = 0; i < 3; i++)
            {
                // As at the boot: nothing built yet, the worker started, and a paint at once.
                typeof(SkyforgeDial).GetField("ready", hidden).SetValue(null, false);
                typeof(SkyforgeDial).GetField("building", hidden).SetValue(null, 0);
                typeof(SkyforgeDial).GetField("seasonRise", hidden).SetValue(null, -1.0);
                // BuildAsync starts the worker and Paint runs straight after it, so this paint
                // must match the reference bytes rather than a half-built result.
                SkyforgeDial.BuildAsync();
                SkyforgeDial.Paint(0.3, DialPainter.Sunrise, DialPainter.Sunset, got);
                Assert.Equal(want, got);
                // And once the worker is done.
                System.Threading.Thread.Sleep(500);
                SkyforgeDial.Paint(0.3, DialPainter.Sunrise, DialPainter.Sunset, got);
                Assert.Equal(want, got);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HudLoadingPictureShowsTheDialWhileLoading(bool on)
        {
            var image = (Image)Ui.HudImage(Hud.instance);
            Sprite original = image.sprite;
            var tint = new Color(0.5f, 0.4f, 0.3f, 1f);
            // A custom tint and preserveAspect false are set first, so the fact can tell whether
            // the dial overrode them and whether they came back.
            image.color = tint;
            image.preserveAspect = false;
            Player me = Player.m_localPlayer;
            LoadingArt.Switch.Value = on;
            try
            {
                // With no local player the HUD shows its loading progress.
                Player.m_localPlayer = null;
                Play.Frames(0.2f);
                Assert.True(Hud.instance.m_loadingProgress.activeInHierarchy);
                Assert.Equal(on, IsDial(image.sprite));
                Assert.Equal(on, image.preserveAspect);
                // With the dial on, the red channel is set to 1; with it off, the tint set above
                // is left alone.
                Assert.Equal(on ? 1f : tint.r, image.color.r);
            }
            finally { Player.m_localPlayer = me; LoadingArt.Switch.Value = true; }
            // The finally block has put the player back, so these frames let the HUD hide the
            // loading picture and return the original sprite, tint and aspect.
            Play.Frames(0.2f);
            Assert.False(Hud.instance.m_loadingProgress.activeInHierarchy);
            Assert.Same(original, image.sprite);
            Assert.Equal(tint.r, image.color.r);
            Assert.False(image.preserveAspect);
        }

        [Fact]
        public void SundialFollowsItsSwitchesAndTheServerFlag()
        {
            // The clock effect is looked up by the stable hash of its name.
            int hash = "SE_ZalneNexClock".GetStableHashCode();
            // A debug time of day of 0.5 pins the clock to noon, which the icon shows as "12:00".
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            var extra = ZalneNexBalance.Balance.Current.Extra;
            try
            {
                // Just over a second of frames lets the clock effect be added to the player.
                Play.Frames(1.1f);
                StatusEffect clock = Play.Me.GetSEMan().GetStatusEffect(hash);
                Assert.NotNull(clock);
                Assert.Equal("12:00", clock.GetIconText());
                Assert.NotNull(clock.m_icon);

                // Three gates are closed in turn: the feature switch, the master switch, and a
                // server "clock" entry with enabled set to false. Each one alone removes the
                // effect.
                Features.Sundial.Value = false;
                Player_Update_Clock.CheckNow();
                Assert.False(Play.Me.GetSEMan().HaveStatusEffect(hash));
                Features.Sundial.Value = true;
                Features.All.Value = false;
                Player_Update_Clock.CheckNow();
                Assert.False(Play.Me.GetSEMan().HaveStatusEffect(hash));
                Features.All.Value = true;
                extra["clock"] = new System.Collections.Generic.Dictionary<string, string> { { "enabled", "false" } };
                Player_Update_Clock.CheckNow();
                Assert.False(Play.Me.GetSEMan().HaveStatusEffect(hash));
                // Removing the server entry with both switches on brings the effect back, which
                // shows the gate is checked again each time and not only closed.
                extra.Remove("clock");
                Player_Update_Clock.CheckNow();
                Assert.True(Play.Me.GetSEMan().HaveStatusEffect(hash));
            }
            finally { Features.Sundial.Value = true; Features.All.Value = true; extra.Remove("clock"); EnvMan.instance.m_debugTimeOfDay = false; }
        }
    }
}
