/*
 * Adds the plugin's chaos settings as extra rows in the lobby rules menu. Before each BuildUI, a
 * Harmony prefix calls Ensure. Ensure clones one of the game's own rule rows once per setting and
 * swaps the row's GameRulesOption for a ChaosLobbyOption tied to a settings index. It then appends
 * the new rows to the first non-empty option group. Each row reads and steps
 * ChaosPlugin.Instance.Settings.options by that index instead of the shared CustomGameRules
 * struct. Resetting the game's rules also resets the plugin settings.
 */
using System.Linq;
using Game;
using Menus;
using Menus.UI.Rules;
using LanleVo.RaceWorkshop;

namespace LanleVo.ChaosSystems
{
    public sealed class ChaosLobbyOption : GameRulesOption
    {
        /// <summary>
        /// Position in Settings.options, set once by Ensure; Option indexes the list directly, so
        /// the index must stay below the settings count.
        /// </summary>
        internal int index;
        private ChaosOption Option => ChaosPlugin.Instance.Settings.options[index];
        /// <summary>
        /// Stepping ignores the rules struct and asks the plugin to move the setting by -1 or +1;
        /// any range limit is applied inside Setting.
        /// </summary>
        public override void PreviousValue(ref GameManagerNetworkVariables.CustomGameRules rules) =>
            ChaosPlugin.Instance.Setting(index, -1);
        public override void NextValue(ref GameManagerNetworkVariables.CustomGameRules rules) =>
            ChaosPlugin.Instance.Setting(index, +1);
        /// <summary>
        /// Validate and apply do nothing, because the value lives in the plugin settings and not in
        /// CustomGameRules.
        /// </summary>
        public override void ValidateValue(ref GameManagerNetworkVariables.CustomGameRules rules) { }
        public override void ApplyValue(ref GameManagerNetworkVariables.CustomGameRules rules) { }
        /// <summary>
        /// Picks a word label by key, and the first matching check wins. PeaKnockback shows
        /// "Inactive (lethal)" whenever PeaDeathOnImpact is 1, whatever its own value. Keys with no
        /// check fall through to the plain number.
        /// </summary>
        public override string ValueLabel(GameManagerNetworkVariables.CustomGameRules rules)
        {
            if (Option.key == "PeaMatch") return Option.value == 1 ? "Match" : "Single Round";
            if (Option.key == "PeaDeathOnImpact" || Option.key == "PeaAOE") return Option.value == 1 ? "On" : "Off";
            if (Option.key == "PeaKnockback" && ChaosPlugin.Instance.Settings["PeaDeathOnImpact"] == 1) return "Inactive (lethal)";
            if (Option.key == "TetherGroupMode") return Option.value == 0 ? "Pairs" : "All players";
            if (Option.key == "TetherDeathMode") return Option.value == 0 ? "Break tether" : ChaosPlugin.Instance.Settings["TetherGroupMode"] == 1 ? "Respawn group" : "Respawn both";
            // Value 0 means off, and value n shows Titles[n-1], so value 3 shows the third title.
            // The draft patch uses the same minus-one offset into Cards.
            if (Option.key == "DraftCard") return Option.value == 0 ? "Off" : ChaosPlugin.Titles[Option.value - 1];
            if (Option.key == "ShuffleRoles") return Option.value == 1 ? "Each round" : "Each match";
            if (Option.key == "TeamMode") return Option.value == 1 ? "On" : "Card only";
            if ((Option.key == "AbilityCharges" || Option.key == "MomentumCharges") && Option.value == 0) return "Unlimited";
            return Option.value.ToString();
        }
        /// <summary>
        /// Gives the sign of value against default, so the menu can mark rows that differ from
        /// their defaults.
        /// </summary>
        public override int CompareToDefaultValue(GameManagerNetworkVariables.CustomGameRules rules) =>
            Option.value.CompareTo(Option.defaultValue);
        public override void UpdateNameLabel(string text) =>
            nameLabel.text = WorkshopSettingsHelpPanel.FriendlyChaosTitle(Option.key, Option.title);
        /// <summary>
        /// Only restyles, since the label text comes from plugin settings rather than the rules
        /// passed in.
        /// </summary>
        public override void UpdateRules(GameManagerNetworkVariables.CustomGameRules rules) => base.UpdateStyle();
    }

