using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // Sundial: the local player carries the status effect SE_ZalneNexClock while the Sundial switch,
    // the master switch and the server's [clock] enabled are on. Its icon is the dial at the game's
    // time of day and its icon text the 24-hour game time.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_Clock
    {
        internal const string EffectName = "SE_ZalneNexClock";
        private static readonly int s_hash = EffectName.GetStableHashCode();
        private static readonly DialPainter s_icon = new DialPainter("ZalneNexSundial");
        private static float s_nextCheck;

        // The game's Hud shows GetIconText under the icon.
        private sealed class ClockEffect : StatusEffect
        {
            public override string GetIconText()
            {
                return EnvMan.instance != null ? Time24(EnvMan.instance.GetDayFraction()) : "";
            }
        }

        // Example: 0.5 gives "12:00" and 0.75 gives "18:00".
        internal static string Time24(float frac)
        {
            int minutes = (int)(frac * 1440f) % 1440;
            return (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
        }

        private static void Postfix(Player __instance)
        {
            // About once a second, for the local player only.
            if (__instance == null || __instance != Player.m_localPlayer || Time.unscaledTime < s_nextCheck) { return; }
            s_nextCheck = Time.unscaledTime + 1f;
            CheckNow();
        }

        internal static void CheckNow()
        {
            try
            {
                Player p = Player.m_localPlayer;
                SEMan se = p != null ? p.GetSEMan() : null;
                if (se == null) { return; }
                bool want = Features.On(Features.Sundial) && ServerOn();
                bool have = se.HaveStatusEffect(s_hash);
                float frac = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;
                if (want && !have)
                {
                    ClockEffect clock = ScriptableObject.CreateInstance<ClockEffect>();
                    clock.name = EffectName;
                    clock.m_name = "Sundial";
                    clock.m_icon = s_icon.Paint(frac);
                    se.AddStatusEffect(clock);
                }
                else if (!want && have)
                {
                    se.RemoveStatusEffect(s_hash, true);
                }
                else if (want)
                {
                    // The icon follows the day; it is painted again only when the minute changed.
                    s_icon.Paint(frac);
                }
            }
            catch (Exception e) { Quiet.Once("Sundial: Player_Update_Clock", e); }
        }

        // Only "false" in the server's [clock] enabled turns the sundial off; a missing section or
        // key means on.
        private static bool ServerOn()
        {
            Dictionary<string, string> clock;
            string enabled;
            var extra = ZalneNexBalance.Balance.Current.Extra;
            return extra == null || !extra.TryGetValue("clock", out clock) || clock == null || !clock.TryGetValue("enabled", out enabled)
                || !string.Equals(enabled != null ? enabled.Trim() : null, "false", StringComparison.OrdinalIgnoreCase);
        }
    }
}
