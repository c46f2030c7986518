/*
 * Runs as a Harmony postfix on Hud.UpdateCrosshair every frame. Disabled() works out once whether
 * the older mod is loaded and whether the reflected members exist. The postfix then reads the
 * hovered piece (or TestPiece), recolours the piece health bar and writes up to two text lines.
 * Each text line is a Line object that caches its cloned Transform, its text component and the
 * last numbers shown, so the string is rebuilt only when a rounded value changes. The shared flag
 * s_shown lets HideTexts skip work when nothing is visible, and ShownHealthText exposes the
 * current health string.
 */
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

// Building health display: the crosshair panel gets a health text plus an
// integrity text (structure support); the bar is re-filled to the health
// percentage. Old Building Health Display mod present -> stand aside (it owns
// the same panel). All reflection resolved once.
namespace FenbeTec
{
    // Priority.Last: this refill of the bar runs after the others and wins.
    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    [HarmonyPriority(Priority.Last)]
    internal static class BuildingHealthHud
    {
        /// <summary>
        /// Checked against BepInEx's Chainloader plugin table the first time Disabled runs.
        /// </summary>
        internal const string OldModGuid = "exampleauthor.BuildingHealthDisplay";
        /// <summary>
        /// Disabled only ever sets this to true and never back, so once it is set the display stays
        /// off for the rest of the session.
        /// </summary>
        internal static bool OldModPresent;
        // When set, the display uses this piece instead of the hovered one.
        internal static Piece TestPiece;

        /// <summary>
        /// These three are resolved at type initialization; if any is null, Disabled turns the
        /// whole display off instead of letting a call fail later.
        /// </summary>
        private static readonly FieldInfo s_healthTextField = AccessTools.Field(typeof(Hud), "m_healthText");
        private static readonly MethodInfo s_getSupport = AccessTools.Method(typeof(WearNTear), "GetSupport");
        private static readonly MethodInfo s_getMaxSupport = AccessTools.Method(typeof(WearNTear), "GetMaxSupport");

        private static bool s_checked;
        private static bool s_off;                 // reflection resolve failed: stop entirely
        /// <summary>
        /// Property handles on the health text field's declared type, filled by the first ShowText
        /// call; a null s_text means they are not resolved yet.
        /// </summary>
        private static PropertyInfo s_text, s_fontSize, s_maxChars;
        private static bool s_shown;               // our texts are active

        /// <summary>
        /// The plugin lookup and null checks run only once; later calls just read the two flags,
        /// and s_off can still become true later from ShowText.
        /// </summary>
        private static bool Disabled()
        {
            if (!s_checked)
            {
                s_checked = true;
                if (!OldModPresent && Chainloader.PluginInfos.ContainsKey(OldModGuid))
                {
                    OldModPresent = true;
                    ClientTweaksPlugin.Log.LogInfo("Old Building Health Display mod found - standing aside.");
                }

                if (s_healthTextField == null || s_getSupport == null || s_getMaxSupport == null)
                {
                    s_off = true;
                    ClientTweaksPlugin.Log.LogWarning("Hud.m_healthText or WearNTear.GetSupport/GetMaxSupport not found - building health display off.");
                }
            }

            return OldModPresent || s_off;
        }

        private static void Postfix(Hud __instance, Player player)
        {
            if (Disabled() || !Features.On(Features.BuildingHealth) || !ZalneNexBalance.Balance.Current.BuildingHealth)
            {
                // Hiding here instead of just returning keeps texts that were already created
                // switched off when the feature is turned off mid-game.
                HideTexts(__instance);
                return;
            }

            if (player == null || __instance.m_pieceHealthBar == null || __instance.m_pieceHealthRoot == null)
            {
                return;
            }

            // A set TestPiece is displayed even while the crosshair is on nothing.
            Piece piece = TestPiece != null ? TestPiece : player.GetHoveringPiece();
            if (piece == null)
            {
                return; // the game hides the root when nothing is hovered; our texts hide with it
            }

            WearNTear wnt = piece.GetComponent<WearNTear>();
            ZNetView view = piece.GetComponent<ZNetView>();
            if (wnt == null || view == null || !view.IsValid())
            {
                return;
            }

            // Re-fill the bar to the health percentage: red to yellow to green.
            float perc = wnt.GetHealthPercentage();
            __instance.m_pieceHealthBar.SetValue(perc);
            // Colour ramp example: perc 0.25 gives Lerp(red, yellow, 0.5), an orange; perc 0.75
            // gives Lerp(yellow, green, 0.5); exactly 0.5 takes the second branch and lands on
            // yellow.
            if (perc < 0.5f)
            {
                __instance.m_pieceHealthBar.SetColor(Color.Lerp(Color.red, Color.yellow, perc * 2f));
            }
            else
            {
                __instance.m_pieceHealthBar.SetColor(Color.Lerp(Color.yellow, Color.green, (perc - 0.5f) * 2f));
            }

            // Current health comes from the synced ZDO when there is one, otherwise from the
            // prefab's m_health, which is also the maximum shown; for example, 300 of 400 with
            // perc 0.75 shows "300/400 (75%)" at x = 40.
            float health = view.GetZDO() != null ? view.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health) : wnt.m_health;
            ShowText(__instance, s_health, Mathf.RoundToInt(health), Mathf.RoundToInt(wnt.m_health), Mathf.RoundToInt(perc * 100f), 40f);

