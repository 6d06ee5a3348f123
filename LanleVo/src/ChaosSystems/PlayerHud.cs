/*
 * Draws the local driver's Chaos status on the in-game stats menu, plus a centred role
 * announcement. A Harmony patch on UpdateMenu adds one ChaosHud to each stats menu and passes it
 * the player that call was for; Refresh updates the status label, and Update decides each frame
 * whether the announcement shows. Both objects are created on first need and destroyed with the
 * component.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Game;
using Menus;
using Player;
using UI;

namespace LanleVo.ChaosSystems;

public sealed class ChaosHud : MonoBehaviour
{
    TMP_Text label, introTitle, introBody;
    GameObject intro;
    PlayerInGameStatsMenu statsMenu;
    PlayerData driver;
    readonly ChaosRoleNoticeState noticeState = new();
    internal void Refresh(PlayerInGameStatsMenu menu, PlayerData player)
    {
        statsMenu = menu; driver = player;
        if (!ChaosPlugin.Instance || !player || !menu.rootCanvas.enabled)
        {
            if (label) label.gameObject.SetActive(false); return;
        }
        if (!label)
        {
            // Cloned from the jump count label to take its font and style, then pinned to the
            // top-left corner, 24 right and 70 down.
            label = Instantiate(menu.jumpCountLabel, menu.rootCanvas.transform);
            label.name = "Chaos role and abilities"; label.fontSize = 23; label.fontStyle = FontStyles.Normal;
            label.alignment = TextAlignmentOptions.TopLeft; label.raycastTarget = false;
            var rt = label.rectTransform; rt.anchorMin = rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(24, -70); rt.sizeDelta = new Vector2(850, 130); label.enableWordWrapping = true;
        }
        label.text = ChaosPlugin.Instance.World.Hud(player);
        // Hidden when the status option is off or no status text comes back.
        label.gameObject.SetActive(ChaosPlugin.Instance.ShowRoleStatus.Value && label.text.Length > 0);
    }
    void Update()
    {
        var plugin = ChaosPlugin.Instance; var role = Role.Medic;
        var racing = GameManager.instance && GameManager.instance.networkVariables != null && GameManager.instance.networkVariables.state.Value == GameManager.GameState.Racing;
        var immune = plugin && driver && CyvoLio.Expanded.ModifierImmunity.IsSuppressed(driver.playerIndex.Value);
        // Eligible only for the owning, living driver during an active racing round, and then only
        // if immune to modifiers or holding a role while roles are on.
        var eligible = plugin && racing && statsMenu && statsMenu.rootCanvas && statsMenu.rootCanvas.enabled && driver && driver.IsOwner && !driver.isDead.Value && plugin.Rules.RoundActive && (immune || (plugin.Rules.RolesEnabled && plugin.Rules.roles.TryGetValue(driver.playerIndex.Value, out role)));
        // noticeState decides from the session, round epoch, eligibility and unscaled time whether
        // the announcement is up; otherwise it is hidden.
        if (!plugin || !noticeState.Show(plugin.UiSession, plugin.Rules.Epoch, eligible, Time.unscaledTimeAsDouble))
        {
            if (intro) intro.SetActive(false); return;
        }
        if (!intro) intro = ChaosAnnouncement.Create(statsMenu.rootCanvas.transform, "Your role announcement", new Vector2(.5f, .5f), new Vector2(0, 190), 760, out introTitle, out introBody);
        // Immunity wins over any role; role keeps its Medic default only when immune, where it is
        // not shown.
        introTitle.text = immune ? "THE NUH-UH" : "YOUR ROLE: " + role.ToString().ToUpperInvariant();
        introBody.text = immune ? "No.\nModifier effects are blocked for this race. Physical hazards still hurt." : ChaosRoleNoticeState.Description(role);
        // Moved to last sibling so it draws over the rest of the canvas.
        intro.SetActive(true); intro.transform.SetAsLastSibling();
    }
    void OnDestroy() { if (label) Destroy(label.gameObject); if (intro) Destroy(intro); }
}

[HarmonyPatch(typeof(PlayerInGameStatsMenu), "UpdateMenu")]
static class ChaosHudPatch {
    /// <summary>
    /// Captures UpdateMenu's player argument so the postfix can pass it on.
    /// </summary>
    [HarmonyPrefix] static void Prefix(PlayerData player, out PlayerData __state) => __state = player;
    [HarmonyPostfix] static void Postfix(PlayerInGameStatsMenu __instance, PlayerData __state) {
        if (!ChaosPlugin.Instance) return;
        var hud = __instance.GetComponent<ChaosHud>();
        if (!hud) hud = __instance.gameObject.AddComponent<ChaosHud>();
        hud.Refresh(__instance, __state);
    }
}
