/*
 * Keeps prefixes and postfixes that other assemblies put on GameRulesValuesMenu.BuildUI from
 * running while the Mods settings page is being built. At the start of every BuildUI call, the
 * scope patch records which menu is being built and triggers a scan of BuildUI's current patches.
 * Each foreign hook found is patched once with a guard prefix that skips it whenever the recorded
 * menu is the Mods page. The finalizer then puts back whatever menu was recorded before the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Menus.UI.Rules;
using CyvoLio.ExtendedCore;
using UnityEngine;

namespace LanleVo.RaceWorkshop
{
    // Foreign prefixes and postfixes can throw from their own BuildUI patch. Block only
    // hooks added by OTHER assemblies while Workshop is building its own tab,
    // without disabling or uninstalling those collaborators.
    internal static class WorkshopForeignRulesUiCompatibility
    {
        /// <summary>
        /// Per-thread, so a build on one thread never changes what the guard sees on another. It is
        /// null outside any BuildUI call.
        /// </summary>
        [ThreadStatic] internal static GameRulesValuesMenu BuildingMenu;
        /// <summary>
        /// Hook methods that already carry the guard prefix, so repeated Install calls never patch
        /// the same hook twice.
        /// </summary>
        private static readonly HashSet<MethodBase> guarded = new HashSet<MethodBase>();
        private static readonly Harmony harmony = new Harmony("RenroTro.Expanded.ForeignRulesUiIsolation");

        internal static void Install()
        {
            MethodInfo original = AccessTools.Method(typeof(GameRulesValuesMenu), "BuildUI");
            Patches info = original != null ? Harmony.GetPatchInfo(original) : null;
            if (info == null) return;
            // Only prefixes and postfixes are scanned; transpilers and finalizers placed on
            // BuildUI by others are left alone.
            IEnumerable<Patch> patches = info.Prefixes.Concat(info.Postfixes);
            foreach (Patch patch in patches)
            {
                MethodInfo method = patch.PatchMethod;
                if (method == null || method.DeclaringType == null || guarded.Contains(method)) continue;
                Assembly assembly = method.DeclaringType.Assembly;
                // The game's own assembly and this add-on's assembly are exempt, so the native
                // page and the Mods tab code always run.
                if (assembly == typeof(GameRulesValuesMenu).Assembly || assembly == typeof(WorkshopModTab).Assembly) continue;
                try
                {
                    MethodInfo guard = AccessTools.Method(typeof(WorkshopForeignRulesUiCompatibility), method.ReturnType == typeof(bool) ? "AllowOnPageBool" : "AllowOnPage");
                    if (guard == null) continue;
                    // A Harmony prefix that returns false skips the method it patches, so the
                    // guard suppresses the whole foreign hook body.
                    harmony.Patch(method, prefix: new HarmonyMethod(guard));
                    guarded.Add(method);
                    if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.Note("Isolated external Rules UI hook on Mods: " + method.DeclaringType.FullName + "." + method.Name);
                }
                catch (Exception e) { if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.Note("Could not isolate external Rules UI hook: " + e.Message); }
            }
        }

        /// <summary>
        /// Returns true, letting the hook run, when no build is in progress or when the menu being
        /// built is not named like the Mods page.
        /// </summary>
        private static bool AllowOnPage()
        {
            return !BuildingMenu || BuildingMenu.name != "LanleVo Mod Settings";
        }

        /// <summary>
        /// Guard for bool-returning hooks: when the hook is skipped it reports true, so BuildUI
        /// itself still runs.
        /// </summary>
        private static bool AllowOnPageBool(ref bool __result)
        {
            if (AllowOnPage()) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(GameRulesValuesMenu), "BuildUI")]
    internal static class WorkshopForeignRulesUiBuildScope
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix(GameRulesValuesMenu __instance, out GameRulesValuesMenu __state)
        {
            // The previous value is kept in __state so that a nested BuildUI call hands control
            // back to the outer menu when it finishes.
            __state = WorkshopForeignRulesUiCompatibility.BuildingMenu;
            WorkshopForeignRulesUiCompatibility.BuildingMenu = __instance;
            WorkshopForeignRulesUiCompatibility.Install();
        }

        [HarmonyFinalizer, HarmonyPriority(Priority.Last)]
        private static Exception Finalizer(Exception __exception, GameRulesValuesMenu __state)
        {
            // Runs on both normal and exceptional exit, so the per-thread menu never stays
            // pointing at a finished build; the original exception is passed on unchanged.
            WorkshopForeignRulesUiCompatibility.BuildingMenu = __state;
            return __exception;
        }
    }
}
