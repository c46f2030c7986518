/*
 * Exercises the in-game self-test that a trigger file in the config folder starts. The first fact
 * runs it in the live game, first as a non-host, where it is refused and the trigger stays in
 * place. It then runs as host until the log reports done, and checks that every part passed and
 * the trigger was renamed. The other facts start a separate example run with a one-line trigger.
 * One of them also loads Freeze, which jumps the frame clock past the time-out in the middle of
 * the death recap part.
 */
using System.IO;
using BepInEx;
using Xunit;

namespace FenbeTec.Tests
{
    /// <summary>The game frozen for 480 s of real time, once the death recap has been shown and the player lives again
    /// (loaded, with the rest of this assembly's plugins, only by the example runs that name it).</summary>
    [BepInPlugin("fenbetec.tests.freeze", "Freeze", "1.0.0")]
    public class Freeze : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the jump, so the clock is moved forward only once.
        /// </summary>
        bool m_done;

        void Update()
        {
            Player p = Player.m_localPlayer;
            // Waits until a death recap has been shown and the player is alive again, the point
            // inside the death recap part where the jump has to land.
            if (m_done || DeathRecap.LastShown == null || p == null || p.IsDead()) return;
            m_done = true;
            // Now is set through reflection and moves the frame clock forward by 480 in one step.
            typeof(StandIn.Frames).GetProperty("Now").SetValue(null, StandIn.Frames.Now + 480f);
        }
    }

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
            // Marking the game as not a server gets the trigger refused; five seconds of frames
            // give the self-test time to find the file.
            ZNet.instance.m_isServer = false;
            try { Play.Frames(5f); }
            finally { ZNet.instance.m_isServer = true; }
            Assert.Contains("this is not a world you host - refused", m_game.LogSince(mark));
            Assert.True(File.Exists(trigger));

            // Waits up to 300 s of frame time for the done line.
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

        [Fact]
        public void TimeOutInTheMiddleOfAPartStillPutsThatPartBack()
        {
            // The 600 s run lasts longer than the 480 s jump, and the assembly path loads Freeze
            // into it.
            string log = Play.RunExample(600f, new[] { ("FenbeTec.autotest.txt", "deathrecap\n") }, typeof(Freeze).Assembly.Location);
            Assert.Contains("FAIL selftest: timed out after 480 s", log);
            // Even though time ran out inside the death recap part, that part still put the bag
            // back.
            Assert.Contains("PASS deathrecap: bag put back", log);
        }
    }
}
