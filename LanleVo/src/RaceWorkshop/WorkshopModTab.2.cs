/*
 * Adds the Mods settings tab to the native rules menu and holds its appearance in place. It also
 * swaps in host-chosen obstacle rarity weights for each roll. Two BuildUI prefixes surround every
 * other prefix: Capture runs first and Ensure runs last, after the listed add-on patch ids. Label
 * patches and per-frame components keep the tab header and the hidden native rows as they should
 * be. The rarity code writes the requested weights into the game's weight table just before
 * GetRandomWeightedObstacleDescription runs. It restores every replaced entry afterwards, even
 * when the roll throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UI.TabsSystem;
using UI.TabsSystem.Tabs;
using Menus.UI.Rules;
using UnityEngine;
using UnityEngine.UI;

namespace LanleVo.RaceWorkshop
{
    // Install after Tank Cards/Chaos so we copy the already hardened native Rules header/content.
    [HarmonyPatch(typeof(GameRulesValuesMenu), "BuildUI")]
    internal static class WorkshopModTabPatch
    {
        /// <summary>
        /// Priority.Last plus HarmonyAfter puts this prefix behind the named patch ids, so Ensure
        /// sees the menu after their prefixes have run.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.Last), HarmonyAfter("lanlevo.tankcards", "lanlevo.chaossystems", "lanlevo.chaoscards")]
        private static void Prefix(GameRulesValuesMenu __instance) { WorkshopModTab.Ensure(__instance); }
    }

    [HarmonyPatch(typeof(GameRulesValuesMenu), "BuildUI")]
    internal static class WorkshopModTabCapturePatch
    {
        /// <summary>
        /// Priority.First runs Capture before any other BuildUI prefix has touched the menu.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix(GameRulesValuesMenu __instance) { WorkshopModTab.Capture(__instance); }
    }

    [HarmonyPatch(typeof(Tab), "Init")]
    internal static class WorkshopModTabLabelPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Tab __instance)
        {
            // Tabs are recognised only by their root object's name, so the page root must keep
            // exactly this name.
            if (__instance.root && __instance.root.name == "LanleVo Mod Settings") __instance.headerLabel.text = "Mods";
        }
    }

    // Native TabsManager retains a zero-size icon/button layout and can paint its
    // sibling's longer label over a retitled tab. Keep this one tab's visible label stable.
    [DefaultExecutionOrder(31000)]
    public sealed class WorkshopModTabPersistentLabel : MonoBehaviour
    {
        internal Tab tab;
        /// <summary>
        /// An execution order of 31000 places this LateUpdate after components with lower order.
        /// Whatever they write to the header in the same frame is overwritten, and the header stays
        /// visible and fully opaque with the icon hidden.
        /// </summary>
        private void LateUpdate()
        {
            if (tab == null || !tab.headerLabel) return;
            tab.headerLabel.text = "Mods";
            tab.headerLabel.enabled = true;
            Color color = tab.headerLabel.color; color.a = 1f; tab.headerLabel.color = color;
            if (tab.iconHolder) tab.iconHolder.enabled = false;
        }
    }

    // Hidden CanvasGroup rows populate GameRules without painting duplicate visible
    // controls behind/near our native Rules layout.
    public sealed class WorkshopModTabNativeRowsGuard : MonoBehaviour
    {
        internal GameObject nativePage;
        private CanvasGroup group;
        private float alpha;
        private bool interactable;
        private bool blocksRaycasts;
        private bool hidden;

        private void OnEnable()
        {
            // Does nothing when no page is assigned, when the page is this object itself, or when
            // this object sits inside the page. Hiding in those cases would hide the guard's own
            // UI.
            if (!nativePage || nativePage == gameObject || transform.IsChildOf(nativePage.transform)) return;
            group = nativePage.GetComponent<CanvasGroup>();
            if (!group) group = nativePage.AddComponent<CanvasGroup>(); // Unity's cross-version CanvasGroup type, not CyvoLio.ExtendedCore data.
            // The page's current canvas settings are saved before hiding so that Restore can put
            // back exactly what was there.
            alpha = group.alpha; interactable = group.interactable; blocksRaycasts = group.blocksRaycasts;
            group.alpha = 0f; SetGroupFlag("interactable", false); SetGroupFlag("blocksRaycasts", false); hidden = true;
        }

        private void LateUpdate()
        {
            if (!hidden || !group) return;
            // Sibling tab activation can rewrite the shared page's canvas state after
            // OnEnable. Keep both Rules and Mods from borrowing the other's UI.
            group.alpha = 0f; SetGroupFlag("interactable", false); SetGroupFlag("blocksRaycasts", false);
        }

        private void SetGroupFlag(string name, bool value)
        {
            if (!group) return;
            // Flags are set through reflection by property name. A missing property, a missing
            // setter or a failing call leaves that flag as it was without raising an error.
            try { PropertyInfo property = group.GetType().GetProperty(name); MethodInfo setter = property != null ? property.GetSetMethod(true) : null; if (setter != null) setter.Invoke(group, new object[] { value }); }
            catch (Exception) { }
        }

        private void OnDisable() { Restore(); }
        private void OnDestroy() { Restore(); }
        /// <summary>
        /// The hidden flag makes Restore idempotent, so calling it first from OnDisable and then
        /// from OnDestroy writes the saved values only once.
        /// </summary>
        private void Restore()
        {
            if (!hidden) return;
            if (group) { group.alpha = alpha; SetGroupFlag("interactable", interactable); SetGroupFlag("blocksRaycasts", blocksRaycasts); }
            hidden = false;
        }
    }

    internal static class WorkshopNativeRarity
    {
        /// <summary>
        /// Undo actions run in reverse order of recording. One failing action is swallowed so the
        /// rest still restore.
        /// </summary>
        internal sealed class Snapshot { internal readonly List<Action> undo = new List<Action>(); internal void Restore() { for (int i = undo.Count - 1; i >= 0; i--) { try { undo[i](); } catch (Exception) { } } } }
        private static readonly string[] keys = { "Rarity1", "Rarity2", "Rarity3", "Rarity4", "Rarity5", "RarityUnique" };
        private static readonly int[] defaults = { 110, 60, 37, 25, 12, 2 };
        private static FieldInfo tableField;
        private static bool warned;

        private static void Warn(string why) { if (warned) return; warned = true; if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.Note("Native rarity weights not applied: " + why); }

        private static int[] Requested()
        {
            WorkshopPlugin p = WorkshopPlugin.Instance;
            if (!p || !p.Host || p.Settings == null) return null;
            // Settings are read in rarity order: index 0 is Rarity1 and index 5 is RarityUnique,
            // matching the ordinals that Ordinal returns.
            int[] values = keys.Select(k => p.Settings[k]).ToArray();
            // Host missing means "do not touch"; a sent all-zero snapshot is invalid. The
            // native defaults are unchanged and preserve vanilla behavior without escape.
            if (values.All(v => v == 0) || values.SequenceEqual(defaults)) return null;
            return values;
        }

        private static int Ordinal(object rarity)
        {
            if (rarity == null) return -1;
            if (rarity is Enum)
            {
                string name = rarity.ToString().ToLowerInvariant();
                // The name checks run from most to least specific. "Uncommon" contains "common",
                // so it is tested first and maps to 1. Likewise "ultra" is tested before "rare",
                // so an enum named UltraRare maps to 3, not 2.
                if (name.Contains("unique")) return 5; if (name.Contains("legend")) return 4; if (name.Contains("ultra")) return 3;
                if (name.Contains("uncommon")) return 1; if (name.Contains("common")) return 0; if (name.Contains("rare")) return 2;
                // Values 0..5 map to themselves, and other values shift down by one. A raw 6
                // becomes 5, and -1 becomes -2, which Apply skips as out of range.
                int value = Convert.ToInt32(rarity); return value >= 0 && value < 6 ? value : value - 1; // normal -1..4
            }
            try { int value = Convert.ToInt32(rarity); return value >= 0 && value < 6 ? value : value - 1; }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Converts the weight to the slot's existing runtime type, so an int setting can fill,
        /// say, a float slot. A type that cannot be converted throws, which rolls back the whole
        /// Apply.
        /// </summary>
        private static object ConvertWeight(int value, Type target) { return Convert.ChangeType(value, target); }

        internal static Snapshot Apply()
        {
            // Returns null, meaning no change and nothing to undo, when this is not the host or
            // the settings ask for no override.
            int[] values = Requested(); if (values == null) return null;
            try
            {
                if (tableField == null) tableField = AccessTools.Field(typeof(Obstacles.ObstacleDescription), "obstacleRarityWeightTable");
                if (tableField == null) { Warn("rarity table field not found"); return null; }
                // Don't look up the Obstacle Manager before the target static field is known safe.
                object owner = tableField.IsStatic ? null : Obstacles.ObstacleManager.instance;
                if (!tableField.IsStatic) { Warn("rarity table is not static"); return null; }
                object table = tableField.GetValue(owner); if (table == null) { Warn("rarity table is null"); return null; }
                Snapshot snap = new Snapshot();
                try
                {
                    if (table is System.Collections.IDictionary)
                    {
                        // IDictionary exposes typed keys and values without reflection.
                        System.Collections.IDictionary dict = (System.Collections.IDictionary)table;
                        List<object> keys = new List<object>();
                        // Keys are copied into a list first, because writing dict[key] while
                        // enumerating dict.Keys would invalidate the enumerator.
                        foreach (object key in dict.Keys) keys.Add(key);
                        foreach (object key in keys)
                        {
                            object old = dict[key]; int ordinal = Ordinal(key);
                            if (ordinal < 0 || ordinal >= 6 || old == null) continue;
                            // Each undo action holds the exact old object, so restoring puts back
                            // the original value rather than a converted copy.
                            object before = old, after = ConvertWeight(values[ordinal], before.GetType()); dict[key] = after; object savedKey = key; snap.undo.Add(delegate { dict[savedKey] = before; });
                        }
                    }
                    else if (table is System.Collections.IList)
                    {
                        // The game currently uses a Rarity-indexed fixed array; touch only Common..Unique.
                        System.Collections.IList list = (System.Collections.IList)table;
                        // The list must hold at least six entries. Entries beyond index 5 are
                        // never changed.
                        if (list.Count < 6) { Warn("rarity table has fewer than 6 entries"); return null; }
                        for (int ordinal = 0; ordinal < 6; ordinal++)
                        {
                            // The index is copied into a fresh local on each pass. Without that
                            // copy, every undo closure would share the loop variable and restore
                            // the wrong slot.
                            int position = ordinal; object before = list[position]; if (before == null) continue;
                            list[position] = ConvertWeight(values[ordinal], before.GetType()); snap.undo.Add(delegate { list[position] = before; });
                        }
                    }
                    else { Warn("unsupported rarity table type: " + table.GetType().FullName); return null; }
                    // A table in which nothing was changed counts as a failure and returns null,
                    // so the finalizer has no empty snapshot to replay.
                    if (snap.undo.Count == 0) { Warn("no rarity entries could be updated"); return null; }
                    return snap;
                }
                catch (Exception e) { snap.Restore(); Warn(e.Message); return null; }
            }
            catch (Exception e) { Warn(e.Message); return null; }
        }
    }

    // The game rolls at card-delivery time using these mutable tables. Change only around
    // that native method, then restore exact old objects even if it throws.
    [HarmonyPatch]
    internal static class WorkshopNativeRarityRollPatch
    {
        private static MethodBase TargetMethod() { return AccessTools.Method(typeof(Obstacles.ObstacleDescription), "GetRandomWeightedObstacleDescription"); }
        /// <summary>
        /// Apply may return null. The snapshot travels through __state from this prefix to the
        /// finalizer of the same call.
        /// </summary>
        [HarmonyPrefix] private static void Prefix(out WorkshopNativeRarity.Snapshot __state) { __state = WorkshopNativeRarity.Apply(); }
        /// <summary>
        /// Restoring in the finalizer means the table goes back even if the roll throws, and
        /// returning __exception rethrows it unchanged.
        /// </summary>
        [HarmonyFinalizer] private static Exception Finalizer(Exception __exception, WorkshopNativeRarity.Snapshot __state) { if (__state != null) __state.Restore(); return __exception; }
    }
}
