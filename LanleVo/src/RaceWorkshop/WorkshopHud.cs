/*
 * Adds a text line to the in-game stats menu that shows the value of the cargo a player is
 * carrying and any round bonus they have already earned. A Harmony prefix on the menu's UpdateMenu
 * passes the player argument to the postfix through __state. The postfix makes sure the workshop
 * overlay exists, attaches one WorkshopHud to the menu, and calls Refresh after each menu update.
 * Refresh creates its label the first time it is needed and hides the label whenever there is
 * nothing to show.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanleVo.RaceWorkshop;

// Keep-score UI next to the native lap/position display.
public sealed class WorkshopHud : MonoBehaviour
{
    TMP_Text label;
    internal void Refresh(UI.PlayerInGameStatsMenu menu, Player.PlayerData player)
    {
        var workshop = WorkshopPlugin.Instance;
        // The label is only deactivated here, not destroyed, so the same label is shown again when
        // these conditions pass.
        if (!workshop || !player || !menu.rootCanvas.enabled) { if (label) label.gameObject.SetActive(false); return; }
        if (!label)
        {
            // The clone takes its font and style from the menu's jump-count label. The next lines
            // resize it and pin it to the top-left corner, 24 units in and 220 down.
            label = Instantiate(menu.jumpCountLabel, menu.rootCanvas.transform);
            label.name = "Workshop cargo and stunt bonus";
            label.fontSize = 22; label.fontStyle = FontStyles.Normal; label.richText = false;
            label.raycastTarget = false; label.alignment = TextAlignmentOptions.TopLeft;
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new(0, 1);
            label.rectTransform.pivot = new(0, 1); label.rectTransform.anchoredPosition = new(24, -220);
            label.rectTransform.sizeDelta = new(820, 100);
        }
        string text = "";
        if (workshop.Rules.active)
        {
            var cargo = workshop.Rules.Carrying(player.playerIndex.Value);
            if (cargo != null)
            {
                var target = WorkshopRelocate.Obstacle(cargo.destination);
                float distance = target ? Vector3.Distance(player.controller.car.position, target.transform.position) : 0;
                workshop.World.deliveryBonuses.TryGetValue(player.playerIndex.Value, out int alreadyEarned);
                // A cap of 0 means no limit. Otherwise the award is limited to what is left under
                // the cap. With cap 50, 40 already earned and a 30-point cargo, the award is
                // min(30, max(0, 10)) = 10. With 60 already earned it is 0.
                int award = workshop.Settings["CargoBonusCap"] == 0 ? cargo.points : Mathf.Min(cargo.points, Mathf.Max(0, workshop.Settings["CargoBonusCap"] - alreadyEarned));
                // The weight is shown as kind + 1, so kind 0 displays as weight 1.
                text = "CARGO +" + award + " → delivery " + distance.ToString("0") + "m / weight " + (cargo.kind + 1) + (cargo.fragile ? " / FRAGILE" : "");
            }
            if (workshop.World.bonuses.TryGetValue(player.playerIndex.Value, out int bonus) && bonus > 0)
                text += (text.Length > 0 ? "\n" : "") + "Earned round bonus: +" + bonus;
        }
        label.text = text;
        // The label is active only when some text was built, so inactive rules or no cargo and no
        // bonus leave it hidden.
        label.gameObject.SetActive(text.Length > 0);
    }
    void OnDestroy() { if (label) Destroy(label.gameObject); }
}

[HarmonyLib.HarmonyPatch(typeof(UI.PlayerInGameStatsMenu), "UpdateMenu")]
internal static class WorkshopHudPatch
{
    /// <summary>
    /// The prefix stores the player argument in __state so the postfix gets the same object
    /// UpdateMenu was called with.
    /// </summary>
    [HarmonyLib.HarmonyPrefix] static void Prefix(Player.PlayerData player, out Player.PlayerData __state) => __state = player;
    [HarmonyLib.HarmonyPostfix] static void Postfix(UI.PlayerInGameStatsMenu __instance, Player.PlayerData __state)
    {
        if (!WorkshopPlugin.Instance) return;
        WorkshopOverlay.StartUi();
        var hud = __instance.GetComponent<WorkshopHud>();
        if (!hud) hud = __instance.gameObject.AddComponent<WorkshopHud>();
        hud.Refresh(__instance, __state);
    }
}
