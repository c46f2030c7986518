using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenbeTec
{
    /// <summary>
    /// The build grid. A toggle key shows grid lines on the ground around the player, lined up with world
    /// coordinates so walls and roofs meet cleanly. While the grid is on, the placement ghost's X and Z
    /// snap to a grid square, and a small readout shows the current world coordinates.
    ///
    /// The grid re-centres when you move; the ghost keeps following the crosshair the vanilla way.
    /// The coordinates are WORLD coordinates (0,0 is the middle of the map).
    /// </summary>
    internal class BuildGrid : MonoBehaviour
    {
        internal const string ConfigName = "zalnenex.buildgrid.cfg";      // settings of this mod (we own them)

        internal static bool Ready;
        internal static ConfigFile Settings;
        /// <summary>
        /// Starting far in the past makes the timer check pass on the first enabled frame, so the
        /// lines are built at once.
        /// </summary>
        private float m_lastBuildTime = -100f;

        private Camera m_cam;

        private Vector3 m_lastBuildPos;

        // The lines are rebuilt only when something moved or changed - never every frame.
        private float m_lastBuildRadius;

        private float m_lastBuildSpacing;

        private bool m_failedOnce;

        // The readout styles, built once and re-sized with the screen height.
        private GUIStyle m_style,
            m_shadow;

        internal static bool Bind(BepInPlugin owner)
        {
            try
            {
                // The second argument writes any missing settings with their defaults when the
                // file is created.
                ConfigFile cfg = Settings = new ConfigFile(Path.Combine(Paths.ConfigPath, ConfigName), true, owner);
                GridState.ToggleKey = cfg.Bind("Grid", "toggle_key",
                    new KeyboardShortcut(KeyCode.J),
                    "Key that turns the world grid on and off. Ignored while you type in chat, the console, a text box,"
                    + " or have a menu or the inventory open. J is not used by vanilla gameplay or by the other mods in"
                    + " the pack.");
                GridState.Radius = cfg.Bind("Grid", "radius", 8f,
                    new ConfigDescription("How far around you the grid lines are drawn, in metres.",
                        new AcceptableValueRange<float>(2f, 16f)));
                GridState.LineSpacing = cfg.Bind("Grid", "line_spacing", 1f,
                    new ConfigDescription("Distance between drawn lines, in metres (lines stay lined up with world"
                        + " coordinates).", new AcceptableValueList<float>(0.5f, 1f, 2f, 4f)));
                GridState.LineColor = cfg.Bind("Grid", "line_color", new Color(1f, 1f, 1f, 0.25f),
                    "Colour of the grid lines. The last pair of digits (alpha) is how see-through they are;"
                    + " 40 hex is about 25 percent.");
                GridState.SnapSize = cfg.Bind("Snap", "snap_size", 1f,
                    new ConfigDescription("Placement snap, in metres: a piece's centre snaps to a multiple of this"
                        + " in world X and Z.", new AcceptableValueList<float>(0.5f, 1f)));
                GridState.SnapPlacement = cfg.Bind("Snap", "snap_position", true,
                    "While the grid is on, snap the placement ghost's X and Z to the grid.");
                GridState.SnapRotation = cfg.Bind("Snap", "snap_rotation", true,
                    "While the grid is on, keep the placement ghost's turn to 90-degree steps.");
                GridState.ShowReadout = cfg.Bind("Readout", "show_position", true,
                    "While the grid is on, show your world X, Z and height at the top of the screen.");
                Ready = true;
            }
            catch (Exception e)
            {
                // Ready stays false, and the rest of the settings on GridState are left unset.
                ClientTweaksPlugin.Log.LogWarning("Build grid off: could not read " + ConfigName + " (" + e.Message + ").");
                Ready = false;
            }
            return Ready;
        }

        private void Awake()
        {
            // Fires after every camera renders; the handler bails out for all cameras but the game camera.
            Camera.onPostRender += OnCameraPostRender;
        }

        // ------------------------------------------------------------------ per frame (client)

        private void OnDestroy()
        {
            // The event is static and keeps a reference to this component, so without removing the
            // handler a destroyed component would still be called after every camera render.
            Camera.onPostRender -= OnCameraPostRender;
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Turning the grid off here also clears the lines, so nothing stays drawn after the
            // player is gone or the feature is switched off.
            if (player == null || !Features.On(Features.BuildGrid))
            {
                if (GridState.Enabled)
                {
                    GridState.Enabled = false;
                    GridLines.Clear();
                }
                return;
            }

            // The gamepad toggle, only while in build mode.
            bool padToggled = false;
            try
            {
                padToggled = player.InPlaceMode() && ZalneNexPad.Pad.LtX_Down();
            }
            catch (Exception padErr)
            {
                Quiet.Once("BuildGrid: controller toggle", padErr);                // tolerant to pad-lib changes
            }
            if (GridState.Pressed(GridState.ToggleKey.Value) || padToggled)
            {
                // While you type, a menu is open, or the inventory is open, the toggle must not flip the grid.
                if (!GridState.InputBlocked())
                {
                    GridState.Enabled = !GridState.Enabled;
                    player.Message(MessageHud.MessageType.TopLeft,
                        GridState.Enabled ? "Build grid on" : "Build grid off");
                }
            }
            if (!GridState.Enabled) return;

            // Cartur's build camera first, then the player.
            Vector3 centre = GridCentre.For(player);
            float radius = GridState.Radius.Value;
            float spacing = GridState.LineSpacing.Value;
            // sqrMagnitude is compared with 0.5 squared, so this means more than half a metre of
            // movement.
            bool moved = (centre - m_lastBuildPos).sqrMagnitude > 0.25f;   // ~half a metre of movement
            // Repaint once a second with no other change.
            bool timer = Time.unscaledTime - m_lastBuildTime > 1f;
            // The line colour is not compared here, so a colour change shows at the next timed
            // rebuild, at most about a second later.
            bool changed = radius != m_lastBuildRadius || spacing != m_lastBuildSpacing;
            if (moved || timer || changed)
            {
                try
                {
                    GridLines.Rebuild(centre, radius, spacing, GridState.LineColor.Value);
                }
                catch (Exception buildErr)
                {
                    GridLines.Clear();                                         // never draw a stale picture
                    if (!m_failedOnce)
                    {
                        m_failedOnce = true;
                        ClientTweaksPlugin.Log.LogWarning("Build grid: could not build the grid lines this frame"
                            + " (will keep retrying): " + buildErr.Message);
                    }
                }
                // These are recorded even when the rebuild threw, so a failing build is retried on
                // the next move, change or second rather than every frame.
                m_lastBuildPos = centre;
                GridCentre.Last = centre;
                GridCentre.LastOnCamera = GridCentre.OnCamera;
                m_lastBuildTime = Time.unscaledTime;
                m_lastBuildRadius = radius;
                m_lastBuildSpacing = spacing;
            }
        }

        // ------------------------------------------------------------------ the lines (client, game camera)

        // Only the game camera passes the checks below, so the lines are drawn once per frame.
        // The HUD-hide key hides the lines too.
        private void OnCameraPostRender(Camera cam)
        {
            if (!GridState.Enabled || cam == null || GridLines.Count == 0) return;
            // Looked up lazily because the game camera may not exist yet when Awake runs.
            if (m_cam == null && GameCamera.instance != null)
                m_cam = GameCamera.instance.GetComponent<Camera>();
            if (m_cam == null || cam != m_cam) return;
            if (Hud.IsUserHidden()) return;
            GridLines.Draw();
        }

        // The coordinate readout, drawn in screen space on repaint only.
        private void OnGUI()
        {
            if (!GridState.Enabled || !GridState.ShowReadout.Value) return;
            // OnGUI runs several times per frame, once per GUI event, so drawing only on Repaint
            // keeps the label work to once a frame.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Player player = Player.m_localPlayer;
            if (player == null || Hud.IsUserHidden() || GridState.MenuOpen()) return;

            if (m_style == null)
            {
                m_style = new GUIStyle(GUI.skin.label);
                m_style.alignment = TextAnchor.MiddleCenter;
                m_style.fontStyle = FontStyle.Bold;
                m_style.normal.textColor = new Color(1f, 1f, 1f, 0.9f);
                m_shadow = new GUIStyle(m_style);                // readable over bright sand and over dark stone
                m_shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            }
            // Font size scales with screen height and is held between 13 and 30. 1080 pixels gives
            // 17, 720 gives 12 and so 13, and 2160 gives 35 and so 30.
            int size = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 62f), 13, 30);
            m_style.fontSize = size;
            m_shadow.fontSize = size;

            bool onCamera = GridCentre.OnCamera;
            Vector3 at = onCamera ? GridCentre.Current : player.transform.position;
            string text = "x " + Mathf.RoundToInt(at.x) + "  z " + Mathf.RoundToInt(at.z)
                + "  height " + at.y.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m";
            if (onCamera) text += "  (build camera)";
            Rect r = new Rect(Screen.width * 0.5f - 300f, size, 600f, size * 1.6f);
            Rect shadow = new Rect(r.x + 1f, r.y + 1f, r.width, r.height);
            // The shadow is drawn first and offset by one pixel, so the light text sits on top of
            // it.
            GUI.Label(shadow, text, m_shadow);
            GUI.Label(r, text, m_style);
        }
    }

    // ------------------------------------------------------------------

    /// <summary>Shared placement-snap and toggle state - owned by BuildGrid.</summary>
    internal static class GridState
    {
        internal static bool Enabled;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> LineSpacing;
        internal static ConfigEntry<Color> LineColor;
        internal static ConfigEntry<float> SnapSize;
        internal static ConfigEntry<bool> SnapPlacement;
        internal static ConfigEntry<bool> SnapRotation;
        internal static ConfigEntry<bool> ShowReadout;

        internal static bool MenuOpen()
        {
            return Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                || Minimap.IsOpen() || StoreGui.IsVisible();
        }

        internal static bool Pressed(KeyboardShortcut k)
        {
            // An unbound key, KeyCode.None, never fires. Every listed modifier must be held, and
            // extra keys held at the same time do not block the toggle.
            if (k.MainKey == KeyCode.None || !ZInput.GetKeyDown(k.MainKey)) return false;
            foreach (KeyCode modifier in k.Modifiers)
                if (!ZInput.GetKey(modifier)) return false;
            return true;
        }

        internal static bool InputBlocked()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            return MenuOpen() || Minimap.InTextInput() || Hud.IsPieceSelectionVisible();
        }

        internal static float Snap(float v, float size)
        {
            // A size of zero or less would divide by zero, so the value comes back unchanged. For
            // example, Snap(2.3, 0.5) rounds 4.6 to 5 and gives 2.5.
            if (size <= 0f) return v;
            return Mathf.Round(v / size) * size;
        }
    }

    /// <summary>
    /// The OPTIONAL tie-in to Cartur's "Valheim Build Camera": while his build camera is on, the grid, the
    /// readout and the snap follow the point his camera is aimed at instead of the player. Without the mod
    /// every path below bails out and the grid stays around the player.
    ///
    /// READ ONLY: nothing of his is patched. His plugin is looked up by its GUID, and its state is read by
    /// reflection - Valheim_Build_Camera.Utils.InBuildMode(), else the static field "BuildCameraActive".
    /// A read that fails once is not tried again.
    /// </summary>
    internal static class CarturCam
    {
        internal const string CARTUR_GUID = "com.jekkle.valheim.carturbuildcamera";   // his plugin GUID - never the jar name

        private static bool s_resolved;
        private static bool s_broken;
        private static Func<bool> s_inBuildMode;
        private static FieldInfo s_activeField;

        /// <summary>True while his plugin is loaded.</summary>
        internal static bool Loaded;
        internal static Type PluginType;

        /// <summary>His Valheim_Build_Camera.Utils type.</summary>
        internal static Type UtilsType;
        /// <summary>What was found, for the log.</summary>
        internal static string How = "not looked up yet";

        private static void Resolve()
        {
            // Set before the lookup, so a throw part way through does not repeat the lookup on
            // every call.
            s_resolved = true;
            try
            {
                Dictionary<string, PluginInfo> infos = Chainloader.PluginInfos;
                if (infos == null || !infos.TryGetValue(CARTUR_GUID, out var info) || info == null
                    || info.Instance == null)
                {
                    How = "Cartur's Build Camera is not installed - the grid always follows the player";
                    return;
                }
                Loaded = true;
                PluginType = info.Instance.GetType();
                Assembly asm = PluginType.Assembly;
                UtilsType = asm.GetType("Valheim_Build_Camera.Utils");
                string version = info.Metadata != null ? info.Metadata.Version.ToString() : "?";
                MethodInfo inMethod = UtilsType != null
                    ? UtilsType.GetMethod("InBuildMode", BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Static, null, Type.EmptyTypes, null)
                    : null;
                // CreateDelegate throws on a signature mismatch, so the bool return type is
                // checked first. The delegate makes each per-frame read a plain call instead of a
                // reflection invoke.
                if (inMethod != null && inMethod.ReturnType == typeof(bool))
                {
                    s_inBuildMode = (Func<bool>) Delegate.CreateDelegate(
                        typeof(Func<bool>), inMethod);
                    How = "Cartur's Build Camera " + version + " found - while its camera is on, the grid"
                        + " follows the point the camera aims at (read: Valheim_Build_Camera.Utils.InBuildMode())";
                }
                // the flag itself, kept second
                else if (AccessTools.Field(PluginType, "BuildCameraActive") is FieldInfo flag
                         && flag.IsStatic && flag.FieldType == typeof(bool))
                {
                    s_activeField = flag;
                    How = "Cartur's Build Camera " + version + " found - while its camera is on, the grid follows"
                        + " the point the camera aims at (read: " + PluginType.Name
                        + ".BuildCameraActive; Utils.InBuildMode() is gone)";
                }
                else
                {
                    // neither member found: the grid stays around the player
                    s_broken = true;
                    How = "Cartur's Build Camera " + version + " found, but neither"
                        + " Valheim_Build_Camera.Utils.InBuildMode() nor " + PluginType.Name
                        + ".BuildCameraActive exists any more - the grid stays around the player";
                    Say(true);
                    return;
                }
                Say(false);
            }
            catch (Exception e)
            {
                s_broken = true;
                How = "could not read Cartur's Build Camera (" + e.GetType().Name + ": " + e.Message
                    + ") - the grid stays around the player";
                Say(true);
            }
        }

        private static void Say(bool warn)
        {
            var log = ClientTweaksPlugin.Log;
            if (log == null) return;
            if (warn) log.LogWarning("Build Grid: " + How);
            else log.LogInfo("Build Grid: " + How);
        }

        internal static bool Active()
        {
            if (!s_resolved) Resolve();
            if (s_broken) return false;
            try
            {
                if (s_inBuildMode != null) return s_inBuildMode();
                if (s_activeField != null) return (bool) s_activeField.GetValue(null);
            }
            catch (Exception e)
            {
                // After one failed read the state is never read again, and the grid follows the
                // player for the rest of the session.
                s_broken = true;
                How = "reading Cartur's Build Camera state failed (" + e.GetType().Name + ": " + e.Message
                    + ") - the grid stays around the player from now on";
                Say(true);
            }
            return false;
        }
    }

    /// <summary>Where the build grid is centred - the player, or Cartur's build camera.</summary>
    internal static class GridCentre
    {
        internal static Vector3 Current;
        internal static bool OnCamera;

        internal static Vector3 Last;
        internal static bool LastOnCamera;
        internal static string Source = "player";
        private static FieldInfo s_maskField;
        private static bool s_maskLooked;
        private static int s_fallbackMask = -1;
        private static Vector3 s_lastAim;
        private static bool s_haveAim;

        // Returns the world-space point the build grid is centred on this frame and records why (OnCamera, Source).
        internal static Vector3 For(Player player)
        {
            if (CarturCam.Active() && CameraAim(player, out Vector3 aim))
            {
                OnCamera = true;
                Current = aim;
                return aim;
            }
            OnCamera = false;
            // Forgets the last camera aim, so a later build-camera session does not fall back to a
            // point from an earlier one.
            s_haveAim = false;
            Source = "player";
            Current = player.transform.position;
            return Current;
        }

        /// <summary>The player's m_placeRayMask, read live; if it cannot be read, a fixed fallback mask is used.</summary>
        internal static int PlaceMask(Player player)
        {
            if (!s_maskLooked)
            {
                s_maskLooked = true;
                s_maskField = AccessTools.Field(typeof(Player), "m_placeRayMask");
            }
            try
            {
                if (s_maskField != null) return (int) s_maskField.GetValue(player);
            }
            catch (Exception e)
            {
                Quiet.Once("BuildGrid: GridCentre.PlaceMask", e);
            }
            // -1 marks the mask as not yet computed, so the layer lookup runs only once.
            if (s_fallbackMask == -1) s_fallbackMask = LayerMask.GetMask("Default", "static_solid",
                "Default_small", "piece", "terrain", "vehicle");
            return s_fallbackMask;
        }

        // The game camera's forward ray, 50 m, with the placement mask.
        private static bool CameraAim(Player player, out Vector3 at)
        {
            at = Vector3.zero;
            GameCamera gc = GameCamera.instance;
            if (gc == null) return false;
            Transform t = gc.transform;
            if (Physics.Raycast(t.position, t.forward, out RaycastHit hit, 50f, PlaceMask(player)))
            {
                at = hit.point;
                s_lastAim = at;
                s_haveAim = true;
                Source = "camera aim";
                return true;
            }
            // nothing hit - the ground beneath the camera
            if (GridLines.SampleHeight(t.position.x, t.position.z, out float ground))
            {
                at = new Vector3(t.position.x, ground, t.position.z);
                Source = "under the camera";
                return true;
            }
            if (s_haveAim)
            {
                at = s_lastAim;
                Source = "last aim";
                return true;
            }
            return false;
        }
    }

    /// <summary>The grid geometry: where the lines go, their fade toward the rim, and the drawing itself.</summary>
    internal static class GridLines
    {
        private const float STEP = 0.5f;                        // one corner per half metre

        // Lifted a little above the terrain.
        private const float LIFT = 0.03f;

        /// <summary>
        /// NaN is what Height stores for "no terrain here", and NaN never equals anything, itself
        /// included, so it cannot also mark "not read yet". This value must stay one the terrain
        /// cannot reach, or a real height would be read again each time.
        /// </summary>
        private const float UNSAMPLED = 1.2345678E+07f;         // a "height" no terrain produces - NaN cannot be used for this

        private static int s_count;
        private static Material s_mat;
        private static bool s_matFailed;
        private static Heightmap s_hm;

        // How many vertices are drawn.
        internal static int Count { get { return s_count; } }
        internal static void Clear()
        {
            s_count = 0;
        }

        // ------------------------------------------------------------------ terrain

        // Bilinear height from the heightmap under (x, z).
        internal static bool SampleHeight(float x, float z, out float height)
        {
            height = 0f;
            Vector3 p = new Vector3(x, 0f, z);
            Heightmap hm = s_hm;
            // Reuses the last heightmap while the point stays inside it, so a rebuild does not
            // search for one at every corner.
            if (hm == null || !hm.IsPointInside(p, 0f))
            {
                hm = Heightmap.FindHeightmap(p);
                s_hm = hm;
            }
            if (hm == null) return false;

            Vector3 c = hm.transform.position;
            float w = hm.m_scale > 0f ? hm.m_scale : 1f;
            float half = hm.m_width * 0.5f;
            // Converts world x into heightmap cell units, with the heightmap centred on its
            // transform. With width 64 and scale 1, a point at the centre maps to 32.
            float fi = (x - c.x) / w + half;
            float fj = (z - c.z) / w + half;
            int i = Mathf.FloorToInt(fi), j = Mathf.FloorToInt(fj);
            float tx = fi - i, tz = fj - j;
            int max = hm.m_width;
            // i equal to max is still accepted. i1 is clamped to max just below, so that edge uses
            // a single column of samples.
            if (i < 0 || j < 0 || i > max || j > max) return false;      // outside this heightmap
            int i1 = Mathf.Min(i + 1, max), j1 = Mathf.Min(j + 1, max);

            float h00 = hm.GetHeight(i, j), h10 = hm.GetHeight(i1, j);
            float h01 = hm.GetHeight(i, j1), h11 = hm.GetHeight(i1, j1);
            float y0 = h00 + (h10 - h00) * tx, y1 = h01 + (h11 - h01) * tx;
            height = (y0 + (y1 - y0) * tz) + c.y;
            return true;
        }

        // The line material, made once; no usable shader is logged once.
        private static bool EnsureMaterial()
        {
            // Once no shader has been found, s_matFailed stops the search from running again and
            // the warning from being logged again.
            if (s_mat != null) return true;
            if (s_matFailed) return false;
            foreach (string name in new[] { "Hidden/Internal-Colored", "Sprites/Default" })
            {
                Shader sh = Shader.Find(name);
                if (sh == null) continue;
                Material mat = new Material(sh);
                // HideAndDontSave keeps the material out of the hierarchy and from being unloaded
                // along with a scene.
                mat.hideFlags = HideFlags.HideAndDontSave;
                // Alpha blending lets the colour's alpha and the rim fade show. With ZWrite off
                // the lines do not hide each other, and ZTest LessEqual keeps them hidden behind
                // terrain and buildings.
                if (mat.HasProperty("_SrcBlend")) mat.SetInt("_SrcBlend", (int) BlendMode.SrcAlpha);
                if (mat.HasProperty("_DstBlend")) mat.SetInt("_DstBlend", (int) BlendMode.OneMinusSrcAlpha);
                if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", (int) CullMode.Off);
                if (mat.HasProperty("_ZWrite")) mat.SetInt("_ZWrite", 0);
                if (mat.HasProperty("_ZTest")) mat.SetInt("_ZTest", (int) CompareFunction.LessEqual);
                s_mat = mat;
                return true;
            }
            s_matFailed = true;
            ClientTweaksPlugin.Log.LogWarning("Build Grid: no usable shader for the grid lines (Hidden/Internal-Colored"
                + " and Sprites/Default both missing) - the lines will not draw; snapping still works.");
            return false;
        }

        // Nothing is allocated per rebuild - the arrays grow on demand and are kept.
        private static Vector3[] s_verts = new Vector3[0];

        private static Color[] s_cols = new Color[0];

        private static float[] s_heights = new float[0];

        // ------------------------------------------------------------------ building the lines

        internal static void Rebuild(Vector3 centre, float radius, float spacing, Color baseColor)
        {
            // Lines can only lie on the 0.5 m sampling corners, so a finer spacing could not be
            // drawn.
            if (spacing < STEP) spacing = STEP;                  // the lines lie on the sampling grid; nothing finer is asked for
            // Floor and Ceil widen the range outward, so corners reach at least the full radius on
            // every side even when the centre sits between corners.
            int i0 = Mathf.FloorToInt((centre.x - radius) / STEP), i1 = Mathf.CeilToInt((centre.x + radius) / STEP);
            int j0 = Mathf.FloorToInt((centre.z - radius) / STEP), j1 = Mathf.CeilToInt((centre.z + radius) / STEP);
            int nx = i1 - i0 + 1, nj = j1 - j0 + 1, n = nx * nj;
            if (s_heights.Length < n) s_heights = new float[n];
            for (int k = 0; k < n; k++) s_heights[k] = UNSAMPLED;

            // 2 points per segment either way.
            int budget = 2 * (nx * nj + nj * nx);
            if (s_verts.Length < budget)
            {
                s_verts = new Vector3[budget];
                s_cols = new Color[budget];
            }

            s_count = 0;
            float fadeBand = Mathf.Max(STEP, radius * 0.3f);
            // Lines x = const
            for (int i = i0; i <= i1; i++)
            {
                if (!OnLine(i, spacing)) continue;
                for (int j = j0; j < j1; j++) AddSegment(centre, radius, fadeBand, baseColor, i, j, i, j + 1, i0, j0, nx);
            }
            // Lines z = const
            for (int j = j0; j <= j1; j++)
            {
                if (!OnLine(j, spacing)) continue;
                for (int i = i0; i < i1; i++) AddSegment(centre, radius, fadeBand, baseColor, i, j, i + 1, j, i0, j0, nx);
            }
        }

        private static bool OnLine(int index, float spacing)
        {
            // True when this corner's world position, index * STEP, is a multiple of spacing. With
            // spacing 2, index 4 gives 2.0 and is kept, while index 3 gives 1.5, rounds to 2 and
            // is dropped. The 0.001 tolerance absorbs float error, and negative indices work the
            // same way.
            return Mathf.Abs(Mathf.Round(index * STEP / spacing) * spacing - index * STEP) < 0.001f;
        }

        // Height at a sampling corner, read from the terrain at most once per rebuild; NaN where there is none.
        private static float Height(int i, int j, int i0, int j0, int nx)
        {
            // Row-major index into s_heights: nx corners per row, with i in [i0, i1] and j in [j0,
            // j1]. Rebuild sizes the array to nx * nj, so corners outside that range must never be
            // passed in.
            int k = (j - j0) * nx + (i - i0);
            float y = s_heights[k];
            if (y == UNSAMPLED)
            {
                y = SampleHeight(i * STEP, j * STEP, out float h) ? h : float.NaN;
                s_heights[k] = y;
            }
            return y;
        }

        // One segment between two corners, faded toward the radius; skipped when both ends are outside
        // or the terrain has no height for either end.
        private static void AddSegment(Vector3 centre, float radius, float fadeBand, Color baseColor,
            int ia, int ja, int ib, int jb, int i0, int j0, int nx)
        {
            float xa = ia * STEP, za = ja * STEP;
            float xb = ib * STEP, zb = jb * STEP;
            float da = Mathf.Sqrt((xa - centre.x) * (xa - centre.x) + (za - centre.z) * (za - centre.z));
            float db = Mathf.Sqrt((xb - centre.x) * (xb - centre.x) + (zb - centre.z) * (zb - centre.z));
            // The alpha factor ramps from 0 at the radius to 1 one fade band inside it. With
            // radius 8 the band is 2.4, so distance 8 gives 0, 6.8 gives 0.5 and 5.6 or less gives
            // 1.
            float fa = Mathf.Clamp01((radius - da) / fadeBand);
            float fb = Mathf.Clamp01((radius - db) / fadeBand);
            // A segment that crosses the rim is kept, so its outer end fades to zero instead of
            // the line stopping short.
            if (fa <= 0f && fb <= 0f) return;

            float ya = Height(ia, ja, i0, j0, nx);
            float yb = Height(ib, jb, i0, j0, nx);
            if (float.IsNaN(ya) || float.IsNaN(yb)) return;

            s_verts[s_count] = new Vector3(xa, ya + LIFT, za);
            s_cols[s_count] = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * fa);
            s_count++;
            s_verts[s_count] = new Vector3(xb, yb + LIFT, zb);
            s_cols[s_count] = new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * fb);
            s_count++;
        }

        // ------------------------------------------------------------------ drawing (client, game camera)

        internal static void Draw()
        {
            if (!EnsureMaterial()) return;
            GL.PushMatrix();
            // SetPass must come before GL.Begin so the lines use this material's blending and
            // depth settings. The vertices are world positions, drawn with the matrices of the
            // camera that is rendering.
            s_mat.SetPass(0);
            GL.Begin(GL.LINES);
            for (int k = 0; k < s_count; k++)
            {
                GL.Color(s_cols[k]);
                GL.Vertex(s_verts[k]);
            }
            GL.End();
            GL.PopMatrix();
        }
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Snaps the placement ray's hit point to the grid in world X and Z while the grid is on, keeping the
    /// point on the terrain by the height difference between the old and the snapped spot.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(typeof(Player), "PieceRayTest")]
    internal static class Player_PieceRayTest_Grid
    {
        /// <summary>Set true when the ray's point was shifted.</summary>
        internal static bool DidShift;

        /// <summary>The shifted ray point (x/z).</summary>
        internal static Vector2 RayXZ;

        /// <summary>The snapped target including the offset (x/z).</summary>
        internal static Vector2 TargetXZ;

        /// <summary>The x/z offset applied before snapping.</summary>
        internal static Vector2 LastOffset;
        /// <summary>True while LastOffset applies.</summary>
        internal static bool HaveOffset;

        /// <summary>
        /// Priority.Last makes this postfix run after other postfixes on PieceRayTest, so it snaps
        /// the point as they left it. Through the ref parameter, the new point is what the caller
        /// receives.
        /// </summary>
        private static void Postfix(bool __result, ref Vector3 point, Piece piece, Collider waterSurface, Heightmap heightmap)
        {
            if (!Player_UpdatePlacementGhost_Grid.Applicable || !GridState.SnapPlacement.Value || !__result) return;
            // Only free ground: not onto another piece, not onto water.
            if (piece != null || waterSurface != null) return;

            float size = GridState.SnapSize.Value;
            Vector2 off = HaveOffset ? LastOffset : Vector2.zero;
            // The offset is added before snapping and removed afterwards, so the snapped point
            // plus offset lands on the grid. With x 10.3, offset 0.25 and size 1, 10.55 snaps to
            // 11 and the point moves to 10.75.
            float x = GridState.Snap(point.x + off.x, size), z = GridState.Snap(point.z + off.y, size);
            float x0 = x - off.x, z0 = z - off.y;
            float y = point.y;

            // on terrain, follow the ground's height change to the snapped spot
            if (heightmap != null && GridLines.SampleHeight(point.x, point.z, out float hOld)
                && GridLines.SampleHeight(x0, z0, out float hNew)) y = point.y + (hNew - hOld);
            point = new Vector3(x0, y, z0);
            RayXZ = new Vector2(x0, z0);
            TargetXZ = new Vector2(x, z);
            DidShift = true;
        }
    }
}
