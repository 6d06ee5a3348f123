/*
 * Builds a screen-space canvas with three parts: a short-lived notice line, a top-right
 * round-highlights box, and a large match-history panel that F5 toggles. One instance is created
 * lazily on the plugin's object by Ensure, which is reached through Notice or StartUi. Update
 * expires the notice, handles the F5 toggle and refreshes text when the reported strings change.
 * While the history panel is open, LateUpdate keeps the cursor free and turns wheel, gamepad,
 * arrow-key, page, Home/End and scrollbar-drag input into a scroll offset. Opening the panel saves
 * the cursor state and zeroes steering on locally owned cars, and closing it restores the cursor.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LanleVo.RaceWorkshop;

public sealed class WorkshopOverlay : MonoBehaviour
{
    /// <summary>
    /// Holds the single overlay. Ensure and OnDestroy set and clear it.
    /// </summary>
    static WorkshopOverlay instance;
    Canvas canvas;
    GameObject highlightsPanel;
    TMP_Text highlights, notice, statistics, highlightHint;
    ScrollRect highlightsScroll, statisticsScroll;
    string lastHighlights, lastReport;
    float until;
    bool statsOpen;
    Scrollbar historyBar;
    bool draggingHistory;
    bool previousCursorVisible;
    CursorLockMode previousCursorLock;
    float historyOffset;
    /// <summary>
    /// True only while the history panel is open, so other code can check whether the overlay is
    /// taking input.
    /// </summary>
    internal static bool CapturesInput => instance && instance.statsOpen;
    internal static void Notice(string text)
    {
        Ensure();
        // Notices stay for 4 seconds of unscaled time, so they still expire while the game's time
        // scale is 0.
        if (instance) { instance.notice.text = text ?? ""; instance.until = Time.unscaledTime + 4; }
    }
    static void Ensure()
    {
        // With no plugin instance nothing is built, so calls to Notice made before then show
        // nothing.
        if (instance || !WorkshopPlugin.Instance) return;
        instance = WorkshopPlugin.Instance.gameObject.AddComponent<WorkshopOverlay>();
        instance.Build();
    }
    void Build()
    {
        var root = new GameObject("Workshop interface", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        root.transform.SetParent(transform, false);
        // Sorting order 120 draws this canvas above overlay canvases with a lower order.
        canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 120;
        var scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Every position and size below is in units of this 1920×1080 reference layout, which
        // scales evenly with screen width and height.
        scaler.referenceResolution = new(1920, 1080); scaler.matchWidthOrHeight = .5f;
        highlightsPanel = new("Highlights background", typeof(RectTransform), typeof(Image));
        highlightsPanel.transform.SetParent(root.transform, false);
        var recap = (RectTransform)highlightsPanel.transform;
        recap.anchorMin = recap.anchorMax = new(1, 1); recap.pivot = new(1, 1);
        recap.anchoredPosition = new(-24, -18); recap.sizeDelta = new(640, 210);
        WorkshopRoundedPanel.Add(highlightsPanel);
        var recapHeading = Label(highlightsPanel.transform, "Highlights heading", new(0,1), new(20,-12), new(600,30), 24);
        recapHeading.text = "ROUND HIGHLIGHTS"; recapHeading.fontStyle = FontStyles.Bold;
        var viewportGo = new GameObject("Highlights scroll area", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
        viewportGo.transform.SetParent(highlightsPanel.transform, false);
        var viewport = (RectTransform)viewportGo.transform;
        viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
        // The viewport is inset 20 on each side, 26 at the bottom to leave room for the hint, and
        // 46 at the top for the heading.
        viewport.offsetMin = new(20,26); viewport.offsetMax = new(-20,-46);
        viewportGo.GetComponent<Image>().color = Color.clear;
        highlights = Label(viewportGo.transform, "Match highlights", new(0,1), default, new(600,138), 22);
        highlightsScroll = viewportGo.GetComponent<ScrollRect>();
        highlightsScroll.viewport = viewport; highlightsScroll.content = highlights.rectTransform;
        highlightsScroll.horizontal = false; highlightsScroll.vertical = true;
        highlightsScroll.movementType = ScrollRect.MovementType.Clamped; highlightsScroll.scrollSensitivity = 24;
        highlightHint = Label(highlightsPanel.transform, "Highlights scroll hint", new(0,0), new(20,22), new(600,20), 16);
        highlightHint.text = "Scroll for more · F5: full match statistics";
        // The box starts hidden. Update shows it only during a race or after the match ends.
        highlightsPanel.SetActive(false);
        notice = Label(root.transform, "Workshop notice", new(.5f, 1), new(0, -90), new(1000, 90), 25);
        notice.alignment = TextAlignmentOptions.Top; notice.rectTransform.pivot = new(.5f, 1);
        var panel = new GameObject("Statistics panel", typeof(RectTransform), typeof(Image));
        panel.transform.SetParent(root.transform, false);
        var p = (RectTransform)panel.transform; p.anchorMin = p.anchorMax = new(.5f, 1); p.pivot = new(.5f, 1); p.anchoredPosition = new(0, -60); p.sizeDelta = new(1260, 800);
        WorkshopRoundedPanel.Add(panel);
        var heading = Label(panel.transform, "Match history heading", new(0,1), new(30,-18), new(1200,36), 26);
        heading.text = "MATCH HISTORY · F5 CLOSES · WHEEL / STICKS / PAGE UP-DOWN"; heading.fontStyle = FontStyles.Bold;
        var scrollArea = new GameObject("Match history scroll area", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
        scrollArea.transform.SetParent(panel.transform, false);
        var area = (RectTransform)scrollArea.transform; area.anchorMin = Vector2.zero; area.anchorMax = Vector2.one;
        area.offsetMin = new(30, 28); area.offsetMax = new(-30, -68);
        scrollArea.GetComponent<Image>().color = Color.clear;
        statistics = Label(scrollArea.transform, "Workshop statistics", new(0,1), default, new(1200,704), 22);
        statisticsScroll = scrollArea.GetComponent<ScrollRect>();
        statisticsScroll.viewport = area; statisticsScroll.content = statistics.rectTransform;
        statisticsScroll.horizontal = false; statisticsScroll.vertical = true;
        statisticsScroll.movementType = ScrollRect.MovementType.Clamped; statisticsScroll.scrollSensitivity = 38;
        var bar = new GameObject("History scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        bar.transform.SetParent(panel.transform, false);
        // The bar is anchored to the panel's right edge and stretched to full height. A size delta
        // of -96 makes it 96 units shorter than the panel.
        var barRect = (RectTransform)bar.transform; barRect.anchorMin = new(1, 0); barRect.anchorMax = Vector2.one; barRect.pivot = new(1, .5f); barRect.anchoredPosition = new(-8, -20); barRect.sizeDelta = new(10, -96);
        bar.GetComponent<Image>().color = new(.2f,.23f,.28f,.8f);
        var handle = new GameObject("Scroll handle", typeof(RectTransform), typeof(Image));
        handle.transform.SetParent(bar.transform, false);
        var handleRect = (RectTransform)handle.transform; handleRect.anchorMin = Vector2.zero; handleRect.anchorMax = Vector2.one; handleRect.offsetMax = handleRect.offsetMin = Vector2.zero;
        handle.GetComponent<Image>().color = new(.6f,.72f,.88f);
        var scroll = bar.GetComponent<Scrollbar>(); historyBar = scroll;
        scroll.handleRect = handleRect; scroll.targetGraphic = handle.GetComponent<Image>(); scroll.direction = Scrollbar.Direction.BottomToTop;
        statisticsScroll.verticalScrollbar = scroll;
        // The ScrollRect is disabled so it never moves the content itself. LateUpdate sets the
        // content position and the scrollbar value directly.
        statisticsScroll.enabled = false;
        panel.SetActive(false);
    }
    /// <summary>
    /// Creates a top-left-pivoted, non-raycast label. Rich text is off, so markup characters in
    /// reports appear as plain text.
    /// </summary>
    static TMP_Text Label(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size, int font)
    {
        var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(parent, false);
        var label = go.AddComponent<TextMeshProUGUI>(); label.font = TMP_Settings.defaultFontAsset;
        label.fontSize = font; label.richText = false; label.color = Color.white; label.raycastTarget = false;
        label.enableWordWrapping = true;
        var t = label.rectTransform; t.anchorMin = t.anchorMax = anchor; t.pivot = new(0,1); t.anchoredPosition = position; t.sizeDelta = size;
        return label;
    }
    void Update()
    {
        var workshop = WorkshopPlugin.Instance; if (!workshop) return;
        notice.gameObject.SetActive(Time.unscaledTime < until);
        var keyboard = Keyboard.current;
        if (keyboard != null && keyboard.f5Key.wasPressedThisFrame) SetStatsOpen(!statsOpen);
        // The ScrollRect's parent is the statistics panel, so the whole panel follows the open
        // flag.
        statisticsScroll.transform.parent.gameObject.SetActive(statsOpen);
        if (statsOpen)
        {
            var text = string.IsNullOrEmpty(workshop.World.Report) ? "No completed rounds yet. Records appear after a round finishes." : workshop.World.Report;
            // Layout is redone only when the report text changes. The height is at least 704 units
            // or the preferred height at a width of 1200 plus 16, and the view jumps back to the
            // top.
            if (lastReport != text)
            {
                lastReport = text; statistics.text = text;
                var height = Mathf.Max(704, statistics.GetPreferredValues(text, 1200, 0).y + 16);
                statistics.rectTransform.sizeDelta = new(1200, height);
                historyOffset = 0;
            }
        }
        bool inRace = Game.GameManager.instance && Game.GameManager.instance.networkVariables &&
            (Game.GameManager.instance.networkVariables.state.Value == Game.GameManager.GameState.Racing ||
             Game.GameManager.instance.networkVariables.state.Value == Game.GameManager.GameState.MatchOver);
        // Highlights are hidden while the history panel is open so the two never overlap.
        bool show = inRace && !statsOpen && !string.IsNullOrEmpty(workshop.World.Highlights);
        highlightsPanel.SetActive(show);
        if (show && lastHighlights != workshop.World.Highlights)
        {
            lastHighlights = workshop.World.Highlights; highlights.text = lastHighlights;
            var contentHeight = Mathf.Max(138, highlights.GetPreferredValues(highlights.text, 600, 0).y);
            highlights.rectTransform.sizeDelta = new(600, contentHeight);
            highlightsScroll.verticalNormalizedPosition = 1;
            // Content taller than the 138 minimum, with 1 unit of slack, means there is text below
            // the fold, so the hint mentions scrolling.
            highlightHint.text = contentHeight > 139 ? "Scroll for more · F5: full match statistics" : "F5: full match statistics";
        }
    }
    void SetStatsOpen(bool open)
    {
        // An early return stops a repeated open from saving the overlay's own unlocked cursor as
        // the state to restore.
        if (statsOpen == open) return;
        statsOpen = open; draggingHistory = false;
        if (open)
        {
            // Drop any steering held by a locally owned controller so the car holds its line underneath.
            previousCursorVisible = Cursor.visible;
            previousCursorLock = Cursor.lockState;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            // Only players that are locally owned and have a controller get their steering zeroed.
            if (Game.GameManager.instance) foreach (var player in Game.GameManager.Players
                .Where(p => p && p.IsOwner && p.controller))
            { player.controller.SetSteer(0); player.controller.SetVerticalSteer(0); }
        }
        else { Cursor.lockState = previousCursorLock; Cursor.visible = previousCursorVisible; }
    }
    void LateUpdate()
    {
        if (!statsOpen || !statistics || !statisticsScroll) return;
        // Vanilla controllers may relock the cursor in their own Update. This overlay is
        // deliberately topmost, so cancel that each frame while the report is visible.
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        // Scroll range example: content 1500 tall in a 704 viewport gives max = 796. An offset of
        // 0 shows the top.
        var viewportHeight = statisticsScroll.viewport.rect.height;
        var contentHeight = statistics.rectTransform.rect.height;
        var max = Mathf.Max(0, contentHeight - viewportHeight);
        float delta = 0;
        var mouse = Mouse.current;
        // A wheel y of 120 becomes 110 units. It is subtracted, so scrolling the wheel up moves
        // toward the top.
        if (mouse != null) delta -= mouse.scroll.ReadValue().y / 120 * 110;
        float stick = 0;
        // Across all gamepads, the single strongest vertical input from the left stick, right
        // stick or d-pad wins.
        foreach (var pad in Gamepad.all)
        {
            float a = pad.leftStick.ReadValue().y, b = pad.rightStick.ReadValue().y, c = pad.dpad.ReadValue().y;
            if (Mathf.Abs(a) > Mathf.Abs(stick)) stick = a;
            if (Mathf.Abs(b) > Mathf.Abs(stick)) stick = b;
            if (Mathf.Abs(c) > Mathf.Abs(stick)) stick = c;
        }
        // The value from WorkshopHistoryScroll.Stick is scaled by 900 units per second of unscaled
        // time, so the speed does not depend on frame rate.
        delta -= (float)WorkshopHistoryScroll.Stick(stick) * 900 * Time.unscaledDeltaTime;
        var keyboard = Keyboard.current;
        if (keyboard != null)
        {
            if (keyboard.downArrowKey.isPressed) delta += 700 * Time.unscaledDeltaTime;
            if (keyboard.upArrowKey.isPressed) delta -= 700 * Time.unscaledDeltaTime;
            // Page keys move 90% of the viewport height, so a strip of the previous page stays in
            // view.
            if (keyboard.pageDownKey.wasPressedThisFrame) delta += viewportHeight * .9f;
            if (keyboard.pageUpKey.wasPressedThisFrame) delta -= viewportHeight * .9f;
            // Home and End set the offset directly before the frame's delta is applied by Move.
            if (keyboard.homeKey.wasPressedThisFrame) historyOffset = 0;
            if (keyboard.endKey.wasPressedThisFrame) historyOffset = max;
        }
        // WorkshopHistoryScroll.Move combines the current offset, both heights and the summed
        // delta into the new offset.
        historyOffset = (float)WorkshopHistoryScroll.Move(historyOffset, contentHeight, viewportHeight, delta);
        if (mouse != null && historyBar)
        {
            var barRect = (RectTransform)historyBar.transform;
            // The camera is null because this canvas is a screen-space overlay.
            bool overBar = RectTransformUtility.ScreenPointToLocalPointInRectangle(barRect, mouse.position.ReadValue(), null, out var point);
            // A drag starts only when the press begins inside the bar's rectangle, and it ends as
            // soon as the button is released.
            if (mouse.leftButton.wasPressedThisFrame && overBar && barRect.rect.Contains(point)) draggingHistory = true;
            if (!mouse.leftButton.isPressed) draggingHistory = false;
            if (draggingHistory && overBar && barRect.rect.height > 0)
                historyOffset = (1 - Mathf.Clamp01((point.y - barRect.rect.yMin) / barRect.rect.height)) * max;
        }
        // The content is pinned at the top, so a positive y offset slides it upward and reveals
        // lower lines.
        statistics.rectTransform.anchoredPosition = new(0, historyOffset);
        if (historyBar)
        {
            // The handle size is the visible fraction, for example 704 / 1500 ≈ 0.47. With a
            // bottom-to-top bar, value 1 is the top, so offset 0 maps to 1.
            historyBar.size = contentHeight <= 0 ? 1 : Mathf.Clamp01(viewportHeight / contentHeight);
            historyBar.SetValueWithoutNotify(max <= 0 ? 1 : 1 - historyOffset / max);
        }
    }
    internal static void StartUi() => Ensure();
    void OnDestroy()
    {
        // Closing through SetStatsOpen restores the saved cursor state even when the overlay is
        // destroyed while open.
        if (statsOpen) SetStatsOpen(false);
        if (canvas) Destroy(canvas.gameObject);
        // The static reference is cleared only if it still points to this component.
        if (instance == this) instance = null;
    }
}
