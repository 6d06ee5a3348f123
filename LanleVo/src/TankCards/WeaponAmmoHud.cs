/*
 * Draws a panel on the in-game stats menu's canvas that lists the viewed player's horn weapons
 * and, when the level has checkpoints, which of them that player has passed. A Harmony prefix on
 * the menu's UpdateMenu captures the player argument, and the postfix attaches one WeaponAmmoHud
 * to the menu the first time and calls Refresh on each update. Refresh builds row texts and
 * warning flags, creates the panel lazily, then sizes the panel from the row heights and places
 * labels top-down. Labels are created once and reused, and surplus ones are hidden.
 */
using System.Collections.Generic;
using System.Linq;
using Game;
using Game.Levels;
using HarmonyLib;
using Player;
using LanleVo.RaceWorkshop;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.UI;
#pragma warning disable CS0618

namespace LanleVo.TankCards {
public sealed class WeaponAmmoHud : MonoBehaviour {
    /// <summary>
    /// Pool of row labels that only grows; labels beyond the current row count are deactivated
    /// rather than destroyed.
    /// </summary>
    private readonly List<TMP_Text> labels = new List<TMP_Text>();
    private RectTransform panel;
    private TMP_Text heading;
    private TMP_Text checkpointHeading;
    private TMP_Text checkpointStatus;
    internal void Refresh(PlayerInGameStatsMenu menu, PlayerData player) {
        if (!TankPlugin.Instance || !menu.rootCanvas.enabled || !player) {Hide(); return;}
        // A spectator sees the spectated player's stats, so the result is checked again for null.
        if (player.IsSpectating) player = player.GetCurrentSpectator();
        if (!player) {Hide(); return;}
        TankPlugin plugin = TankPlugin.Instance;
        int index = player.playerIndex.Value;
        List<string> rows = new List<string>();
        List<bool> warning = new List<bool>();
        string ammo = plugin.TankAmmoText(index);
        // A null ammo text means no cannon rows are added. "NO SHELLS" marks the cannon row as a
        // warning.
        if (ammo != null) {
            string reload = plugin.CannonReloadText(index); if (reload == "Cannon READY") reload = "Ready";
            rows.Add("Horn · Cannon · " + ammo + " · " + reload); warning.Add(reload == "NO SHELLS");
            rows.Add("Dash · Mine drop · Uses a dash"); warning.Add(false);
        }
        // Weapon indices match WeaponSuite.Titles. "No ammo" wins over cooldown, and a negative
        // count shows as ∞. For example, 2 left with 1.27 s cooldown gives "Ammo 2 · Cooldown
        // 1.3s". Because of the newline, each of these rows is 62 tall.
        for (int weapon = 0; weapon < 4; weapon++) {
            if (!plugin.Suite.Rules.Has(index, weapon)) continue;
            int remaining = plugin.Suite.Rules.Remaining(index, weapon);
            double cooldown = plugin.Suite.Rules.CooldownRemaining(index, weapon, Time.unscaledTimeAsDouble);
            string status = remaining == 0 ? "No ammo" : cooldown > 0f ? "Cooldown " + cooldown.ToString("0.0") + "s" : "Ready";
            rows.Add("Horn · " + WeaponSuite.Titles[weapon] + "\nAmmo " + (remaining < 0 ? "∞" : remaining.ToString()) + " · " + status);
            warning.Add(remaining == 0 || cooldown > 0);
        }

        LevelDefinition level = LevelManager.instance ? LevelManager.instance.levelDefinition : null;
        // Null checkpoints are dropped and the rest are sorted by index. A checkpoint counts as
        // passed only when passedCheckPoints has a nonzero entry at that index; an out-of-range
        // index counts as not passed.
        int[] checkpoints = (level ? level.checkpoints.Where(delegate(CheckPoint checkpoint) {return checkpoint;}).OrderBy(delegate(CheckPoint checkpoint) {return checkpoint.index;}).ToArray() : new CheckPoint[0]).Select(delegate(CheckPoint checkpoint) {return checkpoint.index;}).ToArray();
        bool[] passed = checkpoints.Select(delegate(int checkpointIndex) {return player.passedCheckPoints != null && checkpointIndex >= 0 && checkpointIndex < player.passedCheckPoints.Count && player.passedCheckPoints[checkpointIndex] != 0UL;}).ToArray(); bool show = checkpoints.Length > 0;
        if (rows.Count == 0 && !show) { Hide(); return; }
        if (!panel) CreatePanel(menu); panel.gameObject.SetActive(true);
        // Width is capped at 440 and at the canvas width minus 36, then floored at 180 below. The
        // checkpoint section reserves 42 plus 30 per marker line; for example, 2 lines gives top =
        // 102.
        RectTransform canvas = menu.rootCanvas.transform as RectTransform; float width = canvas && canvas.rect.width > 0 ? Mathf.Min(440, canvas.rect.width - 36) : 440, top = show ? 42 + CheckpointHudText.Lines(checkpoints.Length)*30 : 0;
        checkpointHeading.gameObject.SetActive(show); checkpointStatus.gameObject.SetActive(show);
        if (show) {checkpointHeading.text = CheckpointHudText.Heading(passed); checkpointStatus.text = CheckpointHudText.Markers(checkpoints, passed); checkpointHeading.color = passed.All(delegate(bool value) {return value;}) ? new Color(.4f,.9f,.65f) : new Color(.65f,.8f,1); checkpointStatus.rectTransform.sizeDelta = new Vector2(-28, CheckpointHudText.Lines(checkpoints.Length)*30);}
        // The weapon heading sits 8 below the checkpoint section and is hidden when there are no
        // rows.
        heading.gameObject.SetActive(rows.Count > 0); heading.rectTransform.anchoredPosition = new Vector2(14, -top - 8);
        // Height adds 40 for the heading only when rows exist, then 62 per two-line row and 40 per
        // single-line row. For example, cannon rows plus one weapon with no checkpoints gives
        // 40+40+40+62 = 182.
        float height = top + (rows.Count > 0 ? 40 : 0); foreach (string row in rows) height += row.Contains("\n") ? 62 : 40; panel.sizeDelta = new Vector2(Mathf.Max(180, width), height);
        // Rows stack from 32 below the section top, each advancing by its own height. Warning rows
        // are tinted red.
        while (labels.Count < rows.Count) CreateRow(menu); float y = top+32; for (int i=0;i<labels.Count;i++) { bool active = i < rows.Count; labels[i].gameObject.SetActive(active); if (active) { int rowHeight = rows[i].Contains("\n") ? 62 : 40; labels[i].rectTransform.anchoredPosition = new Vector2(14, -y); labels[i].rectTransform.sizeDelta = new Vector2(-28, rowHeight); y += rowHeight; labels[i].text = rows[i]; labels[i].color = warning[i] ? new Color(1f,.55f,.45f) : Color.white; } }
    }
    private void CreatePanel(PlayerInGameStatsMenu menu) {
        // The panel is anchored and pivoted at the canvas's bottom-left at (18,110), so added
        // height grows it upward. ignoreLayout keeps layout groups on the canvas from moving it.
        GameObject go = new GameObject("Equipped weapons HUD", typeof(RectTransform), typeof(Image), typeof(LayoutElement)); go.transform.SetParent(menu.rootCanvas.transform, false); go.GetComponent<LayoutElement>().ignoreLayout = true; WorkshopRoundedPanel.Add(go); panel = (RectTransform)go.transform; panel.anchorMin = panel.anchorMax = Vector2.zero; panel.pivot = Vector2.zero; panel.anchoredPosition = new Vector2(18, 110);
        checkpointHeading = CreateLabel(menu, "Checkpoint heading"); checkpointHeading.enableAutoSizing = false; checkpointHeading.fontSize = 18; checkpointHeading.rectTransform.anchoredPosition = new Vector2(14,-8); checkpointHeading.rectTransform.sizeDelta = new Vector2(-28,24);
        checkpointStatus = CreateLabel(menu, "Checkpoint progress"); checkpointStatus.richText = true; checkpointStatus.enableAutoSizing = false; checkpointStatus.fontSize = 22; checkpointStatus.alignment = TextAlignmentOptions.TopLeft; checkpointStatus.rectTransform.anchoredPosition = new Vector2(14,-32);
        heading = CreateLabel(menu, "Weapon heading"); heading.text = "WEAPONS"; heading.enableAutoSizing = false; heading.fontSize = 18; heading.color = new Color(.65f,.8f,1); heading.rectTransform.anchoredPosition = new Vector2(14,-8); heading.rectTransform.sizeDelta = new Vector2(-28,24);
    }
    /// <summary>
    /// Labels reuse the jump counter's font and material. They stretch horizontally at the top of
    /// the panel, so x 14 with width -28 leaves a 14-pixel margin on each side.
    /// </summary>
    private TMP_Text CreateLabel(PlayerInGameStatsMenu menu, string name) {
        GameObject go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(panel, false); TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
        label.font = menu.jumpCountLabel.font; label.fontSharedMaterial = menu.jumpCountLabel.fontSharedMaterial; label.fontSize = 24; label.fontStyle = FontStyles.Normal; label.alignment = TextAlignmentOptions.Left; label.richText = false; label.raycastTarget = false;
        label.enableWordWrapping = false; label.enableAutoSizing = true; label.fontSizeMin = 18; label.fontSizeMax = 24; label.overflowMode = TextOverflowModes.Overflow;
        RectTransform rect = label.rectTransform; rect.anchorMin = new Vector2(0,1); rect.anchorMax = Vector2.one; rect.pivot = new Vector2(0,1); return label;
    }
    /// <summary>
    /// The initial position is overwritten by Refresh.
    /// </summary>
    private void CreateRow(PlayerInGameStatsMenu menu) {TMP_Text label = CreateLabel(menu, "Weapon status"); label.rectTransform.anchoredPosition = new Vector2(14, -32-labels.Count*40); label.rectTransform.sizeDelta = new Vector2(-28,40); labels.Add(label);}
    private void Hide() {if (panel) panel.gameObject.SetActive(false);}
    /// <summary>
    /// The panel is parented to the root canvas, so it is destroyed explicitly with this component.
    /// </summary>
    private void OnDestroy() {if (panel) Destroy(panel.gameObject);}
}

[HarmonyPatch(typeof(PlayerInGameStatsMenu), "UpdateMenu")]
internal static class WeaponAmmoHudPatch {
    /// <summary>
    /// Passes the player argument through __state so the postfix refreshes for the same player.
    /// </summary>
    [HarmonyPrefix] private static void Prefix(PlayerData player, out PlayerData __state) {__state = player;}
    [HarmonyPostfix] private static void Postfix(PlayerInGameStatsMenu __instance, PlayerData __state) {
        if (!TankPlugin.Instance) return;
        WeaponAmmoHud hud = __instance.GetComponent<WeaponAmmoHud>();
        if (!hud) hud = __instance.gameObject.AddComponent<WeaponAmmoHud>();
        hud.Refresh(__instance, __state);
    }
}
}
