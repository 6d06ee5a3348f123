/*
 * Keeps the host's match rules as a list of integer options, each bound to a BepInEx config entry,
 * and drives a paged view of the lobby Values tab. WorkshopSettings reads saved values with
 * Reload, hands them out as a positional array with Values, and takes them back with Apply. Both
 * arrays follow the order of the Add calls. WorkshopSettingsBrowser is attached once to the Values
 * menu and gives each row a title, a category and a cooldown flag. Key or trigger presses then
 * queue a section change, and LateUpdate runs Filter, which shows only that section's rows and
 * rebuilds the vanilla menu by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanleVo.RaceWorkshop
{
    // Host-side Workshop balance. Every option (integer or a boolean as 0/1) registers
    // as a standard BepInEx host setting under "Host Rules".
    internal sealed class WorkshopSettings
    {
        /// <summary>
        /// Registration order is a contract: Values and Apply match entries by position, and
        /// Describe looks rows up by index here, so reordering or inserting Add calls shifts every
        /// index.
        /// </summary>
        internal readonly List<WorkshopOption> options = new List<WorkshopOption>();

        /// <summary>
        /// Each Add first records the default as the live value; the closing Reload then replaces
        /// all of them with what the config file holds.
        /// </summary>
        internal WorkshopSettings(ConfigFile file)
        {
            Add(file, "Highlights", "Match highlights", 1, 0, 1);
            Add(file, "Stunts", "Stunt scoring", 1, 0, 1);
            Add(file, "StuntCap", "Stunt bonus cap per round", 1, 0, 20);
            Add(file, "FinishForStunts", "Require finish for stunt points", 0, 0, 1);
            Add(file, "HighlightReward", "Points per highlight award", 0, 0, 5);
            Add(file, "HighlightCap", "Highlight bonus cap per round", 1, 0, 20);
            Add(file, "CargoLightPoints", "Parcel delivery points", 1, 0, 20);
            Add(file, "CargoMediumPoints", "Crate delivery points", 2, 0, 20);
            Add(file, "CargoHeavyPoints", "Freight delivery points", 3, 0, 20);
            Add(file, "CargoFragileChance", "Fragile cargo chance (%)", 25, 0, 100);
            Add(file, "CargoFragileBonus", "Fragile cargo extra points", 1, 0, 10);
            Add(file, "CargoRouteMin", "Minimum delivery route (metres)", 8, 3, 40);
            Add(file, "CargoBonusCap", "Cargo bonus cap (0 unlimited)", 6, 0, 50);
            Add(file, "CargoAccel", "Acceleration penalty per weight tier (%)", 5, 0, 20);
            Add(file, "CargoSpeed", "Speed penalty per weight tier (%)", 3, 0, 15);
            Add(file, "CargoDrop", "Cargo drop closing-speed threshold", 6, 2, 30);
            Add(file, "CargoBreak", "Cargo destruction threshold", 14, 4, 50);
            Add(file, "CargoLockout", "Dropped cargo pickup lockout (seconds)", 1, 0, 5);
            Add(file, "RefillCount", "Dash refill amount", 1, 1, 10);
            Add(file, "RefillCooldown", "Dash pad cooldown (seconds)", 10, 0, 60);
            Add(file, "PitHold", "Pit stop hold time (seconds)", 2, 1, 10);
            Add(file, "PitCooldown", "Pit stop cooldown (seconds)", 15, 1, 120);
            Add(file, "BridgeMove", "Drawbridge movement time (seconds)", 1, 1, 10);
            Add(file, "BridgeOn", "Drawbridge lowered (seconds)", 6, 1, 60);
            Add(file, "BridgeOff", "Drawbridge raised (seconds)", 3, 1, 30);
            Add(file, "MoveRadius", "Relocate selection radius (metres)", 5, 1, 15);
            Add(file, "MoveCount", "Relocate max objects", 12, 1, 40);
            Add(file, "MoveOthers", "Relocate opponents' objects", 1, 0, 1);
            Add(file, "SpawnInterval", "Roadworks spawn interval (seconds)", 8, 1, 60);
            Add(file, "SpawnCount", "Roadworks objects per burst", 1, 1, 5);
            Add(file, "SpawnCap", "Roadworks active-object cap", 30, 1, 100);
            Add(file, "SpawnWarning", "Roadworks warning (seconds)", 2, 1, 10);
            Add(file, "SpawnPool", "Roadworks pool: hazards / safe props / both", 0, 0, 2);
            Add(file, "GateRoadworks", "Chaos gates can trigger roadworks", 1, 0, 1);
            Add(file, "GateBursts", "Gate roadworks bursts", 3, 1, 10);
            Add(file, "SpawnMines", "Roadworks: landmines", 1, 0, 1);
            Add(file, "SpawnAxes", "Roadworks: axes", 1, 0, 1);
            Add(file, "SpawnBlackHoles", "Roadworks: black holes", 0, 0, 1);
            Add(file, "SpawnRoundLimit", "Roadworks total objects per round", 200, 1, 1000);
            Add(file, "FlipperStrength", "Flipper launch strength", 35, 0, 80);
            Add(file, "FlipperHold", "Flipper raised time (seconds)", 2, 0, 10);
            Add(file, "FlipperReturn", "Flipper lowering time (seconds)", 1, 1, 10);
            Add(file, "Rarity1", "1-star weight", 110, 0, 500);
            Add(file, "Rarity2", "2-star weight", 60, 0, 500);
            Add(file, "Rarity3", "3-star weight", 37, 0, 500);
            Add(file, "Rarity4", "4-star weight", 25, 0, 500);
            Add(file, "Rarity5", "5-star weight", 12, 0, 500);
            Add(file, "RarityUnique", "Unique weight", 2, 0, 500);
            // Energy Drink flap tuning. Flap and glide lift are percentages.
            Add(file, "FlightFlaps", "Energy Drink: flaps per landing", 3, 1, 10);
            Add(file, "FlightFlapPower", "Energy Drink: flap lift (%)", 100, 25, 200);
            Add(file, "FlightGlidePower", "Energy Drink: glide lift (%)", 100, 0, 200);
            // Rocket tuning. Swivel is in degrees; burn is tenths of a second.
            Add(file, "RocketThrust", "Rocket: thrust strength", 105, 40, 180);
            Add(file, "RocketBurn", "Rocket: burn duration (tenths of a second)", 12, 4, 25);
            Add(file, "RocketCooldown", "Rocket: cooldown (seconds)", 2, 2, 30);
            Add(file, "RocketSwivel", "Rocket: swivel angle (degrees)", 28, 0, 45);
            // UFO tuning.
            Add(file, "UfoInterval", "UFO: activation interval (seconds)", 8, 4, 30);
            Add(file, "UfoDuration", "UFO: beam duration (tenths of a second)", 25, 5, 50);
            Add(file, "UfoRadius", "UFO: tractor beam radius (metres)", 5, 2, 12);
            Add(file, "UfoPull", "UFO: tractor beam pull strength", 90, 25, 180);
            // Weapon dispenser tuning. Cooldown is in seconds (0 = immediate),
            // the three flags filter what the dispenser may hand out.
            Add(file, "WeaponDispenseRespawn", "Weapon dispenser: respawn (seconds)", 5, 1, 30);
            Add(file, "WeaponDispenseUses", "Weapon dispenser: uses (0 unlimited)", 1, 0, 30);
            Add(file, "WeaponDispenseCooldown", "Weapon dispenser: fire cooldown (seconds)", 3, 0, 30);
            Add(file, "WeaponDispenseNukes", "Weapon dispenser: allow nukes", 1, 0, 1);
            Add(file, "WeaponDispenseDrops", "Weapon dispenser: allow drop weapons", 1, 0, 1);
            Add(file, "WeaponDispensePlaceables", "Weapon dispenser: allow placeable traps", 1, 0, 1);
            Add(file, "ModifierDispenseRespawn", "Modifier dispenser: respawn (seconds)", 5, 1, 30);
            Add(file, "PortalCooldown", "Portal reuse cooldown (seconds)", 1, 0, 10);
            Add(file, "PortalCargo", "Allow cargo through portals", 1, 0, 1);
            Add(file, "DuplicateRadius", "Duplicate selection radius (metres)", 5, 1, 15);
            Add(file, "DuplicateCount", "Duplicate max objects (including linked ends)", 12, 1, 40);
            Add(file, "DuplicateOthers", "Duplicate opponents' objects", 1, 0, 1);
            Add(file, "TrafficSeconds", "Traffic light phase (seconds)", 3, 1, 10);
            // Nuke blast sizes: a lethal radius and a wider shockwave push.
            Add(file, "NukeRadius", "Nuke lethal blast radius (metres)", 60, 1, 200);
            Add(file, "NukeShockRadius", "Nuke shockwave radius (metres)", 120, 1, 500);
            Add(file, "NukeShockForce", "Nuke shockwave push strength", 17, 0, 50);
            Add(file, "DraftCard", "Guaranteed Workshop test card", 0, 0, 23);
            Reload();
        }

        /// <summary>
        /// Binds under the "Host Rules" section with the range attached, and keeps the entry so
        /// Reload can read it later; value and defaultValue start equal.
        /// </summary>
        private void Add(ConfigFile file, string key, string title,
                         int value, int min, int max)
        {
            ConfigEntry<int> bound = file.Bind("Host Rules", key, value,
                new ConfigDescription(title, new AcceptableValueRange<int>(min, max)));
            options.Add(new WorkshopOption {
                key = key, title = title, value = value, defaultValue = value,
                min = min, max = max, config = bound
            });
        }

        /// <summary>
        /// Linear search by exact key. WorkshopOption is a class (Reload assigns its fields inside
        /// a foreach), so an unknown key makes Find return null and the access throws
        /// NullReferenceException.
        /// </summary>
        internal int this[string key]
        {
            get { return options.Find(o => o.key == key).value; }
        }

        /// <summary>
        /// Overwrites every live value from the config, including any values set earlier by Apply.
        /// </summary>
        internal void Reload()
        {
            foreach (WorkshopOption option in options) option.value = option.config.Value;
        }

        /// <summary>
        /// Snapshot in registration order, one int per option, suitable for passing back to Apply.
        /// </summary>
        internal int[] Values()
        {
            return options.ConvertAll(o => o.value).ToArray();
        }

        /// <summary>
        /// A null array or one of the wrong length is ignored as a whole. Otherwise each value is
        /// clamped to its option's range, so RocketBurn (4 to 25) turns 30 into 25 and 1 into 4.
        /// Only the live values change; the config entries are not written.
        /// </summary>
        internal void Apply(int[] values)
        {
            if (values == null || values.Length != options.Count) return;
            for (int i = 0; i < values.Length; i++)
                options[i].value = Math.Max(options[i].min,
                                   Math.Min(options[i].max, values[i]));
        }
    }

    // Live category paging for the Workshop Values tab.
    public sealed class WorkshopSettingsBrowser : MonoBehaviour
    {
        /// <summary>
        /// Per-row data worked out once in Attach so that filtering never has to inspect row types
        /// again.
        /// </summary>
        sealed class Entry
        {
            internal Menus.UI.Rules.GameRulesOption row;
            internal string title;
            internal int category;
            internal bool cooldown;
        }

        /// <summary>
        /// Sorted by category and then by title ignoring case, so each section lists its rows
        /// alphabetically.
        /// </summary>
        Entry[] entries;
        TMPro.TextMeshProUGUI categoryLabel;
        Menus.UI.Rules.GameRulesValuesMenu values;
        RectTransform content;
        ScrollRect scroll;
        float height;
        /// <summary>
        /// Index of the current section, passed to WorkshopSettingsSections.
        /// </summary>
        int section;
        /// <summary>
        /// Set by Change and cleared by LateUpdate, so however many changes arrive in a frame, the
        /// page is rebuilt at most once.
        /// </summary>
        bool pending;

        /// <summary>
        /// Section name followed by the count of entries that section includes, recounted on every
        /// read, for example a name with " (7)" appended.
        /// </summary>
        internal string SectionLabel
        {
            get
            {
                return WorkshopSettingsSections.Names[section] + " (" +
                    Array.FindAll(entries, e => WorkshopSettingsSections.Includes(
                        section, e.category, e.cooldown)).Length + ")";
            }
        }

        /// <summary>
        /// Requires at least one row, because rows[0] supplies the banner font and the help panel.
        /// The first Filter(false) lays out the rows without calling the menu's SelectOption or
        /// BuildUI by reflection.
        /// </summary>
        internal static void Attach(Menus.UI.Rules.GameRulesValuesMenu values,
                                    Menus.UI.Rules.GameRulesOption[] rows,
                                    RectTransform content, ScrollRect scroll,
                                    float height)
        {
            WorkshopSettingsBrowser browser = values.gameObject.AddComponent<WorkshopSettingsBrowser>();
            browser.values = values;
            browser.content = content;
            browser.scroll = scroll;
            browser.height = height;
            browser.entries = Array.ConvertAll(rows, Describe)
                .OrderBy(e => e.category).ThenBy(e => e.title,
                    StringComparer.OrdinalIgnoreCase).ToArray();

            GameObject banner = new GameObject(
                "Mods category (Q/E, LT/RT)",
                typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            banner.transform.SetParent(values.transform, false);
            RectTransform band = (RectTransform)banner.transform;
            band.anchorMin = new Vector2(0f, 1f);
            band.anchorMax = new Vector2(1f, 1f);
            band.pivot = new Vector2(0.5f, 1f);
            // The banner stretches across the top with 24 units of inset on each side, stands 28
            // units tall and sits 6 units below the top edge.
            band.sizeDelta = new Vector2(-48f, 28f);
            band.anchoredPosition = new Vector2(0f, -6f);
            browser.categoryLabel = banner.GetComponent<TMPro.TextMeshProUGUI>();
            browser.categoryLabel.font = rows[0].nameLabel.font;
            // 85% of the row label size, never below 16: a 30-point label gives 25.5, and a
            // 16-point label gives 13.6, which is raised to 16.
            browser.categoryLabel.fontSize = Mathf.Max(16f, rows[0].nameLabel.fontSize * 0.85f);
            browser.categoryLabel.color = new Color(0.34f, 0.42f, 0.64f);
            browser.categoryLabel.alignment = TMPro.TextAlignmentOptions.Center;
            browser.categoryLabel.enableWordWrapping = false;
            browser.categoryLabel.raycastTarget = false;
            browser.Filter(false);
            WorkshopSettingsHelpPanel.Attach(values, rows[0]);
        }

        /// <summary>
        /// Chooses an owner and id from the row's runtime type. Rows that match no branch keep
        /// owner "Workshop", an empty id and their label text, or the object name when there is no
        /// label.
        /// </summary>
        static Entry Describe(Menus.UI.Rules.GameRulesOption row)
        {
            string owner = "Workshop", id = "";
            string title = row.nameLabel ? row.nameLabel.text : row.name;
            TankCards.TankLobbyOption tank = row as TankCards.TankLobbyOption;
            ChaosSystems.ChaosLobbyOption chaos = row as ChaosSystems.ChaosLobbyOption;
            WorkshopLobbyOption mine = row as WorkshopLobbyOption;
            if (tank)
            {
                owner = "Tank";
                // Kinds 0, 1 and 2 are fixed tank settings. Kind 12 and above becomes a RoofLaser
                // id with the row's own title, and 11 is checked after that. Kinds 3 to 10 fall to
                // the last branch.
                int k = tank.kind;
                if (k == 0)
                {
                    id = "CannonCooldown";
                    title = "Tank cannon cooldown";
                }
                else if (k == 1)
                {
                    id = "TurretAlignment";
                    title = "Tank turret alignment";
                }
                else if (k == 2)
                {
                    id = "TankAmmo";
                    title = "Tank ammo per race";
                }
                else if (k >= 12)
                {
                    id = "RoofLaser" + k;
                    title = tank.SettingTitle;
                }
                else if (k == 11)
                {
                    id = "BlackHoleSize";
                    title = "Black Hole Drop size";
                }
                else
                {
                    // Kinds from 3 upward alternate cooldown and ammo per weapon: k=3 gives n=0
                    // cooldown, k=4 gives n=0 ammo, and k=10 gives n=3 ammo, which indexes
                    // WeaponSuite.Titles[3].
                    int n = (k - 3) / 2;
                    bool ammo = (k - 3) % 2 == 1;
                    id = ammo ? "WeaponAmmo" : "WeaponCooldown";
                    title = TankCards.WeaponSuite.Titles[n] + (ammo ? " ammo per race" : " cooldown");
                }
            }
            else if (chaos)
            {
                owner = "Chaos";
                // chaos.index points into the Chaos plugin's option list, much as mine.index below
                // points into this plugin's options.
                ChaosSystems.ChaosOption chaosItem = ChaosSystems.ChaosPlugin.Instance.Settings.options[chaos.index];
                id = chaosItem.key;
                title = WorkshopSettingsHelpPanel.FriendlyChaosTitle(chaosItem.key, chaosItem.title);
            }
            else if (mine)
            {
                WorkshopOption option = WorkshopPlugin.Instance.Settings.options[mine.index];
                id = option.key;
                title = WorkshopSettingsHelpPanel.FriendlyTitle(option.key, option.title);
            }
            else if ((row.GetType().Namespace ?? "") == "LanleVo.ChaosCards")
            {
                // The one row of this one-row tab, named for what is actually set
                // rather than for the tab it lives on.
                owner = "Shuffle";
                ChaosCards.ChaosPatchLobbyOption surface = row as ChaosCards.ChaosPatchLobbyOption;
                // A row of this namespace that is not a ChaosPatchLobbyOption is the randomisation
                // toggle. Otherwise the maximum flag picks between the two tile-count titles.
                title = !surface ? "Permanent surface randomisation"
                      : surface.maximum ? "Maximum surface patch tiles"
                      : "Minimum surface patch tiles";
            }
            else if (WorkshopModTab.IsThirdPartyOption(row))
            {
                owner = "External";
                title = row.nameLabel ? row.nameLabel.text : row.name;
            }
            // External rows are placed by their title alone, all others by owner and id; the
            // cooldown flag is decided from id and title in both cases.
            int category = owner == "External" ? WorkshopSettingsSections.ExternalCategory(title)
                : WorkshopSettingsSections.Category(owner, id);
            return new Entry {
                row = row, title = title, category = category,
                cooldown = WorkshopSettingsSections.IsCooldown(id, title)
            };
        }

        /// <summary>
        /// Only queues the change; the rows are reshuffled in the next LateUpdate.
        /// </summary>
        internal void Change(int delta)
        {
            section = WorkshopSettingsSections.Next(section, delta);
            pending = true;
        }

        void LateUpdate()
        {
            // The internal Values tab keeps MonoBehaviours alive after it is hidden,
            // so the browser must yield while that screen is not actually interactive.
            if (!isActiveAndEnabled || !gameObject.activeInHierarchy) return;

            // The presses are summed, so Q and E in the same frame cancel out, and Q together with
            // LT passes -2 to Next.
            int change = 0;
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.qKey.wasPressedThisFrame) change--;
                if (keyboard.eKey.wasPressedThisFrame) change++;
            }
            var gamepad = UnityEngine.InputSystem.Gamepad.current;
            if (gamepad != null)
            {
                if (gamepad.leftTrigger.wasPressedThisFrame) change--;
                if (gamepad.rightTrigger.wasPressedThisFrame) change++;
            }
            if (change != 0) Change(change);

            if (pending)
            {
                pending = false;
                Filter(true);
            }
        }

        /// <summary>
        /// The rebuild flag is false only for the first layout from Attach; page changes pass true
        /// so that the vanilla menu's selection and arrays are reset around the new row set.
        /// </summary>
        void Filter(bool rebuild)
        {
            if (rebuild)
            {
                // Reset the selection before filtering.
                AccessTools.Method(typeof(Menus.UI.Rules.GameRulesValuesMenu), "SelectOption")
                    .Invoke(values, new object[] { 0, 0, true });
            }
            // Every row is hidden and deselected first, so rows from the previous section cannot
            // stay visible or selected.
            foreach (Entry entry in entries)
            {
                entry.row.Deselect();
                entry.row.gameObject.SetActive(false);
            }
            var visible = entries.Where(e => WorkshopSettingsSections.Includes(
                    section, e.category, e.cooldown)).Select(e => e.row).ToArray();
            if (categoryLabel) categoryLabel.text = "Q / LT    <    " + SectionLabel + "    >    E / RT";
            // Rows stack downward from a 16-unit top margin: with height 60, the row at i=2 sits
            // at -16 - 120 = -136.
            for (int i = 0; i < visible.Length; i++)
            {
                Menus.UI.Rules.GameRulesOption row = visible[i];
                row.gameObject.SetActive(true);
                row.transform.localScale = Vector3.one;
                RectTransform band = (RectTransform)row.transform;
                band.anchorMin = new Vector2(0f, 1f);
                band.anchorMax = new Vector2(1f, 1f);
                band.pivot = new Vector2(0.5f, 1f);
                band.sizeDelta = new Vector2(-16f, height);
                band.anchoredPosition = new Vector2(0f, -16f - i * height);
                // Keep every graphic of a moved row clipped by the scroll mask.
                foreach (UnityEngine.UI.MaskableGraphic graphic in row.GetComponentsInChildren<
                             UnityEngine.UI.MaskableGraphic>(true))
                {
                    graphic.maskable = true;
                    graphic.RecalculateMasking();
                }
                // A new empty event replaces onEnter, dropping any listeners the row's button had.
                row.customButton.onEnter = new UnityEngine.Events.UnityEvent();
            }

            // Size the content to the visible rows.
            content.sizeDelta = new Vector2(0f, height * visible.Length + 32f);
            content.anchoredPosition = Vector2.zero;
            scroll.StopMovement();
            scroll.verticalNormalizedPosition = 1f;

            // The menu's option list becomes a single group holding only the visible rows, so its
            // navigation stays inside the current section.
            values.options = new Menus.UI.Rules.GameRulesValuesMenu.GameRulesOptionList[] {
                new Menus.UI.Rules.GameRulesValuesMenu.GameRulesOptionList {
                    gameRulesOptionList = visible
                }
            };
            if (rebuild)
            {
                // Now that the stale Values rows are deactivated, let the vanilla
                // menu reinitialise its arrays and selection state across the page.
                AccessTools.Method(typeof(Menus.UI.Rules.GameRulesValuesMenu), "BuildUI")
                    .Invoke(values, null);
                // With an empty section there is nothing to select, so SelectOption is skipped.
                if (visible.Length != 0)
                    AccessTools.Method(typeof(Menus.UI.Rules.GameRulesValuesMenu), "SelectOption")
                        .Invoke(values, new object[] { 0, 0, false });
            }
            var help = values.GetComponent<WorkshopSettingsHelpPanel>();
            // The help panel follows the first visible row, matching the selection at index 0; it
            // is skipped when the section is empty or the panel is absent.
            if (help && visible.Length != 0) help.ShowForIndex(0, 0);
        }
    }
}