            // Both values come through reflection because the methods are looked up by name; the
            // unboxing cast relies on a float return.
            float support = (float)s_getSupport.Invoke(wnt, null);
            float maxSupport = (float)s_getMaxSupport.Invoke(wnt, null);
            // Integrity is shown only when the maximum is positive and not below the current
            // support, which also avoids dividing by zero; for example, 50 of 100 shows "50/100
            // (50%)" at x = -40.
            if (maxSupport >= support && maxSupport > 0f)
            {
                ShowText(__instance, s_integrity, Mathf.RoundToInt(support), Mathf.RoundToInt(maxSupport), Mathf.RoundToInt(support / maxSupport * 100f), -40f);
            }
            else
            {
                HideText(__instance, s_integrity);
            }
        }

        internal static string ShownHealthText()
        {
            Transform t = s_health.Transform;
            // Returns null before the health line exists or while it is hidden; otherwise it
            // returns the last string ShowText wrote.
            return t == null || !t.gameObject.activeSelf ? null : s_health.Text;
        }

        private static void HideTexts(Hud hud)
        {
            // s_shown is cleared before hiding, so repeated calls while the display is disabled
            // cost nothing.
            if (!s_shown || hud == null)
            {
                return;
            }
            s_shown = false;
            HideText(hud, s_health);
            HideText(hud, s_integrity);
        }

        private static void HideText(Hud hud, Line line)
        {
            try
            {
                Transform root = hud.m_pieceHealthRoot;
                // The cached Transform is used only while it is still parented to this hud's root;
                // otherwise the root is searched by name, so a clone under an earlier hud is never
                // touched.
                Transform shown = line.Transform != null && root != null && line.Transform.parent == root ? line.Transform : (root != null ? root.Find(line.Name) : null);
                if (shown != null && shown.gameObject.activeSelf)
                {
                    shown.gameObject.SetActive(false);
                }
            }
            catch (System.Exception e)
            {
                // Failures are logged once per place and otherwise swallowed, so a failing hide
                // does not break the HUD update.
                Quiet.Once("BuildingHealth: BuildingHealthHud.HideText", e);
            }
        }

        // Each line is a rotated clone of the hud's health text, parked beside the bar.
        private static void ShowText(Hud hud, Line line, int first, int second, int percent, float x)
        {
            Transform root = hud.m_pieceHealthRoot;
            // The cached line is current only while it is a child of this root.
            Transform t = line.Transform;
            if (t == null || t.parent != root)
            {
                // The hud's own health text component is the template, and cloning it copies its
                // GameObject; if the field holds nothing, the line is not drawn this frame.
                Component template = s_healthTextField.GetValue(hud) as Component;
                if (template == null)
                {
                    return;
                }
                // A child with this name may already sit under the root, so it is reused before a
                // new clone is made.
                t = root.Find(line.Name);
                if (t == null)
                {
                    Component clone = Object.Instantiate(template, root);
                    t = clone.transform;
                    t.name = line.Name;
                    t.GetComponent<RectTransform>().localEulerAngles = new Vector3(0f, 0f, -90f);
                }
                line.Transform = t;
                // A fresh line needs its label looked up again.
                line.Label = null;
                line.Text = null;
            }

            // The component type is the field's declared type, so the properties are looked up on
            // it by name.
            var tmpType = s_healthTextField.FieldType;
            if (s_text == null)
            {
                s_text = tmpType.GetProperty("text");
                s_fontSize = tmpType.GetProperty("fontSize");
                s_maxChars = tmpType.GetProperty("maxVisibleCharacters");
                if (s_text == null || s_fontSize == null || s_maxChars == null)
                {
                    // Setting s_off here makes Disabled report true on every later frame, which
                    // turns the whole display off.
                    s_off = true;
                    ClientTweaksPlugin.Log.LogWarning("TMP_Text properties not found - building health display off.");
                    return;
                }
            }

            Component label = line.Label;
            if (label == null)
            {
                label = t.GetComponent(tmpType);
                if (label == null)
                {
                    return;
                }
                line.Label = label;
            }
            if (!t.gameObject.activeSelf)
            {
                t.gameObject.SetActive(true);
            }
            // Records that at least one line is visible, so HideTexts has something to turn off.
            s_shown = true;

            // First starts at int.MinValue and Text at null, so the first call always writes;
            // after that, an unchanged frame skips the string work, and maxVisibleCharacters is
            // kept equal to the new length.
            if (line.Text == null || first != line.First || second != line.Second || percent != line.Percent)
            {
                string text = $"{first}/{second} ({percent}%)";
                line.First = first;
                line.Second = second;
                line.Percent = percent;
                line.Text = text;
                s_text.SetValue(label, text, null);
                s_maxChars.SetValue(label, text.Length, null);
            }

            // Font size and position are applied every frame, unlike the text; the position is
            // assigned only when it differs.
            s_fontSize.SetValue(label, 18f, null);
            RectTransform rect = t as RectTransform ?? t.GetComponent<RectTransform>();
            Vector2 pos = new Vector2(x, 0f);
            if (rect.anchoredPosition != pos)
            {
                rect.anchoredPosition = pos;
            }
        }

        /// <summary>
        /// There are two shared lines; each Name is also the child object name used to find
        /// existing clones.
        /// </summary>
        private static readonly Line s_health = new Line("_HealthText");
        private static readonly Line s_integrity = new Line("_IntegrityText");

        /// <summary>
        /// Transform and Label are reset whenever the line is attached again, while First, Second,
        /// Percent and Text hold the last values written.
        /// </summary>
        private sealed class Line
        {
            internal readonly string Name;
            internal Transform Transform;
            internal Component Label;
            internal int First = int.MinValue;
            internal int Second;
            internal int Percent;
            internal string Text;
            internal Line(string name) => Name = name;
        }
    }
}
