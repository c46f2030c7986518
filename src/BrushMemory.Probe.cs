/*
 * Runs as a coroutine that drives the local player's hoe through piece selection, scrolling, a
 * tool switch and re-equipping, then compares the Level brush's radius and smooth power with what
 * BrushMemory.Tick should have produced. It makes one pass with RememberBrush off and one with it
 * on, reporting results through the caller's log, check and skip delegates. It yields frames
 * between steps so the game's Update and Tick run in between. Everything it changes (both
 * switches, Saved, ATM's static radius fields, the sharpness file, god mode and the added hoe) is
 * recorded before the try and restored in the finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // The BrushMemory verification probe. For each switch state (off, then on) Level is scrolled to
    // Max Radius, checked after a tool switch and after putting the hoe away and taking it out again,
    // and the sharpness file's reads and writes are checked. Every global is put back afterwards,
    // also on an abort.
    internal static partial class BrushMemory
    {
        /// <summary>
        /// These are prefab names, used both to find the pieces on the hoe and as keys into Saved,
        /// since Tick keys its memory by prefab name.
        /// </summary>
        private const string LevelName = "mud_road_v2", RaiseName = "raise_v2";
        // The session-only sharpness switch in the balance extra's terrain section.
        private const string SessionKey = "sharpness_session_only";

        /// <summary>
        /// The check delegate takes a label, a pass flag and a detail text, and skip takes a label
        /// and a reason; the caller must iterate the returned enumerator as a coroutine.
        /// </summary>
        internal static IEnumerator Run(Action<string> log, Func<string, bool, string, bool> check,
            Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            // Without ATM's reflected radius members nothing can be measured, so this case is
            // reported as a skip rather than a failure.
            if (!AtmClient.RadiusReady)
            {
                skip("brushmemory", "AdvancedTerrainModifiers is not loaded (or its radius members moved)");
                yield break;
            }
            if (p == null || ObjectDB.instance == null || TerrainClient.RememberBrush == null)
            {
                check("brushmemory", false, "no player / ObjectDB / switch");
                yield break;
            }
            // With the general switch off, BrushOn is false and Tick does nothing, so the results
            // would mean nothing.
            if (!Features.All.Value)
            {
                skip("brushmemory", "ZalneNex Client Tweaks [General] Enabled = false");
                yield break;
            }

            // Both are resolved by name; if either is missing, setPower stays null, sharpness is
            // never stepped and the sharpness checks pass without testing anything.
            Type sharpness = AccessTools.TypeByName("TerrainTools.Core.SharpnessModifier");
            MethodInfo setPower = sharpness == null ? null
                : AccessTools.Method(sharpness, "SetPower", new[] { typeof(Player), typeof(float) });

            // These snapshots are taken before the try so the finally block can restore them even
            // when the run stops early.
            bool rememberBefore = TerrainClient.RememberBrush.Value;
            bool godBefore = p.InGodMode();
            // Called with set false, this only reads; null means the key was absent, and passing
            // that null back in the finally block removes the key again.
            string sessionBefore = SessionSwitch(null, false);
            string sharpnessPath = ZalneNexTerrain.Player_Update_HoeSharpness.FilePath;
            byte[] sharpnessBefore = null;
            bool sharpnessExisted = false;
            try
            {
                sharpnessExisted = File.Exists(sharpnessPath);
                if (sharpnessExisted)
                {
                    sharpnessBefore = File.ReadAllBytes(sharpnessPath);
                }
            }
            catch (Exception e)
            {
                // If the copy fails, sharpnessBefore stays null and the finally block leaves the
                // file as it finds it.
                log("brushmemory: could not keep a copy of " + sharpnessPath + ": " + e.Message);
            }

            // This copy uses the same ordinal comparer, because the passes remove entries from
            // Saved and the finally block rebuilds it from here.
            Dictionary<string, float> memoryBefore = new Dictionary<string, float>(Saved, StringComparer.Ordinal);
            ItemDrop.ItemData hoe = null;
            TerrainOp opLevel = null;
            // -1 marks an unknown base power, so the finally block skips its sharpness comparison.
            float sharpnessBase = -1f;
            float sharpnessUp = 0f;
            try
            {
                p.SetGodMode(true);
                Hud.HidePieceSelection();
                hoe = TerrainTestKit.AddTool(p, "Hoe");
                bool equipped = false;
                // Equip is a nested coroutine; this loop forwards each value it yields so the
                // probe waits the same frames, and the callback records whether equipping worked.
                IEnumerator step = TerrainTestKit.Equip(p, hoe, delegate (bool ok) { equipped = ok; });
                while (step.MoveNext())
                {
                    yield return step.Current;
                }
                Piece pLevel = TerrainTestKit.FindPiece(hoe, LevelName);
                Piece pRaise = TerrainTestKit.FindPiece(hoe, RaiseName);
                if (!equipped || pLevel == null || pRaise == null)
                {
                    check("brushmemory", false, "hoe equipped " + equipped
                        + ", mud_road_v2 on it " + (pLevel != null) + ", raise_v2 on it " + (pRaise != null));
                    // A yield break inside the try still runs the finally block, so the cleanup
                    // also happens on this early exit.
                    yield break;
                }

                TerrainOp opRaise = OpOf(pRaise);
                opLevel = OpOf(pLevel);
                // This uses the same floor at MinRadius as Tick, so the expected value matches
                // what Tick clamps to.
                float maxRadius = Mathf.Max(AtmClient.MinRadius, AtmClient.MaxRadius());
                float baseRaise = AtmClient.BaseRadius(opRaise);
                float baseLevelDefault = AtmClient.BaseRadius(opLevel);
                sharpnessBase = opLevel != null && opLevel.m_settings != null
                    ? opLevel.m_settings.m_smoothPower : -1f;
                // The step moves away from 25, for example base 30 gives -5 (to 25) and base 10
                // gives +5 (to 15).
                sharpnessUp = sharpnessBase > 25f ? -5f : 5f;
                log("brushmemory: Level base radius " + R(baseLevelDefault) + ", Raise base " + R(baseRaise)
                    + ", ATM Max Radius " + R(maxRadius) + ", Level smooth power " + R(sharpnessBase)
                    + "; sharpness file " + (sharpnessExisted ? "exists" : "absent"));

                // Switch off first, then on.
                foreach (bool rememberOn in new[] { false, true })
                {
                    string phrase = rememberOn ? "switches ON" : "switches OFF (fail-first)";
                    // RememberBrush drives Tick, and the session key written next controls whether
                    // the sharpness file is used, so both are set for each pass.
                    TerrainClient.RememberBrush.Value = rememberOn;
                    SessionSwitch(rememberOn ? "true" : "false", true);
                    // These counters and the timestamp are baselines for the deltas checked in
                    // step 4.
                    int reads = ZalneNexTerrain.Player_Update_HoeSharpness.FileReads;
                    int writes = ZalneNexTerrain.Player_Update_HoeSharpness.FileWrites;
                    DateTime stamped = Stamp(sharpnessPath);
                    // Dropping these keys stops a size from the previous pass, or from earlier
                    // play, from being restored, so Level starts at its default.
                    Saved.Remove(LevelName); // clean start for this pass
                    Saved.Remove(RaiseName);

                    // Step 1: Level + a Shift + scroll to Max Radius.
                    step = Pick(p, pRaise);
                    // Selecting Raise first and then Level changes the key Tick sees, so Level
                    // arrives as a new tool and goes through Restore.
                    while (step.MoveNext())
                    {
                        yield return step.Current;
                    }
                    step = Pick(p, pLevel);
                    while (step.MoveNext())
                    {
                        yield return step.Current;
                    }
                    Piece pickedLevel = p.GetSelectedPiece();
                    // A wrong selection ends the run, and the finally block still restores
                    // everything.
                    if (pickedLevel == null || pickedLevel.gameObject.name != LevelName)
                    {
                        check("brushmemory " + phrase, false,
                            "mud_road_v2 could not be selected on the hoe (tier filter?) - selected "
                            + (pickedLevel != null ? pickedLevel.gameObject.name : "nothing"));
                        yield break;
                    }

                    // A scroll of twice Max Radius overshoots from any base, so the radius is
                    // expected to land exactly on Max Radius, within the 0.01 tolerance checked
                    // next.
                    AtmClient.Scroll(opLevel, 2f * maxRadius);
                    // Step the sharpness through ATM's own SetPower when smoothing is on.
                    bool smoothBefore = setPower != null && opLevel != null && opLevel.m_settings != null
                        && opLevel.m_settings.m_smooth;
                    // smoothBefore is true only when SetPower was found and smoothing is on; the
                    // sharpness checks below use it to pass trivially otherwise.
                    if (smoothBefore)
                    {
                        // SetPower is invoked as a static method, with a null target.
                        setPower.Invoke(null, new object[] { p, sharpnessUp });
                    }
                    // Four frames give Tick time to record the scroll total into Saved.
                    for (int i = 0; i < 4; i++)
                    {
                        yield return null;
                    }
                    float effectMax = AtmClient.EffectiveRadius(opLevel);
                    float sharpnessMax = opLevel.m_settings.m_smoothPower;
                    check("brushmemory " + phrase + ": Level scrolled to Max Radius",
                        Mathf.Abs(effectMax - maxRadius) < 0.01f,
                        "radius " + R(effectMax) + " (max " + R(maxRadius) + "), smooth power " + R(sharpnessMax));
                    step = Pick(p, pRaise);
                    while (step.MoveNext())
                    {
                        yield return step.Current;
                    }
                    // Raise has no saved entry after the Remove above, so its radius must equal
                    // its own base; any other value means Level's scroll leaked into it.
                    float effectRaise = AtmClient.EffectiveRadius(opRaise);
                    check("brushmemory " + phrase + ": Raise keeps its own size (nothing carried over from Level)",
                        Mathf.Abs(effectRaise - baseRaise) < 0.01f,
                        "Raise radius " + R(effectRaise) + ", its default " + R(baseRaise));
                    // Going back to Level changes Tick's key again, which triggers Restore for
                    // Level.
                    step = Pick(p, pLevel);
                    while (step.MoveNext())
                    {
                        yield return step.Current;
                    }

                    // Step 2: back to Level after the tool switch.
                    float effectDefault = AtmClient.EffectiveRadius(opLevel);
                    float sharpnessDefault = opLevel.m_settings.m_smoothPower;
                    // With the switch on, Tick should restore Max Radius from Saved; with it off,
                    // Tick returns at once and ATM's own reset should leave the base radius.
                    float expectedRadius = rememberOn ? maxRadius : baseLevelDefault;
                    check("brushmemory " + phrase + ": back to Level -> "
                        + (rememberOn ? "its Max Radius again" : "ATM's reset to default"),
                        Mathf.Abs(effectDefault - expectedRadius) < 0.01f,
                        "radius " + R(effectDefault) + ", expected " + R(expectedRadius));
                    check("brushmemory " + phrase + ": Level sharpness kept after the tool switch",
                        !smoothBefore || Mathf.Abs(sharpnessDefault - sharpnessMax) < 0.01f,
                        "smooth power " + R(sharpnessMax) + " -> " + R(sharpnessDefault)
                        + (smoothBefore ? "" : " (ATM SetPower not found: not stepped)"));

                    // Step 3: put the hoe away and take it out again.
                    p.UnequipItem(hoe, false);
                    // These frames pass with the hoe out of the hand before it is equipped again.
                    for (int i = 0; i < 4; i++)
                    {
                        yield return null;
                    }
                    equipped = false;
                    step = TerrainTestKit.Equip(p, hoe, delegate (bool ok) { equipped = ok; });
                    while (step.MoveNext())
                    {
                        yield return step.Current;
                    }
                    Hud.HidePieceSelection();
                    // Re-equipping does not necessarily bring Level back as the selection, so it
                    // is set directly when equipping worked.
                    if (equipped && (p.GetSelectedPiece() == null
                                     || p.GetSelectedPiece().gameObject.name != LevelName))
                    {
                        p.SetSelectedPiece(pLevel);
                    }
                    for (int i = 0; i < 4; i++)
                    {
                        yield return null;
                    }
                    effectDefault = AtmClient.EffectiveRadius(opLevel);
                    sharpnessDefault = opLevel.m_settings.m_smoothPower;
                    // This check also requires a successful re-equip, so a failed Equip cannot
                    // pass on stale radius values.
                    check("brushmemory " + phrase + ": hoe put away and taken out -> "
                        + (rememberOn ? "Level at Max Radius" : "Level at default"),
                        equipped && Mathf.Abs(effectDefault - expectedRadius) < 0.01f,
                        "re-equipped " + equipped + ", radius " + R(effectDefault) + ", expected " + R(expectedRadius));
                    check("brushmemory " + phrase + ": Level sharpness kept after putting the hoe away",
                        !smoothBefore || (equipped && Mathf.Abs(sharpnessDefault - sharpnessMax) < 0.01f),
                        "smooth power " + R(sharpnessMax) + " -> " + R(sharpnessDefault));

                    // Step 4: the sharpness file: neither read nor written while the session switch
                    // is on, written otherwise.
                    int readDelta = ZalneNexTerrain.Player_Update_HoeSharpness.FileReads - reads;
                    // Deltas against the counters taken at the start of the pass show only this
                    // pass's file traffic.
                    int writeDelta = ZalneNexTerrain.Player_Update_HoeSharpness.FileWrites - writes;
                    DateTime stampedAfter = Stamp(sharpnessPath);
                    string verdict = "file reads " + readDelta + ", writes " + writeDelta
                        + ", last write " + (stamped == stampedAfter ? "unchanged" : "changed");
                    // The on pass is strict: no reads, no writes and an unchanged timestamp.
                    if (rememberOn)
                    {
                        check("brushmemory " + phrase + ": sharpness file neither read nor written (session only)",
                            readDelta == 0 && writeDelta == 0 && stampedAfter == stamped, verdict);
                    }
                    else
                    {
                        // A write is required only when sharpness was actually stepped.
                        check("brushmemory " + phrase + ": sharpness saved to the file (the 3.3.6 persistent way)",
                            !smoothBefore || writeDelta > 0, verdict);
                    }

                    // Put the sharpness step back.
                    if (smoothBefore)
                    {
                        // Stepping by the opposite amount brings smooth power back to
                        // sharpnessBase, which the finally block compares against.
                        setPower.Invoke(null, new object[] { p, -sharpnessUp });
                        for (int i = 0; i < 4; i++)
                        {
                            yield return null;
                        }
                    }
                }
            }
            finally
            {
                // Every global back, whatever happened: the switches, the memory, ATM's scroll
                // state, the sharpness file, the hoe (out of the hand) and the god mode.
                TerrainClient.RememberBrush.Value = rememberBefore;
                SessionSwitch(sessionBefore, true);
                // Saved is cleared first so entries added by the probe do not survive the rebuild.
                Saved.Clear();
                foreach (KeyValuePair<string, float> kv in memoryBefore)
                {
                    Saved[kv.Key] = kv.Value;
                }
                // These reset values match the defaults Restore writes; an exception is swallowed
                // so the remaining cleanup still runs.
                try
                {
                    if (AtmClient.RadiusReady)
                    {
                        AtmClient.RadInUse.SetValue(null, false);
                        AtmClient.RadOrig.SetValue(null, 0f);
                        AtmClient.RadMod.SetValue(null, 0f);
                        AtmClient.RadTotal.SetValue(null, 0f);
                        AtmClient.RadGhostScale.SetValue(null, Vector3.zero);
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    // The old bytes are written back only if the file existed and was copied; a
                    // file created by the off pass is only logged.
                    if (sharpnessExisted && sharpnessBefore != null)
                    {
                        File.WriteAllBytes(sharpnessPath, sharpnessBefore);
                    }
                    else if (!sharpnessExisted && File.Exists(sharpnessPath))
                    {
                        log("brushmemory: the OFF run created " + sharpnessPath
                            + " (left on disk; ignored while " + SessionKey + " is on)");
                    }
                }
                catch (Exception e)
                {
                    check("brushmemory: sharpness file put back", false, e.Message);
                }
                // This is reported only when the base power was known and still differs by more
                // than 0.01.
                if (opLevel != null && opLevel.m_settings != null && sharpnessBase >= 0f
                    && Mathf.Abs(opLevel.m_settings.m_smoothPower - sharpnessBase) > 0.01f)
                {
                    check("brushmemory: Level sharpness put back", false,
                        "smooth power " + R(opLevel.m_settings.m_smoothPower) + ", was " + R(sharpnessBase));
                }
                // Remove receives check so it can report its own failure under the same label.
                TerrainTestKit.Remove(p, hoe, check, "brushmemory");
                try
                {
                    // An exception here is swallowed because this is the last cleanup step.
                    p.SetGodMode(godBefore);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
