using System;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // Paints the SkyforgeDial plate into one texture and sprite, again only when the shown minute
    // changes. LoadingArt and the sundial icon each keep one.
    internal sealed class DialPainter
    {
        // The game's day is fixed: the sun rises at a quarter and sets at three quarters.
        internal const double Sunrise = 0.25, Sunset = 0.75;
        private readonly byte[] m_rgba = new byte[SkyforgeDial.N * SkyforgeDial.N * 4];
        private readonly string m_name;
        private Texture2D m_tex;
        private Sprite m_sprite;
        private int m_minute = -1;

        internal DialPainter(string name) { m_name = name; }

        internal Sprite Sprite { get { return m_sprite; } }

        internal Sprite Paint(double frac)
        {
            int minute = (int)(frac * 1440.0) % 1440;
            if (m_sprite != null && minute == m_minute) { return m_sprite; }
            SkyforgeDial.Paint(frac, Sunrise, Sunset, m_rgba);
            if (m_tex == null)
            {
                m_tex = new Texture2D(SkyforgeDial.N, SkyforgeDial.N, TextureFormat.RGBA32, false);
                m_sprite = Sprite.Create(m_tex, new Rect(0f, 0f, SkyforgeDial.N, SkyforgeDial.N), new Vector2(0.5f, 0.5f));
                m_sprite.name = m_name;
            }
            m_tex.LoadRawTextureData(m_rgba);
            m_tex.Apply();
            m_minute = minute;
            return m_sprite;
        }
    }

    // The loading screens of the boot (SceneLoader), the main menu (FejdStartup) and the world (Hud)
    // show the SkyforgeDial at the time of day in their loading picture. The Hud's picture is saved
    // first and put back when its loading panel goes, the switch goes off or the Hud changes.
    internal static class LoadingArt
    {
        internal static ConfigEntry<bool> Switch;
        // Tests only: non-zero forces the reason to show the dial on the Hud (the switches still apply).
        internal static int TestWhy;

        private static readonly System.Reflection.FieldInfo s_hudImage = AccessTools.Field(typeof(Hud), "m_loadingImage");
        private static readonly DialPainter s_dial = new DialPainter("ZalneNexLoadingDial");
        private static Hud s_hud;
        private static Component s_saved;
        private static Sprite s_savedSprite;
        private static Color s_savedColor;
        private static bool s_savedPreserve;

        private static bool On { get { return Features.On(Switch); } }

        internal static void Bind(ConfigFile c)
        {
            Switch = c.Bind("Features", "LoadingArt", true, "The loading screens (start-up, main menu, world) show a day/night dial at the time of day in place of their picture. false = the game's own pictures.");
        }

        internal static bool Setup()
        {
            if (Ui.ImageType != null && s_hudImage != null) { return true; }
            ClientTweaksPlugin.Log.LogWarning("Loading art off: the UI Image type or Hud.m_loadingImage is not there.");
            return false;
        }

        internal static void OnBootStart(SceneLoader loader)
        {
            try { SkyforgeDial.BuildAsync(); }
            catch (Exception e) { Quiet.Once("LoadingArt: SceneLoader.Start", e); }
        }

        internal static void BootTick(SceneLoader loader)
        {
            try
            {
                if (On && SkyforgeDial.Ready && loader != null) { Put(Picture(loader), LocalFraction()); }
            }
            catch (Exception e) { Quiet.Once("LoadingArt: SceneLoader.Update", e); }
        }

        internal static void OnMenuAwake(FejdStartup menu)
        {
            if (!On || menu == null) { return; }
            // The menu shows its picture from its first frame: a build still running on the
            // worker is waited for (briefly), one never started is built here.
            SkyforgeDial.BuildAsync();
            for (int i = 0; i < 500 && !SkyforgeDial.Ready && SkyforgeDial.BuildError == null; i++) { Thread.Sleep(10); }
            if (SkyforgeDial.Ready) { Put(Picture(menu), LocalFraction()); }
        }

        internal static void OnHudAwake(Hud hud)
        {
            Restore();
            s_hud = hud;
        }

        internal static void AfterBlackScreen(Hud hud)
        {
            if (hud == null) { return; }
            if (hud != s_hud) { OnHudAwake(hud); }
            Component img = Ui.HudImage(hud);
            bool reason = TestWhy != 0 || (hud.m_loadingProgress != null && hud.m_loadingProgress.activeInHierarchy);
            if (!On || !reason || img == null || !SkyforgeDial.Ready)
            {
                Restore();
                return;
            }
            if (s_saved != img)
            {
                Restore();
                s_saved = img;
                s_savedSprite = Ui.GetSprite(img);
                s_savedColor = Ui.GetColor(img);
                s_savedPreserve = Ui.GetPreserve(img);
            }
            float frac = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : (float)LocalFraction();
            Put(img, frac);
        }

        // Gives the saved picture back, if the dial holds one.
        private static void Restore()
        {
            if (s_saved == null) { return; }
            Ui.SetSprite(s_saved, s_savedSprite);
            Ui.SetColor(s_saved, s_savedColor);
            Ui.SetPreserve(s_saved, s_savedPreserve);
            s_saved = null;
            s_savedSprite = null;
        }

        private static void Put(Component img, double frac)
        {
            if (img == null) { return; }
            Ui.SetSprite(img, s_dial.Paint(frac));
            Ui.SetColor(img, Color.white);
            Ui.SetPreserve(img, true);
        }

        // The loading picture of a screen: the first UI Image on an object whose name says Loading.
        private static Component Picture(Component screen)
        {
            foreach (Component c in screen.gameObject.GetComponentsInChildren<Component>(true))
            {
                if (c != null && Ui.ImageType.IsInstanceOfType(c) && c.gameObject.name.IndexOf("loading", StringComparison.OrdinalIgnoreCase) >= 0) { return c; }
            }
            return null;
        }

        private static double LocalFraction()
        {
            return DateTime.Now.TimeOfDay.TotalDays;
        }

        // Self-check on the Hud: the dial shows only with the switch, the master and a reason.
        internal static void Run(Action<string> log, Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            check("loadingart patches", ClientTweaksPlugin.Registered.Contains("Hud_Awake_LoadingArt") && ClientTweaksPlugin.Registered.Contains("Hud_UpdateBlackScreen_LoadingArt")
                && ClientTweaksPlugin.Registered.Contains("FejdStartup_Awake_LoadingArt") && ClientTweaksPlugin.Registered.Contains("SceneLoader_Start_LoadingArt")
                && ClientTweaksPlugin.Registered.Contains("SceneLoader_Update_LoadingArt"), "attached: " + string.Join(", ", ClientTweaksPlugin.Registered.ToArray()));
            Hud hud = Hud.instance;
            Component img = Ui.HudImage(hud);
            if (img == null) { skip("loadingart", "no Hud loading image"); return; }
            if (!SkyforgeDial.Ready) { skip("loadingart", "the dial is not built (" + (SkyforgeDial.BuildError ?? "still building") + ")"); return; }
            bool wasSwitch = Switch.Value, wasAll = Features.All.Value;
            int wasWhy = TestWhy;
            Sprite before = Ui.GetSprite(img);
            try
            {
                string[] steps = { "LoadingArt off", "master off", "on", "reason gone" };
                for (int i = 0; i < steps.Length; i++)
                {
                    Switch.Value = i != 0;
                    Features.All.Value = i != 1;
                    TestWhy = i == 3 ? 0 : 1;
                    AfterBlackScreen(hud);
                    Sprite now = Ui.GetSprite(img);
                    bool dial = now != null && now == s_dial.Sprite;
                    check("loadingart " + steps[i] + (i == 2 ? ": the dial shows" : ": the picture stays"), i == 2 ? dial : now == before,
                        "sprite " + (now != null ? now.name : "none") + ", before " + (before != null ? before.name : "none"));
                }
            }
            finally
            {
                Switch.Value = wasSwitch;
                Features.All.Value = wasAll;
                TestWhy = wasWhy;
                AfterBlackScreen(hud);
            }
        }
    }
}
