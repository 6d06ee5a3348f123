/*
 * Moves setting rows whose types sit under the LanleVo. namespace out of the game rules values
 * page and into a separate scrollable "Mods" tab. Two Harmony prefixes on BuildUI wrap the other
 * mod patches. Capture runs early and records the layout of the game's own rows. Ensure runs last:
 * it builds the new page and a cloned tab header inside an inactive staging object, moves them
 * into the menu, then restores the recorded layout. If any step throws, the rows, option groups
 * and tabs array are put back, while a Tab.Init postfix and a LateUpdate component keep the new
 * header reading "Mods" with its icon hidden.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using Menus;
using Menus.UI.Rules;
using UI;
using UI.TabsSystem.Tabs;
using UI.VectorGraphics;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace LanleVo.RaceWorkshop;

internal static class WorkshopModTab
{
    internal const string PageName = "LanleVo Mod Settings";
    /// <summary>
    /// Set for the span of one Ensure build so that any Ensure call arriving during it returns at
    /// once.
    /// </summary>
    private static bool creating;
    /// <summary>
    /// Anchored positions of the game's own rows, keyed by row transform, as Capture first saw
    /// them; Ensure writes them back after the mod rows leave the page.
    /// </summary>
    private static readonly Dictionary<RectTransform, Vector2> positions = new();
    /// <summary>
    /// Content sizes of those rows' scroll rects, keyed by content transform, so rows sharing one
    /// content rect leave a single entry.
    /// </summary>
    private static readonly Dictionary<RectTransform, Vector2> sizes = new();
    private static GameRulesValuesMenu captured;

    internal static void Capture(GameRulesValuesMenu menu)
    {
        // Skips null menus and the mod page itself, and records only the first time a given menu
        // is seen, so later BuildUI calls on the same menu keep the earlier snapshot.
        if (!menu || menu.name == PageName || captured == menu) return;
        captured = menu;
        positions.Clear();
        sizes.Clear();
        foreach (var option in menu.options.SelectMany(l => l.gameRulesOptionList).Where(o => o && !Mod(o)))
        {
            if (option.transform is RectTransform r) positions[r] = r.anchoredPosition;
            if (option.scrollRect && option.scrollRect.content) sizes[option.scrollRect.content] = option.scrollRect.content.sizeDelta;
        }
    }

    /// <summary>
    /// A row counts as a mod row when its type's namespace starts with "LanleVo."; a null
    /// namespace is treated as the empty string and never matches.
    /// </summary>
    private static bool Mod(GameRulesOption option) => option && (option.GetType().Namespace ?? "").StartsWith("LanleVo.", StringComparison.Ordinal);
    /// <summary>
    /// Finds the counterpart of item inside a cloned hierarchy by recording sibling indices from
    /// item up to original, then replaying them from copy. For example, if item is child 2 of child
    /// 0 of original, the stack pops 0 then 2, so the clone's child 0, child 2 is returned. Throws
    /// when item is not under original.
    /// </summary>
    private static T Map<T>(T item, Transform original, Transform copy) where T : Component
    {
        if (!item) return null;
        var path = new Stack<int>();
        var current = item.transform;
        while (current != original)
        {
            path.Push(current.GetSiblingIndex());
            current = current.parent;
            if (!current) throw new InvalidOperationException("Tab reference outside its header");
        }
        while (path.Count > 0) copy = copy.GetChild(path.Pop());
        return copy.GetComponent<T>();
    }

    /// <summary>
    /// Builds a thin shading strip across the top or bottom edge of parent, 2 units high and 24
    /// narrower than parent to leave room for the scrollbar; raycasts are off so it never takes
    /// clicks.
    /// </summary>
    private static Image Gradient(Transform parent, string name, bool top)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        var r = (RectTransform)go.transform;
        r.anchorMin = new Vector2(0, top ? 1 : 0); r.anchorMax = new Vector2(1, top ? 1 : 0);
        r.pivot = new Vector2(.5f, top ? 1 : 0); r.sizeDelta = new Vector2(-24, 2); r.anchoredPosition = Vector2.zero;
        var graphic = go.GetComponent<Image>();
        graphic.color = new Color(.2f, .25f, .35f, .35f);
        graphic.raycastTarget = false;
        return graphic;
    }

    // Runs as the last BuildUI prefix, after the listed mod patches have appended their rows.
    internal static void Ensure(GameRulesValuesMenu source)
    {
        var menu = GameRulesMenu.instance;
        if (creating || !menu || source != menu.rulesValues || !menu.rulesTabs) return;
        if (menu.rulesTabs.tabs.Any(t => t.root && t.root.name == PageName)) return;
        var rows = source.options.SelectMany(l => l.gameRulesOptionList).Where(Mod).ToArray();
        if (rows.Length == 0) return;
        // The tab whose root is, or contains, the source page supplies the layout template and the
        // header that gets cloned.
        var tab = menu.rulesTabs.tabs.FirstOrDefault(t => source.transform == t.root.transform || source.transform.IsChildOf(t.root.transform));
        if (tab == null) return;

        creating = true;
        // Everything is first parented under this inactive object, so none of it shows until it is
        // moved out.
        var staging = new GameObject("Mod tab staging"); staging.SetActive(false);
        GameObject page = null, image = null;
        // Snapshots each row's parent, local position, scale and scroll references, plus the
        // original option groups, so the catch block can undo every change; this local positions
        // array is separate from the static dictionary used further down.
        var originalGroups = source.options.Select(l => l.gameRulesOptionList.ToArray()).ToArray();
        var parents = rows.Select(r => r.transform.parent).ToArray();
        var positions = rows.Select(r => r.transform.localPosition).ToArray();
        var scales = rows.Select(r => r.transform.localScale).ToArray();
        var dropdowns = rows.Select(r => r.scrollRect).ToArray();
        var tops = rows.Select(r => r.topScrollGradient).ToArray();
        var bottoms = rows.Select(r => r.bottomScrollGradient).ToArray();
        var originalTabs = menu.rulesTabs.tabs;
        try
        {
            // Build the complete copied tab header/page before registering it;
            // a container bug cannot leave a half-created visible menu tab.
            page = new GameObject(PageName, typeof(RectTransform));
            page.SetActive(false);
            page.transform.SetParent(staging.transform, false);
            var mod = page.AddComponent<GameRulesValuesMenu>();
            mod.hoverSfx = source.hoverSfx;
            var r = (RectTransform)page.transform;
            var template = tab.root.transform as RectTransform;
            if (template)
            {
                r.anchorMin = template.anchorMin; r.anchorMax = template.anchorMax;
                r.pivot = template.pivot; r.sizeDelta = template.sizeDelta; r.anchoredPosition = template.anchoredPosition;
            }
            else { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero; }
            var scrollObj = new GameObject("Mods scroll", typeof(RectTransform), typeof(ScrollRect));
            scrollObj.transform.SetParent(page.transform, false);
            var scrollRect = (RectTransform)scrollObj.transform;
            scrollRect.anchorMin = Vector2.zero; scrollRect.anchorMax = Vector2.one; scrollRect.offsetMin = new Vector2(20, 20); scrollRect.offsetMax = new Vector2(-20, -24);
            // The white image is the mask's graphic; showMaskGraphic off keeps it invisible while
            // still clipping the rows.
            var viewportObj = new GameObject("Mods viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(Mask));
            viewportObj.transform.SetParent(scrollObj.transform, false);
            var viewport = (RectTransform)viewportObj.transform;
            viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one; viewport.offsetMin = Vector2.zero; viewport.offsetMax = new Vector2(-24, 0);
            ((Graphic)viewportObj.GetComponent<Image>()).color = Color.white;
            viewportObj.GetComponent<Mask>().showMaskGraphic = false;
            var contentObj = new GameObject("Mods rows", typeof(RectTransform));
            contentObj.transform.SetParent(viewport, false);
            var content = (RectTransform)contentObj.transform;
            var scroll = scrollObj.GetComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 45;
            var topGradient = Gradient(scrollObj.transform, "Mods top gradient", true);
            var bottomGradient = Gradient(scrollObj.transform, "Mods bottom gradient", false);
            var bar = new GameObject("Mods scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            bar.transform.SetParent(scrollObj.transform, false);
            var barRect = (RectTransform)bar.transform;
            barRect.anchorMin = new Vector2(1, 0); barRect.anchorMax = Vector2.one; barRect.pivot = new Vector2(1, .5f);
            barRect.sizeDelta = new Vector2(14, 0); barRect.anchoredPosition = Vector2.zero;
            ((Graphic)bar.GetComponent<Image>()).color = new Color(.1f, .12f, .16f, .18f);
            var handleObject = new GameObject("Mods scrollbar handle", typeof(RectTransform), typeof(Image));
            handleObject.transform.SetParent(bar.transform, false);
            var handle = (RectTransform)handleObject.transform;
            handle.anchorMin = Vector2.zero; handle.anchorMax = Vector2.one; handle.offsetMin = handle.offsetMax = Vector2.zero;
            ((Graphic)handleObject.GetComponent<Image>()).color = new Color(.25f, .3f, .4f, .8f);
            var barComponent = bar.GetComponent<Scrollbar>();
            barComponent.handleRect = handle;
            barComponent.targetGraphic = (Graphic)handleObject.GetComponent<Image>();
            barComponent.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = barComponent;

            // Every row gets the first row's height, but no less than 48. With a height of 48 and
            // three rows, rows sit at -16, -64 and -112, and the content is 3 × 48 + 32 = 176
            // tall.
            var rowHeight = Mathf.Max(((RectTransform)rows[0].transform).rect.height, 48);
            // LINQ OrderBy is stable, so rows are grouped by namespace while rows from the same
            // namespace keep their original order.
            var orderedRows = rows.OrderBy(o => o.GetType().Namespace).ToArray();
            for (var i = 0; i < orderedRows.Length; i++)
            {
                var option = orderedRows[i];
                option.transform.SetParent(content, false); option.transform.localScale = Vector3.one;
                option.gameObject.SetActive(true); if (option.mainContainer) option.mainContainer.gameObject.SetActive(true);
                // The rows are pointed at the new scroll rect and gradients, so they no longer use
                // the old page's references.
                option.scrollRect = scroll; option.topScrollGradient = topGradient; option.bottomScrollGradient = bottomGradient;
                var row = (RectTransform)option.transform;
                row.anchorMin = new Vector2(0, 1); row.anchorMax = new Vector2(1, 1); row.pivot = new Vector2(.5f, 1);
                row.sizeDelta = new Vector2(-16, rowHeight); row.anchoredPosition = new Vector2(0, -16 - i * rowHeight);
            }
            content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1); content.pivot = new Vector2(.5f, 1);
            content.sizeDelta = new Vector2(0, rowHeight * orderedRows.Length + 32); content.anchoredPosition = Vector2.zero;
            // A value of 1 starts the list scrolled to the top.
            scroll.verticalNormalizedPosition = 1;
            mod.options = new GameRulesValuesMenu.GameRulesOptionList[] { new() { gameRulesOptionList = orderedRows } };
            WorkshopSettingsBrowser.Attach(mod, orderedRows, content, scroll, rowHeight);
            mod.applyButton = menu.applyButton; mod.resetButton = menu.resetButton; mod.eventSystem = menu.eventSystem; mod.uiInputModule = menu.uiInputModule;
            // Takes the mod rows out of the source page's groups now that they live on the new
            // page.
            foreach (var group in source.options) group.gameRulesOptionList = group.gameRulesOptionList.Where(o => !Mod(o)).ToArray();
            // Puts the game's rows and content sizes back to what Capture recorded, using the
            // qualified name to reach the static dictionaries instead of the local arrays.
            foreach (var pair in WorkshopModTab.positions) if (pair.Key) pair.Key.anchoredPosition = pair.Value;
            foreach (var pair in WorkshopModTab.sizes) if (pair.Key) pair.Key.sizeDelta = pair.Value;
            page.transform.SetParent(tab.root.transform.parent, false);

            // Clone only the tab header.
            image = UnityEngine.Object.Instantiate(tab.containerLayout.gameObject, staging.transform);
            var original = tab.containerLayout.transform;
            var extra = new Tab
            {
                headerName = tab.headerName, icon = null, defaultColor = tab.defaultColor, selectedColor = tab.selectedColor,
                defaultLabelColor = tab.defaultLabelColor, selectedLabelColor = tab.selectedLabelColor,
                iconColor = tab.iconColor, defaultBorderRadius = tab.defaultBorderRadius, selectedBorderRadius = tab.selectedBorderRadius,
                headerLabel = Map(tab.headerLabel, original, image.transform), iconHolder = Map(tab.iconHolder, original, image.transform),
                container = Map(tab.container, original, image.transform),
                containerLayout = image.GetComponent<LayoutElement>(), root = page,
                onSelect = new UnityEvent(), onDeselect = new UnityEvent()
            };
            // Read before the append, so it is the new tab's own index, which the button listeners
            // below capture.
            var index = menu.rulesTabs.tabs.Length;
            menu.rulesTabs.tabs = menu.rulesTabs.tabs.Concat(new[] { extra }).ToArray();
            image.name = "Mods tab";
            // Fresh events replace the copied ones, so the cloned header no longer fires the
            // original tab's handlers and only selects the new tab.
            foreach (var button in image.GetComponentsInChildren<CustomButton>(true)) { button.onEnter = new(); button.onSubmit = new(); button.onSubmit.AddListener(() => menu.rulesTabs.Select(index)); }
            foreach (var button in image.GetComponentsInChildren<Button>(true)) { button.onClick = new(); button.onClick.AddListener(() => menu.rulesTabs.Select(index)); }
            image.transform.SetParent(original.parent, false); image.AddComponent<WorkshopModTabPersistentLabel>().tab = extra; image.SetActive(true);
            extra.Init(); extra.Deselect();
            WorkshopPlugin.Instance.Note($"Moved {rows.Length} host settings to the Mods tab.");
        }
        catch (Exception ex)
        {
            menu.rulesTabs.tabs = originalTabs;
            for (var i = 0; i < rows.Length; i++) if (rows[i])
            {
                rows[i].transform.SetParent(parents[i], false); rows[i].gameObject.SetActive(true);
                rows[i].transform.localPosition = positions[i]; rows[i].transform.localScale = scales[i];
                rows[i].scrollRect = dropdowns[i]; rows[i].topScrollGradient = tops[i]; rows[i].bottomScrollGradient = bottoms[i];
            }
            for (var i = 0; i < source.options.Length; i++) source.options[i].gameRulesOptionList = originalGroups[i];
            if (page) UnityEngine.Object.Destroy(page);
            if (image) UnityEngine.Object.Destroy(image);
            WorkshopPlugin.Instance.Note("Mod settings tab failed; original rows restored: " + ex);
        }
        finally
        {
            // Runs on both success and failure, so the guard is always cleared and the staging
            // object, with anything still under it, is destroyed.
            creating = false;
            UnityEngine.Object.Destroy(staging);
        }
    }
}

[HarmonyPatch(typeof(GameRulesValuesMenu), "BuildUI")]
internal static class WorkshopModTabPatch
{
    /// <summary>
    /// Priority.Last together with HarmonyAfter places this prefix after the listed mods' prefixes,
    /// so their rows already exist when Ensure runs.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.Last),
     HarmonyAfter("lanlevo.tankcards", "lanlevo.chaossystems", "lanlevo.chaoscards")]
    private static void Prefix(GameRulesValuesMenu __instance) => WorkshopModTab.Ensure(__instance);
}

[HarmonyPatch(typeof(GameRulesValuesMenu), "BuildUI")]
internal static class WorkshopModTabCapturePatch
{
    /// <summary>
    /// VeryHigh priority makes Capture run before the other prefixes add their rows.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(GameRulesValuesMenu __instance) => WorkshopModTab.Capture(__instance);
}

[HarmonyPatch(typeof(Tab), "Init")]
internal static class WorkshopModTabLabelPatch
{
    [HarmonyPostfix]
    private static void Postfix(Tab __instance)
    {
        // Overrides the header text after Init for the tab whose root is the mod page.
        if (__instance.root && __instance.root.name == WorkshopModTab.PageName) __instance.headerLabel.text = "Mods";
    }
}

/// <summary>
/// A high execution order makes this LateUpdate run after most other scripts in the frame, so its
/// label settings win.
/// </summary>
[DefaultExecutionOrder(31000)]
public sealed class WorkshopModTabPersistentLabel : MonoBehaviour
{
    internal Tab tab;
    private void LateUpdate()
    {
        if (tab == null || !tab.headerLabel) return;
        // Reapplied every frame: the text is forced to "Mods", the label is enabled at full
        // opacity, and the icon holder is hidden.
        tab.headerLabel.text = "Mods"; tab.headerLabel.enabled = true;
        var c = tab.headerLabel.color; c.a = 1; tab.headerLabel.color = c;
        if (tab.iconHolder) tab.iconHolder.enabled = false;
    }
}
