/*
 * Runs a scripted in-game pass over the plugin's features and logs one PASS, FAIL or SKIP line per
 * check, plus a final tally. A host MonoBehaviour calls Poll again and again. Once the trigger
 * file exists, the world is hosted by this client and the player has been settled for StartDelay
 * seconds, Poll reads the file's lines, renames the file and starts Wrap. Wrap steps Run by hand
 * so it can enforce Limit and dispose Run on a timeout. Run saves the switches, server flags, grid
 * and gizmo state, then steps each part from the same baseline and restores everything in its
 * finally. The counters behind Check and Skip are shared by all parts; parts that spawn objects or
 * add items undo that in their own finally blocks.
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
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // In-game self-test: when <BepInEx>/config/FenbeTec.autotest.txt exists in a world this client hosts,
    // the checks start some seconds after the player is in the world and write PASS/FAIL/SKIP lines to the log;
    // screenshots go to <BepInEx>/config/ZalneNex-autotest. The file is renamed before the run, and every switch and
    // server flag is put back when it ends. A line "deathrecap" in the file runs only the death recap check.
    internal static class SelfTest
    {
        /// <summary>
        /// Seconds the world must stay ready (player present, not teleporting, camera, HUD and
        /// scene present) before the run starts. GridCam also uses this value (20) as its metre
        /// threshold when it compares horizontal distances.
        /// </summary>
        private const float StartDelay = 20f;
        /// <summary>
        /// Real-time budget for the whole run in seconds. Wrap checks it between steps; once it is
        /// exceeded, Run is disposed, so its finally blocks restore what it changed.
        /// </summary>
        private const float Limit = 480f;
        /// <summary>
        /// First line RecapMatches expects in the recap text after a death in which no skill
        /// dropped by 0.05 or more.
        /// </summary>
        private const string NoLossText = "<size=120%>No skills lost</size>";
        /// <summary>
        /// First line RecapMatches expects when at least one skill dropped. RecapMatches rejects a
        /// text whose header disagrees with whether the drop list is empty.
        /// </summary>
        private const string LossHeader = "<size=120%>Skills lost</size>";

        /// <summary>
        /// Latches after the first refusal in a non-hosted session, so the refusal is logged once
        /// and not on every two-second poll.
        /// </summary>
        private static bool s_refusedLogged;
        /// <summary>
        /// File name the trigger was renamed to, or null when the rename failed. Wrap's last log
        /// line reports it either way.
        /// </summary>
        private static string s_doneName;
        /// <summary>
        /// Set once when the run begins and never cleared here, so Poll starts at most one run for
        /// the lifetime of this static class.
        /// </summary>
        private static bool s_started;
        /// <summary>
        /// Unscaled time of the next allowed poll. Poll pushes it 2 s ahead before touching the
        /// file system, so even a throwing poll is throttled.
        /// </summary>
        private static float s_nextCheck;
        /// <summary>
        /// Tallies raised by Check (pass or fail) and Skip, printed together by Wrap at the end.
        /// </summary>
        private static int s_pass;
        private static int s_fail;
        private static int s_skip;

        private static string ScriptPath
        {
            // The trigger lives in the BepInEx config folder. Its presence is the only thing Poll
            // tests; the contents matter only for the "deathrecap" line.
            get { return Path.Combine(Paths.ConfigPath, "FenbeTec.autotest.txt"); }
        }

        // rename the trigger file to .done (or .done-<yyyyMMdd-HHmmss> when that exists) before the run so a rerun
        // does not see it
        private static string RenameTrigger()
        {
            try
            {
                // ChangeExtension replaces ".txt", so the first run yields FenbeTec.autotest.done.
                // When that name is taken, a timestamp in yyyyMMdd-HHmmss form becomes the
                // extension instead.
                string done = Path.ChangeExtension(ScriptPath, ".done");
                if (File.Exists(done)) done = Path.ChangeExtension(ScriptPath, ".done-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
                // The move is what stops a later session from running again. If it throws, the
                // catch logs the error and returns null, but the run still goes ahead.
                File.Move(ScriptPath, done);
                return Path.GetFileName(done);
            }
            catch (Exception ex)
            {
                Log("could not rename the trigger file: " + ex.Message);
                return null;
            }
        }

        // The run changes switches, skills and the bag of the local player, so it only starts in a world this
        // client hosts (or a single player game), never as a pure client of a server.
        internal static void Poll(MonoBehaviour host)
        {
            // Cheap exit on every frame. After the run has started, or within 2 s of the last
            // check, nothing is done.
            if (s_started || Time.unscaledTime < s_nextCheck) return;
            s_nextCheck = Time.unscaledTime + 2f;
            try
            {
                // No trigger file: return at once, leaving the settle timer as it is.
                if (!File.Exists(ScriptPath)) return;
                // With no ZNet instance the check lets the run continue. Only a present ZNet that
                // is not the server refuses, and the file is left where it is so a later hosted
                // world can use it.
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    if (!s_refusedLogged)
                    {
                        s_refusedLogged = true;
                        Log("self-test trigger file found, but this is not a world you host - refused (the file is left for a local world).");
                    }
                    return;
                }
                Player p = Player.m_localPlayer;
                // Any missing scene object or a teleport resets the settle timer. StartDelay
                // therefore counts from the latest moment everything was ready.
                if (p == null || p.IsTeleporting() || GameCamera.instance == null || Hud.instance == null || ZNetScene.instance == null)
                {
                    s_playerSince = -1f;
                    return;
                }
                // First ready poll: record the moment and announce the delay once.
                if (s_playerSince < 0f)
                {
                    s_playerSince = Time.unscaledTime;
                    Log("player in the world - self-test starts in " + N(StartDelay, "0") + " s");
                }
                // Example: ready at t=100 gives the first run at the first poll with t>=120.
                // Because polls come every 2 s, that is between 120 and 122.
                if (Time.unscaledTime - s_playerSince < StartDelay) return;
                // Latched before any further file work, so an exception below cannot lead to a
                // second start.
                s_started = true;
                // The lines are read before RenameTrigger moves the file. An unreadable file gives
                // an empty list, which means the full set of checks.
                try { s_lines = File.ReadAllLines(ScriptPath); }
                catch (Exception) { s_lines = new string[0]; }
                s_doneName = RenameTrigger();
                // The coroutine runs on the caller's MonoBehaviour, so it stops if that object is
                // destroyed or disabled.
                host.StartCoroutine(Wrap());
            }
            catch (Exception ex)
            {
                // Any failure in polling is reported through Quiet.Once under one fixed key and
                // does not propagate to the caller.
                Quiet.Once("SelfTest: poll", ex);
            }
        }

        /// <summary>
        /// Every self-test line goes through the plugin logger at warning level with the same
        /// prefix.
        /// </summary>
        private static void Log(string m)
        {
            ClientTweaksPlugin.Log.LogWarning("[FenbeTec] " + m);
        }

        /// <summary>
        /// Counts and logs one outcome; detail is printed for passes as well as failures. Returns
        /// ok unchanged.
        /// </summary>
        private static bool Check(string name, bool ok, string detail)
        {
            if (ok) s_pass++;
            else s_fail++;
            Log((ok ? "PASS " : "FAIL ") + name + ": " + detail);
            return ok;
        }

        /// <summary>
        /// A skip is counted separately and never turns into a failure.
        /// </summary>
        private static void Skip(string name, string why)
        {
            s_skip++;
            Log("SKIP " + name + ": " + why);
        }

        /// <summary>
        /// Real-time waits, so a paused or slowed game clock does not stretch or freeze the checks.
        /// </summary>
        private static WaitForSecondsRealtime Rt(float s)
        {
            return new WaitForSecondsRealtime(s);
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in every logged number, whatever
        /// the system locale.
        /// </summary>
        private static string N(float f, string fmt)
        {
            return f.ToString(fmt, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The switch set that Run snapshots and restores and that Switches drives. Features.All is
        /// the master switch and is handled on its own.
        /// </summary>
        private static ConfigEntry<bool>[] Entries()
        {
            return new ConfigEntry<bool>[] { Features.All, Features.Sundial, Features.BuildingHealth, Features.PieceStats, Features.PassengerZoom, Features.BuildSearchByMod, Features.AutoRepair, Features.BuildGrid, Features.RepairKey, ModLabel.Switch, LoadingArt.Switch, Features.GizmoCycle };
        }

        // every feature switch on except the one given, and the master switch as given
        private static void Switches(ConfigEntry<bool> off, bool master)
        {
            // Every non-master entry is set on except the one passed as off; passing null turns
            // them all on. Example: Switches(Features.Sundial, true) leaves only Sundial off, with
            // the master on.
            foreach (ConfigEntry<bool> entry in Entries())
                if (entry != Features.All) entry.Value = entry != off;
            Features.All.Value = master;
        }

        /// <summary>
        /// Captures the server flags that the parts toggle, together with the Balance object they
        /// came from. RestoreServer writes back into that same object even if Balance.Current is
        /// replaced later.
        /// </summary>
        private static ServerFlags SaveServer()
        {
            ZalneNexBalance.Balance current = ZalneNexBalance.Balance.Current;
            ServerFlags flags = new ServerFlags();
            flags.For = current;
            flags.AutoRepair = current.AutoRepair;
            flags.BuildingHealth = current.BuildingHealth;
            flags.BuildSearch = current.BuildSearchByMod;
            flags.PassengerZoom = current.ShipPassengerZoom;
            Dictionary<string, string> clock;
            // ClockHad is true only when a "clock" section exists and holds an "enabled" key,
            // which then fills Clock. Otherwise Clock stays null.
            flags.ClockHad = current.Extra.TryGetValue("clock", out clock) && clock.TryGetValue("enabled", out flags.Clock);
            return flags;
        }

        /// <summary>
        /// Writes the "clock"/"enabled" value, creating the "clock" section when it is missing. A
        /// null value removes only the key, so restoring an absent key leaves an empty "clock"
        /// section behind.
        /// </summary>
        private static void SetClock(ZalneNexBalance.Balance b, string v)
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
        /// No-op without a capture. Each captured flag is written back, and the clock key is
        /// removed when it was absent at capture time.
        /// </summary>
        private static void RestoreServer(ServerFlags f)
        {
            if (f == null || f.For == null) return;
            ZalneNexBalance.Balance b = f.For;
            b.AutoRepair = f.AutoRepair;
            b.BuildingHealth = f.BuildingHealth;
            b.BuildSearchByMod = f.BuildSearch;
            b.ShipPassengerZoom = f.PassengerZoom;
            SetClock(b, f.ClockHad ? f.Clock : null);
        }

        /// <summary>
        /// Trigger file lines, filled by Poll just before the rename. Run scans them for a
        /// "deathrecap" line.
        /// </summary>
        private static string[] s_lines = new string[0];
        /// <summary>
        /// Moment the world became ready, or -1 while it is not ready.
        /// </summary>
        private static float s_playerSince = -1f;

        /// <summary>
        /// Reflection handles to non-public game members, looked up once when the class is
        /// initialised. A member that cannot be found leaves null, and each use below checks for
        /// null first.
        /// </summary>
        private static readonly FieldInfo F_distance = AccessTools.Field(typeof(GameCamera), "m_distance");
        private static readonly FieldInfo F_freeFly = AccessTools.Field(typeof(GameCamera), "m_freeFly");
        private static readonly FieldInfo F_desc = AccessTools.Field(typeof(Hud), "m_pieceDescription");
        private static readonly MethodInfo M_setupPieceInfo = AccessTools.Method(typeof(Hud), "SetupPieceInfo", new Type[] { typeof(Piece) });
        private static readonly FieldInfo F_ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo F_rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo F_timeSinceDeath = AccessTools.Field(typeof(Player), "m_timeSinceDeath");
        private static readonly FieldInfo F_loadingScreen = AccessTools.Field(typeof(Hud), "m_loadingScreen");  // may be null
        private static readonly MethodInfo M_equipInventory = AccessTools.Method(typeof(Player), "EquipInventoryItems");
        private static readonly MethodInfo M_skillName = AccessTools.Method(typeof(DeathRecap), "SkillName");

        // the recap's line layouts: "Skill   10.0 -> 9.9   " with a red "(-0.1)" drop, and
        // "Skill   10.0 -> 10.0   (0)" in grey for a skill that lost nothing
        private static readonly Regex s_recapLine = new Regex("^(.+?)   (\\d+\\.\\d) -> (\\d+\\.\\d)   <color=" + Regex.Escape(DeathRecap.LossColor) + ">\\(-(\\d+\\.\\d)\\)</color>$");
        /// <summary>
        /// A kept line is wrapped whole in the no-loss colour and must end in "(0)". Groups 1 to 3
        /// mean the same as in the loss regex.
        /// </summary>
        private static readonly Regex s_keptLine = new Regex("^<color=" + Regex.Escape(DeathRecap.NoLossColor) + ">(.+?)   (\\d+\\.\\d) -> (\\d+\\.\\d)   \\(0\\)</color>$");

        // the server flags captured before the checks and put back however they end
        private sealed class ServerFlags
        {
            internal bool AutoRepair, BuildingHealth, BuildSearch, PassengerZoom, ClockHad;
            internal string Clock;
            /// <summary>
            /// The Balance instance the flags were read from; RestoreServer and the parts write
            /// into it.
            /// </summary>
            internal ZalneNexBalance.Balance For;
        }

        // runs the checks with a time limit and logs the totals at the end
        private static IEnumerator Wrap()
        {
            // Uses time since startup rather than game time, so the limit keeps counting while the
            // game is paused.
            float t0 = Time.realtimeSinceStartup;
            Log("selftest start (" + ClientTweaksPlugin.NAME + " " + ClientTweaksPlugin.VERSION + ", limit " + N(Limit, "0") + " s); switches now: " + Features.Describe());
            // Run is stepped by hand instead of being nested. C# does not allow a yield return
            // inside a try that has a catch, and the loop needs both the catch and the timeout
            // check between steps.
            IEnumerator run = Run();
            bool go = true;
            while (go)
            {
                // An exception from Run ends the whole run as a single FAIL. The iterator's
                // finally blocks still run as it unwinds.
                try { go = run.MoveNext(); }
                catch (Exception ex) { Check("selftest", false, "exception: " + ex.GetType().Name + ": " + ex.Message); go = false; }
                if (!go) break;
                // Checked only between steps, so a running wait is not cut short. For example, a
                // 1.5 s wait in progress can overrun the limit by up to that much.
                if (Time.realtimeSinceStartup - t0 > Limit)
                {
                    Check("selftest", false, "timed out after " + N(Limit, "0") + " s");
                    // Disposing a suspended iterator runs its pending finally blocks. This puts
                    // back what the suspended part changed, then Run's captured switches and
                    // server flags, on a timeout.
                    IDisposable dispose = run as IDisposable;
                    if (dispose != null) try { dispose.Dispose(); } catch (Exception) { }
                    break;
                }
                // Forwards Run's yielded value (a real-time wait or null), so Unity applies the
                // same delay to this coroutine.
                yield return run.Current;
            }
            Log("selftest done, " + s_fail + " FAIL, " + s_pass + " PASS, " + s_skip + " SKIP (" + N(Time.realtimeSinceStartup - t0, "0") + " s); switches back to: " + Features.Describe());
            Log(s_doneName != null ? "the trigger file was renamed to " + s_doneName + " before the run" : "the trigger file could not be renamed before the run - delete it by hand");
        }

        // the checks one after another; every part starts from all switches on and the captured server flags, and
        // the captured state is put back at the end
        private static IEnumerator Run()
        {
            // This player object is passed to the parts. DeathRecapTest reads Player.m_localPlayer
            // itself, because each death replaces it.
            Player p = Player.m_localPlayer;
            if (p == null) { Check("selftest", false, "no local player"); yield break; }

            // Snapshot of every switch in Entries, written back in the finally.
            var before = new Dictionary<ConfigEntry<bool>, bool>();
            foreach (var entry in Entries()) before[entry] = entry.Value;
            ServerFlags server = SaveServer();

            // Grid and gizmo state are not among the config switches, so they are captured
            // separately. gizmoBefore is true only when the cycle was both active and patched.
            bool gridBefore = GridState.Enabled;
            bool gizmoBefore = GizmoCycle.Active && GizmoCycle.IsGizmoPatched();
            int gizmoStepBefore = GizmoCycle.State, gizmoLockBefore = GizmoCycle.Lock;
            bool gizmoStartBefore = Features.GizmoStartEnabled != null && Features.GizmoStartEnabled.Value;

            try
            {
                // Harmony patch names that must appear in ClientTweaksPlugin.Registered. Each name
                // gives one PASS or FAIL, except the ones deliberately left out, which SKIP.
                string[] patches = { "Player_Update_Clock", "BuildingHealthHud", "Hud_SetupPieceInfo_Stats", "GameCamera_UpdateCamera_PassengerZoom", "BuildUiPieceButton_Setup_ModTerm", "CraftingStation_Interact_Repair", "Player_UpdatePlacementGhost_Grid", "Player_PieceRayTest_Grid", "Player_OnDeath_DeathRecap", "Hud_UpdateBlackScreen_DeathRecap" };
                foreach (string name in patches)
                {
                    // && binds tighter than ||, so this reads as: BuildingHealthHud with the old
                    // mod present or it killed, or any name ending in "_Grid" while the grid is
                    // killed.
                    bool skipped = name == "BuildingHealthHud" && (BuildingHealthHud.OldModPresent || Features.KilledBuildingHealth) || name.EndsWith("_Grid", StringComparison.Ordinal) && Features.KilledGrid;
                    if (skipped) Skip("patch " + name, "not registered on purpose (old Building Health Display installed, or killed in ZalneNexTweaks.disable.txt)");
                    else Check("patch " + name, ClientTweaksPlugin.Registered.Contains(name), "attached: " + string.Join(", ", ClientTweaksPlugin.Registered.ToArray()));
                }

                // Any line that equals "deathrecap" after trimming selects the recap-only list.
                // Other lines are ignored.
                bool onlyDeath = false;
                foreach (string text in s_lines)
                    if (text.Trim() == "deathrecap") onlyDeath = true;
                // Calling an iterator method runs none of its body until the first MoveNext, so
                // each part still starts from the baseline set just before it is stepped.
                IEnumerator[] checks = !onlyDeath ? new[] {
                    Sundial(p, server),
                    BuildingHealth(p, server),
                    PieceStats(server),
                    PassengerZoom(p, server),
                    BuildSearch(server),
                    AutoRepair(p, server),
                    Grid(p),
                    GridCam(p),
                    RepairKeyTest(p),
                    ModLabelTest(),
                    LoadingArtTest(),
                    ArrowTurnPart(),
                    GizmoTest(p),
                    SquareMarker.Run(Log, Check, Skip),
                    BrushMemory.Run(Log, Check, Skip),
                    DeathRecapTest()
                } : new[] { DeathRecapTest() };
                if (onlyDeath) Log("trigger file says \"deathrecap\": only the death recap part runs");
                foreach (IEnumerator part in checks)
                {
                    // Baseline before every part: all switches on, master on, server flags as
                    // captured. Leftovers of one part cannot leak into the next.
                    Switches(null, true);
                    RestoreServer(server);
                    bool go = true;
                    // Disposing Run while a part is suspended (the time limit in Wrap) disposes
                    // that part too, so its own finally puts back what it changed.
                    try
                    {
                        while (go)
                        {
                            // An exception inside a part is one FAIL with its stack trace. The
                            // loop then moves on to the next part instead of ending Run.
                            try { go = part.MoveNext(); }
                            catch (Exception ex) { Check("selftest part", false, "exception: " + ex.GetType().Name + ": " + ex.Message + " " + ex.StackTrace); go = false; }
                            // Only yields while the part is still running. A finished part moves
                            // straight on to the next one without an empty frame.
                            if (go) yield return part.Current;
                        }
                    }
                    finally
                    {
                        // Disposing a part that stopped early runs its pending finally blocks;
                        // disposing a finished one does nothing.
                        IDisposable dispose = part as IDisposable;
                        if (dispose != null) dispose.Dispose();
                    }
                }
            }
            finally
            {
                // Server flags and switches are restored first. The test hooks are reset after
                // that, and the clock is re-evaluated against the restored values.
                RestoreServer(server);
                foreach (var pair in before) pair.Key.Value = pair.Value;
                // The grid stays on only if it was on before and BuildGrid is still enabled under
                // the restored switches.
                GridState.Enabled = gridBefore && Features.On(Features.BuildGrid);
                BuildingHealthHud.TestPiece = null;
                GameCamera_UpdateCamera_PassengerZoom.TestPassenger = false;
                // Called after the switches and flags are back, as Sundial does after each change,
                // so the clock effect follows the restored settings.
                Player_Update_Clock.CheckNow();
                LoadingArt.TestWhy = 0;
                ModLabel.TestIgnoreWmat = false;
                if (Features.GizmoStartEnabled != null) Features.GizmoStartEnabled.Value = gizmoStartBefore;
                // Wrapped so an exception from RestoreTo cannot escape the finally.
                try { GizmoCycle.RestoreTo(gizmoBefore, gizmoStepBefore, gizmoLockBefore); } catch (Exception) { }
            }
        }

        private static IEnumerator Sundial(Player p, ServerFlags server)
        {
            // The clock status effect is looked up by the stable hash of its name.
            int hash = Player_Update_Clock.EffectName.GetStableHashCode();
            // Only steps 0 and 4 expect the effect. Step 1 turns Sundial off, step 2 the master,
            // step 3 writes "false" to the server clock; every other step writes "true".
            string[] names = { "on", "Sundial off", "master off", "server [clock] enabled = false", "on again" };
            for (int i = 0; i < names.Length; i++)
            {
                Switches(i == 1 ? Features.Sundial : null, i != 2);
                SetClock(server.For, i == 3 ? "false" : "true");
                Player_Update_Clock.CheckNow();
                // Half a second of real time before the player's status effects are checked.
                yield return Rt(0.5f);
                bool have = p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(hash);
                bool want = i == 0 || i == 4;
                Check("sundial " + names[i], have == want, "SE_ZalneNexClock on the player: " + have + " (want " + want + ")");
            }
        }

        // a wood wall in front of the player as the hovered piece, its health line read back
        private static IEnumerator BuildingHealth(Player p, ServerFlags server)
        {
            if (!ClientTweaksPlugin.Registered.Contains("BuildingHealthHud")) { Skip("buildinghealth", "the patch is not registered (see above)"); yield break; }
            // 4 m ahead on the flattened forward, at ground height or the water surface, whichever
            // is higher (see Ground).
            Vector3 at = p.transform.position + Fwd(p) * 4f;
            at.y = Ground(at.x, at.z);
            GameObject wall = SpawnAt("woodwall", at);
            // Returns before the try, so there is nothing to destroy on this path.
            if (wall == null) { Check("buildinghealth", false, "could not spawn a wood_wall"); yield break; }
            try
            {
                Piece piece = wall.GetComponent<Piece>();
                yield return Rt(0.3f);
                // TestPiece points the health HUD at the spawned wall; the finally clears it
                // again.
                BuildingHealthHud.TestPiece = piece;
                // Expected shape of the shown line, for example "400/400 (100%)".
                var shape = new Regex("^\\d+/\\d+ \\(\\d+%\\)$");
                string[] names = { "on", "BuildingHealth off", "master off", "server [qol] building_health = false", "on again" };
                for (int i = 0; i < names.Length; i++)
                {
                    Switches(i == 1 ? Features.BuildingHealth : null, i != 2);
                    // Step 3 is the only step with the server flag off; every other step sets it
                    // on.
                    server.For.BuildingHealth = i != 3;
                    yield return Rt(0.4f);
                    string shown = BuildingHealthHud.ShownHealthText();
                    bool want = i == 0 || i == 4;
                    // When the line should show, it must be non-null and match the shape. When it
                    // should be hidden, null is required, and any text fails.
                    Check("buildinghealth " + names[i], want ? shown != null && shape.IsMatch(shown) : shown == null,
                          "health line " + (shown == null ? "hidden" : "\"" + shown + "\"") + " (want " + (want ? "shown as a/b (c%)" : "hidden") + ")");
                }
            }
            finally
            {
                // Runs on every exit, including a timeout dispose: the HUD hook is cleared and the
                // wall destroyed.
                BuildingHealthHud.TestPiece = null;
                Kill(wall);
            }
        }

        // Hud.SetupPieceInfo on the wood wall prefab, the description read back for the stats line
        private static IEnumerator PieceStats(ServerFlags server)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("woodwall");
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // Any of the three missing is a FAIL, not a SKIP.
            if (piece == null || M_setupPieceInfo == null || F_desc == null) { Check("piecestats", false, "no wood_wall prefab / Hud.SetupPieceInfo / m_pieceDescription"); yield break; }
            // Four steps only; this part has no server flag.
            string[] names = { "on", "PieceStats off", "master off", "on again" };
            for (int i = 0; i < names.Length; i++)
            {
                Switches(i == 1 ? Features.PieceStats : null, i != 2);
                string text = null;
                try
                {
                    // Calls the private HUD method directly with the prefab's Piece, then reads
                    // the description's "text" property by reflection, whatever component type it
                    // has.
                    M_setupPieceInfo.Invoke(Hud.instance, new object[] { piece });
                    object desc = F_desc.GetValue(Hud.instance);
                    PropertyInfo pt = desc != null ? desc.GetType().GetProperty("text") : null;
                    text = pt != null ? pt.GetValue(desc, null) as string : null;
                }
                catch (Exception ex) { text = "(error " + ex.Message + ")"; }
                // The stats line is recognised by this colour code appearing anywhere in the
                // description.
                bool has = text != null && text.Contains("#8fd16a");
                bool want = i == 0 || i == 3;
                Check("piecestats " + names[i], has == want, "description " + (text == null ? "null" : "\"" + text.Replace("\n", " | ") + "\"") + " (want the stats line " + (want ? "present" : "absent") + ")");
                // One frame between steps.
                yield return null;
            }
            // The one-element array holds a null, so SetupPieceInfo is called once more with a
            // null piece. Any exception is ignored.
            try { M_setupPieceInfo.Invoke(Hud.instance, new object[1]); } catch (Exception) { }
        }

        // the camera as a ship passenger, zoomed out to 1000 and the distance read back
        private static IEnumerator PassengerZoom(Player p, ServerFlags server)
        {
            GameCamera cam = GameCamera.instance;
            // FAIL rather than SKIP when the camera or its private distance field is missing.
            if (cam == null || F_distance == null) { Check("passengerzoom", false, "no GameCamera / m_distance"); yield break; }
            // Values captured here are restored in the finally: both limits, the distance,
            // free-fly, and a build tool held in place mode.
            float maxDist = cam.m_maxDistance;
            float maxBoat = cam.m_maxDistanceBoat;
            float dist = (float)F_distance.GetValue(cam);
            bool freeFly = F_freeFly != null && (bool)F_freeFly.GetValue(cam);
            ItemDrop.ItemData tool = p.InPlaceMode() && F_rightItem != null ? F_rightItem.GetValue(p) as ItemDrop.ItemData : null;
            try
            {
                // Before the test, free-fly is switched off, a held build tool is unequipped and
                // the inventory is closed.
                if (freeFly) cam.ToggleFreeFly();
                if (tool != null) p.UnequipItem(tool, false);
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                // When the two limits are within 0.5 m of each other, the boat limit is raised so
                // the two outcomes differ. Example: both 6 gives a boat limit of 10, so 10 is
                // expected with zoom on and 6 with it off.
                if (Mathf.Abs(cam.m_maxDistanceBoat - cam.m_maxDistance) < 0.5f) cam.m_maxDistanceBoat = cam.m_maxDistance + 4f;
                float boat = cam.m_maxDistanceBoat;
                // Forces the zoom patch to treat the player as a ship passenger.
                GameCamera_UpdateCamera_PassengerZoom.TestPassenger = true;
                string[] names = { "on", "PassengerZoom off", "master off", "server [ships] passenger_zoom = false", "on again" };
                for (int i = 0; i < names.Length; i++)
                {
                    Switches(i == 1 ? Features.PassengerZoom : null, i != 2);
                    server.For.ShipPassengerZoom = i != 3;
                    // The distance is forced to 1000 each step. The camera update is then expected
                    // to clamp it to the boat limit when zoom applies, and to m_maxDistance
                    // otherwise.
                    F_distance.SetValue(cam, 1000f);
                    yield return Rt(0.4f);
                    float now = (float)F_distance.GetValue(cam);
                    bool on = i == 0 || i == 4;
                    float want = on ? boat : cam.m_maxDistance;
                    // Passes only when the distance matches within 0.01 and m_maxDistance is back
                    // to its captured value outside the camera update.
                    Check("passengerzoom " + names[i], Mathf.Abs(now - want) < 0.01f && Mathf.Abs(cam.m_maxDistance - maxDist) < 0.001f,
                          "camera distance after a zoom-out to 1000: " + N(now, "0.00") + " (want " + N(want, "0.00") + "; m_maxDistanceBoat " + N(boat, "0.00")
                          + (Mathf.Abs(maxBoat - boat) > 0.001f ? " raised by the test from " + N(maxBoat, "0.00") : "")
                          + ", m_maxDistance " + N(maxDist, "0.00") + " and back to " + N(cam.m_maxDistance, "0.00") + " outside the camera update; last limit used "
                          + N(GameCamera_UpdateCamera_PassengerZoom.LastLimit, "0.00") + ")");
                }
            }
            finally
            {
                GameCamera_UpdateCamera_PassengerZoom.TestPassenger = false;
                cam.m_maxDistanceBoat = maxBoat;
                F_distance.SetValue(cam, dist);
                // Free-fly is turned back on only if it was on before and is now off.
                if (freeFly && F_freeFly != null && !(bool)F_freeFly.GetValue(cam)) cam.ToggleFreeFly();
                // The tool is re-equipped only while the same local player is alive and still
                // carries it.
                if (tool != null && Alive(p) && p.GetInventory().ContainsItem(tool)) p.EquipItem(tool, false);
            }
        }

        // the search terms the patch adds to a hidden build button for the workbench
        private static IEnumerator BuildSearch(ServerFlags server)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_workbench");
            Piece bench = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (bench == null) { Check("buildsearch", false, "no piece_workbench prefab"); yield break; }
            try
            {
                // Diagnostic only: logs the first hammer piece for which ModSource.Terms returns
                // exactly one term. It never affects PASS or FAIL, and its exceptions are logged
                // and swallowed.
                GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
                PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                string modded = null;
                if (table != null)
                    foreach (GameObject go in table.m_pieces)
                    {
                        if (go == null) continue;
                        string[] terms = ModSource.Terms(go.name);
                        if (terms.Length == 1) { modded = go.name + " -> \"" + terms[0] + "\""; break; }
                    }
                Log("buildsearch: Jotunn ModQuery ready " + ModSource.Ready + "; a modded hammer piece: " + (modded ?? "none found"));
            }
            catch (Exception ex) { Log("buildsearch: could not look for a modded piece: " + ex.Message); }
            // Five steps; step 3 turns the server's build_search_by_mod off.
            string[] names = { "on", "BuildSearchByMod off", "master off", "server [qol] build_search_by_mod = false", "on again" };
            for (int i = 0; i < names.Length; i++)
            {
                Switches(i == 1 ? Features.BuildSearchByMod : null, i != 2);
                server.For.BuildSearchByMod = i != 3;
                // The holder is made inactive before AddComponent, so the button's Awake and
                // OnEnable do not run. Only the postfix is called, by hand.
                GameObject holder = new GameObject("FenbeTec_selftest_button");
                holder.SetActive(false);
                try
                {
                    BuildUiPieceButton button = holder.AddComponent<BuildUiPieceButton>();
                    // Calls the patch's postfix directly with the workbench as the piece; no build
                    // UI is involved.
                    BuildUiPieceButton_Setup_ModTerm.Postfix(button, bench);
                    List<string> terms = button.LocalizedSearchTerms;
                    bool on = i == 0 || i == 4;
                    bool has = terms != null && terms.Contains("valheim") && terms.Contains("vanilla");
                    // On: the terms must contain both "valheim" and "vanilla". Off: the list must
                    // be non-null and empty.
                    Check("buildsearch " + names[i], on ? has : terms != null && terms.Count == 0,
                          "terms added for piece_workbench: [" + (terms != null ? string.Join(", ", terms.ToArray()) : "null") + "] (want " + (on ? "valheim, vanilla" : "none") + ")");
                }
                finally
                {
                    // Destroyed every step, even when the check throws.
                    UnityEngine.Object.Destroy(holder);
                }
                yield return null;
            }
        }

        // a half-worn flint axe in the bag and a workbench used in front of the player
        private static IEnumerator AutoRepair(Player p, ServerFlags server)
        {
            // One new AxeFlint in the bag; the finally removes it. AddItem returning null is
            // treated as a full bag.
            ItemDrop.ItemData axe = p.GetInventory().AddItem("AxeFlint", 1, 1, 0, 0L, "", false, false);
            if (axe == null) { Check("autorepair", false, "could not add an AxeFlint (bag full?)"); yield break; }
            GameObject bench = null;
            try
            {
                // Workbench 1.5 m ahead, on the ground or the water surface.
                Vector3 at = p.transform.position + Fwd(p) * 1.5f;
                at.y = Ground(at.x, at.z);
                bench = SpawnAt("piece_workbench", at);
                CraftingStation station = bench != null ? bench.GetComponent<CraftingStation>() : null;
                // A yield break inside this try still runs the finally, so the axe is removed and
                // the bench destroyed.
                if (station == null) { Check("autorepair", false, "could not spawn a workbench"); yield break; }
                yield return Rt(0.5f);
                // Maximum durability at the axe's quality, used both to set half wear and to judge
                // a full repair.
                float max = axe.GetMaxDurability(axe.m_quality);
                string[] names = { "on", "AutoRepair off", "master off", "server [qol] auto_repair = false", "on again" };
                for (int i = 0; i < names.Length; i++)
                {
                    Switches(i == 1 ? Features.AutoRepair : null, i != 2);
                    server.For.AutoRepair = i != 3;
                    // Half wear every step. Example: max 100 sets 50 before the workbench is used.
                    axe.m_durability = max * 0.5f;
                    // -1 is the "not called" sentinel. On steps expect at least one item repaired,
                    // off steps expect -1 unchanged.
                    CraftingStation_Interact_Repair.LastRepaired = -1;
                    p.SetCraftingStation(station);
                    // Interact is called directly with the station already set on the player.
                    station.Interact(p, false, false);
                    bool on = i == 0 || i == 4;
                    // Counts as full within 0.01 of the maximum.
                    bool full = Mathf.Abs(axe.m_durability - max) < 0.01f;
                    Check("autorepair " + names[i], on ? full && CraftingStation_Interact_Repair.LastRepaired >= 1 : !full && CraftingStation_Interact_Repair.LastRepaired == -1,
                          "AxeFlint durability " + N(axe.m_durability, "0.0") + " / " + N(max, "0.0") + " after using the workbench, items repaired " + CraftingStation_Interact_Repair.LastRepaired + " (want " + (on ? "repaired" : "untouched, -1") + ")");
                    // The inventory GUI is closed again after each step.
                    if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                    yield return Rt(0.2f);
                }
            }
            finally
            {
                try
                {
                    // Cleanup runs only when the same player is still the living local player;
                    // exceptions here are ignored.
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

        private static IEnumerator Grid(Player p)
        {
            // A grid that is not running is a SKIP, not a FAIL.
            if (!BuildGrid.Ready) Skip("buildgrid", "the grid is not running (killed in ZalneNexTweaks.disable.txt or its settings failed)");
            else
            {
                string path = BuildGrid.Settings != null ? BuildGrid.Settings.ConfigFilePath : "";
                // The settings file must have BuildGrid.ConfigName as its name, exist on disk, and
                // come with a bound toggle key.
                Check("buildgrid settings file", Path.GetFileName(path) == BuildGrid.ConfigName && File.Exists(path) && GridState.ToggleKey != null, path + " exists " + File.Exists(path) + ", toggle key " + (GridState.ToggleKey != null ? GridState.ToggleKey.Value.ToString() : "unbound"));
                string[] names = { "on", "BuildGrid off", "master off", "on again" };
                for (int i = 0; i < names.Length; i++)
                {
                    // Each step resets everything to on, turns the grid on and waits 1.2 s for
                    // lines, then changes one switch and waits 0.4 s. Step 3 changes nothing.
                    Switches(null, true);
                    GridState.Enabled = true;
                    yield return Rt(1.2f);
                    if (i == 1) Features.BuildGrid.Value = false;
                    if (i == 2) Features.All.Value = false;
                    yield return Rt(0.4f);
                    bool on = i == 0 || i == 3;
                    // GridLines.Count counts line points, two per segment, which is why the log
                    // halves it. On steps need lines, off steps need none.
                    Check("buildgrid " + names[i], on ? GridState.Enabled && GridLines.Count > 0
                                                      : !GridState.Enabled && GridLines.Count == 0,
                          "grid on " + GridState.Enabled + ", " + GridLines.Count / 2 + " line segments (want " + (on ? "on with lines" : "off, no lines") + ")");
                }
                // Left off here; Run's finally decides the grid's final state.
                GridState.Enabled = false;
            }
        }

        // the grid centre with Cartur's Build Camera off, on (aimed at a point >= 20 m from the player) and off again
        private static IEnumerator GridCam(Player p)
        {
            // The camera checks need a running grid and the external camera; either one missing is
            // a SKIP.
            if (!BuildGrid.Ready) { Skip("gridcam", "the grid is not running"); yield break; }
            CarturCam.Active();
            if (!CarturCam.Loaded) { Skip("gridcam", "Cartur's Build Camera (" + CarturCam.CARTUR_GUID + ") is not loaded - " + CarturCam.How); yield break; }
            Type utils = CarturCam.UtilsType;
            Type plugin = CarturCam.PluginType;
            // Methods and fields of the external camera's types are found by reflection. The pitch
            // and yaw fields are optional; enable and disable are required.
            MethodInfo enable = utils != null ? AccessTools.Method(utils, "EnableBuildMode") : null;
            MethodInfo disable = utils != null ? AccessTools.Method(utils, "DisableBuildMode") : null;
            FieldInfo pitchField = plugin != null ? AccessTools.Field(plugin, "CameraPitch") : null;
            FieldInfo yawField = plugin != null ? AccessTools.Field(plugin, "CameraYaw") : null;
            if (enable == null || disable == null)
            {
                Check("gridcam", false, "Cartur is loaded but Utils.EnableBuildMode / DisableBuildMode are gone (the test switches the camera with them); the grid reads: " + CarturCam.How);
                yield break;
            }
            GameCamera cam = GameCamera.instance;
            // God mode, ghost mode, grid state, a spawned bench and an added hammer are all undone
            // in the finally.
            bool god = p.InGodMode();
            bool ghost = p.InGhostMode();
            bool gridWas = GridState.Enabled;
            GameObject bench = null;
            ItemDrop.ItemData hammer = null;
            bool added = false;
            // One grid cell, default 1 m, is the tolerance for every centre check below.
            float cell = GridState.LineSpacing != null ? GridState.LineSpacing.Value : 1f;
            try
            {
                p.SetGodMode(true);
                p.SetGhostMode(true);
                if (F_freeFly != null && (bool)F_freeFly.GetValue(cam)) cam.ToggleFreeFly();
                // A carried hammer is recognised by its shared name. Otherwise one is added and
                // marked for removal.
                foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                    if (item != null && item.m_shared != null && item.m_shared.m_name == "$item_hammer") { hammer = item; break; }
                if (hammer == null)
                {
                    hammer = p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "", false, false);
                    added = hammer != null;
                }
                if (hammer == null) { Check("gridcam", false, "no hammer and none could be added (bag full?)"); yield break; }
                // Up to three equip attempts, 1 s apart.
                for (int tries = 0; tries < 3 && !p.IsItemEquiped(hammer); tries++)
                {
                    p.EquipItem(hammer, false);
                    yield return Rt(1f);
                }
                if (!p.IsItemEquiped(hammer)) { Check("gridcam", false, "could not equip the hammer"); yield break; }
                PieceTable table = hammer.m_shared.m_buildPieces;
                // Selects wood_floor from the hammer's table when it is there; otherwise the
                // current selection stays.
                if (table != null && table.m_pieces != null)
                    foreach (GameObject go in table.m_pieces)
                        if (go != null && go.name == "wood_floor") { p.SetSelectedPiece(go.GetComponent<Piece>()); break; }
                Vector3 fwd = Fwd(p);
                Vector3 benchAt = p.transform.position + fwd * 3f;
                // Unlike Ground, this height has no water-level floor.
                benchAt.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(benchAt) : benchAt.y;
                bench = SpawnAt("piece_workbench", benchAt);
                if (bench == null) { Check("gridcam", false, "could not spawn a workbench"); yield break; }
                GridState.Enabled = true;
                yield return Rt(1.5f);

                Vector3 player = p.transform.position;
                // Before the camera is on, the grid centre must be within one cell of the player
                // horizontally and not flagged as camera-based.
                Check("gridcam before: camera off, grid on the player", !CarturCam.Active() && !GridCentre.LastOnCamera && HDist(GridCentre.Last, player) <= cell,
                      "Cartur camera on " + CarturCam.Active() + ", grid centre " + GridCentre.Last.ToString("F1") + " (" + GridCentre.Source + "), player " + player.ToString("F1") + ", " + N(HDist(GridCentre.Last, player), "0.00") + " m apart (cell " + N(cell, "0.##") + " m)");
                // Static call with no arguments; the next frame must show the camera active.
                enable.Invoke(null, null);
                yield return null;
                if (!CarturCam.Active())
                {
                    Check("gridcam", false, "Cartur's EnableBuildMode did not turn its camera on (workbench at " + benchAt.ToString("F0") + ", hammer in hand " + p.IsItemEquiped(hammer) + ")");
                    yield break;
                }

                Vector3 aim = Vector3.zero;
                Vector3 camAt = Vector3.zero;
                bool found = false;
                Transform ct = cam.transform;
                // Tries four headings 90° apart, starting at the player's forward. The camera goes
                // 26 m out along the heading, 10 m above the ground there, facing the same heading
                // and pitched 55°.
                for (int k = 0; k < 4 && !found; k++)
                {
                    Vector3 dir = Quaternion.Euler(0f, 90f * k, 0f) * fwd;
                    camAt = p.transform.position + dir * 26f;
                    camAt.y = Ground(camAt.x, camAt.z) + 10f;
                    float yaw = Quaternion.LookRotation(dir).eulerAngles.y;
                    float pitch = 55f;
                    if (pitchField != null) pitchField.SetValue(null, pitch);
                    if (yawField != null) yawField.SetValue(null, yaw);
                    ct.position = camAt;
                    // Yaw is applied after pitch, so the transform's forward matches the yaw and
                    // pitch written to the camera fields.
                    ct.rotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(pitch, 0f, 0f);
                    yield return Rt(1.5f);
                    RaycastHit hit;
                    // Casts up to 50 m along the camera's forward on the placement mask. A hit
                    // counts only when it lies at least StartDelay (20) m horizontally from the
                    // player.
                    if (Physics.Raycast(ct.position, ct.forward, out hit, 50f, GridCentre.PlaceMask(p)) && HDist(hit.point, p.transform.position) >= StartDelay)
                    {
                        aim = hit.point;
                        found = true;
                    }
                    else Log("gridcam: heading " + N(90f * k, "0") + " deg gave no aim point >= 20 m from the player - turning");
                }
                if (!found) { Check("gridcam", false, "no camera view with an aim point >= 20 m from the player on 4 headings"); yield break; }
                // One more second so the grid centre can follow the aim point before it is read.
                yield return Rt(1f);

                Vector3 centre = GridCentre.Last;
                player = p.transform.position;
                // The placement ghost is read only for the log text.
                GameObject ghostObj = F_ghost != null ? F_ghost.GetValue(p) as GameObject : null;
                Check("gridcam camera on: camera >= 20 m from the player", HDist(ct.position, player) >= StartDelay,
                      "camera " + ct.position.ToString("F1") + " (set " + camAt.ToString("F1") + "), player " + player.ToString("F1") + ", " + N(HDist(ct.position, player), "0.0") + " m");
                // With the camera on, the centre must be within one cell of the aim point and
                // flagged as camera-based.
                Check("gridcam camera on: grid centre on the camera's aim point", CarturCam.Active() && GridCentre.LastOnCamera && HDist(centre, aim) <= cell,
                      "grid centre " + centre.ToString("F2") + " (" + GridCentre.Source + "), aim point " + aim.ToString("F2") + ", " + N(HDist(centre, aim), "0.00") + " m apart (cell " + N(cell, "0.##")
                      + " m); grid centre " + N(HDist(centre, player), "0.0") + " m from the player; " + GridLines.Count / 2 + " line segments; ghost "
                      + (ghostObj != null && ghostObj.activeInHierarchy ? ghostObj.transform.position.ToString("F1") : "none"));
                Check("gridcam camera on: lines drawn", GridLines.Count > 0, GridLines.Count / 2 + " line segments");
                // Then the camera is turned off and the grid must return to the player.
                disable.Invoke(null, null);
                yield return Rt(1.5f);

                player = p.transform.position;
                centre = GridCentre.Last;
                Check("gridcam camera off again: grid back on the player", !CarturCam.Active() && !GridCentre.LastOnCamera && HDist(centre, player) <= cell,
                      "Cartur camera on " + CarturCam.Active() + ", grid centre " + centre.ToString("F2") + " (" + GridCentre.Source + "), player " + player.ToString("F2") + ", " + N(HDist(centre, player), "0.00") + " m apart (cell " + N(cell, "0.##") + " m)");
            }
            finally
            {
                try
                {
                    // Turns the camera off if it is still on, for example after an early yield
                    // break; exceptions are ignored.
                    if (CarturCam.Active() && disable != null) disable.Invoke(null, null);
                }
                catch (Exception) { }
                GridState.Enabled = gridWas;
                Kill(bench);
                try
                {
                    // The hammer is removed only when this test added it.
                    if (added && hammer != null && Alive(p))
                    {
                        if (p.IsItemEquiped(hammer)) p.UnequipItem(hammer, false);
                        p.GetInventory().RemoveItem(hammer);
                    }
                }
                catch (Exception) { }
                // God and ghost mode are restored only on the same living local player.
                if (Alive(p))
                {
                    p.SetGodMode(god);
                    p.SetGhostMode(ghost);
                }
            }
        }

        // the repair key with a hammer in hand: nothing while switched off, to the repair piece and back while on,
        // and nothing without a build tool
        private static IEnumerator RepairKeyTest(Player p)
        {
            // The key needs a RepairKey component on the plugin object; a missing component is a
            // FAIL, and the test goes on.
            bool component = ClientTweaksPlugin.Instance != null && ClientTweaksPlugin.Instance.GetComponent<RepairKey>() != null;
            Check("repairkey component", component, "RepairKey on the plugin object " + component + "; key " + (Features.RepairKeyShortcut != null ? Features.RepairKeyShortcut.Value.ToString() : "unbound"));
            // The item held at the start, re-equipped in the finally.
            ItemDrop.ItemData held = F_rightItem != null ? F_rightItem.GetValue(p) as ItemDrop.ItemData : null;
            ItemDrop.ItemData hammer = null;
            bool added = false;
            PieceTable table = null;
            // With saved set, oldCat and oldIdx hold the table's original selection and the
            // finally must put it back.
            Piece.PieceCategory oldCat = default(Piece.PieceCategory);
            Vector2Int oldIdx = Vector2Int.zero;
            bool saved = false;
            try
            {
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                    if (item != null && item.m_shared != null && item.m_shared.m_name == "$item_hammer") { hammer = item; break; }
                if (hammer == null)
                {
                    hammer = p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "", false, false);
                    added = hammer != null;
                }
                if (hammer == null) { Check("repairkey", false, "no hammer and none could be added (bag full?)"); yield break; }
                for (int tries = 0; tries < 3 && !p.IsItemEquiped(hammer); tries++)
                {
                    p.EquipItem(hammer, false);
                    yield return Rt(1f);
                }
                // Build pieces come from the equipped tool through RepairKey.Table.
                table = RepairKey.Table(p);
                if (table == null) { Check("repairkey", false, "hammer in hand " + p.IsItemEquiped(hammer) + " but no build pieces (InPlaceMode " + p.InPlaceMode() + ")"); yield break; }
                oldCat = table.GetSelectedCategory();
                oldIdx = table.GetSelectedIndex();
                saved = true;
                RepairKey.Forget(table);
                Piece.PieceCategory cat, repairCat;
                Vector2Int idx, repairIdx;
                // A normal piece and the repair piece are both needed; the test compares switching
                // between them.
                Piece piece = OrdinaryPiece(table, out cat, out idx);
                if (piece == null) { Check("repairkey", false, "no ordinary (not repair / remove) piece on the hammer that this character can pick"); yield break; }
                if (!RepairKey.FindRepair(table, out repairCat, out repairIdx)) { Check("repairkey", false, "the hammer has no piece with m_repairPiece (or named $piece_repair)"); yield break; }
                string label = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.m_name;
                Log("repairkey: ordinary piece " + piece.name + " (tab " + cat + ", slot " + idx + "), repair piece in tab " + repairCat + " slot " + repairIdx + "; keyboard blocked now " + RepairKey.Blocked(p));

                // Off steps: a key press must not be handled, and the selection and message must
                // stay unchanged.
                string[] names = { "RepairKey off", "master off" };
                for (int i = 0; i < names.Length; i++)
                {
                    Switches(i == 0 ? Features.RepairKey : null, i != 1);
                    // The normal piece is selected, one frame passes, and the message is cleared
                    // right before the key.
                    RepairKey.Select(p, table, cat, idx);
                    yield return null;
                    RepairKey.LastMessage = null;
                    bool handled = RepairKey.OnKey(p);
                    yield return null;
                    Piece now = table.GetSelectedPiece();
                    Check("repairkey " + names[i], !handled && now == piece && table.GetSelectedCategory() == cat && table.GetSelectedIndex() == idx && RepairKey.LastMessage == null,
                          "key handled " + handled + ", selected " + (now != null ? now.name : "none") + " tab " + table.GetSelectedCategory() + " slot " + table.GetSelectedIndex()
                          + " (want unchanged: " + piece.name + " tab " + cat + " slot " + idx + "), message " + (RepairKey.LastMessage ?? "none"));
                }

                // On: the first press must go to the repair piece with the message "Repair". The
                // second must return to the normal piece, slot and category, with its localised
                // name as the message.
                Switches(null, true);
                RepairKey.Select(p, table, cat, idx);
                RepairKey.Forget(table);
                yield return null;
                RepairKey.LastMessage = null;
                bool toRepair = RepairKey.OnKey(p);
                yield return null;
                Piece repair = table.GetSelectedPiece();
                Check("repairkey on: key -> repair", toRepair && RepairKey.IsRepair(repair) && p.InRepairMode() && RepairKey.LastMessage == "Repair",
                      "key handled " + toRepair + ", selected " + (repair != null ? repair.name + " (" + repair.m_name + ", m_repairPiece " + repair.m_repairPiece + ")" : "none")
                      + " tab " + table.GetSelectedCategory() + " slot " + table.GetSelectedIndex() + ", InRepairMode " + p.InRepairMode() + ", message " + (RepairKey.LastMessage ?? "none")
                      + " (want the repair piece, message Repair)");
                yield return Rt(0.2f);
                RepairKey.LastMessage = null;
                bool back = RepairKey.OnKey(p);
                yield return null;
                Piece again = table.GetSelectedPiece();
                Check("repairkey on: key again -> back", back && again == piece && table.GetSelectedCategory() == cat && table.GetSelectedIndex() == idx && RepairKey.LastMessage == label,
                      "key handled " + back + ", selected " + (again != null ? again.name : "none") + " tab " + table.GetSelectedCategory() + " slot " + table.GetSelectedIndex()
                      + ", message " + (RepairKey.LastMessage ?? "none") + " (want " + piece.name + " tab " + cat + " slot " + idx + ", message " + label + ")");
                // The original selection is put back and saved cleared, so the finally does not
                // restore it again.
                RepairKey.Select(p, table, oldCat, oldIdx);
                RepairKey.Forget(table);
                saved = false;
                // With the hammer unequipped, the key must not be handled and must leave no
                // message.
                p.UnequipItem(hammer, false);
                yield return Rt(0.5f);

                RepairKey.LastMessage = null;
                bool noTool = RepairKey.OnKey(p);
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
                            // Select is used when the same live player still holds this table;
                            // otherwise the category and slot are set on the table directly.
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
                    if (Alive(p) && hammer != null)
                    {
                        // A hammer that was not the held item is unequipped, and an added one is
                        // removed. The original item is re-equipped if it is still in the bag.
                        if (hammer != held && p.IsItemEquiped(hammer)) p.UnequipItem(hammer, false);
                        if (added) p.GetInventory().RemoveItem(hammer);
                        else if (hammer == held && !p.IsItemEquiped(hammer)) p.EquipItem(hammer, false);
                        if (held != null && held != hammer && p.GetInventory().ContainsItem(held) && !p.IsItemEquiped(held)) p.EquipItem(held, false);
                    }
                }
                catch (Exception) { }
            }
        }

        private static IEnumerator ModLabelTest()
        {
            // Runs its checks in one go; wrapped as an iterator so it fits in Run's list.
            ModLabel.Run(Log, Check, Skip);
            yield break;
        }

        private static IEnumerator LoadingArtTest()
        {
            LoadingArt.Run(Log, Check, Skip);
            // Same, followed by a 0.3 s real-time wait.
            yield return Rt(0.3f);
        }

        // whether the cycle stands aside for Arrow Turn's Gizmo key, for a set of test config values
        private static IEnumerator ArrowTurnPart()
        {
            // The test values are replaced for each case and put back in the finally.
            Dictionary<string, string> saved = ArrowTurnCfg.TestValues;
            try
            {
                // Each case gives a label, the "Gizmo.ToggleKey" value (null means the key is
                // absent) and the expected result: "G" when the cycle stands aside, "-" when not.
                string[][] cases = {
                    new[] { "Build Review (None)", "None", "-" },
                    new[] { "Arrow Turn default (RightAlt) - fail-first", "RightAlt", "G" },
                    new[] { "unreadable (no key)", null, "G" }
                };
                foreach (string[] c in cases)
                {
                    var values = new Dictionary<string, string>();
                    if (c[1] != null) values["Gizmo.ToggleKey"] = c[1];
                    ArrowTurnCfg.TestValues = values;
                    string got = ArrowTurnCfg.HasGizmo() ? "G" : "-";
                    Check("arrowturn gizmo: " + c[0], got == c[2], "stands aside " + got + " (want " + c[2] + ")");
                }
            }
            finally
            {
                ArrowTurnCfg.TestValues = saved;
            }
            // Logged after the restore, so it shows the real config.
            Log("arrowturn: " + ArrowTurnCfg.Describe());
            yield break;
        }

        // the Gizmo cycle: key ignored while switched off, the steps in order while on, switching off live puts the
        // plain Gizmo back, and the start step follows StartEnabled
        private static IEnumerator GizmoTest(Player p)
        {
            // Without Gizmo, or with ArrowTurn's key set, the whole part is a SKIP.
            if (!GizmoCycle.GizmoPresent) { Skip("gizmo", "Gizmo (" + GizmoCycle.GizmoGuid + ") is not loaded - nothing is patched on purpose"); yield break; }
            if (GizmoCycle.ArrowTurnPresent) { Skip("gizmo", "ZalneNex Arrow Turn is loaded and its [Gizmo] ToggleKey is set - the cycle stands aside on purpose (" + ArrowTurnCfg.Describe() + ")"); yield break; }
            string startResult = GizmoCycle.StartResult;
            bool component = ClientTweaksPlugin.Instance != null && ClientTweaksPlugin.Instance.GetComponent<GizmoCycle>() != null;
            Check("gizmo usable", GizmoCycle.Active && component, "Gizmo layout known " + GizmoCycle.Active + ", key component " + component + ", key " + (Features.GizmoKey != null ? Features.GizmoKey.Value.ToString() : "unbound") + "; first frame: " + startResult);
            // Without a known layout the remaining steps are not run.
            if (!GizmoCycle.Active) yield break;
            bool registered = ClientTweaksPlugin.Registered.Contains("GizmoPlayerPatch_GetRotationAxis_Lock");
            Check("gizmo axis-lock hook", registered && GizmoCycle.AxisHooked, "registered " + registered + ", Harmony owner on GetRotationAxis " + GizmoCycle.AxisHooked);
            // StartEnabled must default to false; the current value is only logged.
            Check("gizmo StartEnabled default false", Features.GizmoStartEnabled != null && !(bool)Features.GizmoStartEnabled.DefaultValue,
                  "default " + (Features.GizmoStartEnabled != null ? Features.GizmoStartEnabled.DefaultValue.ToString() : "unbound") + ", this cfg " + (Features.GizmoStartEnabled != null ? Features.GizmoStartEnabled.Value.ToString() : "?"));
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            Log("gizmo: keyboard free for the key now " + GizmoCycle.CanTakeKey(p));
            Switches(null, true);
            // Baseline: patched, normal step, normal lock.
            GizmoCycle.RestoreTo(true, GizmoCycle.GZ_NORMAL, GizmoCycle.GZ_NORMAL);
            yield return null;

            Vector3 axis = GizmoCycle.AxisNow();
            // Normal Gizmo means an up axis, with no X or Z key held.
            Check("gizmo baseline: normal Gizmo", GizmoCycle.IsGizmoFullyPatched() && axis == Vector3.up, "patched " + GizmoCycle.IsGizmoFullyPatched() + ", axis " + axis + " (want patched, up - no X/Z key held)");

            string[] names = { "GizmoCycle off", "master off" };
            for (int i = 0; i < names.Length; i++)
            {
                // Two frames pass after the switch change before the key is pressed.
                Switches(i == 0 ? Features.GizmoCycle : null, i != 1);
                yield return null;
                yield return null;
                GizmoCycle.LastMessage = null;
                bool handled = GizmoCycle.OnKey(p);
                Vector3 now = GizmoCycle.AxisNow();
                // Off: key not handled, still fully patched, step normal, no message, axis up.
                Check("gizmo " + names[i] + ": key does nothing", !handled && GizmoCycle.IsGizmoFullyPatched() && GizmoCycle.State == GizmoCycle.GZ_NORMAL && GizmoCycle.LastMessage == null && now == Vector3.up,
                      "key handled " + handled + ", patched " + GizmoCycle.IsGizmoFullyPatched() + ", step " + StepName(GizmoCycle.State) + ", axis " + now + ", message " + (GizmoCycle.LastMessage ?? "none") + " (want unchanged normal Gizmo)");
            }

            Switches(null, true);
            yield return null;
            // Seven presses from normal: OFF, TURN, TILT_X, TILT_Z, then round again to OFF, TURN,
            // TILT_X. That covers one full cycle and a wrap, and leaves the cycle at TILT_X for
            // the next check.
            int[] steps = { GizmoCycle.GZ_OFF, GizmoCycle.GZ_TURN, GizmoCycle.GZ_TILT_X, GizmoCycle.GZ_TILT_Z, GizmoCycle.GZ_OFF, GizmoCycle.GZ_TURN, GizmoCycle.GZ_TILT_X };
            for (int k = 0; k < steps.Length; k++)
            {
                GizmoCycle.LastMessage = null;
                bool handled = GizmoCycle.OnKey(p);
                yield return null;
                int want = steps[k];
                bool patched = GizmoCycle.IsGizmoPatched();
                Vector3 got = patched ? GizmoCycle.AxisNow() : Vector3.zero;
                // TILT_X expects the right axis, TILT_Z forward, anything else up.
                Vector3 wantAxis = want == GizmoCycle.GZ_TILT_X ? Vector3.right : want == GizmoCycle.GZ_TILT_Z ? Vector3.forward : Vector3.up;
                // OFF expects unpatched with a normal lock. Every other step expects fully
                // patched, the lock equal to the step, and the mapped axis.
                bool ok = handled && GizmoCycle.State == want && (want == GizmoCycle.GZ_OFF ? !patched && GizmoCycle.Lock == GizmoCycle.GZ_NORMAL : GizmoCycle.IsGizmoFullyPatched() && GizmoCycle.Lock == want && got == wantAxis);
                Check("gizmo on: press " + (k + 1) + " -> " + StepName(want), ok,
                      "key handled " + handled + ", step " + StepName(GizmoCycle.State) + ", Gizmo patched " + patched + ", lock " + StepName(GizmoCycle.Lock) + ", axis " + (patched ? got.ToString() : "-")
                      + ", message " + (GizmoCycle.LastMessage ?? "none") + " (want " + StepName(want) + (want == GizmoCycle.GZ_OFF ? ", unpatched" : ", patched, axis " + wantAxis) + ")");
            }

            // Switched off live while at TILT_X; two frames later plain Gizmo must be back with no
            // lock.
            Features.GizmoCycle.Value = false;
            yield return null;
            yield return null;
            Vector3 after = GizmoCycle.AxisNow();
            Check("gizmo GizmoCycle off live (from tilt): plain Gizmo", GizmoCycle.IsGizmoFullyPatched() && GizmoCycle.Lock == GizmoCycle.GZ_NORMAL && GizmoCycle.State == GizmoCycle.GZ_NORMAL && after == Vector3.up,
                  "patched " + GizmoCycle.IsGizmoFullyPatched() + ", lock " + StepName(GizmoCycle.Lock) + ", step " + StepName(GizmoCycle.State) + ", axis " + after + " (want patched, no lock, axis up)");
            Switches(null, true);
            yield return null;
            yield return null;
            // One press from normal leads to OFF, and it must be unpatched. Then the master goes
            // off live and Gizmo must be patched again.
            GizmoCycle.OnKey(p);
            yield return null;
            bool wasOff = !GizmoCycle.IsGizmoPatched();
            Features.All.Value = false;
            yield return null;
            yield return null;
            Check("gizmo master off live (from OFF): Gizmo back on", wasOff && GizmoCycle.IsGizmoFullyPatched() && GizmoCycle.State == GizmoCycle.GZ_NORMAL,
                  "was unpatched at OFF " + wasOff + ", patched now " + GizmoCycle.IsGizmoFullyPatched() + ", step " + StepName(GizmoCycle.State) + " (want re-patched, normal)");
            Switches(null, true);
            yield return null;

            bool startWas = Features.GizmoStartEnabled.Value;
            try
            {
                // StartEnabled true must give patched normal, and false must give unpatched OFF.
                // The value and StartResult are restored afterwards.
                GizmoCycle.RestoreTo(true, GizmoCycle.GZ_NORMAL, GizmoCycle.GZ_NORMAL);
                Features.GizmoStartEnabled.Value = true;
                GizmoCycle.ApplyStart(true);
                bool on = GizmoCycle.IsGizmoFullyPatched() && GizmoCycle.State == GizmoCycle.GZ_NORMAL;
                string onResult = GizmoCycle.StartResult;
                Features.GizmoStartEnabled.Value = false;
                GizmoCycle.ApplyStart(true);
                bool off = !GizmoCycle.IsGizmoPatched() && GizmoCycle.State == GizmoCycle.GZ_OFF;
                Check("gizmo start step", on && off, "StartEnabled true -> \"" + onResult + "\" (on " + on + "); false -> \"" + GizmoCycle.StartResult + "\" (off " + off + ")");
            }
            finally
            {
                Features.GizmoStartEnabled.Value = startWas;
                GizmoCycle.StartResult = startResult;
            }
        }

        // three deaths (recap off, on, soft death) with the bag saved and emptied first; the recap box is followed
        // through the black screen, the Loading panel and the world, with screenshots, and skills and bag are put
        // back afterwards
        private static IEnumerator DeathRecapTest()
        {
            // Without the switch or the death timer field the part cannot run; each is a FAIL.
            if (DeathRecap.Switch == null) { Check("deathrecap", false, "[Features] DeathRecap is not bound"); yield break; }
            if (F_timeSinceDeath == null) { Check("deathrecap", false, "Player.m_timeSinceDeath not found - cannot force a hard death"); yield break; }
            Player first = Player.m_localPlayer;
            if (!Alive(first)) { Check("deathrecap", false, "no living local player"); yield break; }
            bool switchWas = DeathRecap.Switch.Value;
            // Lower-case names parsed case-insensitively. A name missing from the enum is skipped.
            string[] skillNames = { "swords", "knives", "clubs", "polearms", "spears", "blocking", "axes", "bows", "elementalmagic", "bloodmagic", "unarmed", "pickaxes", "woodcutting", "crossbows", "jump", "sneak", "run", "swim", "fishing", "cooking", "farming", "crafting" };
            int raised = 0;
            foreach (string s in skillNames)
            {
                Skills.SkillType type;
                try { type = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), s, true); }
                catch (Exception) { continue; }
                float level = first.GetSkills().GetSkillLevel(type);
                // Each skill below 15 is raised by the gap. Example: 3.2 is raised by 11.8 to 15.
                // The saved package below is taken after raising, so the raised levels are what
                // gets restored.
                if (level < 15f)
                {
                    first.GetSkills().CheatRaiseSkill(s, 15f - level, false);
                    raised++;
                }
            }
            if (raised > 0) Log("deathrecap: raised " + raised + " skills to 15 for the test (they stay)");
            // Skill levels are serialised once and loaded back after each death and in the
            // finally.
            ZPackage skillPkg = new ZPackage();
            first.GetSkills().Save(skillPkg);
            byte[] skillBytes = skillPkg.GetArray();
            var skillsBefore = Levels(first);
            // The bag is serialised and also written as a backup file next to the screenshots. A
            // failed write is ignored.
            ZPackage bagPkg = new ZPackage();
            first.GetInventory().Save(bagPkg);
            byte[] bagBytes = bagPkg.GetArray();
            int bagCount = first.GetInventory().NrOfItems();
            string backup = Path.Combine(Path.Combine(Paths.ConfigPath, "ZalneNex-autotest"), "deathrecap_bag_backup.bin");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                File.WriteAllBytes(backup, bagBytes);
            }
            catch (Exception) { }
            // The bag is emptied before any death; the finally loads it back from the saved
            // package.
            first.UnequipAllItems();
            first.GetInventory().RemoveAll();
            Log("deathrecap: " + bagCount + " items saved (copy in " + backup + ") and the bag emptied; skills: " + Describe(skillsBefore));
            bool bagBack = false;
            bool skillsBack = false;
            try
            {
                // m=0 is recap off with a hard death, m=1 recap on with a hard death, m=2 recap on
                // with a soft death.
                string[] modes = { "off", "on", "soft" };
                for (int m = 0; m < 3; m++)
                {
                    string tag = "deathrecap " + modes[m];
                    bool recapOn = m > 0;
                    bool hard = m < 2;
                    // Re-read each round, since each respawn brings a new player object.
                    Player victim = Player.m_localPlayer;
                    if (!Alive(victim)) { Check(tag, false, "no living local player before the death"); yield break; }
                    DeathRecap.Switch.Value = recapOn;
                    string shownBefore = DeathRecap.LastShown;
                    bool pendingBefore = DeathRecap.Pending != null;
                    victim.SetGodMode(false);
                    victim.SetGhostMode(false);
                    if (victim.GetSEMan() != null) victim.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectSoftDeath, true);
                    // For a hard death, the time since the last death is set 100000 s past
                    // m_hardDeathCooldown; for a soft death it is set to 0. The drop checks below
                    // confirm which kind happened.
                    F_timeSinceDeath.SetValue(victim, hard ? victim.m_hardDeathCooldown + 100000f : 0f);
                    var levels = Levels(victim);
                    Log(tag + ": killing the player - " + (hard ? "hard" : "soft") + " death, DeathRecap " + recapOn + ", time since death " + N((float)F_timeSinceDeath.GetValue(victim), "0") + " s vs cooldown " + N(victim.m_hardDeathCooldown, "0") + " s, pending before " + pendingBefore);
                    float t0 = Time.realtimeSinceStartup;
                    // 1e6 damage every 0.5 s until the player is dead, for up to 10 s.
                    while (!victim.IsDead() && Time.realtimeSinceStartup - t0 < 10f)
                    {
                        HitData hit = new HitData();
                        hit.m_damage.m_damage = 1e6f;
                        hit.m_point = victim.transform.position;
                        victim.Damage(hit);
                        yield return Rt(0.5f);
                    }
                    if (!victim.IsDead()) { Check(tag, false, "the player did not die within 10 s of a 1,000,000 true-damage hit (health " + N(victim.GetHealth(), "0") + ")"); yield break; }
                    Log(tag + ": dead after " + N(Time.realtimeSinceStartup - t0, "0.0") + " s; waiting for the respawn Loading panel");

                    float hold = DeathRecap.Hold;
                    bool panelSeen = false, boxSeen = false, onBlack = false, onPanel = false, inWorld = false, dropped = false, ownLayer = false, outside = false;
                    float panelOpen = -1f, panelClosed = -1f, screensGone = -1f, boxUp = -1f, boxGone = -1f;
                    float minAlpha = 2f, bgAlpha = -1f, midAlpha = -1f, endAlpha = -1f;
                    bool shotBlack = false, shotLoading = false, shotMid = false, shotEnd = false, fits = false;
                    string fitNote = "not measured";
                    string boxText = null;
                    string prefix = "deathrecap_" + modes[m] + "_";
                    var shots = new List<string>();
                    t0 = Time.realtimeSinceStartup;
                    // Watched every frame for up to 75 s plus the hold time.
                    while (Time.realtimeSinceStartup - t0 < 75f + hold)
                    {
                        float now = Time.realtimeSinceStartup;
                        Hud hud = Hud.instance;
                        Component black = Ui.HudScreen(hud);
                        // Alpha of the black screen, or 0 while it is inactive.
                        float blackAlpha = black != null && black.gameObject.activeInHierarchy ? Ui.GetAlpha(black) : 0f;
                        bool panel = hud != null && hud.m_loadingProgress != null && hud.m_loadingProgress.activeInHierarchy;
                        if (panel && !panelSeen)
                        {
                            panelSeen = true;
                            panelOpen = now;
                            Log(tag + ": Loading panel open " + N(now - t0, "0.0") + " s after the death");
                        }
                        if (panelSeen && !panel && panelClosed < 0f) panelClosed = now;
                        // The screens count as up while the black alpha is above 0.02 or the
                        // Loading panel is active.
                        bool screens = blackAlpha > 0.02f || panel;
                        // Set on the first frame after the panel has been seen in which both
                        // screens are gone.
                        if (panelSeen && !screens && screensGone < 0f)
                        {
                            screensGone = now;
                            Log(tag + ": black screen and Loading panel gone " + N(now - panelOpen, "0.0") + " s after the panel opened (in the world)");
                        }
                        GameObject box = DeathRecap.Box;
                        bool up = box != null && box.activeInHierarchy;
                        if (up && !boxSeen)
                        {
                            boxSeen = true;
                            boxUp = now;
                            boxText = BoxText(box.transform);
                            // ownLayer: the box shares the black screen's parent and is its last
                            // child, which Unity UI draws on top of its siblings.
                            ownLayer = black != null && box.transform.parent == black.transform.parent && box.transform.GetSiblingIndex() == box.transform.parent.childCount - 1;
                            outside = black != null && !box.transform.IsChildOf(black.transform) && (hud.m_loadingProgress == null || !box.transform.IsChildOf(hud.m_loadingProgress.transform));
                            bgAlpha = DeathRecap.Background != null ? Ui.GetColor(DeathRecap.Background).a : -1f;
                            Log(tag + ": recap box up " + N(now - t0, "0.0") + " s after the death (black screen alpha " + N(blackAlpha, "0.00") + ", panel open " + panel + "): " + Plain(boxText));
                        }
                        if (boxSeen && !up && boxGone < 0f)
                        {
                            boxGone = now;
                            Log(tag + ": recap box gone " + (screensGone >= 0f ? N(now - screensGone, "0.0") + " s after the loading screen went" : "while the screens were still up"));
                        }
                        // Set when the box went away before the screens cleared.
                        if (boxSeen && !up && screensGone < 0f) dropped = true;
                        if (up)
                        {
                            // onBlack is only possible before the panel appears and while the
                            // black alpha is above 0.5.
                            if (!panelSeen && blackAlpha > 0.5f) onBlack = true;
                            if (panel) onPanel = true;
                            if (screensGone >= 0f) inWorld = true;
                            // The lowest box alpha seen while the screens were up; the layer check
                            // requires at least 0.99.
                            if (screens) minAlpha = Mathf.Min(minAlpha, DeathRecap.GroupAlpha);
                        }
                        // Up to four screenshots, one each: the black wait (from 3.5 s, before the
                        // panel), the first panel frame, hold/2 in the world and hold-0.5 in the
                        // world. Example: hold 3 gives 1.5 s and 2.5 s.
                        if (!shotBlack && !panelSeen && now - t0 >= 3.5f && blackAlpha > 0.5f)
                        {
                            shotBlack = true;
                            TakeShot(prefix + "black", tag, "black wait, box up " + up + ", black alpha " + N(blackAlpha, "0.00"), shots);
                        }
                        if (!shotLoading && panel)
                        {
                            shotLoading = true;
                            TakeShot(prefix + "loading", tag, "Loading panel, box up " + up + ", black alpha " + N(blackAlpha, "0.00"), shots);
                        }
                        if (!shotMid && screensGone >= 0f && now - screensGone >= hold * 0.5f)
                        {
                            shotMid = true;
                            // The fit is measured at the midpoint, while the box should be fully
                            // shown.
                            fitNote = FitNote(out fits);
                            midAlpha = up ? DeathRecap.GroupAlpha : -1f;
                            TakeShot(prefix + "worldmid", tag, N(hold * 0.5f, "0.0") + " s in the world, box up " + up + ", box alpha " + N(midAlpha, "0.00"), shots);
                        }
                        if (!shotEnd && screensGone >= 0f && now - screensGone >= hold - 0.5f)
                        {
                            shotEnd = true;
                            endAlpha = up ? DeathRecap.GroupAlpha : -1f;
                            TakeShot(prefix + "holdend", tag, N(hold - 0.5f, "0.0") + " s in the world, box up " + up + ", box alpha " + N(endAlpha, "0.00"), shots);
                        }
                        // Stops 0.5 s after the box goes (recap on), or hold+1.5 s after the
                        // screens went. Example: hold 3 gives 4.5 s.
                        if ((recapOn && boxGone >= 0f && now - boxGone > 0.5f) || (screensGone >= 0f && now - screensGone > hold + 1.5f)) break;
                        yield return null;
                    }
                    Log(tag + ": panel " + (panelClosed >= 0f ? "open " + N(panelClosed - panelOpen, "0.0") + " s" : panelSeen ? "never closed" : "never opened")
                        + ", box " + (boxSeen ? "up " + N(boxUp - t0, "0.0") + " s after the death, " + (boxGone >= 0f ? "gone " + N(boxGone - (screensGone >= 0f ? screensGone : boxUp), "0.0") + " s after the loading screen" : "never went") : "never shown")
                        + "; screenshots " + (shots.Count > 0 ? string.Join(", ", shots.ToArray()) : "none"));

                    Player respawned = null;
                    t0 = Time.realtimeSinceStartup;
                    // Waits up to 30 s for a new living, non-teleporting local player other than
                    // the victim.
                    while (Time.realtimeSinceStartup - t0 < 30f)
                    {
                        Player local = Player.m_localPlayer;
                        if (local != null && local != victim && !local.IsDead() && !local.IsTeleporting())
                        {
                            respawned = local;
                            break;
                        }
                        yield return Rt(0.25f);
                    }
                    yield return Rt(0.5f);

                    bool boxActive = DeathRecap.Box != null && DeathRecap.Box.activeSelf;
                    // Levels after the death, from the new player, or from the victim when none
                    // appeared.
                    var after = respawned != null ? Levels(respawned) : Levels(victim);
                    var drops = new List<KeyValuePair<Skills.SkillType, float>>();
                    foreach (var pair in levels)
                    {
                        float v;
                        // Only losses of 0.05 or more count as drops. They are sorted biggest
                        // first to match the order the recap should use.
                        if (after.TryGetValue(pair.Key, out v) && pair.Value - v >= 0.05f) drops.Add(new KeyValuePair<Skills.SkillType, float>(pair.Key, pair.Value - v));
                    }
                    drops.Sort((x, y) => y.Value.CompareTo(x.Value));
                    var dropText = new List<string>();
                    foreach (var d in drops) dropText.Add(d.Key + " " + N(levels[d.Key], "0.00") + "->" + N(after[d.Key], "0.00"));
                    string measured = drops.Count + " skills dropped" + (dropText.Count > 0 ? ": " + string.Join(", ", dropText.ToArray()) : "");

                    Check(tag + ": respawn Loading panel opened and closed, loading screen gone", panelSeen && panelClosed >= 0f && screensGone >= 0f,
                          "opened " + panelSeen + ", open for " + N(panelClosed >= 0f ? panelClosed - panelOpen : -1f, "0.0") + " s, screens gone " + (screensGone >= 0f));
                    Check(tag + ": respawned", respawned != null, respawned != null ? "new local player alive" : "no new living local player within 30 s");
                    // A hard death must drain something, a soft death nothing.
                    if (hard) Check(tag + ": the hard death drained skills", drops.Count > 0, measured);
                    else Check(tag + ": the soft death drained nothing", drops.Count == 0, measured);
                    if (!recapOn)
                    {
                        // Off: no box at any time, idle phase, nothing pending, LastShown
                        // unchanged.
                        Check(tag + ": NO recap box at any time (black wait, panel, " + N(hold + 1.5f, "0.0") + " s in the world), nothing pending (fail-first)",
                              !boxSeen && DeathRecap.Phase == DeathRecap.Idle && DeathRecap.Pending == null && DeathRecap.LastShown == shownBefore,
                              "box seen " + boxSeen + ", phase " + DeathRecap.Phase + ", pending " + (DeathRecap.Pending != null) + ", last shown changed " + (DeathRecap.LastShown != shownBefore));
                    }
                    else
                    {
                        Check(tag + ": box up on the black \"You died\" screen, before the Loading panel", onBlack,
                              "first up " + N(boxUp >= 0f ? boxUp - (panelOpen >= 0f ? panelOpen : boxUp) : 0f, "0.0") + " s relative to the panel opening");
                        Check(tag + ": box up on the Loading panel", onPanel, "seen while the panel was open: " + onPanel);
                        Check(tag + ": box up in the world after the loading screen", inWorld, "seen after the screens went: " + inWorld);
                        Check(tag + ": box never dropped out while the screens were up", boxSeen && !dropped, "dropped out: " + dropped);
                        Check(tag + ": its own layer: last child of LoadingBlack's parent, not inside LoadingBlack or the panel, own alpha 1 throughout the screens", ownLayer && outside && minAlpha >= 0.99f,
                              "last child of LoadingBlack's parent " + ownLayer + ", outside both " + outside + ", lowest own alpha " + N(minAlpha, "0.00"));
                        Check(tag + ": near-solid black box", bgAlpha >= 0.85f, "background alpha " + N(bgAlpha, "0.00"));
                        if (hard)
                            Check(tag + ": text lists the measured drops biggest first, then every other skill in grey by name with (0) - all of them", RecapMatches(boxText, LossHeader, drops, levels, after),
                                  "box: " + Plain(boxText) + " || measured: " + measured);
                        else
                            Check(tag + ": \"No skills lost\", then every skill in grey by name with (0)", RecapMatches(boxText, NoLossText, drops, levels, after), "box: " + Plain(boxText));
                        Check(tag + ": the whole list fits on the screen (box inside the screen, text inside the box, font 14-26)", fits, fitNote);
                        Check(tag + ": LastShown = the box text", boxText != null && DeathRecap.LastShown == boxText, "LastShown: " + Plain(DeathRecap.LastShown));
                        float held = boxGone >= 0f && screensGone >= 0f ? boxGone - screensGone : -1f;
                        // Box gone within 0.5 s of the hold time after the screens, hold equal to
                        // 3, alpha at least 0.99 at the midpoint, and alpha strictly between 0.05
                        // and 0.95 at hold-0.5.
                        Check(tag + ": held HoldSeconds (3) in the world, full at half of it, fading at the end",
                              Mathf.Abs(held - hold) <= 0.5f && Mathf.Abs(hold - 3f) < 0.01f && midAlpha >= 0.99f && endAlpha > 0.05f && endAlpha < 0.95f,
                              "gone " + N(held, "0.00") + " s after the loading screen (HoldSeconds " + N(hold, "0.0") + "), alpha at " + N(hold * 0.5f, "0.0") + " s " + N(midAlpha, "0.00") + ", at " + N(hold - 0.5f, "0.0") + " s " + N(endAlpha, "0.00"));
                        Check(tag + ": cleared afterwards (hidden, idle, nothing pending)", !boxActive && DeathRecap.Phase == DeathRecap.Idle && DeathRecap.Pending == null,
                              "box active " + boxActive + ", phase " + DeathRecap.Phase + ", pending " + (DeathRecap.Pending != null));
                    }
                    if (respawned == null) { Check(tag, false, "no player to put the skills back on - stopping"); yield break; }
                    // Skills reloaded after every death. If they do not match the saved levels,
                    // the part stops here.
                    respawned.GetSkills().Load(new ZPackage(skillBytes));
                    skillsBack = SameLevels(skillsBefore, Levels(respawned));
                    if (!skillsBack)
                    {
                        Check(tag + ": skills put back", false, "now: " + Describe(Levels(respawned)) + " || want: " + Describe(skillsBefore));
                        yield break;
                    }
                    yield return Rt(2f);
                }

                Check("deathrecap: skills put back after the deaths", skillsBack, Describe(Levels(Player.m_localPlayer)));
                // Synthetic layout of 45 rows, the header plus 44 kept rows. It is laid out, given
                // two frames, measured, then cleared.
                var rows = new List<string>();
                rows.Add(LossHeader);
                for (int h = 0; h < 44; h++)
                    rows.Add("<color=" + DeathRecap.NoLossColor + ">Test skill " + h.ToString("00", CultureInfo.InvariantCulture) + "   10.0 -> 10.0   (0)</color>");
                bool laid = DeathRecap.TestLayout(string.Join("\n", rows.ToArray()), rows.Count, true);
                yield return null;
                yield return null;
                bool fitsAll = false;
                string note = laid ? FitNote(out fitsAll) : "no recap box to lay out";
                DeathRecap.TestLayout(null, 0, false);
                Check("deathrecap: a 45-row list fits on the screen (font shrinks, never below 14)", fitsAll, note);
            }
            finally
            {
                // Always restores the switch. The bag and skills are loaded onto whichever local
                // player is alive now, and equipment is re-applied by reflection.
                DeathRecap.Switch.Value = switchWas;
                Player last = Player.m_localPlayer;
                if (Alive(last))
                {
                    try
                    {
                        if (!skillsBack)
                        {
                            last.GetSkills().Load(new ZPackage(skillBytes));
                            skillsBack = SameLevels(skillsBefore, Levels(last));
                        }
                        last.GetInventory().Load(new ZPackage(bagBytes));
                        if (M_equipInventory != null) M_equipInventory.Invoke(last, null);
                        // Judged by item count only.
                        bagBack = last.GetInventory().NrOfItems() == bagCount;
                    }
                    catch (Exception ex) { Log("deathrecap: putting the bag/skills back threw " + ex.Message); }
                }
                Check("deathrecap: bag put back", bagBack,
                      (Alive(last) ? last.GetInventory().NrOfItems() + " items (want " + bagCount + "), equipped " + last.GetInventory().GetEquippedItems().Count : "no living player")
                      + (bagBack ? "" : " - the saved bag is in " + backup));
                if (!skillsBack) Check("deathrecap: skills put back (finally)", false, "not restored");
                // The backup file is deleted only once the bag count matches.
                if (bagBack)
                {
                    try { File.Delete(backup); } catch (Exception) { }
                }
            }
        }

        private static string StepName(int s)
        {
            switch (s)
            {
                case GizmoCycle.GZ_TURN: return "TURN";
                case GizmoCycle.GZ_TILT_X: return "TILT_X";
                case GizmoCycle.GZ_TILT_Z: return "TILT_Z";
                // Any other value, including GZ_NORMAL, is the normal step.
                case GizmoCycle.GZ_OFF: return "OFF";
            }
            return "normal";
        }

        // a piece the hammer can build with and that is no Repair and no Remove - the selected category first;
        // the first pass looks for woodwall, the second takes any such piece
        private static Piece OrdinaryPiece(PieceTable t, out Piece.PieceCategory cat, out Vector2Int idx)
        {
            // The selected category first, then the table's other categories without duplicates.
            var cats = new List<Piece.PieceCategory>();
            cats.Add(t.GetSelectedCategory());
            if (t.m_categories != null) foreach (Piece.PieceCategory c in t.m_categories) if (!cats.Contains(c)) cats.Add(c);
            for (int pass = 0; pass < 2; pass++)
                foreach (Piece.PieceCategory c in cats)
                {
                    int num = t.GetAvailablePiecesInCategory(c);
                    for (int i = 0; i < num; i++)
                    {
                        // Slots are laid out 15 per row. Example: i=17 gives (2,1).
                        Vector2Int at = new Vector2Int(i % 15, i / 15);
                        Piece pc = t.GetPiece(c, at);
                        if (pc == null || RepairKey.IsRepair(pc) || pc.m_removePiece) continue;
                        // Pass 0 accepts only woodwall; pass 1 takes the first piece that is
                        // neither repair nor remove.
                        if (pass == 1 || pc.name == "woodwall") { cat = c; idx = at; return pc; }
                    }
                }
            // When nothing is found: the selected category, slot zero and null.
            cat = t.GetSelectedCategory(); idx = Vector2Int.zero; return null;
        }

        // a screenshot, logged and added to the list of taken shots
        private static void TakeShot(string name, string tag, string what, List<string> shots)
        {
            // A failed capture is logged as FAILED and left out of the list.
            string path = Shot(name);
            Log(tag + ": screenshot (" + what + ") -> " + (path != null ? path : "FAILED"));
            if (path != null) shots.Add(Path.GetFileName(path));
        }

        private static bool RecapMatches(string text, string header, List<KeyValuePair<Skills.SkillType, float>> drops,
                                         Dictionary<Skills.SkillType, float> before, Dictionary<Skills.SkillType, float> after)
        {
            // Rejects empty text, or a header that disagrees with the drops: LossHeader exactly
            // when there are drops.
            if (string.IsNullOrEmpty(text) || (header == LossHeader) != drops.Count > 0) return false;
            string[] lines = text.Split('\n');
            if (lines[0] != header) { Log("recap check: header is " + Plain(lines[0])); return false; }
            int want = 1 + before.Count;  // one line per skill, every skill
            // Example: 22 skills with 3 drops need 23 lines: the header, 3 drop lines, 19 kept
            // lines.
            if (lines.Length != want) { Log("recap check: " + lines.Length + " lines, want " + want + " (header + " + drops.Count + " drops + " + (before.Count - drops.Count) + " kept)"); return false; }
            float lastDrop = float.MaxValue;
            var used = new List<Skills.SkillType>();  // each skill appears exactly once
            for (int i = 1; i <= drops.Count; i++)
            {
                Match m = s_recapLine.Match(lines[i]);
                if (!m.Success) { Log("recap check: line " + i + " does not parse: " + lines[i]); return false; }
                float levelBefore = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), levelAfter = float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), lost = float.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
                // Losses must not rise from line to line, with 0.001 slack.
                if (lost > lastDrop + 0.001f) { Log("recap check: line " + i + " is not in biggest-first order"); return false; }
                lastDrop = lost;
                bool ok = false;
                foreach (var drop in drops)
                    if (!used.Contains(drop.Key) && RecapName(drop.Key) == m.Groups[1].Value && Mathf.Abs(before[drop.Key] - levelBefore) <= 0.051f && Mathf.Abs(after[drop.Key] - levelAfter) <= 0.051f && Mathf.Abs(drop.Value - lost) <= 0.051f) { used.Add(drop.Key); ok = true; break; }
                if (!ok) { Log("recap check: line " + i + " matches no measured drop: " + lines[i]); return false; }
            }
            string prev = null;
            for (int i = 1 + drops.Count; i < lines.Length; i++)
            {
                Match m = s_keptLine.Match(lines[i]);
                if (!m.Success) { Log("recap check: kept line " + i + " does not parse: " + lines[i]); return false; }
                string n = m.Groups[1].Value;
                // Kept lines must be in ordinal name order.
                if (prev != null && string.CompareOrdinal(prev, n) > 0) { Log("recap check: kept line " + i + " is not in name order"); return false; }
                prev = n;
                float levelBefore = float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), levelAfter = float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                bool ok = false;
                foreach (var x in before)
                {
                    float y;
                    // A kept line must belong to an unused skill that lost less than 0.05.
                    if (!used.Contains(x.Key) && RecapName(x.Key) == n && after.TryGetValue(x.Key, out y) && Mathf.Abs(x.Value - levelBefore) <= 0.051f && Mathf.Abs(y - levelAfter) <= 0.051f && x.Value - y < 0.05f) { used.Add(x.Key); ok = true; break; }
                }
                if (!ok) { Log("recap check: kept line " + i + " matches no skill that lost nothing: " + lines[i]); return false; }
            }
            // Every skill must have been matched exactly once.
            return used.Count == before.Count;
        }

        // the recap box's fit: font 14-26, box fully inside the screen, text inside the box
        private static string FitNote(out bool ok)
        {
            ok = false;
            GameObject go = DeathRecap.Box;
            Component txt = DeathRecap.TextComp;
            RectTransform rt = go != null ? go.transform as RectTransform : null;
            // No box or text component means fail with a note.
            if (rt == null || txt == null) return "no box / text";
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            Rect s = new Rect(0, 0, Screen.width, Screen.height);
            float minx = float.MaxValue, maxx = float.MinValue, miny = float.MaxValue, maxy = float.MinValue;
            foreach (Vector3 c in corners)
            {
                minx = Mathf.Min(minx, c.x); maxx = Mathf.Max(maxx, c.x);
                miny = Mathf.Min(miny, c.y); maxy = Mathf.Max(maxy, c.y);
            }
            // The box's world corners are compared against the screen rectangle with 0.5 slack.
            bool inScreen = minx >= s.xMin - 0.5f && maxx <= s.xMax + 0.5f && miny >= s.yMin - 0.5f && maxy <= s.yMax + 0.5f;
            // fontSize and preferredHeight are read by reflection, so any text component type
            // works.
            PropertyInfo fontProperty = txt.GetType().GetProperty("fontSize"), heightProperty = txt.GetType().GetProperty("preferredHeight");
            float fontSize = fontProperty != null ? (float)fontProperty.GetValue(txt, null) : -1f, textHeight = heightProperty != null ? (float)heightProperty.GetValue(txt, null) : -1f;
            RectTransform textRect = txt.transform as RectTransform;
            float boxH = textRect != null ? textRect.rect.height : -1f;
            int rows = DeathRecap.PendingRows;
            // Above MaxLines rows the font may shrink to anywhere from 14 to 26; otherwise it must
            // be exactly 26.
            bool fontOk = rows > DeathRecap.MaxLines ? fontSize >= 13.99f && fontSize <= 26.01f : Mathf.Abs(fontSize - 26f) < 0.01f;
            // The text's preferred height must fit within the text rect's height plus 1.
            ok = inScreen && fontOk && textHeight > 0f && textHeight <= boxH + 1f;
            return rows + " rows, font " + N(fontSize, "0.0") + ", text " + N(textHeight, "0") + " of " + N(boxH, "0") + " high, box y " + N(miny, "0") + ".." + N(maxy, "0") + " x " + N(minx, "0") + ".." + N(maxx, "0") + " in a screen of y " + N(s.yMin, "0") + ".." + N(s.yMax, "0") + " x " + N(s.xMin, "0") + ".." + N(s.xMax, "0");
        }

        private static Dictionary<Skills.SkillType, float> Levels(Player p)
        {
            var result = new Dictionary<Skills.SkillType, float>();
            Skills sk = p != null ? p.GetSkills() : null;
            if (sk == null) return result;
            // Maps each skill type in the player's skill list to its level. A missing player or
            // skills object gives an empty map.
            foreach (var skill in sk.GetSkillList())
                if (skill != null && skill.m_info != null) result[skill.m_info.m_skill] = skill.m_level;
            return result;
        }

        private static bool SameLevels(Dictionary<Skills.SkillType, float> a, Dictionary<Skills.SkillType, float> b)
        {
            foreach (var p in a)
            {
                // Skills near 0 in a are ignored. Extra skills in b are not checked.
                if (p.Value < 0.001f) continue;
                float v;
                if (!b.TryGetValue(p.Key, out v) || Mathf.Abs(v - p.Value) > 0.001f) return false;
            }
            return true;
        }

        private static string Describe(Dictionary<Skills.SkillType, float> lv)
        {
            var names = new List<KeyValuePair<Skills.SkillType, float>>();
            // Only levels of 0.1 or more, highest first, for the log.
            foreach (var p in lv) if (p.Value >= 0.1f) names.Add(p);
            names.Sort((x, y) => y.Value.CompareTo(x.Value));
            var parts = new List<string>();
            foreach (var p in names) parts.Add(p.Key + " " + N(p.Value, "0.00"));
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "(none above 0.1)";
        }

        // the skill name as the recap writes it (DeathRecap.SkillName, looked up by reflection), the enum name when
        // that is not there
        private static string RecapName(Skills.SkillType t)
        {
            try
            {
                // Falls back to the enum name when the method is missing or throws.
                if (M_skillName != null) return (string)M_skillName.Invoke(null, new object[] { t });
            }
            catch (Exception) { }
            return t.ToString();
        }

        private static string Plain(string t)
        {
            // Strips every tag and joins lines with " | " for a one-line log.
            return t != null ? Regex.Replace(t, "<[^>]+>", "").Replace("\n", " | ") : "(null)";
        }

        // the recap box's text, read off the text component of its "ZalneNexDeathRecapText" child whatever its type
        private static string BoxText(Transform box)
        {
            Transform t = box.Find("ZalneNexDeathRecapText");
            if (t == null) return null;
            foreach (Component c in t.GetComponents<Component>())
            {
                // The first component whose type name contains "Text" and that has a readable
                // string "text" property.
                if (c == null || c.GetType().Name.IndexOf("Text", StringComparison.Ordinal) < 0) continue;
                try
                {
                    foreach (PropertyInfo p in c.GetType().GetProperties())
                        if (p.Name == "text" && p.PropertyType == typeof(string) && p.CanRead) return (string)p.GetValue(c, null);
                }
                catch (Exception) { }
            }
            return null;
        }

        private static string LoadingAlpha(Hud hud)
        {
            try
            {
                object ls = F_loadingScreen != null ? F_loadingScreen.GetValue(hud) : null;
                PropertyInfo pa = ls != null ? ls.GetType().GetProperty("alpha") : null;
                return pa != null ? N((float)pa.GetValue(ls, null), "0.00") : "?";
            }
            catch (Exception) { return "?"; }
        }

        // a screenshot via UnityEngine.ScreenCapture, which moved between modules across Unity versions: looked up
        // by reflection, not a linked reference
        private static string Shot(string name)
        {
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "ZalneNex-autotest");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, name + ".png");
                // An existing file of that name is deleted first.
                if (File.Exists(path)) File.Delete(path);
                // First the module-qualified name, then a search of every loaded assembly.
                Type scType = Type.GetType("UnityEngine.ScreenCapture, UnityEngine.ScreenCaptureModule");
                if (scType == null)
                {
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        scType = a.GetType("UnityEngine.ScreenCapture");
                        if (scType != null) break;
                    }
                }
                MethodInfo cap = scType != null ? scType.GetMethod("CaptureScreenshot", new Type[] { typeof(string) }) : null;
                if (cap == null) { Log("screenshot " + name + ": UnityEngine.ScreenCapture.CaptureScreenshot not found"); return null; }
                // Returns the path once the capture is requested. Unity writes the file later in
                // the frame, so it need not exist yet.
                cap.Invoke(null, new object[] { path });
                return path;
            }
            catch (Exception ex) { Log("screenshot " + name + " failed: " + ex.Message); return null; }
        }

        private static float HDist(Vector3 a, Vector3 b)
        {
            // Horizontal distance only; heights are ignored.
            a.y = 0; b.y = 0;
            return Vector3.Distance(a, b);
        }

        private static bool Alive(Player p)
        {
            // Also requires being the current local player, so an old player object after a
            // respawn counts as not alive.
            return p != null && Player.m_localPlayer == p && !p.IsDead();
        }

        private static float Ground(float x, float z)
        {
            // Ground sampled from y=500 and floored at the water level. Without ZoneSystem, 30 is
            // used.
            float g = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 500, z)) : 30f;
            return Mathf.Max(g, ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);
        }

        private static Vector3 Fwd(Player p)
        {
            Vector3 f = p.transform.forward;
            f.y = 0;
            // Forward flattened to the horizontal plane. When the player faces straight up or
            // down, world forward is used instead.
            return f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
        }

        private static GameObject SpawnAt(string prefab, Vector3 pos)
        {
            GameObject o = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (o == null) { Log("no prefab " + prefab); return null; }
            // A plain Instantiate of the scene prefab, with no rotation.
            return UnityEngine.Object.Instantiate(o, pos, Quaternion.identity);
        }

        private static void Kill(GameObject go)
        {
            if (go == null) return;
            try
            {
                // Networked objects are owned first, then destroyed through ZNetScene; others go
                // through Object.Destroy. Exceptions are ignored.
                ZNetView zn = go.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid())
                {
                    if (!zn.IsOwner()) zn.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
                else UnityEngine.Object.Destroy(go);
            }
            catch (Exception) { }
        }
    }
}