    internal static class ChaosLobby
    {
        /// <summary>
        /// Ensure is guarded against inserting twice: it returns early if any ChaosLobbyOption
        /// already sits under the GameRulesMenu or in the target group. It also returns for a menu
        /// with that exact name, and when the plugin, menu or options are missing.
        /// </summary>
        internal static void Ensure(GameRulesValuesMenu menu)
        {
            if (menu && menu.name == "LanleVo Mod Settings") return;
            if (GameRulesMenu.instance && GameRulesMenu.instance.GetComponentsInChildren<GameRulesOption>(true).Any(o => o is ChaosLobbyOption)) return;
            var plugin = ChaosPlugin.Instance;
            if (!plugin || !menu || menu.options == null) return;
            var target = menu.options.FirstOrDefault(x => x != null && x.gameRulesOptionList != null && x.gameRulesOptionList.Any(o => o));
            if (target == null || target.gameRulesOptionList.Any(x => x is ChaosLobbyOption)) return;
            // The template must be a row whose type is outside the LanleVo. namespaces, so
            // ChaosLobbyOption rows are never used as a template.
            var template = target.gameRulesOptionList.FirstOrDefault(x => x &&
                !x.GetType().Namespace.StartsWith("LanleVo."));
            if (!template) return;
            // Clones are built under an inactive parent, so their components don't wake before
            // fields are copied and the original option component is removed.
            var staging = new UnityEngine.GameObject("Chaos Rules Staging");
            staging.SetActive(false);
            var added = new System.Collections.Generic.List<ChaosLobbyOption>();
            try
            {
                var parent = template.transform.parent;
                for (int i = 0; i < plugin.Settings.options.Count; i++)
                {
                    var clone = UnityEngine.Object.Instantiate(template.gameObject, staging.transform);
                    clone.SetActive(false);
                    clone.name = "Chaos lobby rule " + i;
                    var copied = clone.GetComponent<GameRulesOption>();
                    var option = clone.AddComponent<ChaosLobbyOption>();
                    // Copies every public instance field of GameRulesOption from the clone's own
                    // component, so the new row keeps that clone's labels, buttons and scroll
                    // rect.
                    foreach (var field in typeof(GameRulesOption).GetFields(
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                        field.SetValue(option, field.GetValue(copied));
                    option.optionDisplayName = null;
                    option.index = i;
                    // Fresh events drop the listeners the clone's buttons carried over from the
                    // template row.
                    option.customButton.onEnter = new UnityEngine.Events.UnityEvent();
                    option.customButton.onSubmit = new UnityEngine.Events.UnityEvent();
                    option.previousButton.onSubmit = new UnityEngine.Events.UnityEvent();
                    option.nextButton.onSubmit = new UnityEngine.Events.UnityEvent();
                    // Removed at once, so only the ChaosLobbyOption remains as the row's
                    // GameRulesOption before it goes active.
                    UnityEngine.Object.DestroyImmediate(copied);
                    added.Add(option);
                }
                var content = template.transform as UnityEngine.RectTransform;
                // The anchor is the row with the lowest anchoredPosition.y, and the new rows stack
                // beneath it.
                var anchor = target.gameRulesOptionList.Where(o => o && o.transform.parent == parent)
                    .Select(o => o.transform as UnityEngine.RectTransform).Where(r => r).OrderBy(r => r.anchoredPosition.y).FirstOrDefault();
                foreach (var option in added) option.transform.SetParent(parent, false);
                // Rows are placed by hand only when no LayoutGroup positions them and the parent
                // is the scroll content.
                if (content && anchor && !parent.GetComponent<UnityEngine.UI.LayoutGroup>() &&
                    template.scrollRect && template.scrollRect.content == parent)
                {
                    // The row height is at least 40. A 32-high template gives a step of 40, so row
                    // i sits 40*(i+1) below the anchor and the content grows 40 per row.
                    float step = UnityEngine.Mathf.Max(content.rect.height, 40f);
                    for (int i = 0; i < added.Count; i++)
                        ((UnityEngine.RectTransform)added[i].transform).anchoredPosition =
                            anchor.anchoredPosition - new UnityEngine.Vector2(0, step * (i + 1));
                    template.scrollRect.content.sizeDelta += new UnityEngine.Vector2(0, step * added.Count);
                }
                // A new array replaces the group's list so the menu steps through the chaos rows
                // after the existing ones.
                target.gameRulesOptionList = target.gameRulesOptionList.Concat(added.Cast<GameRulesOption>()).ToArray();
                foreach (var option in added) option.gameObject.SetActive(true);
                plugin.Note("Added " + added.Count + " Chaos settings to lobby rules.");
            }
            catch (System.Exception ex)
            {
                // On failure, rows already made are destroyed so no partial set stays in the menu.
                // The finally block only removes the empty staging object, because successful rows
                // were moved under the real parent.
                foreach (var option in added) if (option) UnityEngine.Object.Destroy(option.gameObject);
                plugin.Note("Chaos lobby UI failed: " + ex);
            }
            finally { UnityEngine.Object.Destroy(staging); }
        }
        /// <summary>
        /// Restyles the active chaos rows only while the rules menu canvas is shown.
        /// </summary>
        internal static void Refresh()
        {
            var menu = GameRulesMenu.instance;
            if (!menu || !menu.canvas || !menu.canvas.enabled) return;
            foreach (var option in menu.GetComponentsInChildren<GameRulesOption>(true))
                if (option && option.gameObject.activeInHierarchy && option is ChaosLobbyOption) option.UpdateStyle();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameRulesValuesMenu), "BuildUI")]
    internal static class ChaosRulesUiPatch
    {
        /// <summary>
        /// Runs after the patch registered under that Harmony id.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyAfter("lanlevo.tankcards")]
        private static void Prefix(GameRulesValuesMenu __instance) => ChaosLobby.Ensure(__instance);
    }

    [HarmonyLib.HarmonyPatch(typeof(GameRulesMenu), "ResetRules")]
    internal static class ChaosRulesResetPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            // Resetting the lobby rules also restores the plugin's chaos settings.
            if (ChaosPlugin.Instance) ChaosPlugin.Instance.ResetSettings();
        }
    }
}
