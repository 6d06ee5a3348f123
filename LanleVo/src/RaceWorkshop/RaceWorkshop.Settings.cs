/*
 * Sorts workshop settings into numbered browsing sections and sets how far one controller press
 * moves a setting. Category maps a setting's source and key to one section, and ExternalCategory
 * does the same for external settings by matching words in their title. IsCooldown is a separate
 * flag, so a setting can show both in its own section and under Cooldowns. Includes checks a
 * setting against the selected section, Next moves between sections with wrap-around, and Change
 * applies a step size for each key and clamps the result.
 */
namespace LanleVo.RaceWorkshop;
using System;
using UnityEngine;
using UnityEngine.Localization;
using TMPro;
using CyvoLio.Expanded;

/// <summary>
/// Groups workshop settings into browsable sections by their source, key and title.
/// </summary>
public static class WorkshopSettingsSections
{
    /// <summary>
    /// Section indices double as positions in Names, so the two lists must stay in the same order;
    /// All is the last index.
    /// </summary>
    public const int Cooldowns = 0, Modifiers = 1, Weapons = 2, Placeables = 3,
        Rarity = 4, Miscellaneous = 5, Scoring = 6, Testing = 7, All = 8;
    public static readonly string[] Names = {
        "Cooldowns", "Modifiers", "Weapons & Traps", "Placeables",
        "Rarity Weights", "Miscellaneous", "Scoring", "Testing",
        "All settings" };

    /// <summary>
    /// Matches the key and title joined by a space, in lower case, so "Boost Interval" in either
    /// part counts as a cooldown.
    /// </summary>
    public static bool IsCooldown(string key, string title) {
        var text = (key + " " + title).ToLowerInvariant();
        return text.Contains("cooldown") || text.Contains("lockout")
            || text.Contains("interval");
    }

    /// <summary>
    /// Rules are checked top to bottom and the first match wins, so a key starting with "Rarity"
    /// goes to Rarity whatever its source. A null key is treated as empty, which falls through to
    /// Placeables unless the source decides first.
    /// </summary>
    public static int Category(string source, string key) {
        key ??= "";
        if (key.StartsWith("Rarity", StringComparison.Ordinal)) return Rarity;
        if (key == "DraftCard") return Testing;
        if (source == "External") return Miscellaneous;
        if (source == "Tank") return Weapons;
        if (source == "Shuffle") return Modifiers;
        // Chaos keys get their own small table; other Chaos keys never reach the shared prefix
        // rules below.
        if (source == "Chaos") {
            if (key.StartsWith("Gate", StringComparison.Ordinal)) return Miscellaneous;
            if (key.StartsWith("Pea", StringComparison.Ordinal)
                || key == "Fuse" || key == "PassLockout") return Weapons;
            return Modifiers;
        }
        if (key.StartsWith("Flight", StringComparison.Ordinal)
            || key.StartsWith("Rocket", StringComparison.Ordinal)) return Modifiers;
        // For example "CargoFragileBonus" or any Cargo key ending in "Points" goes to Scoring, and
        // any other Cargo key goes to Placeables.
        if (key.StartsWith("Cargo", StringComparison.Ordinal)) return
            key.EndsWith("Points", StringComparison.Ordinal) ||
            key == "CargoFragileBonus" || key == "CargoBonusCap" ? Scoring
            : Placeables;
        if (key.StartsWith("Nuke", StringComparison.Ordinal) ||
            key.StartsWith("Ufo", StringComparison.Ordinal) ||
            key.StartsWith("WeaponDispense", StringComparison.Ordinal)) return Weapons;
        if (key.StartsWith("ModifierDispense", StringComparison.Ordinal)) return Modifiers;
        if (key.StartsWith("Spawn", StringComparison.Ordinal) ||
            key.StartsWith("Gate", StringComparison.Ordinal)) return Miscellaneous;
        if (key.StartsWith("Stunt", StringComparison.Ordinal) ||
            key.StartsWith("Highlight", StringComparison.Ordinal) ||
            key == "FinishForStunts") return Scoring;
        return Placeables;
    }
    /// <summary>
    /// Scoring words are tested before weapon and modifier words, so a title such as "Laser damage
    /// score" lands in Scoring.
    /// </summary>
    public static int ExternalCategory(string title) {
        var text = (title ?? "").ToLowerInvariant();
        if (text.Contains("scoring") || text.Contains("score") ||
            text.Contains("points per") || text.Contains("point limit")) return Scoring;
        if (text.Contains("weapon") || text.Contains("mine") ||
            text.Contains("laser") || text.Contains("damage")) return Weapons;
        if (text.Contains("modifier") || text.Contains("gravity") ||
            text.Contains("speed")) return Modifiers;
        return Miscellaneous;
    }
    /// <summary>
    /// The Cooldowns section ignores the category and uses only the cooldown flag.
    /// </summary>
    public static bool Includes(int section, int category, bool cooldown) =>
        section == All || (section == Cooldowns ? cooldown : section == category);
    /// <summary>
    /// The double modulo keeps negative sums in range: Next(0, -1) gives ((-1 % 9) + 9) % 9 = 8,
    /// which wraps to All.
    /// </summary>
    public static int Next(int section, int delta) =>
        ((section + delta) % Names.Length + Names.Length) % Names.Length;
}

/// <summary>Native controller adjustment moves large settings coarsely.</summary>
internal static class WorkshopSettingSteps {
    /// <summary>
    /// Nuke radii move 10 per press and flight powers 25; every other key moves 1. Example:
    /// NukeRadius 50 with delta -1 gives 40, and the result is then clamped to [min, max].
    /// </summary>
    internal static int Change(string key, int value, int delta, int min, int max) {
        int step = key == "NukeRadius" || key == "NukeShockRadius" ? 10
            : key == "FlightFlapPower" || key == "FlightGlidePower" ? 25 : 1;
        return Math.Max(min, Math.Min(max, value + delta * step));
    }
}
