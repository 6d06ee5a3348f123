/*
 * Shows the local player's chaos role and abilities inside the in-game stats menu, plus a role
 * announcement panel. A Harmony postfix on UpdateMenu attaches one ChaosHud per stats menu and
 * calls Refresh with the player captured by the prefix. Refresh fills a label from World.Hud and
 * stores the menu and player. Each frame, Update uses those stored values, and
 * ChaosRoleNoticeState decides whether the announcement is shown.
 */
using Game;
using UI;
using Player;
using TMPro;
using UnityEngine;

namespace LanleVo.ChaosSystems
{
    public sealed class ChaosHud : MonoBehaviour
    {
        private TMP_Text label;
        private TMP_Text introTitle;
        private TMP_Text introBody;
        private GameObject intro;
        private PlayerInGameStatsMenu statsMenu;
        private PlayerData driver;
        private readonly ChaosRoleNoticeState noticeState = new ChaosRoleNoticeState();

        /// <summary>
        /// Stores the menu and player for Update. When the plugin is gone, there is no player or
        /// the canvas is off, it hides the label and stops.
        /// </summary>
        internal void Refresh(PlayerInGameStatsMenu menu, PlayerData player)
        {
            statsMenu = menu; driver = player;
            if (!ChaosPlugin.Instance || !player || !menu.rootCanvas.enabled)
            {
                if (label) label.gameObject.SetActive(false);
                return;
            }
            if (!label)
            {
                // Created once by cloning the jump count label so the font matches. It is pinned
                // to the top-left, 24 px in and 70 down, in an 850 by 130 box.
                label = Object.Instantiate(menu.jumpCountLabel, menu.rootCanvas.transform);
                label.name = "Chaos role and abilities";
                label.fontSize = 23; label.fontStyle = FontStyles.Normal;
                label.alignment = TextAlignmentOptions.TopLeft;
                label.raycastTarget = false;
                var rect = label.rectTransform;
                rect.anchorMax = rect.anchorMin = rect.pivot = new Vector2(0, 1);
                rect.anchoredPosition = new Vector2(24, -70);
                rect.sizeDelta = new Vector2(850, 130);
                label.enableWordWrapping = true;
            }
            label.text = ChaosPlugin.Instance.World.Hud(player);
            // Hidden when the ShowRoleStatus config is off or the role text is empty.
            label.gameObject.SetActive(ChaosPlugin.Instance.ShowRoleStatus.Value && label.text.Length > 0);
        }
        private void Update()
        {
            var plugin = ChaosPlugin.Instance;
            // Medic is only a placeholder for the out argument; when immune is true, TryGetValue
            // is skipped and the immune texts are used instead.
            var role = Role.Medic;
            bool playing = GameManager.instance && GameManager.instance.networkVariables != null &&
                           GameManager.instance.networkVariables.state.Value == GameManager.GameState.Racing;
            bool immune = plugin && driver &&
                          CyvoLio.Expanded.ModifierImmunity.IsSuppressed(driver.playerIndex.Value);
            // An ordinary notice needs a playing state, a visible canvas, and an owned, living
            // driver in an active round. The driver must also be immune or hold an assigned role
            // while roles are on.
            bool ordinary = plugin && playing && statsMenu && statsMenu.rootCanvas && statsMenu.rootCanvas.enabled &&
                            driver && driver.IsOwner && !driver.isDead.Value &&
                            plugin.Rules.RoundActive &&
                            (immune || (plugin.Rules.RolesEnabled &&
                                        plugin.Rules.roles.TryGetValue(driver.playerIndex.Value, out role)));
            // Timing and repeat rules for the notice live in ChaosRoleNoticeState, keyed by UI
            // session and rules epoch.
            bool show = plugin && noticeState.Show(plugin.UiSession, plugin.Rules.Epoch, ordinary,
                                                   Time.unscaledTimeAsDouble);
            if (!show)
            {
                if (intro) intro.SetActive(false);
                return;
            }
            if (!intro)
                intro = ChaosAnnouncement.Create(statsMenu.rootCanvas.transform,
                    "Your role announcement", new Vector2(.5f, .5f), new Vector2(0, 190), 760,
                    out introTitle, out introBody);
            introTitle.text = immune ? "THE NUH-UH" : "YOUR ROLE: " + role.ToString().ToUpperInvariant();
            introBody.text = immune
                ? "No.\nModifier effects are blocked for this race. Physical hazards still hurt."
                : ChaosRoleNoticeState.Description(role);
            intro.SetActive(true);
            // Moved to the last sibling so it draws above the rest of the stats canvas.
            intro.transform.SetAsLastSibling();
        }
        private void OnDestroy()
        {
            if (label) Destroy(label.gameObject);
            if (intro) Destroy(intro);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerInGameStatsMenu), "UpdateMenu")]
    internal static class ChaosHudPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(PlayerData player, out PlayerData __state) { __state = player; }
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(PlayerInGameStatsMenu __instance, PlayerData __state)
        {
            if (!ChaosPlugin.Instance) return;
            var hud = __instance.GetComponent<ChaosHud>();
            if (!hud) hud = __instance.gameObject.AddComponent<ChaosHud>();
            hud.Refresh(__instance, __state);
        }
    }
}
