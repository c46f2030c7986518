// Stand-in for the game's screens (global namespace): the Hud (crosshair piece health, piece info,
// the build menu, the black screen and loading panel), messages, the camera, the windows that take
// input (chat, console, menu, inventory, map, store, text boxes; only chat, the menu and the inventory
// open here), the boot screen (SceneLoader), the
// main menu (FejdStartup) and Localization. Nothing is drawn; each keeps the state a player would see.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Localization
{
    public static Localization instance { get; } = new Localization();
    readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    public void AddWord(string key, string value) => m_words[key] = value;
    /// <summary>Each $token becomes its word; an unknown token becomes [token].</summary>
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : "[" + m.Groups[1].Value + "]");
}

public class GuiBar : MonoBehaviour
{
    public float m_value;
    public Color m_color = Color.white;
    public void SetValue(float value) => m_value = value;
    public void SetColor(Color color) => m_color = color;
}

public class BuildUiPieceButton : MonoBehaviour
{
    public List<string> LocalizedSearchTerms = new List<string>();
    public Piece m_piece;

    /// <summary>Fills the button for a piece; its search terms start with the piece's own name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Piece pieceInfo, bool enabled)
    {
        m_piece = pieceInfo;
        LocalizedSearchTerms.Clear();
        if (pieceInfo != null) LocalizedSearchTerms.Add(Localization.instance.Localize(pieceInfo.m_name).ToLowerInvariant());
    }
}

/// <summary>The build menu: one button for each piece of the tool's table.</summary>
public class BuildUI : MonoBehaviour
{
    public bool SearchFieldFocused { get; set; }
    public readonly List<BuildUiPieceButton> m_buttons = new List<BuildUiPieceButton>();

