using UnityEngine;
using Xunit;

namespace FenbeTec.Tests
{
    // The death recap through a death and the respawn.
    [Collection("game")]
    public class DeathTests
    {
        public DeathTests(GameFixture game) { }

        static bool BoxUp => DeathRecap.Box != null && DeathRecap.Box.activeInHierarchy;
        static bool Panel => Hud.instance.m_loadingProgress.activeInHierarchy;
        static bool Screens => Hud.instance.m_loadingProgress.activeInHierarchy || Ui.HudScreen(Hud.instance).gameObject.activeInHierarchy;

        static void Die()
        {
            Player victim = Play.Me;
            victim.Damage(new HitData { m_damage = { m_damage = 1e6f } });
            Assert.True(victim.IsDead());
        }

        [Fact]
        public void RecapListsTheLossesFromTheBlackScreenIntoTheWorld()
        {
            Skills skills = Play.Me.GetSkills();
            skills.CheatRaiseSkill("swords", 40f - skills.GetSkillLevel(Skills.SkillType.Swords), false);
            skills.CheatRaiseSkill("axes", 20f - skills.GetSkillLevel(Skills.SkillType.Axes), false);
            skills.CheatRaiseSkill("run", 0.5f - skills.GetSkillLevel(Skills.SkillType.Run), false);
            Die();
            Assert.True(StandIn.Frames.RunUntil(() => BoxUp, 3f));
            Assert.False(Panel);
            Assert.True(Ui.GetAlpha(Ui.HudScreen(Hud.instance)) > 0.5f);
            Transform box = DeathRecap.Box.transform;
            Assert.Same(Ui.HudScreen(Hud.instance).transform.parent, box.parent);
            Assert.Equal(box.parent.childCount - 1, box.GetSiblingIndex());
            string[] rows = ((TMPro.TextMeshProUGUI)DeathRecap.TextComp).text.Split('\n');
            Assert.Equal(new[]
            {
                "<size=120%>Skills lost</size>",
                "Swords   40.0 -> 38.0   <color=#ff6b5b>(-2.0)</color>",
                "Axes   20.0 -> 19.0   <color=#ff6b5b>(-1.0)</color>",
            }, rows[..3]);
            Assert.Contains("<color=#9a9a9a>Run   0.5 -> 0.5   (0)</color>", rows[3..]);
            Assert.True(StandIn.Frames.RunUntil(() => Panel, 10f));
            Assert.True(BoxUp);
            Assert.True(StandIn.Frames.RunUntil(() => !Screens, 10f));
            Assert.True(BoxUp);
            Play.Frames(DeathRecap.Hold - DeathRecap.FadeSeconds * 0.5f);
            Assert.True(BoxUp);
            Assert.InRange(DeathRecap.GroupAlpha, 0.05f, 0.95f);
            Play.Frames(DeathRecap.FadeSeconds);
            Assert.False(BoxUp);
            Assert.Equal(38f, Play.Me.GetSkills().GetSkillLevel(Skills.SkillType.Swords), 3);
        }

        [Fact]
        public void NoRecapWithTheSwitchOff()
        {
            DeathRecap.Switch.Value = false;
            try
            {
                Die();
                bool seen = false;
                StandIn.Frames.RunUntil(() => { seen |= BoxUp; return Play.Me != null && !Play.Me.IsDead() && !Screens; }, 20f);
                Assert.False(seen);
                Assert.Null(DeathRecap.Pending);
            }
            finally { DeathRecap.Switch.Value = true; }
        }
    }
}
