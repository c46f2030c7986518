using System.IO;
using BepInEx;
using Xunit;

namespace FenbeTec.Tests
{
    // The in-game self-test, started by its trigger file.
    [Collection("game")]
    public class SelfTestTests
    {
        readonly GameFixture m_game;
        public SelfTestTests(GameFixture game) { m_game = game; }

        [Fact]
        public void RefusesOnAnotherServerThenRunsEveryPartClean()
        {
            string trigger = Path.Combine(Paths.ConfigPath, "FenbeTec.autotest.txt");
            int mark = m_game.Mark();
            File.WriteAllText(trigger, "");
            ZNet.instance.m_isServer = false;
            try { Play.Frames(5f); }
            finally { ZNet.instance.m_isServer = true; }
            Assert.Contains("this is not a world you host - refused", m_game.LogSince(mark));
            Assert.True(File.Exists(trigger));

            Assert.True(StandIn.Frames.RunUntil(() => m_game.LogSince(mark).Contains("selftest done"), 300f));
            Play.Frames(0.1f);
            string log = m_game.LogSince(mark);
            Assert.DoesNotContain("[FenbeTec] FAIL", log);
            Assert.Contains("selftest done, 0 FAIL", log);
            Assert.Contains("PASS squaremarker", log);
            Assert.Contains("PASS brushmemory", log);
            Assert.Contains("PASS deathrecap on", log);
            Assert.Contains("the trigger file was renamed to FenbeTec.autotest.done", log);
            Assert.False(File.Exists(trigger));
        }

        [Fact]
        public void DeathrecapLineRunsOnlyThatPart()
        {
            string log = Play.RunExample(150f, new[] { ("FenbeTec.autotest.txt", "deathrecap\n") });
            Assert.Contains("only the death recap part runs", log);
            Assert.Contains("PASS deathrecap on", log);
            Assert.DoesNotContain("sundial", log);
            Assert.Contains("selftest done, 0 FAIL", log);
            Assert.EndsWith("[exit 0]", log);
        }
    }
}
