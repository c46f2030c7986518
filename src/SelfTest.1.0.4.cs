/*
 * Runs a one-time in-game self-test once a trigger file is found in the BepInEx config folder.
 * Poll checks at most every 2 s and starts Wrap as a coroutine on its host after the local player,
 * camera, HUD and scene have been ready for StartDelay seconds. Wrap steps Run by hand, so it can
 * turn an exception into a FAIL, enforce the Limit time budget and always rename the trigger file.
 * Run snapshots every switch and server balance flag, checks that the patches are registered, then
 * runs each feature step in order, resetting switches and flags before each step. Check and Skip
 * log and count every result, and the finally blocks of Run and of each step put back switches,
 * spawned objects, items and the static test hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using ZalneNexBalance;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // Runs only when this file exists next to the configs:
    //
    //   BepInEx/config/FenbeTec.autotest.txt
    //
    // The run starts 20 s after a local player is in the world (not teleporting),
    // switches every feature off and on, logs PASS/FAIL/SKIP lines and renames the
    // trigger file when it finishes, whatever the result. Every switch is put back
    // to its original value at the end.
    internal static class SelfTest
    {
        /// <summary>
        /// Real seconds the player must stay present and not teleporting before the run starts. Any
        /// interruption during this wait resets s_playerSince to -1, so the count starts again from
        /// zero.
        /// </summary>
        private const float StartDelay = 20f;
        /// <summary>
        /// Overall budget in real seconds, enforced by Wrap. The check runs only after Run yields,
        /// so one long wait inside a step can overrun it by up to that wait's length.
        /// </summary>
        private const float Limit = 300f;

        /// <summary>
        /// Set when the coroutine is launched and never cleared. The self-test therefore runs at
        /// most once per process, even if a new trigger file appears later.
        /// </summary>
        private static bool s_started;
        /// <summary>
        /// Unscaled time of the earliest next check. It throttles Poll whatever the game's time
        /// scale is.
        /// </summary>
        private static float s_nextCheck;
        /// <summary>
        /// Incremented only by Check and Skip and reported in Wrap's summary line. They are never
        /// reset, which matches the one-run-per-process rule.
        /// </summary>
        private static int s_pass, s_fail, s_skip;
        /// <summary>
        /// Unscaled time at which the player was first seen ready in the current unbroken stretch,
        /// or -1 while the player is not ready.
        /// </summary>
        private static float s_playerSince = -1f;

        /// <summary>
        /// Reflection handles to private game members that the steps read or write. AccessTools
        /// gives null for a missing member, and every use below tests for null before touching the
        /// handle.
        /// </summary>
        private static readonly FieldInfo F_distance = AccessTools.Field(typeof(GameCamera), "m_distance");
        private static readonly FieldInfo F_freeFly = AccessTools.Field(typeof(GameCamera), "m_freeFly");
        private static readonly FieldInfo F_desc = AccessTools.Field(typeof(Hud), "m_pieceDescription");
        /// <summary>
        /// Resolved by its single Piece parameter. PieceStats invokes it on Hud.instance with the
        /// wood wall prefab's Piece, and finally once with null.
        /// </summary>
        private static readonly MethodInfo M_setupPieceInfo = AccessTools.Method(typeof(Hud), "SetupPieceInfo", new Type[] { typeof(Piece) });
        private static readonly FieldInfo F_ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo F_rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");

        private static string ScriptPath
        {
            // Only the file's existence matters; its content is never read. Wrap renames it to a
            // .done name when the run ends.
            get { return Path.Combine(Paths.ConfigPath, "FenbeTec.autotest.txt"); }
        }

        // The run starts only once the local player is in the world and not
        // teleporting. The trigger file is tested every 2 s.
        internal static void Poll(MonoBehaviour host)
        {
            // Returns at once if the run has started or the 2 s gate has not passed. Unscaled time
            // keeps the gate running when the time scale is changed or zero.
            if (s_started || Time.unscaledTime < s_nextCheck) return;
            // The next check is reserved before any other work, so an exception further down still
            // limits polling to once every 2 s.
            s_nextCheck = Time.unscaledTime + 2f;
            try
            {
                // With no trigger file, s_playerSince keeps its value; only a player who is not
                // ready resets it.
                if (!File.Exists(ScriptPath)) return;
                Player player = Player.m_localPlayer;
                // Later steps use all four singletons. If any is missing, or the player is
                // teleporting, the StartDelay wait restarts from zero.
                if (player == null || player.IsTeleporting() || GameCamera.instance == null
                    || Hud.instance == null || ZNetScene.instance == null)
                {
                    s_playerSince = -1f;
                    return;
                }
                // On the first ready poll after a break, the time is recorded and the countdown is
                // logged once.
                if (s_playerSince < 0f)
                {
                    s_playerSince = Time.unscaledTime;
                    Log("player in the world - self-test starts in " + StartDelay.ToString("0", CultureInfo.InvariantCulture) + " s");
                }
                // Example: the player is first ready at 100 s unscaled and polls follow at 102,
                // 104 and so on. The run starts at the first poll at or after 120 s, so the real
                // delay is between 20 and about 22 s.
                if (Time.unscaledTime - s_playerSince < StartDelay) return;
                // Set before StartCoroutine, so a throw from the launch cannot cause a second
                // launch on a later poll.
                s_started = true;
                // The coroutine belongs to the host behaviour, so Unity stops it if the host's
                // object is destroyed or deactivated.
                host.StartCoroutine(Wrap());
            }
            catch (Exception ex) { Quiet.Once("SelfTest: poll", ex); }
        }

        /// <summary>
        /// Every self-test line goes to the plugin logger at warning level with the [FenbeTec]
        /// prefix.
        /// </summary>
        private static void Log(string m) { ClientTweaksPlugin.Log.LogWarning("[FenbeTec] " + m); }

        /// <summary>
        /// Counts one result as pass or fail, logs it with its name and detail text, and returns ok
        /// unchanged.
        /// </summary>
        private static bool Check(string name, bool ok, string detail)
        {
            if (ok) s_pass++; else s_fail++;
            Log((ok ? "PASS " : "FAIL ") + name + ": " + detail);
            return ok;
        }

        /// <summary>
        /// Skips are counted apart from passes and fails, so a skipped feature never adds to the
        /// FAIL total.
        /// </summary>
        private static void Skip(string name, string why) { s_skip++; Log("SKIP " + name + ": " + why); }

        /// <summary>
        /// Real-time waits ignore the game's time scale. N formats with the invariant culture, so
        /// numbers in the log look the same under any system locale.
        /// </summary>
        private static WaitForSecondsRealtime Rt(float s) { return new WaitForSecondsRealtime(s); }
        private static string N(float f, string fmt) { return f.ToString(fmt, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Snapshot of the server Balance switches that the steps overwrite. For keeps the exact
        /// Balance instance that was read, so RestoreServer writes back into that same object.
        /// </summary>
        private sealed class ServerFlags
        {
            internal bool AutoRepair, BuildingHealth, BuildSearch, PassengerZoom, ClockHad;
            /// <summary>
            /// Raw value of the [clock] enabled entry. It is meaningful only when ClockHad is true,
            /// because a missing entry and a present value are restored differently.
            /// </summary>
            internal string Clock;
            internal Balance For;
        }

        /// <summary>
        /// Drives Run by hand instead of yielding it directly. An exception inside Run becomes one
        /// FAIL line, the time limit can cut Run short, and the trigger file is renamed however Run
        /// ended.
        /// </summary>
        private static IEnumerator Wrap()
        {
            // Measured with realtimeSinceStartup, which ignores pause and time scale, like the Rt
            // waits.
            float start = Time.realtimeSinceStartup;
            Log("selftest start (ZalneNex Client Tweaks 1.0.4, limit " + N(Limit, "0") + " s); switches now: " + Features.Describe());
            IEnumerator inner = Run();
            // Each pass advances Run by one step and hands its yielded instruction to Unity. Run's
            // null and real-time waits therefore behave as if Run were the coroutine itself.
            while (inner != null)
            {
                bool more;
                // C# does not allow yield return inside a try that has a catch, so only MoveNext
                // is wrapped and the yield stays outside the try.
                try { more = inner.MoveNext(); }
                catch (Exception ex) { Check("selftest", false, "exception: " + ex.GetType().Name + ": " + ex.Message); more = false; }
                if (!more) break;
                // Example: a MoveNext that returns at 299 s passes this check and yields a 1.5 s
                // wait. The next MoveNext returns at about 300.5 s, this test trips and a timeout
                // FAIL is logged.
                if (Time.realtimeSinceStartup - start > Limit)
                {
                    Check("selftest", false, "timed out after " + N(Limit, "0") + " s");
                    // Disposing the iterator runs the finally blocks of Run and of the step it is
                    // suspended in. Those blocks restore switches, flags and spawned objects, and
                    // any throw from them is swallowed so the rename still happens.
                    if (inner is IDisposable) { try { ((IDisposable)inner).Dispose(); } catch (Exception) { } }
                    break;
                }
                // Forwarded unchanged: null waits one frame, and WaitForSecondsRealtime waits that
                // many real seconds.
                yield return inner.Current;
            }
            // The switches are described again here, so the log shows whether Run's restore
            // returned them to their starting values.
            Log("selftest done, " + s_fail + " FAIL, " + s_pass + " PASS, " + s_skip + " SKIP (" + N(Time.realtimeSinceStartup - start, "0") + " s); switches back to: " + Features.Describe());
            try
            {
                // After the rename, a later session finds no trigger file and does not run the
                // test again.
                string dest = Path.ChangeExtension(ScriptPath, ".done");
                // If a .done file already exists, a local-time timestamp suffix is added so the
                // earlier result file is kept.
                if (File.Exists(dest)) dest = Path.ChangeExtension(ScriptPath, ".done-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
                // A failed rename is only logged, never counted as a FAIL.
                File.Move(ScriptPath, dest);
                Log("renamed the trigger file to " + Path.GetFileName(dest));
            }
            catch (Exception ex) { Log("could not rename the trigger file: " + ex.Message); }
        }

        /// <summary>
        /// All boolean switches the test touches, the master switch Features.All included. Run
        /// snapshots and restores exactly this list, and Switches drives every entry except All
        /// from it, so a switch added here comes under both.
        /// </summary>
        private static ConfigEntry<bool>[] Entries()
        {
            return new ConfigEntry<bool>[]
            {
                Features.All, Features.Sundial, Features.BuildingHealth, Features.PieceStats, Features.PassengerZoom,
                Features.BuildSearchByMod, Features.AutoRepair, Features.BuildGrid, Features.RepairKey,
                Features.VanillaSleepScreen, Features.VanillaDeathScreen, Features.VanillaTeleportScreen, Features.GizmoCycle,
            };
        }

        // every switch on except 'off', and the master switch as given
        private static void Switches(ConfigEntry<bool> off, bool master)
        {
            // off == null turns every feature on. Example: Switches(Features.Sundial, true) sets
            // Sundial false, every other feature true and master true.
            foreach (ConfigEntry<bool> e in Entries())
            {
                // The master switch is skipped in the loop and set once below, so the per-feature
                // rule cannot overwrite it.
                if (e == Features.All) continue;
                e.Value = e != off;
            }
            Features.All.Value = master;
        }

        /// <summary>
        /// Captures Balance.Current together with its four feature flags and the [clock] enabled
        /// entry. Run calls it once, before any step changes anything.
        /// </summary>
        private static ServerFlags SaveServer()
        {
            Balance b = Balance.Current;
            ServerFlags f = new ServerFlags();
            f.For = b;
            f.AutoRepair = b.AutoRepair;
            f.BuildingHealth = b.BuildingHealth;
            f.BuildSearch = b.BuildSearchByMod;
            f.PassengerZoom = b.ShipPassengerZoom;
            Dictionary<string, string> clock;
            // ClockHad is true only when both the clock section and its enabled key exist, and
            // then the out parameter fills f.Clock. If the section is missing, f.Clock stays null.
            f.ClockHad = b.Extra.TryGetValue("clock", out clock) && clock.TryGetValue("enabled", out f.Clock);
            return f;
        }

        /// <summary>
        /// Writes or removes the enabled key of the clock section, creating that section's
        /// dictionary when absent. v == null removes only the key; the section dictionary itself
        /// stays.
        /// </summary>
        private static void SetClock(Balance b, string v)
        {
            Dictionary<string, string> clock;
            if (!b.Extra.TryGetValue("clock", out clock))
            {
                clock = new Dictionary<string, string>();
                b.Extra["clock"] = clock;
            }
            if (v == null)
            {
                clock.Remove("enabled");
                return;
            }
            clock["enabled"] = v;
        }

        /// <summary>
        /// Writes the snapshot back into the Balance instance it was taken from. A null snapshot,
        /// or one with no Balance, is ignored. Run calls this before every step and again in its
        /// finally.
        /// </summary>
        private static void RestoreServer(ServerFlags f)
        {
            if (f == null || f.For == null) return;
            Balance b = f.For;
            b.AutoRepair = f.AutoRepair;
            b.BuildingHealth = f.BuildingHealth;
            b.BuildSearchByMod = f.BuildSearch;
            b.ShipPassengerZoom = f.PassengerZoom;
            // When ClockHad is false the key is removed, so an entry that was missing is restored
            // as missing rather than as "true".
            SetClock(b, f.ClockHad ? f.Clock : null);
        }

        /// <summary>
        /// Saves all state, checks patch registration, then runs each step coroutine in turn. Its
        /// finally restores everything, including when Wrap disposes it on timeout.
        /// </summary>
        private static IEnumerator Run()
        {
            Player p = Player.m_localPlayer;
            // This yield break sits before the try: nothing has changed yet, so there is nothing
            // to restore.
            if (p == null) { Check("selftest", false, "no local player"); yield break; }

            // Everything to switch on and off, and every original switch value for the
            // restore at the end.
            Dictionary<ConfigEntry<bool>, bool> originals = new Dictionary<ConfigEntry<bool>, bool>();
            // Values are read before any step changes them, keyed by the ConfigEntry object
            // itself.
            foreach (ConfigEntry<bool> e in Entries()) originals[e] = e.Value;
            ServerFlags server = SaveServer();
            // GridState.Enabled is runtime state outside the config entries, so it is saved
            // separately.
            bool wasActive = GridState.Enabled;
            // Counts as "was on" only when GizmoCycle is both Active and has the gizmo patched.
            // State and Lock go back through RestoreTo at the end.
            bool carturWasOn = GizmoCycle.Active && GizmoCycle.IsGizmoPatched();
            int carturState = GizmoCycle.State, carturLock = GizmoCycle.Lock;
            // GizmoStartEnabled may be unbound. It then counts as false, and the finally never
            // writes to it.
            bool gizmoStartWasEnabled = Features.GizmoStartEnabled != null && Features.GizmoStartEnabled.Value;

            try
            {
                // the load worked: every patch of this build is attached
                string[] patches =
                {
                    "Player_Update_Clock", "BuildingHealthHud", "Hud_SetupPieceInfo_Stats", "GameCamera_UpdateCamera_PassengerZoom",
                    "BuildUiPieceButton_Setup_ModTerm", "CraftingStation_Interact_Repair", "Player_UpdatePlacementGhost_Grid", "Player_PieceRayTest_Grid",
                };
                foreach (string n in patches)
                {
                    // && binds tighter than ||. The test reads: BuildingHealthHud with the old mod
                    // present or killed, or any _Grid patch while the grid is killed. Such patches
                    // log a SKIP instead of a FAIL.
                    bool killed = n == "BuildingHealthHud" && (BuildingHealthHud.OldModPresent || Features.KilledBuildingHealth) || (n.EndsWith("_Grid", StringComparison.Ordinal) && Features.KilledGrid);
                    if (killed) Skip("patch " + n, "not registered on purpose (old Building Health Display installed, or killed in ZalneNexTweaks.disable.txt)");
                    else Check("patch " + n, ClientTweaksPlugin.Registered.Contains(n), "attached: " + string.Join(", ", ClientTweaksPlugin.Registered.ToArray()));
                }

                // Creating these iterators runs none of their code. Each body starts only at its
                // first MoveNext below, after the reset, so the order of this list is the run
                // order.
                IEnumerator[] parts =
                {
                    Sundial(p, server), BuildingHealth(p, server), PieceStats(server), PassengerZoom(p, server), BuildSearch(server),
                    AutoRepair(p, server), Grid(p), GridCam(p), RepairKeyTest(p), ScreensTest(), GizmoTest(p),
                };
                foreach (IEnumerator part in parts)
                {
                    // every step starts with all switches and the server flags as they were
                    Switches(null, true);
                    // Server flags go back to the snapshot, because the previous step may have
                    // changed them in a case before the last.
                    RestoreServer(server);
                    // a step still suspended when Run is disposed (the time limit) is disposed too,
                    // so its own finally puts back what it changed
                    try
                    {
                        // Same pattern as Wrap: MoveNext alone sits in a try/catch, so a failing
                        // step logs one FAIL with its stack trace and the loop goes on to the next
                        // step. The yield sits in a try that has only a finally, which C# allows.
                        while (true)
                        {
                            bool more;
                            // a step that throws must not take the rest with it
                            try { more = part.MoveNext(); }
                            catch (Exception ex) { Check("selftest part", false, "exception: " + ex.GetType().Name + ": " + ex.Message + " " + ex.StackTrace); more = false; }
                            if (!more) break;
                            yield return part.Current;
                        }
                    }
                    finally { if (part is IDisposable) ((IDisposable)part).Dispose(); }
                }
            }
            finally
            {
                // put the switches and process-wide test flags back exactly as they were
                RestoreServer(server);
                // Switches go back before the GridState line, so the Features.On check there sees
                // the original BuildGrid and master values.
                foreach (KeyValuePair<ConfigEntry<bool>, bool> kv in originals) kv.Key.Value = kv.Value;
                // The grid is switched back on only if it was on before the run and Features.On
                // reports BuildGrid enabled after the restore.
                GridState.Enabled = wasActive && Features.On(Features.BuildGrid);
                BuildingHealthHud.TestPiece = null;
                GameCamera_UpdateCamera_PassengerZoom.TestPassenger = false;
                // Makes the clock patch re-evaluate at once against the restored switches and
                // server flag, as Sundial does after each change.
                Player_Update_Clock.CheckNow();
                VanillaScreens.TestForce = 0;
                if (Features.GizmoStartEnabled != null) Features.GizmoStartEnabled.Value = gizmoStartWasEnabled;
                // RestoreTo comes last and is guarded, so a throw from it cannot skip any other
                // restore step.
                try { GizmoCycle.RestoreTo(carturWasOn, carturState, carturLock); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Five cases on the clock status effect. Case 1 turns the Sundial switch off, case 2 the
        /// master switch, and case 3 sets the server clock enabled value to "false". Only cases 0
        /// and 4 expect the effect on the player.
        /// </summary>
        private static IEnumerator Sundial(Player p, ServerFlags server)
        {
            // The game's stable string hash, which is the key HaveStatusEffect looks up.
            int hash = "SE_ZalneNexClock".GetStableHashCode();
            string[] names = { "on", "Sundial off", "master off", "server [clock] enabled = false", "on again" };
            for (int i = 0; i < names.Length; i++)
            {
                // Example: i = 2 gives every feature on and master off; i = 1 gives Sundial off
                // and master on.
                Switches(i == 1 ? Features.Sundial : null, i != 2);
                // Every case except 3 writes "true", even when the original had no entry.
                // RestoreServer before the next step puts the original back.
                SetClock(server.For, i == 3 ? "false" : "true");
                // Makes the clock patch decide now instead of at its next timed check; the
                // half-second wait then lets the effect appear or go.
                Player_Update_Clock.CheckNow();
                yield return Rt(0.5f);
                // A missing status-effect manager counts as not having the effect.
                bool have = p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(hash);
                bool want = i == 0 || i == 4;
                Check("sundial " + names[i], have == want, "SE_ZalneNexClock on the player: " + have + " (want " + want + ")");
            }
        }

        /// <summary>
        /// Spawns a wood wall 4 m ahead on the ground, points the BuildingHealthHud.TestPiece hook
        /// at it, and checks the HUD's health line in five cases. The patch, the master switch and
        /// the server flag must all allow it.
        /// </summary>
        private static IEnumerator BuildingHealth(Player p, ServerFlags server)
        {
            // When the patch is not registered, the patch check in Run has already logged why.
            // This step only skips.
            if (!ClientTweaksPlugin.Registered.Contains("BuildingHealthHud"))
            {
                Skip("buildinghealth", "the patch is not registered (see above)");
                yield break;
            }
            Vector3 pos = p.transform.position + Fwd(p) * 4f;
            // Ground clamps to water level, so over water the wall spawns at the surface.
            pos.y = Ground(pos.x, pos.z);
            // SpawnAt logs a missing prefab itself and returns null.
            GameObject wall = SpawnAt("woodwall", pos);
            if (wall == null) { Check("buildinghealth", false, "could not spawn a wood_wall"); yield break; }
            // The try starts right after the spawn, so the finally always removes the wall and
            // clears the hook, even when Wrap disposes this step during a wait.
            try
            {
                Piece piece = wall.GetComponent<Piece>();
                // A short real-time wait after spawning, before the HUD hook is pointed at the
                // piece.
                yield return Rt(0.3f);
                BuildingHealthHud.TestPiece = piece;
                // The expected shape is digits/digits then a percentage in brackets, for example
                // "400/400 (100%)". Decimals or any extra text do not match.
                Regex shape = new Regex(@"^\d+/\d+ \(\d+%\)$");
                string[] names = { "on", "BuildingHealth off", "master off", "server [qol] building_health = false", "on again" };
                for (int i = 0; i < names.Length; i++)
                {
                    Switches(i == 1 ? Features.BuildingHealth : null, i != 2);
                    // The server flag is false only in case 3.
                    server.For.BuildingHealth = i != 3;
                    yield return Rt(0.4f);
                    string text = BuildingHealthHud.ShownHealthText();
                    bool want = i == 0 || i == 4;
                    // On cases need text matching the shape. Off cases need no health line at all,
                    // meaning ShownHealthText returns null.
                    Check("buildinghealth " + names[i], want ? text != null && shape.IsMatch(text) : text == null,
                        "health line " + (text == null ? "hidden" : "\"" + text + "\"") + " (want " + (want ? "shown as a/b (c%)" : "hidden") + ")");
                }
            }
            finally
            {
                BuildingHealthHud.TestPiece = null;
                Kill(wall);
            }
        }

        /// <summary>
        /// Invokes the private Hud.SetupPieceInfo with the wood wall prefab's Piece and reads the
        /// description text by reflection. The stats line is detected by the marker string
        /// "#8fd16a". There are four cases and no server-flag case.
        /// </summary>
        private static IEnumerator PieceStats(ServerFlags server)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("woodwall");
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // A missing prefab or a missing reflected member is a FAIL, not a SKIP.
            if (piece == null || M_setupPieceInfo == null || F_desc == null)
            {
                Check("piecestats", false, "no wood_wall prefab / Hud.SetupPieceInfo / m_pieceDescription");
                yield break;
            }
            string[] names = { "on", "PieceStats off", "master off", "on again" };
            for (int i = 0; i < names.Length; i++)
            {
                Switches(i == 1 ? Features.PieceStats : null, i != 2);
                string text = null;
                try
                {
                    M_setupPieceInfo.Invoke(Hud.instance, new object[] { piece });
                    object desc = F_desc.GetValue(Hud.instance);
                    // The description component's type is not referenced here, so its text
                    // property is looked up on the runtime type.
                    PropertyInfo prop = desc != null ? desc.GetType().GetProperty("text") : null;
                    text = prop != null ? prop.GetValue(desc, null) as string : null;
                }
                catch (Exception ex) { text = "(error " + ex.Message + ")"; }
                bool has = text != null && text.Contains("#8fd16a");
                bool want = i == 0 || i == 3;
                Check("piecestats " + names[i], has == want,
                    "description " + (text == null ? "null" : "\"" + text.Replace("\n", " | ") + "\"") + " (want the stats line " + (want ? "present" : "absent") + ")");
                // One frame passes between cases.
                yield return null;
            }
            // A final call with a null piece; any exception from it is ignored.
            try { M_setupPieceInfo.Invoke(Hud.instance, new object[] { null }); }
            catch (Exception) { }
        }

        /// <summary>
        /// Forces passenger mode through a test hook and sets the camera distance to 1000 before
        /// each case. It then reads back what the camera update limited it to: the boat maximum
        /// when the feature applies, the normal maximum otherwise.
        /// </summary>
        private static IEnumerator PassengerZoom(Player p, ServerFlags server)
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null || F_distance == null) { Check("passengerzoom", false, "no GameCamera / m_distance"); yield break; }
            // Original camera values saved here are written back in the finally.
            float maxDistance = cam.m_maxDistance;
            float maxBoat = cam.m_maxDistanceBoat;
            float distance = (float)F_distance.GetValue(cam);
            bool freeFly = F_freeFly != null && (bool)F_freeFly.GetValue(cam);
            // The right-hand item is remembered only in place mode. That tool is unequipped for
            // the test and equipped again in the finally.
            ItemDrop.ItemData tool = p.InPlaceMode() && F_rightItem != null ? F_rightItem.GetValue(p) as ItemDrop.ItemData : null;
            try
            {
                // Free fly, a build tool in hand and an open inventory are set aside before
                // measuring. Free fly and the tool are put back in the finally.
                if (freeFly) cam.ToggleFreeFly();
                if (tool != null) p.UnequipItem(tool, false);
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                // When the two maxima are within 0.5 m, the boat maximum is raised 4 m above the
                // normal one so the two outcomes can be told apart. Example: both 6 gives a boat
                // limit of 10 and a normal limit of 6.
                if (Mathf.Abs(cam.m_maxDistanceBoat - cam.m_maxDistance) < 0.5f) cam.m_maxDistanceBoat = cam.m_maxDistance + 4f;
                float boat = cam.m_maxDistanceBoat;
                GameCamera_UpdateCamera_PassengerZoom.TestPassenger = true;
                string[] names = { "on", "PassengerZoom off", "master off", "server [ships] passenger_zoom = false", "on again" };
                for (int i = 0; i < names.Length; i++)
                {
                    Switches(i == 1 ? Features.PassengerZoom : null, i != 2);
                    server.For.ShipPassengerZoom = i != 3;
                    // 1000 is above either limit, so the value read back is whichever limit the
                    // camera update applied.
                    F_distance.SetValue(cam, 1000f);
                    yield return Rt(0.4f);
                    float got = (float)F_distance.GetValue(cam);
                    bool on = i == 0 || i == 4;
                    // Off cases expect m_maxDistance read now, which the check also requires to be
                    // back at its saved value within 0.001 outside the camera update.
                    float want = on ? boat : cam.m_maxDistance;
                    // The distance must match the wanted limit within 0.01.
                    Check("passengerzoom " + names[i], Mathf.Abs(got - want) < 0.01f && Mathf.Abs(cam.m_maxDistance - maxDistance) < 0.001f,
                        "camera distance after a zoom-out to 1000: " + N(got, "0.00") + " (want " + N(want, "0.00") + "; m_maxDistanceBoat " + N(boat, "0.00")
                        + (Mathf.Abs(maxBoat - boat) > 0.001f ? " raised by the test from " + N(maxBoat, "0.00") : "")
                        + ", m_maxDistance " + N(maxDistance, "0.00") + " and back to " + N(cam.m_maxDistance, "0.00")
                        + " outside the camera update; last limit used " + N(GameCamera_UpdateCamera_PassengerZoom.LastLimit, "0.00") + ")");
                }
            }
            finally
            {
                GameCamera_UpdateCamera_PassengerZoom.TestPassenger = false;
                // The boat maximum and the distance are always restored. Free fly is toggled back
                // only if it was on and is now off. The tool is equipped again only if the player
                // is alive and still has it.
                cam.m_maxDistanceBoat = maxBoat;
                F_distance.SetValue(cam, distance);
                if (freeFly && F_freeFly != null && !(bool)F_freeFly.GetValue(cam)) cam.ToggleFreeFly();
                if (tool != null && Alive(p) && p.GetInventory().ContainsItem(tool)) p.EquipItem(tool, false);
            }
        }

        /// <summary>
        /// Calls the BuildUiPieceButton Setup postfix directly on a throwaway inactive button for
        /// the workbench prefab, then inspects the search terms it added.
        /// </summary>
        private static IEnumerator BuildSearch(ServerFlags server)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_workbench");
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null) { Check("buildsearch", false, "no piece_workbench prefab"); yield break; }
            // For information only: looks for a hammer piece with exactly one mod term and logs
            // it. Nothing here is counted, and errors are only logged.
            try
            {
                GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
                PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                string modded = null;
                if (table != null)
                {
                    foreach (GameObject go in table.m_pieces)
                    {
                        if (go == null) continue;
                        string[] found = ModSource.Terms(go.name);
                        if (found.Length == 1)
                        {
                            modded = go.name + " -> \"" + found[0] + "\"";
                            break;
                        }
                    }
                }
                Log("buildsearch: Jotunn ModQuery ready " + ModSource.Ready + "; a modded hammer piece: " + (modded ?? "none found"));
            }
            catch (Exception ex) { Log("buildsearch: could not look for a modded piece: " + ex.Message); }

            string[] names = { "on", "BuildSearchByMod off", "master off", "server [qol] build_search_by_mod = false", "on again" };
            for (int i = 0; i < names.Length; i++)
            {
                Switches(i == 1 ? Features.BuildSearchByMod : null, i != 2);
                server.For.BuildSearchByMod = i != 3;
                // The object is made inactive before AddComponent, so Unity does not call the new
                // component's Awake.
                GameObject holder = new GameObject("FenbeTec_selftest_button");
                holder.SetActive(false);
                try
                {
                    BuildUiPieceButton button = holder.AddComponent<BuildUiPieceButton>();
                    // Only the postfix runs, called by hand with the button and the piece; the
                    // game's own Setup is not run.
                    BuildUiPieceButton_Setup_ModTerm.Postfix(button, piece);
                    List<string> terms = button.LocalizedSearchTerms;
                    bool on = i == 0 || i == 4;
                    // On cases need both "valheim" and "vanilla" among the terms. Off cases need a
                    // non-null list with no terms at all.
                    bool has = terms != null && terms.Contains("valheim") && terms.Contains("vanilla");
                    Check("buildsearch " + names[i], on ? has : terms != null && terms.Count == 0,
                        "terms added for piece_workbench: [" + (terms != null ? string.Join(", ", terms.ToArray()) : "null") + "] (want " + (on ? "valheim, vanilla" : "none") + ")");
                }
                finally
                {
                    // Destroy takes effect at the end of the frame. The one-frame yield below lets
                    // that happen before the next case builds a new holder.
                    UnityEngine.Object.Destroy(holder);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Adds a flint axe and spawns a workbench 1.5 m ahead. For each case it halves the axe's
        /// durability, calls the station's Interact, and reads the durability and the patch's
        /// LastRepaired count.
        /// </summary>
        private static IEnumerator AutoRepair(Player p, ServerFlags server)
        {
            // AddItem returns null when the inventory cannot take the axe.
            ItemDrop.ItemData axe = p.GetInventory().AddItem("AxeFlint", 1, 1, 0, 0L, "", false, false);
            if (axe == null) { Check("autorepair", false, "could not add an AxeFlint (bag full?)"); yield break; }
            GameObject bench = null;
            // The try starts after the axe is added, so the finally removes it on every exit,
            // including the yield break below when the bench fails to spawn.
            try
            {
                Vector3 pos = p.transform.position + Fwd(p) * 1.5f;
                pos.y = Ground(pos.x, pos.z);
                bench = SpawnAt("piece_workbench", pos);
                CraftingStation station = bench != null ? bench.GetComponent<CraftingStation>() : null;
                if (station == null) { Check("autorepair", false, "could not spawn a workbench"); yield break; }
                yield return Rt(0.5f);
                // Maximum durability at the axe's own quality. Example: a maximum of 50 gives 25
                // before each Interact.
                float max = axe.GetMaxDurability(axe.m_quality);
                string[] names = { "on", "AutoRepair off", "master off", "server [qol] auto_repair = false", "on again" };
                for (int i = 0; i < names.Length; i++)
                {
                    Switches(i == 1 ? Features.AutoRepair : null, i != 2);
                    server.For.AutoRepair = i != 3;
                    axe.m_durability = max * 0.5f;
                    // -1 means "no repair ran". On cases need full durability and at least one
                    // repaired item. Off cases need the durability untouched and the marker still
                    // -1.
                    CraftingStation_Interact_Repair.LastRepaired = -1;
                    // The bench is set as the player's current crafting station before Interact.
                    p.SetCraftingStation(station);
                    station.Interact(p, false, false);
                    bool on = i == 0 || i == 4;
                    // "Full" means within 0.01 of the maximum.
                    bool full = Mathf.Abs(axe.m_durability - max) < 0.01f;
                    Check("autorepair " + names[i], on ? full && CraftingStation_Interact_Repair.LastRepaired >= 1 : !full && CraftingStation_Interact_Repair.LastRepaired == -1,
                        "AxeFlint durability " + N(axe.m_durability, "0.0") + " / " + N(max, "0.0") + " after using the workbench, items repaired "
                        + CraftingStation_Interact_Repair.LastRepaired + " (want " + (on ? "repaired" : "untouched, -1") + ")");
                    // Any inventory GUI left open by the interaction is closed before the next
                    // case.
                    if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                    yield return Rt(0.2f);
                }
            }
            finally
            {
                try
                {
                    // Station and axe are cleaned up only while the same local player is alive.
                    // Errors are ignored so the bench is still removed.
                    if (Alive(p))
                    {
                        p.SetCraftingStation(null);
                        p.GetInventory().RemoveItem(axe);
                    }
                }
                catch (Exception) { }
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                Kill(bench);
            }
        }

        /// <summary>
        /// Four cases on the build grid. Each case starts with everything on and the grid enabled,
        /// then turns off the switch under test while the grid is running.
        /// </summary>
        private static IEnumerator Grid(Player p)
        {
            if (!BuildGrid.Ready)
            {
                Skip("buildgrid", "the grid is not running (killed in ZalneNexTweaks.disable.txt or its settings failed)");
                yield break;
            }
            string path = BuildGrid.Settings != null ? BuildGrid.Settings.ConfigFilePath : "";
            // Checks the grid settings file by its file name and existence, and that a toggle key
            // entry is bound.
            Check("buildgrid settings file", Path.GetFileName(path) == "zalnenex.buildgrid.cfg" && File.Exists(path) && GridState.ToggleKey != null,
                path + " exists " + File.Exists(path) + ", toggle key " + (GridState.ToggleKey == null ? "unbound" : GridState.ToggleKey.Value.ToString()));
            string[] names = { "on", "BuildGrid off", "master off", "on again" };
            for (int i = 0; i < names.Length; i++)
            {
                Switches(null, true);
                GridState.Enabled = true;
                // 1.2 s for lines to be drawn before the switch under test is turned off, then 0.4
                // s for the change to take effect.
                yield return Rt(1.2f);
                if (i == 1) Features.BuildGrid.Value = false;
                if (i == 2) Features.All.Value = false;
                yield return Rt(0.4f);
                bool on = i == 0 || i == 3;
                // On cases (0 and 3) expect the grid still enabled with lines. Off cases expect
                // the grid itself turned off with no lines. The log halves the point count into
                // segments.
                Check("buildgrid " + names[i], on ? GridState.Enabled && GridLines.Count > 0 : !GridState.Enabled && GridLines.Count == 0,
                    "grid on " + GridState.Enabled + ", " + GridLines.Count / 2 + " line segments (want " + (on ? "on with lines" : "off, no lines") + ")");
            }
            // The grid is left off here; Run's finally decides its final state.
            GridState.Enabled = false;
        }

        /// <summary>
        /// Drives an external build camera through its Utils EnableBuildMode and DisableBuildMode
        /// by reflection. It checks that the grid centre stays on the player while that camera is
        /// off and moves to the camera's aim point while it is on.
        /// </summary>
        private static IEnumerator GridCam(Player p)
        {
            if (!BuildGrid.Ready) { Skip("gridcam", "the grid is not running"); yield break; }
            CarturCam.Active();
            if (!CarturCam.Loaded)
            {
                Skip("gridcam", "Cartur's Build Camera (com.jekkle.valheim.carturbuildcamera) is not loaded - " + CarturCam.How);
                yield break;
            }
            Type utils = CarturCam.UtilsType;
            Type plugin = CarturCam.PluginType;
            MethodInfo enable = utils != null ? AccessTools.Method(utils, "EnableBuildMode") : null;
            MethodInfo disable = utils != null ? AccessTools.Method(utils, "DisableBuildMode") : null;
            // The pitch and yaw fields are optional. Without them only the camera transform is
            // set.
            FieldInfo pitchField = plugin != null ? AccessTools.Field(plugin, "CameraPitch") : null;
            FieldInfo yawField = plugin != null ? AccessTools.Field(plugin, "CameraYaw") : null;
            if (enable == null || disable == null)
            {
                Check("gridcam", false, "Cartur is loaded but Utils.EnableBuildMode / DisableBuildMode are gone (the test switches the camera with them); the grid reads: " + CarturCam.How);
                yield break;
            }
            GameCamera cam = GameCamera.instance;
            // God mode, ghost mode and grid state are saved for the finally.
            bool wasGod = p.InGodMode();
            bool wasGhost = p.InGhostMode();
            bool gridWas = GridState.Enabled;
            GameObject bench = null;
            ItemDrop.ItemData hammer = null;
            bool addedHammer = false;
            // Cell size comes from LineSpacing, or 1 m when unbound. Any centre within one cell
            // horizontally counts as a match.
            float cell = GridState.LineSpacing != null ? GridState.LineSpacing.Value : 1f;
            try
            {
                // God and ghost mode stay on for the test and go back in the finally, only while
                // the player is alive.
                p.SetGodMode(true);
                p.SetGhostMode(true);
                if (F_freeFly != null && (bool)F_freeFly.GetValue(cam)) cam.ToggleFreeFly();
                // Uses the first hammer in the inventory, found by its shared name. One is added
                // only if none exists, and only an added hammer is removed afterwards.
                foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                {
                    if (item != null && item.m_shared != null && item.m_shared.m_name == "$item_hammer")
                    {
                        hammer = item;
                        break;
                    }
                }
                if (hammer == null)
                {
                    hammer = p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "", false, false);
                    addedHammer = hammer != null;
                }
                if (hammer == null) { Check("gridcam", false, "no hammer and none could be added (bag full?)"); yield break; }
                // Up to three equip attempts, 1 s each, stopping as soon as the hammer is
                // equipped.
                for (int tries = 0; tries < 3 && !p.IsItemEquiped(hammer); tries++)
                {
                    p.EquipItem(hammer, false);
                    yield return Rt(1f);
                }
                if (!p.IsItemEquiped(hammer)) { Check("gridcam", false, "could not equip the hammer"); yield break; }
                PieceTable table = hammer.m_shared.m_buildPieces;
                // Selects wood_floor if the hammer has it; otherwise the current selection stays.
                if (table != null && table.m_pieces != null)
                {
                    foreach (GameObject go in table.m_pieces)
                    {
                        if (go != null && go.name == "wood_floor")
                        {
                            p.SetSelectedPiece(go.GetComponent<Piece>());
                            break;
                        }
                    }
                }
                Vector3 fwd = Fwd(p);
                Vector3 benchPos = p.transform.position + fwd * 3f;
                // Raw ground height at this point, without the water-level clamp that Ground
                // applies.
                benchPos.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(benchPos) : benchPos.y;
                bench = SpawnAt("piece_workbench", benchPos);
                if (bench == null) { Check("gridcam", false, "could not spawn a workbench"); yield break; }
                GridState.Enabled = true;
                yield return Rt(1.5f);

                Vector3 player = p.transform.position;
                // Before: camera off, centre not taken from the camera, and within one cell of the
                // player horizontally.
                Check("gridcam before: camera off, grid on the player", !CarturCam.Active() && !GridCentre.LastOnCamera && HDist(GridCentre.Last, player) <= cell,
                    "Cartur camera on " + CarturCam.Active() + ", grid centre " + GridCentre.Last.ToString("F1") + " (" + GridCentre.Source + "), player " + player.ToString("F1")
                    + ", " + N(HDist(GridCentre.Last, player), "0.00") + " m apart (cell " + N(cell, "0.##") + " m)");
                // Static methods, invoked with no target and no arguments.
                enable.Invoke(null, null);
                yield return null;
                if (!CarturCam.Active())
                {
                    Check("gridcam", false, "Cartur's EnableBuildMode did not turn its camera on (workbench at " + benchPos.ToString("F0") + ", hammer in hand " + p.IsItemEquiped(hammer) + ")");
                    yield break;
                }

                Vector3 aim = Vector3.zero;
                Vector3 camPos = Vector3.zero;
                bool found = false;
                Transform view = cam.transform;
                // Tries up to four headings 90° apart, starting from the player's forward. The
                // camera sits 26 m out along the heading, 10 m above ground, looking outward with
                // 55° pitch. On flat ground the ray meets the ground about 10 / tan 55° ≈ 7 m
                // further out, roughly 33 m from the player.
                for (int turn = 0; turn < 4 && !found; turn++)
                {
                    Vector3 dir = Quaternion.Euler(0f, 90f * turn, 0f) * fwd;
                    camPos = p.transform.position + dir * 26f;
                    camPos.y = Ground(camPos.x, camPos.z) + 10f;
                    float yaw = Quaternion.LookRotation(dir).eulerAngles.y;
                    float pitch = 55f;
                    if (pitchField != null) pitchField.SetValue(null, pitch);
                    if (yawField != null) yawField.SetValue(null, yaw);
                    view.position = camPos;
                    // Yaw is applied first, then the pitch about the turned right axis.
                    view.rotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(pitch, 0f, 0f);
                    // 1.5 s for the camera mod and the grid to follow the new view.
                    yield return Rt(1.5f);
                    RaycastHit hit;
                    // A heading counts only if the ray hits the placement layers within 50 m and
                    // the hit lies at least 20 m horizontally from the player. Otherwise the next
                    // heading is tried.
                    if (Physics.Raycast(view.position, view.forward, out hit, 50f, GridCentre.PlaceMask(p)) && HDist(hit.point, p.transform.position) >= 20f)
                    {
                        aim = hit.point;
                        found = true;
                    }
                    else
                    {
                        Log("gridcam: heading " + N(90f * turn, "0") + " deg gave no aim point >= 20 m from the player - turning");
                    }
                }
                if (!found) { Check("gridcam", false, "no camera view with an aim point >= 20 m from the player on 4 headings"); yield break; }
                yield return Rt(1f);

                // The centre is read again after one more second; the ghost position is only
                // logged.
                Vector3 centre = GridCentre.Last;
                player = p.transform.position;
                GameObject ghost = F_ghost != null ? F_ghost.GetValue(p) as GameObject : null;
                Check("gridcam camera on: camera >= 20 m from the player", HDist(view.position, player) >= 20f,
                    "camera " + view.position.ToString("F1") + " (set " + camPos.ToString("F1") + "), player " + player.ToString("F1") + ", " + N(HDist(view.position, player), "0.0") + " m");
                Check("gridcam camera on: grid centre on the camera's aim point", CarturCam.Active() && GridCentre.LastOnCamera && HDist(centre, aim) <= cell,
                    "grid centre " + centre.ToString("F2") + " (" + GridCentre.Source + "), aim point " + aim.ToString("F2") + ", " + N(HDist(centre, aim), "0.00")
                    + " m apart (cell " + N(cell, "0.##") + " m); grid centre " + N(HDist(centre, player), "0.0") + " m from the player; "
                    + GridLines.Count / 2 + " line segments; ghost " + (ghost != null && ghost.activeInHierarchy ? ghost.transform.position.ToString("F1") : "none"));
                Check("gridcam camera on: lines drawn", GridLines.Count > 0, GridLines.Count / 2 + " line segments");
                // With the camera off again, the centre must come back to the player within one
                // cell.
                disable.Invoke(null, null);
                yield return Rt(1.5f);

                player = p.transform.position;
                centre = GridCentre.Last;
                Check("gridcam camera off again: grid back on the player", !CarturCam.Active() && !GridCentre.LastOnCamera && HDist(centre, player) <= cell,
                    "Cartur camera on " + CarturCam.Active() + ", grid centre " + centre.ToString("F2") + " (" + GridCentre.Source + "), player " + player.ToString("F2")
                    + ", " + N(HDist(centre, player), "0.00") + " m apart (cell " + N(cell, "0.##") + " m)");
            }
            finally
            {
                try
                {
                    // Turns the camera off on every exit, including early yield breaks and
                    // disposal.
                    if (CarturCam.Active() && disable != null) disable.Invoke(null, null);
                }
                catch (Exception) { }
                GridState.Enabled = gridWas;
                Kill(bench);
                try
                {
                    if (addedHammer && hammer != null && Alive(p))
                    {
                        if (p.IsItemEquiped(hammer)) p.UnequipItem(hammer, false);
                        p.GetInventory().RemoveItem(hammer);
                    }
                }
                catch (Exception) { }
                if (Alive(p))
                {
                    p.SetGodMode(wasGod);
                    p.SetGhostMode(wasGhost);
                }
            }
        }

        /// <summary>
        /// Equips a hammer, finds an ordinary piece and the repair piece, then checks four things:
        /// the key does nothing while switched off, it goes to repair and back while on, and it
        /// does nothing without a build tool.
        /// </summary>
        private static IEnumerator RepairKeyTest(Player p)
        {
            bool haveComponent = ClientTweaksPlugin.Instance != null && ClientTweaksPlugin.Instance.GetComponent<RepairKey>() != null;
            Check("repairkey component", haveComponent,
                "RepairKey on the plugin object " + haveComponent + "; key " + (Features.RepairKeyShortcut == null ? "unbound" : Features.RepairKeyShortcut.Value.ToString()));
            // The item in the right hand before the test; the finally equips it again.
            ItemDrop.ItemData held = F_rightItem != null ? F_rightItem.GetValue(p) as ItemDrop.ItemData : null;
            ItemDrop.ItemData hammer = null;
            bool addedHammer = false;
            PieceTable table = null;
            Piece.PieceCategory oldCat = default(Piece.PieceCategory);
            Vector2Int oldIdx = Vector2Int.zero;
            bool saved = false;
            try
            {
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                {
                    if (item != null && item.m_shared != null && item.m_shared.m_name == "$item_hammer")
                    {
                        hammer = item;
                        break;
                    }
                }
                if (hammer == null)
                {
                    hammer = p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "", false, false);
                    addedHammer = hammer != null;
                }
                // The yield break runs the finally, which removes an added hammer and re-equips
                // the held item.
                if (hammer == null) { Check("repairkey", false, "no hammer and none could be added (bag full?)"); yield break; }
                for (int tries = 0; tries < 3 && !p.IsItemEquiped(hammer); tries++)
                {
                    p.EquipItem(hammer, false);
                    yield return Rt(1f);
                }
                table = RepairKey.Table(p);
                if (table == null)
                {
                    Check("repairkey", false, "hammer in hand " + p.IsItemEquiped(hammer) + " but no build pieces (InPlaceMode " + p.InPlaceMode() + ")");
                    yield break;
                }
                // The table's original selection is saved. saved tells the finally whether it
                // still needs restoring.
                oldCat = table.GetSelectedCategory();
                oldIdx = table.GetSelectedIndex();
                saved = true;
                RepairKey.Forget(table);

                Piece.PieceCategory cat;
                Vector2Int idx;
                // The piece, its category and its slot are the baseline that every off case and
                // the "back" case compare against.
                Piece piece = OrdinaryPiece(table, out cat, out idx);
                if (piece == null) { Check("repairkey", false, "no ordinary (not repair / remove) piece on the hammer that this character can pick"); yield break; }
                Piece.PieceCategory repairCat;
                Vector2Int repairIdx;
                if (!RepairKey.FindRepair(table, out repairCat, out repairIdx))
                {
                    Check("repairkey", false, "the hammer has no piece with m_repairPiece (or named $piece_repair)");
                    yield break;
                }
                string pieceName = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
                Log("repairkey: ordinary piece " + piece.name + " (tab " + cat + ", slot " + idx + "), repair piece in tab " + repairCat + " slot " + repairIdx
                    + "; keyboard blocked now " + RepairKey.Blocked(p));

                string[] names = { "RepairKey off", "master off" };
                // Two off cases, per-feature switch and master. Each starts from the ordinary
                // piece; the key must go unhandled, the selection must stay and no message may
                // appear.
                for (int i = 0; i < names.Length; i++)
                {
                    Switches(i == 0 ? Features.RepairKey : null, i != 1);
                    RepairKey.Select(p, table, cat, idx);
                    yield return null;
                    RepairKey.LastMessage = null;
                    bool handled = RepairKey.OnKey(p);
                    yield return null;
                    Piece selected = table.GetSelectedPiece();
                    Check("repairkey " + names[i], !handled && selected == piece && table.GetSelectedCategory() == cat && table.GetSelectedIndex() == idx && RepairKey.LastMessage == null,
                        "key handled " + handled + ", selected " + (selected != null ? selected.name : "none") + " tab " + table.GetSelectedCategory() + " slot " + table.GetSelectedIndex()
                        + " (want unchanged: " + piece.name + " tab " + cat + " slot " + idx + "), message " + (RepairKey.LastMessage ?? "none"));
                }

                Switches(null, true);
                // All switches on and the ordinary piece selected again before the first real key
                // press.
                RepairKey.Select(p, table, cat, idx);
                RepairKey.Forget(table);
                yield return null;
                RepairKey.LastMessage = null;
                bool toRepair = RepairKey.OnKey(p);
                yield return null;
                Piece repairSelected = table.GetSelectedPiece();
                // The first press must select the repair piece, put the player in repair mode and
                // show the message "Repair".
                Check("repairkey on: key -> repair", toRepair && RepairKey.IsRepair(repairSelected) && p.InRepairMode() && RepairKey.LastMessage == "Repair",
                    "key handled " + toRepair + ", selected " + (repairSelected != null ? repairSelected.name + " (" + repairSelected.m_name + ", m_repairPiece " + repairSelected.m_repairPiece + ")" : "none")
                    + " tab " + table.GetSelectedCategory() + " slot " + table.GetSelectedIndex() + ", InRepairMode " + p.InRepairMode()
                    + ", message " + (RepairKey.LastMessage ?? "none") + " (want the repair piece, message Repair)");
                yield return Rt(0.2f);

                RepairKey.LastMessage = null;
                bool back = RepairKey.OnKey(p);
                yield return null;
                Piece backSelected = table.GetSelectedPiece();
                // The second press must return to the same piece, tab and slot, with the piece's
                // localized name as the message.
                Check("repairkey on: key again -> back", back && backSelected == piece && table.GetSelectedCategory() == cat && table.GetSelectedIndex() == idx && RepairKey.LastMessage == pieceName,
                    "key handled " + back + ", selected " + (backSelected != null ? backSelected.name : "none") + " tab " + table.GetSelectedCategory() + " slot " + table.GetSelectedIndex()
                    + ", message " + (RepairKey.LastMessage ?? "none") + " (want " + piece.name + " tab " + cat + " slot " + idx + ", message " + pieceName + ")");
                // The original selection is restored and saved is cleared before the unequip, so
                // the finally does not restore it a second time.
                RepairKey.Select(p, table, oldCat, oldIdx);
                RepairKey.Forget(table);
                saved = false;
                p.UnequipItem(hammer, false);
                yield return Rt(0.5f);

                RepairKey.LastMessage = null;
                bool noTool = RepairKey.OnKey(p);
                // Without a build tool, Table returns null and the key must go unhandled with no
                // message.
                Check("repairkey no build tool: nothing", !noTool && RepairKey.Table(p) == null && RepairKey.LastMessage == null,
                    "key handled " + noTool + ", build pieces in hand " + (RepairKey.Table(p) != null) + ", message " + (RepairKey.LastMessage ?? "none") + " (want not handled, no message)");
            }
            finally
            {
                try
                {
                    if (table != null)
                    {
                        RepairKey.Forget(table);
                        if (saved)
                        {
                            // Restores through RepairKey.Select while this table is still the one
                            // in hand; otherwise the category and index are set directly on the
                            // table.
                            if (Alive(p) && RepairKey.Table(p) == table) RepairKey.Select(p, table, oldCat, oldIdx);
                            else
                            {
                                table.SetCategory(oldCat);
                                table.SetSelected(oldIdx);
                            }
                        }
                    }
                }
                catch (Exception) { }
                try
                {
                    // Unequips the hammer unless it was the held item, removes it if it was added,
                    // equips it again if it was held, then equips the original held item if that
                    // is different and still owned.
                    if (Alive(p) && hammer != null)
                    {
                        if (hammer != held && p.IsItemEquiped(hammer)) p.UnequipItem(hammer, false);
                        if (addedHammer) p.GetInventory().RemoveItem(hammer);
                        else if (hammer == held && !p.IsItemEquiped(hammer)) p.EquipItem(hammer, false);
                        if (held != null && held != hammer && p.GetInventory().ContainsItem(held) && !p.IsItemEquiped(held)) p.EquipItem(held, false);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Not a coroutine. Feeds four config value sets into ArrowTurnCfg.TestValues and checks
        /// which features it reports, as four letters G, S, D, T, with '-' for a feature not
        /// reported.
        /// </summary>
        private static void ArrowTurnTest()
        {
            Dictionary<string, string> saved = ArrowTurnCfg.TestValues;
            try
            {
                // Each row holds a label, the toggle key, the sleep, death and teleport values,
                // and the expected letters. A null value leaves that key out. Example "-S-T": no
                // gizmo key, with sleep and teleport true.
                string[][] cases =
                {
                    new string[] { "Build Review (None, false x3)", "None", "false", "false", "false", "----" },
                    new string[] { "Arrow Turn defaults (RightAlt, true x3) - fail-first: the old all-or-nothing", "RightAlt", "true", "true", "true", "GSDT" },
                    new string[] { "mixed (None, sleep true, death false, teleport true)", "None", "true", "false", "true", "-S-T" },
                    new string[] { "unreadable (no keys)", null, null, null, null, "GSDT" },
                };
                foreach (string[] c in cases)
                {
                    Dictionary<string, string> values = new Dictionary<string, string>();
                    if (c[1] != null) values["Gizmo.ToggleKey"] = c[1];
                    if (c[2] != null) values["Intermission.VanillaSleepScreen"] = c[2];
                    if (c[3] != null) values["Intermission.VanillaDeathScreen"] = c[3];
                    if (c[4] != null) values["Intermission.VanillaTeleportScreen"] = c[4];
                    ArrowTurnCfg.TestValues = values;
                    // HasScreen modes 1, 2 and 3 stand for sleep, death and teleport.
                    string got = (ArrowTurnCfg.HasGizmo() ? "G" : "-") + (ArrowTurnCfg.HasScreen(1) ? "S" : "-") + (ArrowTurnCfg.HasScreen(2) ? "D" : "-") + (ArrowTurnCfg.HasScreen(3) ? "T" : "-");
                    // Mode 4, teleport home, must give the same answer as mode 3.
                    bool home = ArrowTurnCfg.HasScreen(4) == ArrowTurnCfg.HasScreen(3);
                    Check("arrowturn per feature: " + c[0], got == c[5] && home,
                        "stands aside for " + got + " (want " + c[5] + "; G gizmo, S sleep, D death, T teleport), teleport home follows teleport " + home);
                }
            }
            finally
            {
                // The earlier TestValues go back even if a case throws.
                ArrowTurnCfg.TestValues = saved;
            }
            Log("arrowturn: " + ArrowTurnCfg.Describe());
        }

        /// <summary>
        /// Runs only when Intermission is detected. Checks the patches, the Hud.Awake set-up and
        /// the moved picture, then forces each of four screen modes through four switch steps and
        /// checks what is hidden.
        /// </summary>
        private static IEnumerator ScreensTest()
        {
            if (!VanillaScreens.IntermissionPresent)
            {
                Skip("screens", "Intermission (redseiko.valheim.intermission) is not loaded - nothing is patched on purpose");
                yield break;
            }
            // The ArrowTurnCfg checks run before the skip test below, so they are logged even when
            // the rest is skipped.
            ArrowTurnTest();
            if (VanillaScreens.ArrowTurnPresent && ArrowTurnCfg.HasAllScreens())
            {
                Skip("screens", "ZalneNex Arrow Turn is loaded and its config does all three screens - they stand aside on purpose (" + ArrowTurnCfg.Describe() + ")");
                yield break;
            }
            Check("screens patches", ClientTweaksPlugin.Registered.Contains("Hud_Awake_VanillaScreens") && ClientTweaksPlugin.Registered.Contains("Hud_UpdateBlackScreen_VanillaScreens"),
                "attached: " + string.Join(", ", ClientTweaksPlugin.Registered.ToArray()));
            Check("screens Hud.Awake set-up", VanillaScreens.HaveOriginalTeleportPanel && VanillaScreens.HaveVanillaCopies,
                "vanilla Teleporting panel remembered " + VanillaScreens.HaveOriginalTeleportPanel + ", vanilla Loading-panel copies made " + VanillaScreens.HaveVanillaCopies
                + ", Intermission re-pointed m_teleportingProgress " + VanillaScreens.TeleportRepointed);
            string picture = VanillaScreens.PictureState();
            Check("screens Intermission moved the picture", picture == "drawing", "loading picture: " + picture + " (want drawing, moved out of the Loading panel)");

            // Modes 1 to 4 pair with the labels and switches by index. Both teleport modes use
            // VanillaTeleportScreen.
            int[] modes = { 1, 2, 3, 4 };
            string[] labels = { "sleep", "death", "teleport", "teleport home" };
            ConfigEntry<bool>[] entries = { Features.VanillaSleepScreen, Features.VanillaDeathScreen, Features.VanillaTeleportScreen, Features.VanillaTeleportScreen };
            try
            {
                for (int m = 0; m < modes.Length; m++)
                {
                    // aside means ArrowTurnCfg reports this screen as handled. Nothing may then be
                    // hidden in any step.
                    bool aside = ArrowTurnCfg.HasScreen(modes[m]);
                    bool teleport = modes[m] == 3 || modes[m] == 4;
                    // A hand-over of the vanilla panel is expected only in teleport modes, and
                    // only when Intermission re-pointed m_teleportingProgress.
                    bool handOver = teleport && VanillaScreens.TeleportRepointed;
                    // Steps: own switch off, master off, everything on, then the forced mode
                    // cleared with TestForce 0. Only step 2, when not aside, expects hiding.
                    string[] steps = { entries[m].Definition.Key + " off", "master off", "on", "reason gone" };
                    for (int s = 0; s < steps.Length; s++)
                    {
                        Switches(s == 0 ? entries[m] : null, s != 1);
                        VanillaScreens.TestForce = s == 3 ? 0 : modes[m];
                        yield return Rt(0.3f);
                        bool hide = s == 2 && !aside;
                        string state = VanillaScreens.PictureState();
                        // The hidden case needs hidden art, the picture state "hidden", the forced
                        // mode, the expected hand-over, and shown vanilla copies for mode 4. Every
                        // other case needs the picture drawing with nothing hidden, swapped or
                        // shown.
                        bool ok = hide
                            ? VanillaScreens.Hidden && VanillaScreens.HiddenCount > 0 && state == "hidden" && VanillaScreens.Mode == modes[m] && VanillaScreens.LastSwapped == handOver && (modes[m] != 4 || VanillaScreens.VanillaCopiesShown)
                            : !VanillaScreens.Hidden && state == "drawing" && !VanillaScreens.LastSwapped && !VanillaScreens.VanillaCopiesShown;
                        Check("screens " + labels[m] + " " + steps[s] + (aside ? " (Arrow Turn's config does it: stays aside)" : ""), ok,
                            "art hidden " + VanillaScreens.Hidden + " (" + VanillaScreens.HiddenCount + " graphics), picture " + state + ", mode " + VanillaScreens.Mode
                            + ", vanilla panel handed over " + VanillaScreens.LastSwapped + ", vanilla copies shown " + VanillaScreens.VanillaCopiesShown
                            + " (want " + (hide ? "hidden, mode " + modes[m] + (teleport ? ", hand-over " + handOver : "") + (modes[m] == 4 ? ", copies shown" : "") : "picture drawing, nothing hidden or handed over") + ")");
                    }
                }
            }
            finally
            {
                // The forced mode is cleared on every exit, disposal included.
                VanillaScreens.TestForce = 0;
            }
            yield return Rt(0.3f);
            // After one more wait, any art still hidden is restored.
            if (VanillaScreens.Hidden) VanillaScreens.Restore();
        }

        /// <summary>
        /// Runs only with Gizmo present and Arrow Turn absent. Checks the set-up, then the
        /// key-driven cycle OFF, TURN, TILT_X, TILT_Z, live switching off, and the start setting.
        /// </summary>
        private static IEnumerator GizmoTest(Player p)
        {
            if (!GizmoCycle.GizmoPresent)
            {
                Skip("gizmo", "Gizmo (bruce.valheim.comfymods.gizmo) is not loaded - nothing is patched on purpose");
                yield break;
            }
            if (GizmoCycle.ArrowTurnPresent)
            {
                Skip("gizmo", "ZalneNex Arrow Turn is loaded and its [Gizmo] ToggleKey is set - the cycle stands aside on purpose (" + ArrowTurnCfg.Describe() + ")");
                yield break;
            }
            // Kept so the finally can restore it after ApplyStart overwrites it.
            string startResult = GizmoCycle.StartResult;
            bool component = ClientTweaksPlugin.Instance != null && ClientTweaksPlugin.Instance.GetComponent<GizmoCycle>() != null;
            Check("gizmo usable", GizmoCycle.Active && component,
                "Gizmo layout known " + GizmoCycle.Active + ", key component " + component + ", key " + (Features.GizmoKey != null ? Features.GizmoKey.Value.ToString() : "unbound") + "; first frame: " + startResult);
            // The remaining checks need the Gizmo layout to be known, so the step ends here
            // without it.
            if (!GizmoCycle.Active) yield break;
            Check("gizmo axis-lock hook", ClientTweaksPlugin.Registered.Contains("GizmoPlayerPatch_GetRotationAxis_Lock") && GizmoCycle.AxisHooked,
                "registered " + ClientTweaksPlugin.Registered.Contains("GizmoPlayerPatch_GetRotationAxis_Lock") + ", Harmony owner on GetRotationAxis " + GizmoCycle.AxisHooked);
            Check("gizmo StartEnabled default false", Features.GizmoStartEnabled != null && !(bool)Features.GizmoStartEnabled.DefaultValue,
                "default " + (Features.GizmoStartEnabled != null ? Features.GizmoStartEnabled.DefaultValue.ToString() : "unbound")
                + ", this cfg " + (Features.GizmoStartEnabled == null ? "?" : Features.GizmoStartEnabled.Value.ToString()));
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            Log("gizmo: keyboard free for the key now " + GizmoCycle.CanTakeKey(p));
            Switches(null, true);
            // Starts from the normal state: patched, step 0, no lock.
            GizmoCycle.RestoreTo(true, 0, 0);
            yield return null;

            Vector3 baseAxis = GizmoCycle.AxisNow();
            Check("gizmo baseline: normal Gizmo", GizmoCycle.IsGizmoFullyPatched() && baseAxis == Vector3.up,
                "patched " + GizmoCycle.IsGizmoFullyPatched() + ", axis " + baseAxis + " (want patched, up - no X/Z key held)");

            // With the per-feature switch or the master switch off, a key press must change
            // nothing. Two frames let the switch change apply first.
            string[] offs = { "GizmoCycle off", "master off" };
            for (int i = 0; i < offs.Length; i++)
            {
                Switches(i == 0 ? Features.GizmoCycle : null, i != 1);
                yield return null;
                yield return null;
                GizmoCycle.LastMessage = null;
                bool handled = GizmoCycle.OnKey(p);
                Vector3 axis = GizmoCycle.AxisNow();
                Check("gizmo " + offs[i] + ": key does nothing", !handled && GizmoCycle.IsGizmoFullyPatched() && GizmoCycle.State == 0 && GizmoCycle.LastMessage == null && axis == Vector3.up,
                    "key handled " + handled + ", patched " + GizmoCycle.IsGizmoFullyPatched() + ", step " + StepName(GizmoCycle.State) + ", axis " + axis
                    + ", message " + (GizmoCycle.LastMessage ?? "none") + " (want unchanged normal Gizmo)");
            }
            Switches(null, true);
            yield return null;

            // Seven presses cycle 1, 2, 3, 4 and wrap back to 1. OFF must be unpatched with no
            // lock. TURN, TILT_X and TILT_Z must be patched, locked to their own step, with axis
            // up, right and forward.
            int[] steps = { 1, 2, 3, 4, 1, 2, 3 };
            for (int press = 0; press < steps.Length; press++)
            {
                GizmoCycle.LastMessage = null;
                bool pressed = GizmoCycle.OnKey(p);
                yield return null;
                int step = steps[press];
                bool patched = GizmoCycle.IsGizmoPatched();
                Vector3 got = patched ? GizmoCycle.AxisNow() : Vector3.zero;
                Vector3 want = step == 3 ? Vector3.right : step == 4 ? Vector3.forward : Vector3.up;
                bool ok = pressed && GizmoCycle.State == step && (step == 1 ? !patched && GizmoCycle.Lock == 0 : GizmoCycle.IsGizmoFullyPatched() && GizmoCycle.Lock == step && got == want);
                Check("gizmo on: press " + (press + 1) + " -> " + StepName(step), ok,
                    "key handled " + pressed + ", step " + StepName(GizmoCycle.State) + ", Gizmo patched " + patched + ", lock " + StepName(GizmoCycle.Lock)
                    + ", axis " + (patched ? got.ToString() : "-") + ", message " + (GizmoCycle.LastMessage ?? "none")
                    + " (want " + StepName(step) + (step == 1 ? ", unpatched" : ", patched, axis " + want) + ")");
            }

            // After press seven the cycle is at TILT_X. Turning the switch off live must give the
            // plain patched Gizmo with axis up.
            Features.GizmoCycle.Value = false;
            yield return null;
            yield return null;
            Vector3 offAxis = GizmoCycle.AxisNow();
            Check("gizmo GizmoCycle off live (from tilt): plain Gizmo", GizmoCycle.IsGizmoFullyPatched() && GizmoCycle.Lock == 0 && GizmoCycle.State == 0 && offAxis == Vector3.up,
                "patched " + GizmoCycle.IsGizmoFullyPatched() + ", lock " + StepName(GizmoCycle.Lock) + ", step " + StepName(GizmoCycle.State) + ", axis " + offAxis
                + " (want patched, no lock, axis up)");
            Switches(null, true);
            yield return null;
            yield return null;

            // One press from the normal state should reach OFF, which is unpatched. Turning the
            // master off live must then re-patch it.
            GizmoCycle.OnKey(p);
            yield return null;
            bool wasOff = !GizmoCycle.IsGizmoPatched();
            Features.All.Value = false;
            yield return null;
            yield return null;
            Check("gizmo master off live (from OFF): Gizmo back on", wasOff && GizmoCycle.IsGizmoFullyPatched() && GizmoCycle.State == 0,
                "was unpatched at OFF " + wasOff + ", patched now " + GizmoCycle.IsGizmoFullyPatched() + ", step " + StepName(GizmoCycle.State) + " (want re-patched, normal)");
            Switches(null, true);
            yield return null;

            // StartEnabled true must give the patched normal state 0, and false must give the
            // unpatched OFF step 1. The setting and StartResult are restored in the finally.
            bool startWas = Features.GizmoStartEnabled.Value;
            try
            {
                GizmoCycle.RestoreTo(true, 0, 0);
                Features.GizmoStartEnabled.Value = true;
                GizmoCycle.ApplyStart(true);
                bool on = GizmoCycle.IsGizmoFullyPatched() && GizmoCycle.State == 0;
                string onResult = GizmoCycle.StartResult;
                Features.GizmoStartEnabled.Value = false;
                GizmoCycle.ApplyStart(true);
                bool off = !GizmoCycle.IsGizmoPatched() && GizmoCycle.State == 1;
                Check("gizmo start step", on && off,
                    "StartEnabled true -> \"" + onResult + "\" (on " + on + "); false -> \"" + GizmoCycle.StartResult + "\" (off " + off + ")");
            }
            finally
            {
                Features.GizmoStartEnabled.Value = startWas;
                GizmoCycle.StartResult = startResult;
            }
        }

        /// <summary>
        /// Maps cycle step numbers to log names. 0 and any other unlisted value log as "normal".
        /// </summary>
        private static string StepName(int s)
        {
            switch (s)
            {
                case 4: return "TILT_Z";
                case 3: return "TILT_X";
                case 2: return "TURN";
                case 1: return "OFF";
            }
            return "normal";
        }

        // a piece that is neither repair nor remove, a wood wall first if there is one
        private static Piece OrdinaryPiece(PieceTable t, out Piece.PieceCategory cat, out Vector2Int idx)
        {
            // Categories to search: the currently selected one first, then the table's own list
            // without duplicates.
            List<Piece.PieceCategory> cats = new List<Piece.PieceCategory>();
            cats.Add(t.GetSelectedCategory());
            if (t.m_categories != null)
            {
                foreach (Piece.PieceCategory c in t.m_categories)
                {
                    if (!cats.Contains(c)) cats.Add(c);
                }
            }
            // Pass 0 accepts only a piece named woodwall. Pass 1 accepts the first ordinary piece
            // in category order.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Piece.PieceCategory c in cats)
                {
                    int count = t.GetAvailablePiecesInCategory(c);
                    for (int i = 0; i < count; i++)
                    {
                        // Turns the flat index into a grid slot 15 columns wide. Example: i = 17
                        // gives (2, 1).
                        Vector2Int at = new Vector2Int(i % 15, i / 15);
                        Piece piece = t.GetPiece(c, at);
                        if (piece == null || RepairKey.IsRepair(piece) || piece.m_removePiece) continue;
                        if (pass == 1 || piece.name == "woodwall")
                        {
                            cat = c;
                            idx = at;
                            return piece;
                        }
                    }
                }
            }
            // If nothing is found, the outputs are the selected category and slot zero, and the
            // result is null.
            cat = t.GetSelectedCategory();
            idx = Vector2Int.zero;
            return null;
        }

        /// <summary>
        /// Horizontal distance, ignoring height. Example: (0, 5, 0) to (3, 0, 4) gives 5.
        /// </summary>
        private static float HDist(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        private static bool Alive(Player p)
        {
            // True only while p is still the current local player and not dead. Cleanup code uses
            // it before touching the player or the inventory.
            return p != null && Player.m_localPlayer == p && !p.IsDead();
        }

        private static float Ground(float x, float z)
        {
            // Samples from 500 m up, then never returns less than water level. Example: ground at
            // -2 with water at 30 gives 30. Without a ZoneSystem, both values fall back to 30.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 500f, z)) : 30f;
            return Mathf.Max(ground, ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
        }

        private static Vector3 Fwd(Player p)
        {
            Vector3 f = p.transform.forward;
            f.y = 0f;
            // Flattened forward direction. World forward is used when the horizontal part is under
            // 0.1 in length, meaning the player faces almost straight up or down.
            if (f.sqrMagnitude < 0.01f) return Vector3.forward;
            return f.normalized;
        }

        private static GameObject SpawnAt(string prefab, Vector3 pos)
        {
            GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (source == null)
            {
                Log("no prefab " + prefab);
                return null;
            }
            // Instantiates the prefab unrotated at pos. Returns null when the scene or the prefab
            // is missing.
            return UnityEngine.Object.Instantiate(source, pos, Quaternion.identity);
        }

        private static void Kill(GameObject go)
        {
            if (go == null) return;
            try
            {
                ZNetView view = go.GetComponent<ZNetView>();
                // Networked objects are taken over if needed and destroyed through ZNetScene.
                // Anything else is destroyed locally. Errors are swallowed so cleanup continues.
                if (view != null && view.IsValid())
                {
                    if (!view.IsOwner()) view.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
                else
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            catch (Exception) { }
        }
    }
}
