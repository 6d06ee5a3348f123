/*
 * Holds plain workshop option data and a single native game-rules row that pages through workshop
 * settings sections instead of editing a rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Menus.UI.Rules;
using Game;
using TMPro;

namespace LanleVo.RaceWorkshop
{
    /// <summary>
    /// A setting's key, title, current value, default and min/max range, plus the BepInEx config
    /// entry it is backed by.
    /// </summary>
    public sealed class WorkshopOption { public string key, title; public int value, defaultValue, min, max; public ConfigEntry<int> config; }

    // One native game-rule slot pages through the workshop setting sections.
    public sealed class WorkshopSettingsSectionOption : GameRulesOption
    {
        /// <summary>
        /// Must be assigned before the row is used; every arrow press and label read goes through
        /// it.
        /// </summary>
        internal WorkshopSettingsBrowser browser;

        public override void PreviousValue(ref GameManagerNetworkVariables.CustomGameRules rules)
        {
            // Both arrows only move the browser one section back or forward; the rules struct is
            // never modified.
            browser.Change(-1);
        }
        public override void NextValue(ref GameManagerNetworkVariables.CustomGameRules rules)
        {
            browser.Change(1);
        }
        public override void ValidateValue(ref GameManagerNetworkVariables.CustomGameRules rules) { }
        public override void ApplyValue(ref GameManagerNetworkVariables.CustomGameRules rules) { }
        public override string ValueLabel(GameManagerNetworkVariables.CustomGameRules rules) { return browser.SectionLabel; }
        /// <summary>
        /// Always reporting 0 keeps the row from ever being styled as differing from the default.
        /// </summary>
        public override int CompareToDefaultValue(GameManagerNetworkVariables.CustomGameRules rules) { return 0; }
        /// <summary>
        /// Ignores the supplied text so the row is always titled "Settings section".
        /// </summary>
        public override void UpdateNameLabel(string text) { nameLabel.text = "Settings section"; }
        public override void UpdateRules(GameManagerNetworkVariables.CustomGameRules rules) { UpdateStyle(); }
    }
}
