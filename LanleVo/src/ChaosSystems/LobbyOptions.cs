/*
 * Adds one lobby rule row for each Chaos setting to the game's rules menu and keeps those rows
 * showing the plugin's values. Before the game builds a rules values menu, Ensure clones an
 * existing game row as a template, swaps its component for ChaosLobbyOption and appends the copies
 * to the menu's option list. Each row reads and steps its value through the plugin by index
 * instead of through the game's CustomGameRules. Resetting the game's rules also resets the
 * plugin's settings, and Refresh restyles the visible rows.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Menus;
using Menus.UI.Rules;
using Game;
using Unity.Netcode;

namespace LanleVo.ChaosSystems;

// A lightweight concrete menu row for each generic custom rule.
public sealed class ChaosLobbyOption : GameRulesOption
{
    /// <summary>
    /// Position of this row's setting in the plugin's options list; Option resolves through it on
    /// every read.
    /// </summary>
    internal int index;
    ChaosOption Option => ChaosPlugin.Instance.Settings.options[index];
    /// <summary>
    /// Stepping goes straight to the plugin by index and leaves the passed game rules untouched,
    /// which is why validating and applying do nothing.
    /// </summary>
    public override void PreviousValue(ref GameManagerNetworkVariables.CustomGameRules rules) => ChaosPlugin.Instance.Setting(index, -1);
    public override void NextValue(ref GameManagerNetworkVariables.CustomGameRules rules) => ChaosPlugin.Instance.Setting(index, 1);
    public override void ValidateValue(ref GameManagerNetworkVariables.CustomGameRules rules) { }
    public override void ApplyValue(ref GameManagerNetworkVariables.CustomGameRules rules) { }
    public override string ValueLabel(GameManagerNetworkVariables.CustomGameRules rules)
    {
        if (Option.key == "PeaMatch") return Option.value == 1 ? "Match" : "Single Round";
        if (Option.key == "PeaDeathOnImpact" || Option.key == "PeaAOE") return Option.value == 1 ? "On" : "Off";
        // Knockback reads as inactive while death on impact is on, whatever its stored value.
        if (Option.key == "PeaKnockback" && ChaosPlugin.Instance.Settings["PeaDeathOnImpact"] == 1) return "Inactive (lethal)";
        if (Option.key == "TetherDeathMode") return Option.value == 0 ? "Break tether" : "Respawn both";
        // Nonzero values index Titles one lower, so 3 shows Titles[2].
        if (Option.key == "DraftCard") return Option.value == 0 ? "Off" : ChaosPlugin.Titles[Option.value - 1];
        if (Option.key == "ShuffleRoles") return Option.value == 1 ? "Each round" : "Each match";
        if (Option.key == "TeamMode") return Option.value == 1 ? "On" : "Card only";
        if ((Option.key == "AbilityCharges" || Option.key == "MomentumCharges") && Option.value == 0) return "Unlimited";
        return Option.value.ToString();
    }
    /// <summary>
    /// Negative, zero or positive as the value is below, at or above its default.
    /// </summary>
    public override int CompareToDefaultValue(GameManagerNetworkVariables.CustomGameRules rules) => Option.value.CompareTo(Option.defaultValue);
    public override void UpdateNameLabel(string text) => nameLabel.text = "Chaos: " + Option.title;
    public override void UpdateRules(GameManagerNetworkVariables.CustomGameRules rules) => UpdateStyle();
}

static class ChaosLobby
{
    internal static void Ensure(GameRulesValuesMenu menu)
    {
        if (menu && menu.name == "LanleVo Mod Settings") return;
        // Stops if Chaos rows already exist anywhere in the rules menu, so rebuilding does not
        // duplicate them.
        if (GameRulesMenu.instance && GameRulesMenu.instance.GetComponentsInChildren<GameRulesOption>(true).Any(o => o is ChaosLobbyOption)) return;
        var plugin = ChaosPlugin.Instance; if (!plugin || !menu || menu.options == null) return;
        var list = menu.options.FirstOrDefault(x => x != null && x.gameRulesOptionList != null && x.gameRulesOptionList.Any(o => o));
        if (list == null || list.gameRulesOptionList.Any(x => x is ChaosLobbyOption)) return;
        // The template is the first live row whose type is not under the LanleVo. namespace, so a
        // Chaos row is never copied.
        var model = list.gameRulesOptionList.FirstOrDefault(x => x && !x.GetType().Namespace.StartsWith("LanleVo."));
        if (!model) return;
        // Clones are made under an inactive parent and kept inactive until set up; the staging
        // object is destroyed at the end whether or not setup failed.
        var staging = new GameObject("Chaos Rules Staging"); staging.SetActive(false);
        var added = new List<ChaosLobbyOption>();
        try
        {
            var parent = model.transform.parent;
            for (var i = 0; i < plugin.Settings.options.Count; i++)
            {
                var copy = UnityEngine.Object.Instantiate(model.gameObject, staging.transform); copy.SetActive(false); copy.name = "Chaos lobby rule " + i;
                var old = copy.GetComponent<GameRulesOption>(); var option = copy.AddComponent<ChaosLobbyOption>();
                // Copies every public instance field so the new component keeps the template's
                // labels, buttons and references, then the old component is destroyed so each
                // clone holds a single GameRulesOption.
                foreach (var field in typeof(GameRulesOption).GetFields(BindingFlags.Public | BindingFlags.Instance)) field.SetValue(option, field.GetValue(old));
                option.optionDisplayName = null; option.index = i;
                // Fresh events drop listeners cloned from the template, so these buttons do not
                // act on the game rule it was copied from.
                option.customButton.onEnter = new UnityEvent(); option.customButton.onSubmit = new UnityEvent();
                option.previousButton.onSubmit = new UnityEvent(); option.nextButton.onSubmit = new UnityEvent();
                UnityEngine.Object.DestroyImmediate(old);
                added.Add(option);
            }

            var firstRow = model.transform as RectTransform;
            // Ordering by ascending y makes this the lowest existing row under the same parent.
            var firstChild = list.gameRulesOptionList.Where(o => o && o.transform.parent == parent).Select(o => o.transform as RectTransform).Where(r => r).OrderBy(r => r.anchoredPosition.y).FirstOrDefault();
            foreach (var row in added) row.transform.SetParent(parent, false);
            // Rows are placed by hand only when no layout group arranges the parent and the parent
            // is the scroll content.
            if (firstRow && firstChild && !parent.GetComponent<LayoutGroup>() && model.scrollRect && model.scrollRect.content == parent)
            {
                var step = Mathf.Max(firstRow.rect.height, 40f);
                // Rows stack below the lowest one, one step apart, with a step of at least 40:
                // with it at y -200 and a 50 high row they land at -250, -300 and so on, and the
                // content grows by 50 per row.
                for (var i = 0; i < added.Count; i++) ((RectTransform)added[i].transform).anchoredPosition = firstChild.anchoredPosition - new Vector2(0, step * (i + 1));
                model.scrollRect.content.sizeDelta += new Vector2(0, step * added.Count);
            }

            list.gameRulesOptionList = list.gameRulesOptionList.Concat(added.Cast<GameRulesOption>()).ToArray();
            foreach (var row in added) row.gameObject.SetActive(true);
            plugin.Note("Added " + added.Count + " Chaos settings to lobby rules.");
        }
        catch (Exception ex) { foreach (var row in added) if (row) UnityEngine.Object.Destroy(row.gameObject); plugin.Note("Chaos lobby UI failed: " + ex); }
        finally { UnityEngine.Object.Destroy(staging); }
    }

    internal static void Refresh()
    {
        var menu = GameRulesMenu.instance;
        // Nothing happens unless the menu exists with an enabled canvas, and only active Chaos
        // rows are restyled.
        if (!menu || !menu.canvas || !menu.canvas.enabled) return;
        foreach (var option in menu.GetComponentsInChildren<GameRulesOption>(true))
            if (option && option.gameObject.activeInHierarchy && option is ChaosLobbyOption) option.UpdateStyle();
    }
}

[HarmonyPatch(typeof(GameRulesValuesMenu), "BuildUI")]
static class ChaosRulesUiPatch {
    /// <summary>
    /// Runs before BuildUI so the new rows are already in the list, and after the prefix from the
    /// Harmony id lanlevo.tankcards.
    /// </summary>
    [HarmonyPrefix, HarmonyAfter("lanlevo.tankcards")] static void Prefix(GameRulesValuesMenu __instance) => ChaosLobby.Ensure(__instance);
}

[HarmonyPatch(typeof(GameRulesMenu), nameof(GameRulesMenu.ResetRules))] static class ChaosRulesResetPatch {
    /// <summary>
    /// Plugin settings go back to their defaults alongside the game's rules.
    /// </summary>
    [HarmonyPostfix] static void Postfix() { if (ChaosPlugin.Instance) ChaosPlugin.Instance.ResetSettings(); }
}