    public void Fill(PieceTable table)
    {
        foreach (BuildUiPieceButton b in m_buttons) Destroy(b.gameObject);
        m_buttons.Clear();
        if (table == null) return;
        foreach (GameObject prefab in table.m_pieces)
        {
            var go = new GameObject("PieceButton", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            BuildUiPieceButton b = go.AddComponent<BuildUiPieceButton>();
            b.Setup(prefab.GetComponent<Piece>(), true);
            m_buttons.Add(b);
        }
    }

    /// <summary>The pieces whose search terms hold the text.</summary>
    public List<Piece> Search(string text)
    {
        var found = new List<Piece>();
        foreach (BuildUiPieceButton b in m_buttons) if (b.LocalizedSearchTerms.Exists(t => t.Contains(text.ToLowerInvariant()))) found.Add(b.m_piece);
        return found;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUI m_buildUi;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_loadingProgress;
    public RectTransform m_pieceHealthRoot;
    public GuiBar m_pieceHealthBar;
    TextMeshProUGUI m_healthText;
    TextMeshProUGUI m_pieceDescription;
    CanvasGroup m_loadingScreen;
    Image m_loadingImage;
    TextMeshProUGUI m_loadingTip;

    /// <summary>Builds the Hud's objects (inactive), sets its fields, then wakes it as the game scene would.</summary>
    public static Hud Create(Sprite loadingArt)
    {
        GameObject Child(string name, Transform parent) => World.Child(name, parent);
        var root = new GameObject("hudroot", typeof(RectTransform));
        root.SetActive(false);
        Hud hud = root.AddComponent<Hud>();
        hud.m_healthText = Child("HealthText", root.transform).AddComponent<TextMeshProUGUI>();
        hud.m_pieceHealthRoot = (RectTransform)Child("PieceHealthRoot", root.transform).transform;
        hud.m_pieceHealthBar = Child("PieceHealthBar", hud.m_pieceHealthRoot).AddComponent<GuiBar>();
        hud.m_pieceHealthRoot.gameObject.SetActive(false);
        hud.m_pieceDescription = Child("PieceDescription", root.transform).AddComponent<TextMeshProUGUI>();
        hud.m_pieceSelectionWindow = Child("PieceSelection", root.transform);
        hud.m_buildUi = hud.m_pieceSelectionWindow.AddComponent<BuildUI>();
        hud.m_pieceSelectionWindow.SetActive(false);
        GameObject black = Child("LoadingBlack", root.transform);
        hud.m_loadingScreen = black.AddComponent<CanvasGroup>();
        hud.m_loadingProgress = Child("Loading", black.transform);
        hud.m_loadingImage = Child("LoadingImage", hud.m_loadingProgress.transform).AddComponent<Image>();
        hud.m_loadingImage.sprite = loadingArt;
        hud.m_loadingTip = Child("Tip", hud.m_loadingProgress.transform).AddComponent<TextMeshProUGUI>();
        hud.m_loadingTip.text = "Tip: a workbench repairs your tools.";
        hud.m_loadingTip.gameObject.SetActive(false);
        root.SetActive(true);
        return hud;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeSelf;
    public static bool InRadial() => false;
    public static bool IsUserHidden() => false;
    public static void HidePieceSelection() { if (instance != null) instance.m_pieceSelectionWindow.SetActive(false); }

    public void TogglePieceSelection()
    {
        bool show = !m_pieceSelectionWindow.activeSelf;
        m_pieceSelectionWindow.SetActive(show);
        if (show && Player.m_localPlayer != null) m_buildUi.Fill(Player.m_localPlayer.BuildTable);
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        UpdateBlackScreen(player, StandIn.Frames.Step);
        if (player == null) return;
        UpdateCrosshair(player, 0f);
        if (player.InPlaceMode()) SetupPieceInfo(player.GetSelectedPiece());
    }

    /// <summary>Black while there is no living player; the loading panel while there is no player at all.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateBlackScreen(Player player, float dt)
    {
        bool dark = player == null || player.IsDead() || player.IsTeleporting();
        m_loadingProgress.SetActive(player == null);
        if (dark)
        {
            m_loadingScreen.gameObject.SetActive(true);
            m_loadingScreen.alpha = Mathf.Min(1f, m_loadingScreen.alpha + dt);
        }
        else if (m_loadingScreen.gameObject.activeSelf)
        {
            m_loadingScreen.alpha = Mathf.Max(0f, m_loadingScreen.alpha - dt);
            if (m_loadingScreen.alpha <= 0f) m_loadingScreen.gameObject.SetActive(false);
        }
    }

    /// <summary>The hovered piece's health bar.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        Piece piece = player.GetHoveringPiece();
        WearNTear wnt = piece != null ? piece.GetComponent<WearNTear>() : null;
        m_pieceHealthRoot.gameObject.SetActive(wnt != null);
        if (wnt != null) m_pieceHealthBar.SetValue(wnt.GetHealthPercentage());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetupPieceInfo(Piece piece)
    {
        m_pieceDescription.text = piece != null ? Localization.instance.Localize(piece.m_description) : "";
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>The messages shown, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();
    void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool _ = false, bool __ = false) => m_messages.Add(text);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 12f;
    bool m_freeFly;

    void Awake() { instance = this; }
    public static bool InFreeFly() => instance != null && instance.m_freeFly;
    public void ToggleFreeFly() => m_freeFly = !m_freeFly;

    void LateUpdate() => UpdateCamera(StandIn.Frames.Step);

    /// <summary>Zoom within the limit (the boat limit while steering), then sit behind the player along its look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCamera(float dt)
    {
        Player p = Player.m_localPlayer;
        if (p == null || m_freeFly) return;
        float limit = p.GetControlledShip() != null ? m_maxDistanceBoat : m_maxDistance;
        if (!p.InPlaceMode()) m_distance -= ZInput.GetMouseScrollWheel();
        m_distance = Mathf.Clamp(m_distance, m_minDistance, limit);
        Vector3 look = p.GetLookDir();
        transform.rotation = Quaternion.LookRotation(look);
        transform.position = p.GetEyePoint() - look * m_distance;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    void Awake() { instance = this; }
    public bool HasFocus() => m_focused;
}

public class Console : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class Menu : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    bool m_visible;
    void Awake() { instance = this; }
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

public class Minimap : MonoBehaviour
{
    public static bool IsOpen() => false;
    public static bool InTextInput() => false;
}

public class StoreGui : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    void Awake() { instance = this; }
    public bool IsVisible() => false;
}

public class PlayerCustomizaton : MonoBehaviour
{
    public static bool IsBarberGuiVisible() => false;
}

/// <summary>The boot screen: it loads for a few seconds under its loading picture, then hands over to the main menu.</summary>
public class SceneLoader : MonoBehaviour
{
    public const float LoadSeconds = 3f;
    float m_startedAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { m_startedAt = Time.unscaledTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { if (Time.unscaledTime - m_startedAt >= LoadSeconds) Destroy(gameObject); }
}

/// <summary>The main menu, with the loading picture it shows while a world loads.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { instance = this; }
}
