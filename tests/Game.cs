using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using FenbeTec.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenbeTec.Tests
{
    /// <summary>Loads the plugin once, through the example's host code, into a world with a local player.</summary>
    public sealed class GameFixture
    {
        readonly StringBuilder m_log = new StringBuilder();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "clienttweaks-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Keeps what the game prints (the log) for the tests to read.</summary>
        sealed class LogCapture : TextWriter
        {
            readonly StringBuilder m_into;
            public LogCapture(StringBuilder into) { m_into = into; }
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char c) { lock (m_into) m_into.Append(c); }
            public override void WriteLine(string s) { lock (m_into) m_into.Append(s).Append('\n'); }
        }

        public GameFixture()
        {
            System.Console.SetOut(new LogCapture(m_log));
            Assert.NotNull(Host.Start(Root));
        }

        public string Log { get { lock (m_log) return m_log.ToString(); } }
        /// <summary>The log written from now on.</summary>
        public int Mark() { lock (m_log) return m_log.Length; }
        public string LogSince(int mark) { lock (m_log) return m_log.ToString(mark, m_log.Length - mark); }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    /// <summary>What the tests do as the player would: frames, keys, a tool in hand.</summary>
    public static class Play
    {
        public static Player Me => Player.m_localPlayer;
        public static void Frames(float seconds = StandIn.Frames.Step) => StandIn.Frames.Run(seconds);

        public static void Press(KeyCode key)
        {
            ZInput.SetKey(key, true);
            StandIn.Frames.Frame();
            ZInput.SetKey(key, false);
        }

        public static ItemDrop.ItemData Equip(string prefab)
        {
            ItemDrop.ItemData item = Me.GetInventory().AddItem(prefab, 1, 1, 0, 0L, "", false, false);
            Assert.True(Me.EquipItem(item));
            return item;
        }

        public static void PutAway(ItemDrop.ItemData item)
        {
            Me.UnequipItem(item);
            Me.GetInventory().RemoveItem(item);
        }

        /// <summary>Stands at the given point, looking along the given direction (the camera follows).</summary>
        public static void Stand(Vector3 at, Vector3 look)
        {
            Me.transform.position = at;
            Me.SetLookDir(look);
            Frames(0.1f);
        }

        public static Piece PieceOf(ItemDrop.ItemData tool, string name) => tool.m_shared.m_buildPieces.m_pieces.Find(p => p.name == name).GetComponent<Piece>();

        /// <summary>The text of the build menu's piece description.</summary>
        public static string PieceDescription => Field<TMPro.TextMeshProUGUI>(Hud.instance, "m_pieceDescription").text;

        public static T Field<T>(object on, string name) => (T)HarmonyLib.AccessTools.Field(on.GetType(), name).GetValue(on);

        /// <summary>The last message shown top left.</summary>
        public static string LastMessage => MessageHud.instance.m_messages.Count > 0 ? MessageHud.instance.m_messages[MessageHud.instance.m_messages.Count - 1] : null;

        /// <summary>Runs the example program in its own process with the given config files; returns what it printed.</summary>
        public static string RunExample(float seconds, (string file, string text)[] config, params string[] extra)
        {
            string root = Path.Combine(Path.GetTempPath(), "clienttweaks-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            foreach (var (file, text) in config) File.WriteAllText(Path.Combine(root, "config", file), text);
            string dll = Path.Combine(AppContext.BaseDirectory, "ClientTweaks.Example.dll");
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + root + "\" " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + string.Join(" ", extra)) { RedirectStandardOutput = true, UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output + "[exit " + p.ExitCode + "]";
            }
        }
    }
}
