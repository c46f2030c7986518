/*
 * Keeps a single square outline on the local player's placement ghost for ATM's square terrain
 * tools, and holds an in-game test of that behaviour. Frame runs after every placement-ghost
 * update and tracks one ghost in s_state. It leaves the ghost alone while ATM's overlay draws its
 * own square, and hides only the rings when the ghost shows a marker square of its own. Otherwise
 * it hides the marker rings, builds four bars from a road piece's ghost cube, snaps the ghost to
 * the metre grid unless a sized square applies, and lays the bars on the ground. Release and
 * GiveBack re-enable only the renderers this code disabled. GhostBuilt adds a counting probe when
 * ProbeOn is set; Run drives each square tool through three checks read back by Inspect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace FenbeTec
{
    // Draws one square around the placement ghost of ATM's square terrain
    // tools and hides the marker rings that would otherwise show with it.
    internal static class SquareMarker
    {
        /// <summary>
        /// Private Player members reached by reflection. A null handle makes Frame and GhostBuilt
        /// return at once, and makes Run fail its check.
        /// </summary>
        private static readonly FieldInfo F_ghost =
            AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo F_pitch =
            AccessTools.Field(typeof(Player), "m_lookPitch");
        private static readonly MethodInfo M_setup =
            AccessTools.Method(typeof(Player), "SetupPlacementGhost");
        /// <summary>
        /// Scratch lists shared by several methods. Each user clears them before and after use, so
        /// no method may call another that uses the same list while it is iterating.
        /// </summary>
        private static readonly List<ParticleSystemRenderer> s_psr =
            new List<ParticleSystemRenderer>();
        private static readonly List<MeshRenderer> s_mr = new List<MeshRenderer>();
        /// <summary>
        /// Half the side length, so the default square is 2 m. Lift raises the bars above the
        /// ground heights taken by Place.
        /// </summary>
        private const float Half = 1f;         // default: a 2 m square
        private const float Thick = 0.06f;     // bar thickness
        private const float Tall = 0.2f;       // bar height
        private const float Lift = 0.04f;
        /// <summary>
        /// At most 20 reports per session, since s_logged is static. A probe reports after 120
        /// frames counted by Frame.
        /// </summary>
        private const int LogCap = 20;
        private const int LogAge = 120;
        private static int s_logged;
        /// <summary>
        /// While false, GhostBuilt adds no probe, so Frame's counters and Report do nothing.
        /// </summary>
        internal static bool ProbeOn;

        // Tools tried when ATM's own tool list cannot be read.
        internal static readonly string[] Fallback =
        {
            "mud_road_v2_sq", "raise_v2_precise", "path_v2_square",
            "paved_road_v2_square", "paved_road_v2_path_square", "remove_terrain_mods",
            "cultivate_v2_square", "cultivate_v2_path_square", "replant_v2_square"
        };

        /// <summary>
        /// Per-ghost record. Hidden lists exactly the ring renderers this code disabled, and Edges
        /// holds the four bar transforms under Outline.
        /// </summary>
        internal sealed class State
        {
            internal GameObject Ghost;
            internal GameObject Outline;
            internal readonly List<ParticleSystemRenderer> Hidden =
                new List<ParticleSystemRenderer>();
            internal Transform[] Edges;
        }

        /// <summary>
        /// Runs after every placement-ghost setup and after DirectGhost. It adds the probe at most
        /// once per ghost, and only to ghosts that carry ATM's overlay.
        /// </summary>
        internal static void GhostBuilt(Player p)
        {
            if (!ProbeOn)
                return;
            if (p == null || p != Player.m_localPlayer || Features.All == null ||
                !Features.All.Value || F_ghost == null)
                return;
            GameObject g = F_ghost.GetValue(p) as GameObject;
            if (g == null || AtmClient.OverlayOn(g) == null ||
                g.GetComponent<SquareGhostProbe>() != null)
                return;
            SquareGhostProbe probe = g.AddComponent<SquareGhostProbe>();
            // With Caller's type filter, this skips the frames of this method and the setup
            // postfix, leaving the callers that led to the rebuild.
            probe.BuiltBy = Caller(2);
            probe.Rebuild = TweaksRebuilding();
        }

        private static bool TweaksRebuilding()
        {
            // Any exception, including a failed load of the ZalneNexTerrain assembly, gives false.
            try
            {
                return ReadRebuilding();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Kept in its own method so that a missing ZalneNexTerrain assembly fails when this method
        /// is compiled on first call. That throws at the call inside the caller's try, which turns
        /// it into false. ReadSized follows the same pattern.
        /// </summary>
        private static bool ReadRebuilding()
        {
            return ZalneNexTerrain.SizedTools.Rebuilding;
        }

        /// <summary>
        /// True only when ZalneNexTerrain recognises the ghost name and gives a positive half size.
        /// In every other case, including a throw, half is 0.
        /// </summary>
        internal static bool SizedHalf(string name, out float half)
        {
            half = 0f;
            try
            {
                return ReadSized(name, out half);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool ReadSized(string name, out float half)
        {
            half = 0f;
            if (!ZalneNexTerrain.SquareSizes.IsAtm(name))
                return false;
            half = ZalneNexTerrain.SquareSizes.Half(name);
            return half > 0f;
        }

        internal static float Round(float x)
        {
            // Rounds halves away from zero: 2.5 gives 3, -3.5 gives -4 and -2.4 gives -2.
            // Mathf.Round would send 2.5 to 2.
            return Mathf.Sign(x) * Mathf.Floor(Mathf.Abs(x) + 0.5f);
        }

        // A square the ghost already draws itself (not one of ours).
        internal static bool OwnSquare(GameObject g, State st)
        {
            // Searches only active children and enabled renderers, and skips this code's bars by
            // their parent's name. It stops at the first renderer with a material starting
            // mud_marker whose world bounds are at least 0.9 m in x and z.
            s_mr.Clear();
            g.GetComponentsInChildren<MeshRenderer>(false, s_mr);
            bool found = false;
            for (int i = 0; i < s_mr.Count && !found; i++)
            {
                MeshRenderer mr = s_mr[i];
                if (mr == null || !mr.enabled || (mr.transform.parent != null &&
                    mr.transform.parent.name == "ZalneNex_SquareMarker"))
                    continue;
                Material mat = mr.sharedMaterial;
                Bounds b = mr.bounds;
                found = mat != null && mat.name.StartsWith("mud_marker", StringComparison.Ordinal) &&
                        b.size.x >= 0.9f && b.size.z >= 0.9f;
            }
            s_mr.Clear();
            return found;
        }

        /// <summary>
        /// A ring is a particle renderer with a mud_marker material or a main texture named
        /// flatten_terrain. The overlay's own square is excluded by comparing its texture with Box;
        /// if Box cannot be read, nothing is excluded.
        /// </summary>
        internal static bool IsRing(ParticleSystemRenderer r)
        {
            Material mat = r != null ? r.sharedMaterial : null;
            if (mat == null)
                return false;
            Texture own = mat.HasProperty("_MainTex") ? mat.mainTexture : null;
            Texture box = AtmClient.Box;
            if (own != null && box != null && own == box)
                return false; // ATM's own square
            return mat.name.StartsWith("mud_marker", StringComparison.Ordinal) ||
                   (own != null && own.name == "flatten_terrain");
        }

        internal static void HideRings(GameObject g, State st)
        {
            // The search includes inactive children, but only renderers that are currently drawn
            // get disabled and recorded. A renderer already disabled is never added to Hidden
            // twice.
            s_psr.Clear();
            g.GetComponentsInChildren(true, s_psr);
            for (int i = 0; i < s_psr.Count; i++)
            {
                ParticleSystemRenderer r = s_psr[i];
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
                    continue;
                if (!IsRing(r))
                    continue;
                r.enabled = false;
                st.Hidden.Add(r);
            }
            s_psr.Clear();
        }

        private static void GiveBack(GameObject g, State st)
        {
            // Re-enables a renderer only if it is still under this ghost, still disabled and
            // listed in Hidden. Hidden is then cleared entirely, dropping entries that are no
            // longer under the ghost.
            s_psr.Clear();
            g.GetComponentsInChildren(true, s_psr);
            for (int i = 0; i < s_psr.Count; i++)
            {
                if (s_psr[i] != null && !s_psr[i].enabled && st.Hidden.Contains(s_psr[i]))
                    s_psr[i].enabled = true;
            }
            s_psr.Clear();
            st.Hidden.Clear();
        }
        private static void Release(State st)
        {
            if (st == null)
                return;
            // Unlike GiveBack, this re-enables every recorded renderer that still exists, wherever
            // it now sits.
            for (int i = 0; i < st.Hidden.Count; i++)
            {
                if (st.Hidden[i] != null)
                    st.Hidden[i].enabled = true;
            }
            st.Hidden.Clear();
            // Clearing Outline and Edges makes Frame run Build again for this State. Destroy
            // itself takes effect later in the frame.
            if (st.Outline != null)
                UnityEngine.Object.Destroy(st.Outline);
            st.Outline = null;
            st.Edges = null;
        }
        private static void Show(State st, bool on)
        {
            // SetActive is called only when the state actually changes.
            if (st.Outline != null && st.Outline.activeSelf != on)
                st.Outline.SetActive(on);
        }

        private static Mesh s_mesh;
        private static Material s_mat;
        private static bool s_noTemplateLogged;

        // The edge bars reuse the mesh and material of a road piece's
        // _GhostOnly/Cube.
        private static bool Template()
        {
            // The first prefab in the sources order with a complete _GhostOnly/Cube is cached for
            // the session. If ZNetScene is not ready, the method returns false without logging. If
            // no prefab has the cube, it logs once and then fails quietly on every later call.
            if (s_mesh != null && s_mat != null)
                return true;
            if (ZNetScene.instance == null)
                return false; // no world template yet (transient: try next frame)
            string[] sources = { "paved_road_v2", "mud_road_v2", "paved_road_v2_square" };
            for (int i = 0; i < sources.Length; i++)
            {
                string src = sources[i];
                GameObject prefab = ZNetScene.instance.GetPrefab(src);
                Transform cube = prefab != null
                    ? prefab.transform.Find("_GhostOnly/Cube") : null;
                MeshFilter mf = cube != null ? cube.GetComponent<MeshFilter>() : null;
                MeshRenderer mr = cube != null
                    ? cube.GetComponent<MeshRenderer>() : null;
                if (mf == null || mr == null || mf.sharedMesh == null ||
                    mr.sharedMaterial == null)
                    continue;
                s_mesh = mf.sharedMesh;
                s_mat = mr.sharedMaterial;
                return true;
            }
            if (!s_noTemplateLogged)
            {
                s_noTemplateLogged = true;
                ClientTweaksPlugin.Log.LogWarning("Square marker: paved road's " +
                    "marker (_GhostOnly/Cube) not found - Cultivate (square) keeps " +
                    "ATM's outline as it is.");
            }
            return false;
        }

        private static bool Build(State st)
        {
            if (!Template())
                return false;
            // The root's name is what OwnSquare skips and what Inspect finds. It is parented with
            // worldPositionStays false, so it sits at the ghost's origin.
            GameObject root = new GameObject("ZalneNex_SquareMarker");
            root.layer = st.Ghost.layer; // the ghost's own layer, whatever it is
            root.transform.SetParent(st.Ghost.transform, false);
            st.Edges = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                GameObject e = new GameObject("edge" + i);
                e.layer = root.layer;
                e.transform.SetParent(root.transform, false);
                // All bars share the cached mesh and material rather than copies, and cast or
                // receive no shadows.
                e.AddComponent<MeshFilter>().sharedMesh = s_mesh;
                MeshRenderer r = e.AddComponent<MeshRenderer>();
                r.sharedMaterial = s_mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                st.Edges[i] = e.transform;
            }
            st.Outline = root;
            return true;
        }

        private static readonly Vector3[] s_corner = new Vector3[4];
        /// <summary>
        /// Corners go (-,-), (+,-), (+,+), (-,+) around c, and bar i runs from corner i to corner
        /// i+1, wrapping after the last. For example, c at x 10, z 20 with half 1 gives corners
        /// (9,19), (11,19), (11,21), (9,21), so bar 0 is 2 m long along +x and centred at (10,19).
        /// </summary>
        private static void Place(State st, Vector3 c, float half)
        {
            s_corner[0] = new Vector3(c.x - half, c.y, c.z - half);
            s_corner[1] = new Vector3(c.x + half, c.y, c.z - half);
            s_corner[2] = new Vector3(c.x + half, c.y, c.z + half);
            s_corner[3] = new Vector3(c.x - half, c.y, c.z + half);
            for (int i = 0; i < 4; i++)
            {
                // Each corner takes the ground height where the heightmap gives one; otherwise it
                // keeps c.y.
                if (Heightmap.GetHeight(s_corner[i], out float h))
                    s_corner[i].y = h; // the ground's own y
            }
            for (int i = 0; i < 4; i++)
            {
                Transform e = st.Edges[i];
                if (e == null)
                    continue;
                Vector3 a = s_corner[i], b = s_corner[(i + 1) % 4];
                Vector3 dx = b - a;
                float len = dx.magnitude;
                // A near-zero length would make the division and LookRotation meaningless, so that
                // bar keeps its last pose.
                if (len < 0.01f)
                    continue;
                e.position = (a + b) * 0.5f + Vector3.up * Lift;
                e.rotation = Quaternion.LookRotation(dx / len, Vector3.up);
                // The length scale is len plus Thick, so 2 m gives 2.06. Inspect subtracts Thick
                // to get the length back.
                e.localScale = new Vector3(Thick, Tall, len + Thick);
            }
        }

        // The calling methods outside this class, nearest first (at most six).
        internal static string Caller(int skip)
        {
            try
            {
                // skip+1 also drops this method's own frame. Frames from this class and the setup
                // postfix are filtered out, at most six are joined with " < ", and any failure
                // gives "?".
                StackFrame[] frames = new StackTrace(skip + 1, false).GetFrames();
                if (frames == null)
                    return "?";
                StringBuilder sb = new StringBuilder();
                for (int shown = 0, i = 0; i < frames.Length && shown < 6; i++)
                {
                    MethodBase m = frames[i].GetMethod();
                    if (m == null)
                        continue;
                    string type = m.DeclaringType != null ? m.DeclaringType.Name : "";
                    if (type == "SquareMarker" || type == "Player_SetupPlacementGhost_SquareMarker")
                        continue;
                    if (sb.Length > 0)
                        sb.Append(" < ");
                    sb.Append(type.Length > 0 ? type + "." + m.Name : m.Name);
                    shown++;
                }
                return sb.ToString();
            }
            catch (Exception)
            {
                return "?";
            }
        }

        private static void Report(GameObject g, SquareGhostProbe probe, Component ov)
        {
            // Each probe reports once, after LogAge frames. Logged is set before the cap check, so
            // a ghost past the cap never reports.
            if (probe == null || probe.Logged || probe.EndFrames < LogAge)
                return;
            probe.Logged = true;
            if (s_logged >= LogCap)
                return;
            s_logged++;
            Behaviour ob = ov as Behaviour;
            ClientTweaksPlugin.Log.LogInfo("Terrain ghost check " + g.name + " #" +
                g.GetInstanceID().ToString(CultureInfo.InvariantCulture) + ": built by " +
                probe.BuiltBy + (probe.Rebuild ? " (ZalneNex size rebuild)" : "") +
                "; ATM overlay " +
                (ov == null ? "MISSING" : (ob != null && ob.enabled ? "enabled" : "DISABLED")) +
                ", started " + (probe.AtmInitAt >= 0
                    ? "at frame " + probe.AtmInitAt : "NEVER") +
                "; Unity Update calls on the ghost " + probe.Updates +
                " in " + probe.EndFrames + " drawn frames; switched off " +
                probe.Disables + "x" + (probe.FirstOff != null ? ", first by " +
                probe.FirstOff : "") + "; drawn: ATM square " + probe.AtmFrames +
                ", ZalneNex square " + probe.OurFrames + " frames" +
                (s_logged == LogCap ? " (last ghost check this session)" : ""));
        }

        internal sealed class Look
        {
            /// <summary>
            /// Ghost means active; Ring means any ring is drawn; Atm means the overlay square is
            /// live; Ours means four active bars; Own means the ghost's own marker square. Squares
            /// counts those three square kinds, from 0 to 3.
            /// </summary>
            internal bool Ghost, Ring, Atm, Ours, Own, Centred;
            internal int Squares;
            internal string Text;
        }
        /// <summary>
        /// Reads a snapshot without changing any renderer. It uses the same scratch list and the
        /// same ring test as Frame.
        /// </summary>
        internal static Look Inspect(Player p)
        {
            Look l = new Look();
            GameObject g = F_ghost != null && p != null
                ? F_ghost.GetValue(p) as GameObject : null;
            l.Ghost = g != null && g.activeInHierarchy;
            if (g == null)
            {
                l.Text = "no ghost";
                return l;
            }
            s_psr.Clear();
            g.GetComponentsInChildren(true, s_psr);
            int ringsOn = 0;
            for (int i = 0; i < s_psr.Count; i++)
            {
                ParticleSystemRenderer r = s_psr[i];
                if (r != null && r.enabled && r.gameObject.activeInHierarchy && IsRing(r))
                    ringsOn++;
            }
            s_psr.Clear();
            l.Ring = ringsOn > 0;
            Component ov = AtmClient.OverlayOn(g);
            l.Atm = ov != null && AtmClient.BoxLive(ov);
            l.Own = OwnSquare(g, null);
            Transform ours = g.transform.Find("ZalneNex_SquareMarker");
            int ourEdges = 0;
            float longest = 0f;
            if (ours != null && ours.gameObject.activeInHierarchy)
            {
                foreach (Transform t in ours)
                {
                    if (!t.gameObject.activeInHierarchy)
                        continue;
                    ourEdges++;
                    // Scale minus Thick gives the bar length back, so 2.06 gives 2.00.
                    longest = Mathf.Max(longest, t.localScale.z - Thick);
                }
            }
            l.Ours = ourEdges == 4;
            l.Squares = (l.Atm ? 1 : 0) + (l.Ours ? 1 : 0) + (l.Own ? 1 : 0);
            bool sized = SizedHalf(g.name, out float sizedHalf);
            Vector3 at = g.transform.position;
            if (sized)
            {
                // The side is rounded to whole metres, so half 1.5 gives 3. The ghost counts as
                // centred when both x and z equal ZalneNexTerrain's snap of them to within 0.01.
                // If our bars are present, the longest must also reach the side minus 0.05.
                int snap = Mathf.RoundToInt(sizedHalf * 2);
                l.Centred = TrySnap(at.x, snap, at.z);
                l.Centred = l.Centred && (!l.Ours || longest >= sizedHalf * 2 - 0.05f);
            }
            else
            {
                // Unsized ghosts must sit within 0.01 of whole metres, and our bars must be at
                // least 1.95 m long.
                l.Centred = Mathf.Abs(at.x - Mathf.Round(at.x)) < 0.01f &&
                            Mathf.Abs(at.z - Mathf.Round(at.z)) < 0.01f;
                l.Centred = l.Centred && (!l.Ours || longest >= Half * 2 - 0.05f);
            }
            l.Text = g.name + " active " + l.Ghost + ", ring renderers drawn " +
                ringsOn + ", ATM square " + l.Atm + " (overlay " +
                (ov == null ? "missing" : (AtmClient.Initialised(ov) ? "started" : "not started")) +
                "), own square " + l.Own + ", ZalneNex edges " + ourEdges +
                (ourEdges > 0 ? " (longest " + longest.ToString("0.00",
                    CultureInfo.InvariantCulture) + " m)" : "") +
                (sized ? ", sized " + (sizedHalf * 2f).ToString("0",
                    CultureInfo.InvariantCulture) + " m" : "") +
                ", at (" + at.x.ToString("0.00", CultureInfo.InvariantCulture) +
                ", " + at.z.ToString("0.00", CultureInfo.InvariantCulture) + ")";
            return l;
        }

        private static bool TrySnap(float x, int size, float z)
        {
            try
            {
                // Any exception, including one from a missing ZalneNexTerrain, gives false.
                return Mathf.Abs(x - ZalneNexTerrain.SquareSizes.Snap(x, size)) < 0.01f &&
                       Mathf.Abs(z - ZalneNexTerrain.SquareSizes.Snap(z, size)) < 0.01f;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static void Frame(Player p)
        {
            if (p == null || p != Player.m_localPlayer || F_ghost == null)
                return;
            GameObject g = F_ghost.GetValue(p) as GameObject;

            // s_state follows only the current ghost. When the player's ghost is replaced or
            // cleared, the old outline is destroyed and its hidden rings are re-enabled before
            // anything else.
            State st = s_state;
            if (st != null && st.Ghost != g)
            {
                Release(st);
                st = null;
                s_state = null;
            }
            if (g == null)
            {
                return;
            }
            SquareGhostProbe probe = g.GetComponent<SquareGhostProbe>();
            Component overlay = AtmClient.OverlayOn(g);
            if (probe != null)
            {
                // EndFrames counts the frames in which Frame saw this ghost. AtmInitAt keeps the
                // first such frame in which the overlay had started.
                probe.EndFrames++;
                if (probe.AtmInitAt < 0 && AtmClient.Initialised(overlay))
                    probe.AtmInitAt = probe.EndFrames;
            }
            // A ghost without ATM's overlay gets no State, so nothing is hidden or drawn on it.
            if (overlay == null)
            {
                Report(g, probe, null);
                return;
            }
            if (st == null)
                s_state = st = new State { Ghost = g };
            // With the switch off or ATM's members missing, everything is undone on every frame,
            // but the State stays attached to the ghost.
            if (!TerrainClient.SquareOn || !AtmClient.Present)
            {
                Release(st);
                Report(g, probe, overlay);
                return;
            }
            // While the ghost is inactive, the bars and hidden rings stay as they are until it
            // becomes active again or is replaced.
            if (!g.activeInHierarchy)
                return;
            // Once the overlay has started, the hidden rings are handed back so the decision below
            // starts fresh. If our bars are still needed, HideRings hides them again in this same
            // frame.
            if (st.Hidden.Count > 0 && AtmClient.Initialised(overlay))
                GiveBack(g, st);
            if (AtmClient.BoxLive(overlay))
            {
                // ATM's overlay draws the square, so our bars are hidden and its rings are left
                // untouched.
                Show(st, false);
                if (probe != null)
                    probe.AtmFrames++;
                Report(g, probe, overlay);
                return;
            }
            if (OwnSquare(g, st)) // the ghost draws a square of its own
            {
                HideRings(g, st);
                Show(st, false);
                Report(g, probe, overlay);
                return;
            }
            // The bars are built once per State. If the template is missing, the rings stay
            // visible and no square is drawn.
            if (st.Outline == null && !Build(st))
            { Report(g, probe, overlay); return; }
            Vector3 c = g.transform.position;
            // A sized square keeps its position; any other ghost is snapped
            // to the metre grid.
            if (!SizedHalf(g.name, out float half))
            {
                half = Half;
                c.x = Round(c.x);
                c.z = Round(c.z);
                // The ghost itself is moved, not just the bars. For example, x 10.4 and z -3.5
                // become 10 and -4.
                g.transform.position = c;
            }
            HideRings(g, st);
            Place(st, c, half);
            Show(st, true);
            if (probe != null)
                probe.OurFrames++;
            Report(g, probe, overlay);
        }

        /// <summary>
        /// A single slot, because only the local player's ghost is ever tracked.
        /// </summary>
        private static State s_state;

        // Waits out a teleport and until the area around the player is loaded.
        private static IEnumerator Settle(Player p)
        {
            // Waits in 0.25 s real-time steps, unaffected by timescale. It waits up to 30 s for a
            // teleport to end, then up to 15 s for the area and ground height to be ready, then
            // 0.5 s more. A timeout just moves on.
            float t = 0f;
            while (p != null && p.IsTeleporting() && t < 30f)
            {
                t += 0.25f;
                yield return new WaitForSecondsRealtime(0.25f);
            }
            t = 0f;
            float h;
            while (p != null && t < 15f && (ZNetScene.instance == null ||
                !ZNetScene.instance.IsAreaReady(p.transform.position) ||
                ZoneSystem.instance == null ||
                !ZoneSystem.instance.GetGroundHeight(p.transform.position, out h)))
            {
                t += 0.25f;
                yield return new WaitForSecondsRealtime(0.25f);
            }
            yield return new WaitForSecondsRealtime(0.5f);
        }

        // Builds a ghost for a piece that is not in the tool's menu.
        private static void DirectGhost(Player p, GameObject prefab)
        {
            GameObject old = F_ghost.GetValue(p) as GameObject;
            if (old != null)
                UnityEngine.Object.Destroy(old);
            // With these flags set, the copy runs no terrain op and no network init. The finally
            // block clears them even if Instantiate throws.
            TerrainOp.m_forceDisableTerrainOps = true;
            ZNetView.m_forceDisableInit = true;
            GameObject ghost;
            try
            {
                ghost = UnityEngine.Object.Instantiate(prefab);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
                TerrainOp.m_forceDisableTerrainOps = false;
            }
            // Keeps the prefab's name instead of the copy's, so name-based lookups such as
            // SizedHalf match.
            ghost.name = prefab.name;
            foreach (ParticleSystem ps in ghost.GetComponentsInChildren<ParticleSystem>())
                ps.gameObject.SetActive(false);
            Transform ghostOnly = ghost.transform.Find("_GhostOnly");
            if (ghostOnly != null)
                ghostOnly.gameObject.SetActive(true);
            int layer = LayerMask.NameToLayer("ghost");
            foreach (Transform t in ghost.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
            ghost.transform.position = p.transform.position;
            F_ghost.SetValue(p, ghost);
            GhostBuilt(p);
        }

        // Rebuilds the player's ghost, optionally holding ATM's overlay back
        // before it has started, then waits eight frames.
        private static IEnumerator Fresh(Player p, bool holdBack, GameObject direct)
        {
            // The normal setup runs first. A direct prefab then replaces whatever ghost it built.
            if (M_setup != null)
                M_setup.Invoke(p, null);
            if (direct != null)
                DirectGhost(p, direct);
            if (holdBack)
            {
                GameObject g = F_ghost.GetValue(p) as GameObject;
                Behaviour ov = AtmClient.OverlayOn(g) as Behaviour;
                // Only an overlay that has not started is disabled, so it never starts and BoxLive
                // stays false. One that has started is left running.
                if (ov != null && !AtmClient.Initialised(ov))
                    ov.enabled = false;
            }
            // Eight frames let Frame act on the new ghost before the caller inspects it.
            for (int i = 0; i < 8; i++)
                yield return null;
        }

        // In-game test of the square marker for each of ATM's square tools.
        internal static IEnumerator Run(Action<string> log,
            Func<string, bool, string, bool> check, Action<string, string> skip)
        {
            Player p = Player.m_localPlayer;
            if (!AtmClient.Present)
            {
                skip("squaremarker", "AdvancedTerrainModifiers is not loaded (or its outline members moved)");
                yield break;
            }
            if (p == null || ObjectDB.instance == null || TerrainClient.SquareMarkerFix == null ||
                F_pitch == null || M_setup == null)
            {
                check("squaremarker", false, "no player / ObjectDB / switch / Player members");
                yield break;
            }
            if (!Features.All.Value)
            {
                skip("squaremarker", "ZalneNex Client Tweaks [General] Enabled = false");
                yield break;
            }
            List<KeyValuePair<string, string>> tools = AtmClient.SquareTools();
            // An empty or unreadable list is replaced by Fallback with empty table names, so each
            // of those tools tries the Hoe first.
            if (tools == null || tools.Count == 0)
            {
                log("squaremarker: ATM's tool list not readable - using the 1.6.0 list");
                tools = new List<KeyValuePair<string, string>>();
                foreach (string name in Fallback)
                    tools.Add(new KeyValuePair<string, string>(name, ""));
            }
            StringBuilder list = new StringBuilder();
            foreach (KeyValuePair<string, string> tool in tools)
                list.Append(list.Length > 0 ? ", " : "").Append(tool.Key + " (" + tool.Value + ")");
            log("squaremarker: ATM square / precision tools: " + list);

            bool wasOn = TerrainClient.SquareMarkerFix.Value;
            bool wasGod = p.InGodMode();
            float wasPitch = (float)F_pitch.GetValue(p);
            ItemDrop.ItemData hoe = null;
            ItemDrop.ItemData cultivator = null;
            try
            {
                p.SetGodMode(true);
                Hud.HidePieceSelection();
                hoe = TerrainTestKit.AddTool(p, "Hoe");
                cultivator = TerrainTestKit.AddTool(p, "Cultivator");
                foreach (KeyValuePair<string, string> tool in tools)
                {
                    string name = tool.Key;
                    ItemDrop.ItemData item = null;
                    // A table name containing Cultivator puts the Cultivator first. The item used
                    // is the first tool whose table carries the piece.
                    bool onCultivator = tool.Value != null &&
                        tool.Value.IndexOf("Cultivator", StringComparison.OrdinalIgnoreCase) >= 0;
                    foreach (ItemDrop.ItemData candidate in onCultivator
                        ? new[] { cultivator, hoe } : new[] { hoe, cultivator })
                    {
                        if (item == null && TerrainTestKit.FindPiece(candidate, name) != null)
                            item = candidate;
                    }
                    if (item == null)
                    {
                        skip("squaremarker " + name, "not on the Hoe or Cultivator piece table (ATM config switch off, or not built)");
                        continue;
                    }
                    bool equipped = p.IsItemEquiped(item);
                    if (!equipped)
                    {
                        Hud.HidePieceSelection();
                        // Equip's yields are passed through so they run inside this coroutine, and
                        // its callback sets equipped.
                        IEnumerator equip = TerrainTestKit.Equip(p, item, done => equipped = done);
                        while (equip.MoveNext())
                            yield return equip.Current;
                    }
                    Piece piece = TerrainTestKit.FindPiece(item, name);
                    GameObject direct = null;
                    if (!equipped || piece == null)
                    {
                        skip("squaremarker " + name, "the test " + item.m_shared.m_name + " could not be equipped");
                        continue;
                    }
                    // A piece that cannot be selected is not in the menu, so Fresh builds its
                    // ghost directly from the prefab.
                    if (!p.SetSelectedPiece(piece))
                    {
                        direct = piece.gameObject;
                        log("squaremarker: " + name + " is on the " + item.m_shared.m_name +
                            "'s table but not in its menu (ZalneNex' merged Level tool replaces it) - its ghost is built directly");
                    }
                    // Looking 40 degrees down, so the ghost lands on the ground ahead of the
                    // player.
                    F_pitch.SetValue(p, 40f);
                    IEnumerator settle = Settle(p);
                    while (settle.MoveNext())
                        yield return settle.Current;

                    // Switch off, ATM overlay held back: no square expected.
                    TerrainClient.SquareMarkerFix.Value = false;
                    IEnumerator fresh = Fresh(p, true, direct);
                    while (fresh.MoveNext())
                        yield return fresh.Current;
                    yield return new WaitForEndOfFrame();
                    Look look = Inspect(p);
                    if (!look.Ghost)
                    {
                        log("squaremarker: " + name + " fail-first: no ghost drawn at pitch 40 (" +
                            look.Text + ") - looking at the feet and trying again");
                        // A steeper pitch of 65 aims at the feet for one retry. The pitch is then
                        // set back to 40 for the next check.
                        F_pitch.SetValue(p, 65f);
                        settle = Settle(p);
                        while (settle.MoveNext())
                            yield return settle.Current;
                        fresh = Fresh(p, true, direct);
                        while (fresh.MoveNext())
                            yield return fresh.Current;
                        yield return new WaitForEndOfFrame();
                        look = Inspect(p);
                        F_pitch.SetValue(p, 40f);
                    }
                    if (!look.Ghost)
                        skip("squaremarker " + name + " fail-first",
                            "the ghost is not drawn (no ground under the aim?) - " + look.Text);
                    else
                        check("squaremarker " + name + " fail-first: switch OFF, ATM overlay held back -> no square (ring" +
                            (look.Ring ? "" : " or nothing") + ")", look.Squares == 0, look.Text);

                    // Switch on, ATM overlay held back: our square, five aims.
                    TerrainClient.SquareMarkerFix.Value = true;
                    fresh = Fresh(p, true, direct);
                    while (fresh.MoveNext())
                        yield return fresh.Current;
                    int good = 0;
                    string last = "";
                    for (int aim = 0; aim < 5; aim++)
                    {
                        // Pitches are 37, 38.7, 40.4, 42.1 and 43.8, and the yaw turns 2.3 degrees
                        // each time. Each aim passes only with one square that is not ATM's, no
                        // ring, and a centred ghost.
                        F_pitch.SetValue(p, 37f + aim * 1.7f);
                        p.transform.rotation = Quaternion.Euler(0f,
                            p.transform.rotation.eulerAngles.y + 2.3f, 0f);
                        for (int f = 0; f < 5; f++)
                            yield return null;
                        yield return new WaitForEndOfFrame();
                        look = Inspect(p);
                        if (look.Ghost && look.Squares == 1 && !look.Atm && !look.Ring && look.Centred)
                            good++;
                        last = look.Text;
                    }
                    check("squaremarker " + name + " switch ON, ATM overlay held back -> exactly one square, no ring, centred (5 aims)",
                        good == 5, good + "/5 good; last: " + last);

                    // Switch on, ten fresh ghosts: exactly one square each.
                    int ok = 0, atmSquares = 0, ourSquares = 0, ownSquares = 0, notDrawn = 0;
                    string firstBad = null;
                    for (int n = 0; n < 10; n++)
                    {
                        // No hold-back here, so ATM's overlay may start. A ring is then allowed
                        // only when ATM's own square is the one drawn.
                        fresh = Fresh(p, false, direct);
                        while (fresh.MoveNext())
                            yield return fresh.Current;
                        for (int f = 0; f < 4; f++)
                            yield return null;
                        yield return new WaitForEndOfFrame();
                        look = Inspect(p);
                        if (!look.Ghost)
                        {
                            notDrawn++;
                            continue;
                        }
                        if (look.Atm)
                            atmSquares++;
                        if (look.Ours)
                            ourSquares++;
                        if (look.Own)
                            ownSquares++;
                        if (look.Squares == 1 && (look.Atm || !look.Ring) && look.Centred)
                        {
                            ok++;
                            continue;
                        }
                        if (firstBad == null)
                            firstBad = look.Text;
                    }
                    // Passes when every drawn ghost was good and at least one of the ten was
                    // drawn.
                    check("squaremarker " + name + " switch ON, 10 fresh ghosts -> exactly one square every time",
                        ok == 10 - notDrawn && notDrawn < 10,
                        ok + "/" + (10 - notDrawn) + " good; ATM's own square on " + atmSquares +
                        ", ZalneNex square on " + ourSquares + ", the ghost's own square on " + ownSquares +
                        (notDrawn > 0 ? ", ghost not drawn " + notDrawn : "") +
                        (firstBad != null ? "; first bad: " + firstBad : ""));
                }
            }
            finally
            {
                // Restores the switch, pitch, tools and god mode whatever happened. The pitch and
                // god mode are restored inside their own try blocks, so a throw there still lets
                // the others run.
                TerrainClient.SquareMarkerFix.Value = wasOn;
                try
                {
                    F_pitch.SetValue(p, wasPitch);
                }
                catch (Exception)
                {
                }
                TerrainTestKit.Remove(p, hoe, check, "squaremarker");
                TerrainTestKit.Remove(p, cultivator, check, "squaremarker");
                try
                {
                    p.SetGodMode(wasGod);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
