/*
 * Text hooks and formatting for the tank cards. CatalogLocalizationPatch intercepts
 * LocalizedString.GetLocalizedString and returns the plugin's custom text, or its catalog fallback
 * text run through UI.TextProcessor, in place of the native lookup. CheckpointHudText builds the
 * checkpoint heading and the colored marker rows for the HUD, four markers to a line.
 */
using BepInEx;
using Game;
using HarmonyLib;
using Obstacles;
using Player;
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace LanleVo.TankCards
{
    [HarmonyPatch(typeof(UnityEngine.Localization.LocalizedString), nameof(UnityEngine.Localization.LocalizedString.GetLocalizedString), new Type[] { })]
    internal static class CatalogLocalizationPatch
    {
        // Per-thread guard: a nested lookup on the same thread during Process returns the
        // unprocessed fallback instead of processing again.
        [ThreadStatic] static bool resolving;
        [HarmonyPrefix]
        static bool Prefix(UnityEngine.Localization.LocalizedString __instance, ref string __result)
        {
            // Custom text takes precedence and is returned as-is, without the processor.
            if(TankPlugin.Instance && TankPlugin.Instance.CustomText(__instance, out string custom)) { __result = custom; return false; }
            if (!TankPlugin.Instance || !TankPlugin.Instance.CatalogTextFallback(__instance, out string value)) return true;
            // Preserve native comparisons against English constants while still
            // running the native REPLACEVAR processor for retextured obstacles.
            __result = value;
            if (!resolving)
            {
                resolving = true;
                // An empty processor result keeps the raw fallback value.
                try { string processed = UI.TextProcessor.Process(__instance); if (!string.IsNullOrEmpty(processed)) __result = processed; }
                finally { resolving = false; }
            }
            return false;
        }
    }
    public static class CheckpointHudText
    {
        public const int PerLine = 4;
        public static string Heading(bool[] collected)
        {
            int total = collected == null ? 0 : collected.Length, done = 0;
            if (collected != null) foreach (bool value in collected) if (value) done++;
            // {true, false, true} gives "CHECKPOINTS 2/3"; the COMPLETE suffix needs at least one
            // checkpoint and all of them collected.
            return "CHECKPOINTS " + done + "/" + total + (total > 0 && done == total ? " · COMPLETE" : "");
        }
        public static int Lines(int count)
        {
            // Ceiling division: 4 markers need 1 line and 5 need 2.
            return count <= 0 ? 0 : (count + PerLine - 1) / PerLine;
        }
        public static string Markers(int[] indices, bool[] collected)
        {
            // Null or mismatched arrays produce no markers at all.
            if (indices == null || collected == null || indices.Length != collected.Length) return "";
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            for (int i = 0; i < indices.Length; i++)
            {
                // A line break comes before markers 4, 8 and so on, and two spaces separate the
                // others.
                if (i > 0) result.Append(i % PerLine == 0 ? "\n" : "  ");
                result.Append(collected[i] ? "<color=#66E6A3>[" : "<color=#FFCD70>[");
                // Numbers are shown one-based: index 0, collected, renders as a green "[1 OK]".
                result.Append(indices[i] + 1);
                result.Append(collected[i] ? " OK]</color>" : " --]</color>");
            }
            return result.ToString();
        }
    }
}
