/*
 * Builds and drives a read-only details panel beside a lobby settings menu. Attach adds the
 * component to the menu and builds the panel and its five text blocks on the rules menu canvas.
 * Each frame, LateUpdate resizes the panel, shows it only while the menu is active and the canvas
 * is at least 1280 wide, follows the EventSystem selection, and polls the selected row's value. A
 * Harmony postfix on SelectOption feeds it explicit selections. HelpFor gathers key, card, title,
 * text and numeric range for a row from whichever settings source owns it, and UpdateValue formats
 * the range line.
 */
using System;
using HarmonyLib;
using Menus;
using Menus.UI.Rules;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanleVo.RaceWorkshop
{
    /// <summary>
    /// Lives on the menu's GameObject, so the menu's enable, disable and destroy events drive the
    /// panel, which sits on a separate object under the canvas.
    /// </summary>
    public sealed class WorkshopSettingsHelpPanel : MonoBehaviour
    {
        /// <summary>
        /// The menu whose rows this panel describes; selections from rows in other menus are
        /// ignored.
        /// </summary>
        GameRulesValuesMenu values;
        /// <summary>
        /// Root of the panel under the canvas rather than under the menu, so its anchors and size
        /// are measured against the canvas.
        /// </summary>
        RectTransform panel;
        TextMeshProUGUI groupText, titleText, descriptionText, effectText, rangeText;
        /// <summary>
        /// Row currently described; ShowForRow compares against it so that reselecting the same row
        /// does not rebuild the text.
        /// </summary>
        GameRulesOption selected;
        /// <summary>
        /// Last polled value of the selected row; int.MinValue forces the next comparison in
        /// LateUpdate to refresh the range line.
        /// </summary>
        int lastValue = int.MinValue;
        /// <summary>
        /// Canvas width at the last layout; -1 matches no real width, so the next Resize always
        /// recomputes.
        /// </summary>
        float lastCanvasWidth = -1f;

        /// <summary>
        /// Does nothing without a menu, a template row with a name label, or a GameRulesMenu
        /// canvas, so no half-built panel is left behind.
        /// </summary>
        internal static void Attach(GameRulesValuesMenu menu, GameRulesOption fontTemplate)
        {
            if (!menu || !fontTemplate || !fontTemplate.nameLabel) return;
            var canvas = GameRulesMenu.instance ? GameRulesMenu.instance.canvas : null;
            if (!canvas) return;
            var helper = menu.gameObject.AddComponent<WorkshopSettingsHelpPanel>();
            helper.values = menu;
            var root = new GameObject("Expanded setting details (display only)",
                typeof(RectTransform), typeof(Image));
            // Passing false keeps local values on reparenting, so Resize's anchors and offsets are
            // applied in the canvas space.
            root.transform.SetParent(canvas.transform, false);
            helper.panel = (RectTransform)root.transform;
            var background = root.GetComponent<Image>();
            background.color = new Color(0.105f, 0.13f, 0.18f, 0.96f);
            // Background and all text ignore raycasts, so the panel never takes pointer clicks
            // away from the settings rows.
            background.raycastTarget = false;
            var outline = root.AddComponent<Outline>();
            outline.effectColor = new Color(0.31f, 0.44f, 0.65f, 0.85f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            outline.useGraphicAlpha = true;
            // Reuses the row label's font so the panel matches the menu's text.
            var font = fontTemplate.nameLabel.font;
            // Blocks stack downward from the panel top: for example explanation spans -178 to
            // -368, effects -393 to -515 and defaults -522 to -598, all inside the 620-high panel.
            helper.groupText = MakeText(helper.panel, "Context", font, 19f, new Color(.55f,.74f,.94f), -22f, 34f, 0);
            helper.titleText = MakeText(helper.panel, "Card", font, 26f, Color.white, -74f, 86f, 0);
            helper.descriptionText = MakeText(helper.panel, "Explanation", font, 20f, new Color(.94f,.96f,1f), -178f, 190f, 0);
            helper.effectText = MakeText(helper.panel, "What changes", font, 17f, new Color(.72f,.85f,.97f), -393f, 122f, 0);
            helper.rangeText = MakeText(helper.panel, "Defaults", font, 16f, new Color(.73f,.78f,.86f), -522f, 76f, 0);
            // Lays the panel out once before the first frame; lastCanvasWidth is still -1 here, so
            // the layout is always applied.
            helper.Resize();
            root.SetActive(menu.gameObject.activeInHierarchy);
            // Shows the first row of the first list so the panel is not empty before anything is
            // selected.
            helper.ShowForIndex(0, 0);
        }

        /// <summary>
        /// Creates one text block stretched across the panel's width and placed by its top edge.
        /// top is a downward offset from the panel's top, height is fixed, and margin narrows the
        /// block beyond the base 30 units.
        /// </summary>
        static TextMeshProUGUI MakeText(RectTransform parent, string name, TMP_FontAsset font,
            float fontSize, Color color, float top, float height, float margin)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // Zeroing both offsets before setting sizeDelta makes the width relative to the full
            // stretched anchor span.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // A negative width delta shrinks the block inside the anchors; with margin 0 the text
            // is 30 units narrower than the panel, 15 on each side around the centred pivot.
            rt.sizeDelta = new Vector2(-30f - margin, height);
            rt.anchoredPosition = new Vector2(0f, top);
            var text = go.GetComponent<TextMeshProUGUI>();
            text.font = font;
            text.fontSize = fontSize;
            text.color = color;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.enableWordWrapping = true;
            // Word wrapping plus ellipsis keeps long text inside the fixed height, truncating
            // instead of spilling into the next block.
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Recomputes visibility and layout only when the parent canvas width has changed. The
        /// panel is pinned to the left edge, vertically centred and 14 units in, with a width of
        /// 18% of the canvas capped at 340.
        /// </summary>
        void Resize()
        {
            if (!panel || !panel.parent) return;
            var canvas = panel.parent as RectTransform;
            if (!canvas) return;
            float w = canvas.rect.width;
            // Changes under half a unit are ignored, so the layout is not reapplied every frame
            // from tiny floating point jitter.
            if (Mathf.Abs(w - lastCanvasWidth) < .5f) return;
            lastCanvasWidth = w;
            // Hides on narrow canvases: 1279 wide hides the panel, 1280 shows it, as long as the
            // menu itself is active.
            panel.gameObject.SetActive(values && values.gameObject.activeInHierarchy && w >= 1280f);
            // For example, a width of 1920 gives min(340, 345.6) = 340, and a width of 1280 gives
            // 230.4.
            float pw = Mathf.Min(340f, w * .18f);
            panel.anchorMin = new Vector2(0f, .5f);
            panel.anchorMax = new Vector2(0f, .5f);
            panel.pivot = new Vector2(0f, .5f);
            panel.sizeDelta = new Vector2(pw, 620f);
            panel.anchoredPosition = new Vector2(14f, 0f);
        }
        /// <summary>
        /// Resetting the width first forces Resize to reapply visibility and layout when the menu
        /// is shown again.
        /// </summary>
        void OnEnable() { if (panel) { lastCanvasWidth = -1f; Resize(); } }
        /// <summary>
        /// The panel is not a child of the menu, so it has to be hidden explicitly when the menu is
        /// disabled.
        /// </summary>
        void OnDisable() { if (panel) panel.gameObject.SetActive(false); }
        /// <summary>
        /// Destroys the separate panel object along with this component, since the canvas would
        /// otherwise keep it.
        /// </summary>
        void OnDestroy() { if (panel) Destroy(panel.gameObject); }

        /// <summary>
        /// Runs after the frame's input and menu updates so the selection and values it reads are
        /// already settled for this frame.
        /// </summary>
        void LateUpdate()
        {
            if (!panel || !values) return;
            Resize();
            // Visibility is rechecked every frame, not only when the width changes, so the panel
            // follows the menu being shown or hidden.
            bool visible = values.gameObject.activeInHierarchy && lastCanvasWidth >= 1280f;
            if (panel.gameObject.activeSelf != visible) panel.gameObject.SetActive(visible);
            var selectedObject = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (selectedObject)
            {
                // The selected object may be a child of a row, such as an arrow button, so the row
                // is found by walking up the hierarchy.
                var row = selectedObject.GetComponentInParent<GameRulesOption>();
                // A row is used only when it is new and belongs to this panel's own menu; rows in
                // other menus sharing the EventSystem are ignored.
                if (row && row != selected && row.GetComponentInParent<GameRulesValuesMenu>() == values)
                    ShowForRow(row);
            }
            // Polling catches values changed with the row arrows, which do not change the
            // selection. Rows without a known settings source return int.MinValue, which matches
            // the reset value, so they trigger no extra refresh.
            int value = CurrentValue(selected);
            if (value != lastValue) { lastValue = value; UpdateValue(); }
        }

        /// <summary>
        /// Resolves a list and option index pair from the menu into a row. Out-of-range indices or
        /// missing lists leave the current display unchanged.
        /// </summary>
        internal void ShowForIndex(int listIndex, int optionIndex)
        {
            if (!values || values.options == null || listIndex < 0 || listIndex >= values.options.Length) return;
            var list = values.options[listIndex];
            if (list == null || list.gameRulesOptionList == null ||
                optionIndex < 0 || optionIndex >= list.gameRulesOptionList.Length) return;
            ShowForRow(list.gameRulesOptionList[optionIndex]);
        }

        /// <summary>
        /// Rewrites the title, card, explanation and effect text for a newly chosen row. The range
        /// line is built separately by UpdateValue, so value changes can refresh it without
        /// rebuilding the rest.
        /// </summary>
        void ShowForRow(GameRulesOption row)
        {
            if (!row || row == selected) return;
            selected = row;
            HelpFor(row, out _, out string title, out string card, out string description, out string effect,
                out _, out _, out _, out _);
            if (groupText) groupText.text = "SETTING DETAILS";
            if (titleText) titleText.text = title;
            // The card name is bold in TextMeshPro rich text above the explanation, with a blank
            // line between them.
            if (descriptionText) descriptionText.text = "<b>" + card + "</b>\n\n" + description;
            if (effectText) effectText.text = effect;
            // Resetting the remembered value makes LateUpdate's next poll see a change and refresh
            // the range line once more.
            lastValue = int.MinValue;
            UpdateValue();
        }

        /// <summary>
        /// Builds the current, default and range line from HelpFor's numbers, passing max to Format
        /// so that on/off settings print words instead of numbers.
        /// </summary>
        void UpdateValue()
        {
            if (!rangeText || !selected) return;
            HelpFor(selected, out string key, out _, out _, out _, out _,
                out int min, out int max, out int defaults, out int current);
            // min greater than max is the state HelpFor starts from (1 and 0); it stays that way
            // for rows without a numeric source, so only a usage hint is shown.
            if (min > max) { rangeText.text = "Adjust using the arrows on the selected row."; return; }
            rangeText.text = "Current: " + Format(key, current, max) + "\n" +
                             "Default: " + Format(key, defaults, max) + "     " +
                             "Range: " + Format(key, min, max) + " – " + Format(key, max, max);
        }

        /// <summary>
        /// Reads the live value straight from the owning plugin's settings by the row's index,
        /// without building the help text, so it is cheap to call every frame.
        /// </summary>
        static int CurrentValue(GameRulesOption row)
        {
            if (row is WorkshopLobbyOption workshop && workshop && WorkshopPlugin.Instance &&
                WorkshopPlugin.Instance.Settings != null)
                return WorkshopPlugin.Instance.Settings.options[workshop.index].value;
            if (row is global::LanleVo.ChaosSystems.ChaosLobbyOption chaos && chaos &&
                global::LanleVo.ChaosSystems.ChaosPlugin.Instance &&
                global::LanleVo.ChaosSystems.ChaosPlugin.Instance.Settings != null)
                return global::LanleVo.ChaosSystems.ChaosPlugin.Instance.Settings.options[chaos.index].value;
            // int.MinValue doubles as the "no value" marker shared with lastValue's reset.
            return int.MinValue;
        }

        /// <summary>
        /// The max == 1 test comes first, so any setting whose range ends at 1 shows On or Off,
        /// whatever its key.
        /// </summary>
        static string Format(string key, int v, int max)
        {
            if (max == 1) return v == 1 ? "On" : "Off";
            if (key == "FlightFlapPower" || key == "FlightGlidePower") return v + "%";
            // These keys store tenths of a second: a stored 25 prints as "2.5s" and 12 prints as
            // "1.2s".
            if (key == "RocketBurn" || key == "UfoDuration") return (v / 10f).ToString("0.0") + "s";
            if (key == "RocketSwivel") return v + "°";
            return v.ToString();
        }

        /// <summary>
        /// Maps a workshop key to its card by prefix, tested in order; "Expanded" is the fallback
        /// for empty and unmatched keys.
        /// </summary>
        internal static string CardForKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "Expanded";
            if (key.StartsWith("Cargo", StringComparison.Ordinal)) return "The Pickup";
            if (key.StartsWith("Flight", StringComparison.Ordinal)) return "Energy Drink";
            if (key.StartsWith("Rocket", StringComparison.Ordinal)) return "Rocket Booster";
            if (key.StartsWith("Ufo", StringComparison.Ordinal)) return "The UFO";
            if (key.StartsWith("WeaponDispense", StringComparison.Ordinal)) return "The Weapon Dispenser";
            if (key.StartsWith("ModifierDispense", StringComparison.Ordinal)) return "The Modifier Dispenser";
            if (key.StartsWith("Refill", StringComparison.Ordinal)) return "Dash Refill Pad";
            if (key.StartsWith("Pit", StringComparison.Ordinal)) return "Pit Stop";
            if (key.StartsWith("Bridge", StringComparison.Ordinal)) return "Drawbridge";
            if (key.StartsWith("Move", StringComparison.Ordinal)) return "Relocate";
            if (key.StartsWith("Spawn", StringComparison.Ordinal)) return "Roadworks";
            if (key.StartsWith("Gate", StringComparison.Ordinal)) return "Chaos Gate";
            if (key.StartsWith("Flipper", StringComparison.Ordinal)) return "Flipper";
            if (key.StartsWith("Portal", StringComparison.Ordinal)) return "Portal Pads";
            if (key.StartsWith("Duplicate", StringComparison.Ordinal)) return "Duplicate";
            if (key.StartsWith("Traffic", StringComparison.Ordinal)) return "The Stop Light";
            if (key.StartsWith("Nuke", StringComparison.Ordinal)) return "The Nuke";
            if (key.StartsWith("Rarity", StringComparison.Ordinal)) return "Rarity Weights";
            // FinishForStunts has no Stunt prefix, so it is matched by its full key.
            if (key.StartsWith("Stunt", StringComparison.Ordinal) || key == "FinishForStunts")
                return "Stunt Scoring";
            if (key.StartsWith("Highlight", StringComparison.Ordinal) || key == "Highlights")
                return "Match Highlights";
            return "Expanded";
        }

        /// <summary>
        /// Builds a "Card: setting" title. Listed keys get fixed wording; other keys get a short
        /// card prefix, unless the card is a grouping card, in which case the title is kept as it
        /// is.
        /// </summary>
        internal static string FriendlyTitle(string key, string title)
        {
            if (string.IsNullOrEmpty(key)) return title;
            switch (key)
            {
                case "CargoAccel": return "Pickup: acceleration loss per tier (%)";
                case "CargoSpeed": return "Pickup: speed loss per tier (%)";
                case "CargoDrop": return "Pickup: drop impact threshold";
                case "CargoBreak": return "Pickup: destruction threshold";
                case "CargoRouteMin": return "Pickup: minimum delivery distance";
                case "CargoFragileChance": return "Pickup: fragile cargo chance (%)";
                case "CargoFragileBonus": return "Pickup: fragile cargo bonus points";
                case "CargoLockout": return "Pickup: recollection lockout (s)";
                case "CargoBonusCap": return "Pickup: delivery bonus cap";
                case "PortalCargo": return "Pickup: allow cargo through portals";
                case "FlightFlaps": return "Energy Drink: flaps per landing";
                case "FlightFlapPower": return "Energy Drink: flap lift (%)";
                case "FlightGlidePower": return "Energy Drink: glide lift (%)";
            }
            string card = CardForKey(key);
            // These cards are groupings rather than single objects, so prefixing their titles
            // would add nothing.
            if (card == "Expanded" || card == "Rarity Weights" || card == "Stunt Scoring" ||
                card == "Match Highlights") return title;
            // Drops a leading "The" from card names, so the prefix reads "Pickup", "UFO", "Nuke"
            // or "Stop Light"; other card names are used unchanged.
            string prefix = card == "The Pickup" ? "Pickup" :
                card == "The Stop Light" ? "Stop Light" :
                card == "The Nuke" ? "Nuke" :
                card == "The UFO" ? "UFO" : card;
            // Avoids doubling the prefix. With prefix "UFO", the title "UFO radius" becomes "UFO:
            // radius", "UFO: radius" is kept, and "Beam radius" becomes "UFO: Beam radius".
            if (title.StartsWith(prefix + ":", StringComparison.OrdinalIgnoreCase) ||
                title.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase))
                return title.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase)
                    ? prefix + ": " + title.Substring(prefix.Length + 1)
                    : title;
            return prefix + ": " + title;
        }

        /// <summary>
        /// Collects every piece of help for one row through out parameters, so callers can discard
        /// the parts they do not need. Starts from generic defaults and then overwrites them from
        /// the first matching row type: workshop, chaos modifier, tank card, or chaos surface.
        /// </summary>
        static void HelpFor(GameRulesOption row, out string key, out string card, out string title,
            out string description, out string effect, out int min, out int max, out int defaults, out int current)
        {
            key = "";
            card = "Expanded";
            // Falls back to the row's visible label, or "Setting" when there is none, so even
            // unmatched rows get a title.
            title = row && row.nameLabel ? row.nameLabel.text : "Setting";
            description = "Changes how this card or modifier behaves during the race.";
            effect = "Use left/right to adjust this setting. Changes are controlled by the host.";
            // min 1 with max 0 is an impossible range; UpdateValue reads it as "no numeric data"
            // and shows the arrow hint instead.
            min = 1;
            max = 0;
            defaults = 0;
            current = 0;
            if (row is WorkshopLobbyOption workshop && workshop && WorkshopPlugin.Instance &&
                WorkshopPlugin.Instance.Settings != null)
            {
                var option = WorkshopPlugin.Instance.Settings.options[workshop.index];
                key = option.key;
                card = CardForKey(key);
                title = FriendlyTitle(key, option.title);
                min = option.min;
                max = option.max;
                defaults = option.defaultValue;
                current = option.value;
                // The untranslated option title, not the prefixed one, is passed on, so keyword
                // matching in the explanation and direction text sees the raw wording.
                description = WorkshopExplanation(key, option.title);
                effect = Direction(key, option.title);
            }
            else if (row is global::LanleVo.ChaosSystems.ChaosLobbyOption chaos && chaos &&
                     global::LanleVo.ChaosSystems.ChaosPlugin.Instance &&
                     global::LanleVo.ChaosSystems.ChaosPlugin.Instance.Settings != null)
            {
                var option = global::LanleVo.ChaosSystems.ChaosPlugin.Instance.Settings.options[chaos.index];
                key = option.key;
                title = FriendlyChaosTitle(key, option.title);
                min = option.min; max = option.max; defaults = option.defaultValue; current = option.value;
                // Chaos modifier keys use their own card mapping, but share the workshop
                // explanation and direction text tables.
                card = ChaosCard(option.key);
                description = WorkshopExplanation(key, option.title);
                effect = Direction(key, option.title);
            }
            else if (row is TankCards.TankLobbyOption tank && tank)
            {
                title = tank.SettingTitle;
                // Groups tank rows by kind: 0 to 2 are "Tank", 12 and above "Roof Laser", and
                // everything between, such as 5, "Weapons & Traps".
                card = tank.kind >= 0 && tank.kind <= 2 ? "Tank" : tank.kind >= 12 ? "Roof Laser" : "Weapons & Traps";
                description = "Adjusts the " + title.ToLowerInvariant() + " used by this weapon or trap.";
                // An empty key makes Direction match on the title's wording alone.
                effect = Direction("", title);
            }
            else if (row is ChaosCards.ChaosLobbyOption || row is ChaosCards.ChaosPatchLobbyOption)
            {
                card = "Chaos Surfaces";
                description = "Changes how chaos surface randomisation modifies the track.";
                effect = "Patch size controls how many surface tiles are replaced together.";
            }
        }

        /// <summary>
        /// Gives fixed card-prefixed titles for known chaos keys; any other key keeps its own
        /// title.
        /// </summary>
        internal static string FriendlyChaosTitle(string key, string title)
        {
            switch (key)
            {
                case "MagnetRange": return "Magnetic Mayhem: range";
                case "MagnetStrength": return "Magnetic Mayhem: pull strength";
                case "SideCap": return "Magnetic Mayhem: speed cap";
                case "MomentumCooldown": return "Momentum Theft: cooldown";
                case "MomentumCharges": return "Momentum Theft: uses";
                case "StealPercent": return "Momentum Theft: stolen (%)";
                case "StealRange": return "Momentum Theft: range";
                case "Fuse": return "Hot Potato: fuse duration";
                case "PassLockout": return "Hot Potato: transfer lockout";
                case "AbilityCooldown": return "Roles: ability cooldown";
                case "AbilityCharges": return "Roles: ability charges";
                case "TetherGroupMode": return "Linked Drivers: grouping";
                case "TetherLength": return "Linked Drivers: tether length";
                case "TetherStrength": return "Linked Drivers: tether strength";
                case "TetherDeathMode": return "Linked Drivers: death behaviour";
                case "PeaKnockback": return "Explosive Peas: knockback";
                case "PeaRadius": return "Explosive Peas: blast radius";
                case "EchoDelay": return "Echo Traffic: delay";
                case "TrailAge": return "Tron Trails: lifetime";
                case "TrailLength": return "Tron Trails: length";
                default: return title;
            }
        }

        /// <summary>
        /// Maps chaos keys to card names by prefix or exact key, tested in order; unmatched keys
        /// fall into "Chaos Modifiers".
        /// </summary>
        static string ChaosCard(string key)
        {
            if (key.StartsWith("Magnet") || key == "SideCap") return "Magnetic Mayhem";
            if (key.StartsWith("Momentum") || key.StartsWith("Steal")) return "Momentum Theft";
            // ShuffleRoles is picked up by this branch but belongs to Roles, so only genuine
            // Tether keys map to Linked Drivers.
            if (key.StartsWith("Tether") || key == "ShuffleRoles") return key == "ShuffleRoles" ? "Roles" : "Linked Drivers";
            if (key.StartsWith("Pea")) return "Explosive Peas";
            if (key == "Fuse" || key == "PassLockout") return "Hot Potato";
            if (key.StartsWith("Gate")) return "Chaos Gate";
            if (key.StartsWith("Stuntman")) return "Stuntman";
            if (key.StartsWith("Echo")) return "Echo Traffic";
            if (key.StartsWith("Trail")) return "Tron Trails";
            if (key.StartsWith("Ability") || key.StartsWith("Camo") || key.StartsWith("Medic") || key.StartsWith("Fragile")) return "Roles";
            return "Chaos Modifiers";
        }

        /// <summary>
        /// Returns a hand-written explanation for known keys, and otherwise builds a generic
        /// sentence from keywords in the title.
        /// </summary>
        static string WorkshopExplanation(string key, string title)
        {
            switch (key)
            {
                case "CargoAccel":
                    return "Carrying heavier cargo reduces vehicle acceleration by this percentage for each additional cargo weight tier.";
                case "CargoSpeed":
                    return "Reduces the maximum speed of a vehicle while it carries cargo, according to cargo weight.";
                case "CargoDrop":
                    return "Minimum closing speed of a qualifying collision needed to knock carried cargo loose. Normal jumps and landings do not count.";
                case "CargoBreak":
                    return "Collision strength at which cargo is destroyed instead of merely being dropped.";
                case "CargoLockout":
                    return "How long a dropped package must wait before it can be picked up again.";
                case "CargoRouteMin":
                    return "Minimum separation between a pickup and its delivery destination.";
                case "CargoFragileChance":
                    return "Chance that a spawned delivery is fragile and awards an extra bonus if delivered safely.";
                case "CargoFragileBonus":
                    return "Extra score awarded when fragile cargo is delivered successfully.";
                case "CargoBonusCap":
                    return "Maximum cargo-related bonus points. Zero removes this cap.";
                case "PortalCargo":
                    return "Allow or prevent a vehicle carrying cargo from using portal pads.";
                case "FlightFlaps":
                    return "Number of airborne wing flaps available after taking off. Touching a driveable surface restores all charges.";
                case "FlightFlapPower":
                    return "The upward boost from each Energy Drink wing flap, relative to the normal lift.";
                case "FlightGlidePower":
                    return "The passive aerodynamic lift from Energy Drink wings while gliding.";
                case "WeaponDispenseRespawn":
                    return "How many seconds the weapon station waits after a pickup before offering a new random weapon.";
                case "WeaponDispenseUses":
                    return "Number of times each collected weapon can be fired. Zero means unlimited until the race ends or the player collects a replacement.";
                case "WeaponDispenseCooldown":
                    return "Minimum time between horn activations for dispenser weapons, including unlimited ammunition.";
                case "WeaponDispenseNukes":
                    return "Allow a dispenser to grant one-race deployable Nukes.";
                case "WeaponDispenseDrops":
                    return "Allow native Axe Drop, Mine Drop and Black Hole Drop weapons.";
                case "WeaponDispensePlaceables":
                    return "Allow the placeable Nuke as a dispenser weapon.";
                case "ModifierDispenseRespawn":
                    return "Time until the next holographic modifier card appears. All-player modifier effects keep their original scope.";
                case "UfoInterval":
                    return "Seconds between activations of each placed UFO's tractor beam. UFOs stagger their first activation so multiple traps do not always fire together.";
                case "UfoDuration":
                    return "How long the UFO tractor beam remains active, measured in tenths of a second. Twenty-five means 2.5 seconds.";
                case "UfoRadius":
                    return "Maximum radius of the UFO's beam at road level. The beam narrows toward the flying saucer.";
                case "UfoPull":
                    return "How violently cars in the beam are dragged upward and inward toward the UFO. Higher values can fling cars into the air.";
                case "RocketThrust":
                    return "The ferocious acceleration applied while the cartoon roof rocket is burning. High values make the car very difficult to control.";
                case "RocketBurn":
                    return "Length of each rocket firing burst, in tenths of a second. Twelve means 1.2 seconds.";
                case "RocketCooldown":
                    return "Minimum time between horn-triggered rocket ignitions.";
                case "RocketSwivel":
                    return "Maximum angle that the rocket visibly swings and steers its thrust, producing unpredictable sideways pushes.";
                case "RarityUnique":
                case "Rarity1":
                case "Rarity2":
                case "Rarity3":
                case "Rarity4":
                case "Rarity5":
                    return "Relative draft weight for this rarity tier. Card selection compares this weight against the weights of all other tiers.";
                case "RefillCount":
                    return "How many dash charges the Dash Refill Pad restores when driven over.";
                case "RefillCooldown":
                    return "How long a Dash Refill Pad must recharge before being used again.";
                case "PitHold":
                    return "Time a vehicle needs to remain on the Pit Stop to receive its benefit.";
                case "PitCooldown":
                    return "How long a Pit Stop waits between activations.";
                case "BridgeMove":
                    return "Time it takes for the drawbridge to move between raised and lowered positions.";
                case "BridgeOn":
                    return "How long the drawbridge remains lowered before changing position.";
                case "BridgeOff":
                    return "How long the drawbridge remains raised before changing position.";
                case "SpawnInterval":
                    return "Time between random roadworks spawning additional obstacles.";
                case "SpawnCount":
                    return "Number of roadworks objects created at each spawning interval.";
                case "SpawnCap":
                    return "Maximum number of random roadworks objects allowed to remain active simultaneously.";
                case "NukeRadius":
                    return "Radius within which the Nuke's explosion kills nearby players.";
                case "NukeShockRadius":
                    return "Range of the Nuke's non-lethal shockwave push.";
                case "NukeShockForce":
                    return "How strongly the Nuke's shockwave pushes vehicles away.";
                case "MagnetRange":
                    return "Distance from a vehicle within which Magnetic Mayhem can affect it.";
                case "MagnetStrength":
                    return "Strength of the sideways pull from Magnetic Mayhem.";
                case "StealPercent":
                    return "Percentage of momentum transferred by the Momentum Theft effect.";
                case "TetherGroupMode":
                    return "Pairs links players two at a time. All Players connects everyone into one ring of tethers (each car linked to its two neighbours). Applies when Linked Drivers activates for the next race.";
                case "TetherLength":
                    return "How much slack Linked Drivers are allowed before the tether pulls them together.";
                case "TetherStrength":
                    return "Force pulling tethered drivers back toward each other.";
                case "PeaKnockback":
                    return "Push force applied by the Explosive Peas blast.";
                case "AbilityCooldown":
                    return "Delay between uses of a player's role ability.";
                case "Fuse":
                    return "How long the Hot Potato bomb remains active before it explodes.";
                case "PassLockout":
                    return "Short delay after a Hot Potato transfer before it can be passed again.";
                default:
                    // Keyword tests run in order, so the first match wins: "Cooldown time" matches
                    // cooldown before time, and gets the reuse sentence.
                    string lower = (title ?? "setting").ToLowerInvariant();
                    if (lower.Contains("cooldown") || lower.Contains("lockout"))
                        return "Sets the time before the card or ability can be used again.";
                    if (lower.Contains("duration") || lower.Contains("lifetime") || lower.Contains("time"))
                        return "Controls how long this card's effect lasts.";
                    if (lower.Contains("radius") || lower.Contains("range"))
                        return "Controls the distance over which this effect can reach other objects or players.";
                    if (lower.Contains("chance"))
                        return "Controls how often this event or effect can occur.";
                    if (lower.Contains("points") || lower.Contains("scor"))
                        return "Controls how this mechanic contributes to match scoring.";
                    if (lower.Contains("strength") || lower.Contains("force") || lower.Contains("power"))
                        return "Controls the strength of this effect.";
                    // Last resort reuses the title itself: "Max Jumps." becomes "Controls this
                    // card's max jumps."
                    return "Controls this card's " + lower.TrimEnd('.') + ".";
            }
        }


        /// <summary>
        /// Picks the text explaining what lowering or raising a value does, by searching keywords
        /// in the key and title together. The first matching rule wins.
        /// </summary>
        static string Direction(string key, string title)
        {
            // Joining key and title lets either one match: key "UfoInterval" gives "ufointerval
            // …", which matches "interval", and "CargoBonusCap" matches "cap".
            string k = (key + " " + title).ToLowerInvariant();
            // Grouping is a mode choice, not a scale, so it gets its own explanation ahead of the
            // keyword rules.
            if (key == "TetherGroupMode")
                return "Pairs: independent two-driver teams. All Players: one connected group; on death, a group-wide respawn is used if that option is enabled.";
            if (k.Contains("rarity")) return "Higher weight means this rarity is picked more often relative to other rarities. Zero disables its weight.";
            if (k.Contains("cooldown") || k.Contains("lockout") || k.Contains("interval"))
                return "Lower = more frequent use. Higher = longer wait between activations.";
            if (k.Contains("threshold")) return "Lower = easier to trigger. Higher = stronger impact needed.";
            if (k.Contains("chance")) return "Lower = less likely. Higher = more likely.";
            if (k.Contains("radius") || k.Contains("range")) return "Lower = smaller area. Higher = wider reach.";
            if (k.Contains("duration") || k.Contains("lifetime")) return "Lower = shorter effect. Higher = longer effect.";
            if (k.Contains("strength") || k.Contains("force") || k.Contains("power") || k.Contains("lift"))
                return "Lower = weaker effect. Higher = stronger effect.";
            if (k.Contains("penalty")) return "Lower = less penalty. Higher = more penalty.";
            if (k.Contains("count") || k.Contains("amount") || k.Contains("cap") || k.Contains("flaps"))
                return "Lower = fewer. Higher = more.";
            return "Adjust with left/right. The host controls this setting for the match.";
        }
    }

    /// <summary>
    /// Targets the three-argument SelectOption overload by its parameter types, so Harmony patches
    /// that exact method.
    /// </summary>
    [HarmonyPatch(typeof(GameRulesValuesMenu), "SelectOption", new Type[] { typeof(int), typeof(int), typeof(bool) })]
    static class WorkshopHelpSelectionPatch
    {
        // Runs after the menu's own selection handling, so the panel describes the row the menu
        // has just selected.
        [HarmonyPostfix]
        static void Postfix(GameRulesValuesMenu __instance, int listIndex, int optionIndex, bool noSelect)
        {
            // Skips silent selections and any menu other than the one named "LanleVo Mod
            // Settings", since only that menu gets a helper from Attach.
            if (noSelect || !__instance || __instance.name != "LanleVo Mod Settings") return;
            var helper = __instance.GetComponent<WorkshopSettingsHelpPanel>();
            // ShowForRow ignores the row already shown, so this and LateUpdate's selection
            // tracking can both report the same row without rebuilding the text twice.
            if (helper) helper.ShowForIndex(listIndex, optionIndex);
        }
    }
}
