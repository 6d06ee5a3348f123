/*
 * Adds the chaos mod's rows to the game's lobby rules menu and hooks several game methods through
 * Harmony. ChaosArtwork loads optional card images from an artwork folder beside the plugin,
 * checking their header and size first and falling back to a supplied default texture.
 * ChaosLobbySettings.Ensure runs before the values menu's BuildUI and clones an existing rule row
 * into one toggle row and two patch-size rows. The values behind those rows live on
 * ChaosPlugin.Instance, not in the game's CustomGameRules. Other prefixes let ChaosPlugin.Text
 * answer LocalizedString lookups first and tell the plugin about each tile and obstacle surface
 * swap before it happens.
 */
using HarmonyLib;
using BepInEx.Logging;
using BepInEx;
using Menus;
using Menus.UI.Rules;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Localization;
using World;
using Obstacles;
using System.IO;
using System.Reflection;
using System;
using UnityEngine.InputSystem;
using UnityEngine;
using Game.Levels;

namespace LanleVo.ChaosCards
{
    /// <summary>
    /// Maps an index into Files to a PNG path; Load's index must be within 0–4, because
    /// Files[index] is read before the try block.
    /// </summary>
    internal static class ChaosArtwork
    {
        internal static readonly string[] Files = { "chaos-engine", "chaos-stat-swap", "chaos-gravity", "chaos-surface", "chaos-surfaces-everywhere" };
        /// <summary>
        /// Returns the decoded texture, or fallback() when the file is absent or any check fails.
        /// Only the failure path calls warn, so a missing file is silent.
        /// </summary>
        internal static Texture2D Load(int index, string pluginLocation, Func<Texture2D> fallback, Action<string> warn)
        {
            Texture2D texture = null;
            // For example, index 2 and a plugin at plugins/x/LanleVo.dll give
            // plugins/x/artwork/chaos-gravity.png.
            string path = Path.Combine(Path.GetDirectoryName(pluginLocation), "artwork", Files[index] + ".png");
            try
            {
                if (!File.Exists(path)) return fallback();
                FileInfo info = new FileInfo(path);
                // The 33-byte floor guarantees that bytes 0–23, which the checks below index
                // directly, exist. The 8 MiB ceiling stops oversized files before ReadAllBytes
                // loads them.
                if (info.Length < 33 || info.Length > 8_388_608) throw new InvalidDataException("PNG must be between 33 bytes and 8 MiB.");
                byte[] bytes = File.ReadAllBytes(path);
                byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
                // Compares the first eight bytes one by one with the fixed signature array.
                for (int i = 0; i < signature.Length; i++) if (bytes[i] != signature[i]) throw new InvalidDataException("Not a PNG file.");
                // The first chunk must declare a 13-byte length and carry the expected four type
                // bytes at offsets 12–15.
                if (ReadUInt(bytes, 8) != 13 || bytes[12] != 0x49 || bytes[13] != 0x48 || bytes[14] != 0x44 || bytes[15] != 0x52)
                    throw new InvalidDataException("Missing PNG image header.");
                // Width and height are read big-endian from the header chunk's data; for example,
                // bytes 00 00 01 00 give 256.
                uint width = ReadUInt(bytes, 16), height = ReadUInt(bytes, 20);
                if (width == 0 || height == 0 || width > 2048 || height > 2048) throw new InvalidDataException("PNG dimensions must be 1–2048 pixels.");
                // The 2×2 size is only a starting point, because LoadImage resizes the texture to
                // the decoded image. The true argument marks it non-readable after upload.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, bytes, true)) throw new InvalidDataException("Unity could not decode PNG.");
                texture.name = Files[index] + " artwork"; texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
                return texture;
            }
            catch (Exception e)
            {
                // Destroys a texture that was created but not returned, so a failed decode does
                // not leave a native texture behind.
                if (texture) UnityEngine.Object.Destroy(texture);
                warn("Card artwork skipped: " + path + " (" + e.Message + "). Using default icon.");
                return fallback();
            }
        }
        /// <summary>
        /// Combines four bytes from offset, most significant first, into an unsigned 32-bit value.
        /// </summary>
        private static uint ReadUInt(byte[] bytes, int offset) =>
            ((uint)bytes[offset] << 24) | ((uint)bytes[offset+1] << 16) | ((uint)bytes[offset+2] << 8) | bytes[offset+3];
    }
    /// <summary>
    /// Lobby row for permanent chaos. It keeps no state of its own and reads and writes
    /// ChaosPlugin.Instance.PermanentChaos.
    /// </summary>
    public sealed class ChaosLobbyOption : GameRulesOption
    {
        /// <summary>
        /// Reads as false while no plugin instance exists.
        /// </summary>
        private bool Value => ChaosPlugin.Instance && ChaosPlugin.Instance.PermanentChaos;
        /// <summary>
        /// Only the host can flip the setting; on clients, pressing the row changes nothing.
        /// </summary>
        private void Change()
        {
            if (ChaosPlugin.Instance && ChaosPlugin.Instance.IsHost)
                ChaosPlugin.Instance.SetPermanentChaos(!Value);
        }
        /// <summary>
        /// Previous and next both toggle, because the value has only two states.
        /// </summary>
        public override void PreviousValue(ref Game.GameManagerNetworkVariables.CustomGameRules rules) => Change();
        public override void NextValue(ref Game.GameManagerNetworkVariables.CustomGameRules rules) => Change();
        public override void ValidateValue(ref Game.GameManagerNetworkVariables.CustomGameRules rules) { }
        public override void ApplyValue(ref Game.GameManagerNetworkVariables.CustomGameRules rules) { }
        public override string ValueLabel(Game.GameManagerNetworkVariables.CustomGameRules rules) => Value ? "On" : "Off";
        /// <summary>
        /// Returns 1 while chaos is on, so the row is styled as differing from the default of off.
        /// </summary>
        public override int CompareToDefaultValue(Game.GameManagerNetworkVariables.CustomGameRules rules) => Value ? 1 : 0;
        /// <summary>
        /// Ignores the text passed in and always shows a fixed English name.
        /// </summary>
        public override void UpdateNameLabel(string text) => nameLabel.text = "Chaos: permanent surface randomisation";
        public override void UpdateRules(Game.GameManagerNetworkVariables.CustomGameRules rules) => UpdateStyle();
    }
    /// <summary>
    /// Lobby row for one bound of the surface patch size; the maximum field, set by AddOption,
    /// chooses which bound.
    /// </summary>
    public sealed class ChaosPatchLobbyOption : GameRulesOption
    {
        internal bool maximum;
        /// <summary>
        /// Reads ChaosPlugin.Instance directly, with no null test.
        /// </summary>
        private int Value => maximum ? ChaosPlugin.Instance.PatchMaximum : ChaosPlugin.Instance.PatchMinimum;
        /// <summary>
        /// Passes a step of −1 or +1 to SetPatchSize, which does any clamping and host checking.
        /// </summary>
        public override void PreviousValue(ref Game.GameManagerNetworkVariables.CustomGameRules rules) => ChaosPlugin.Instance.SetPatchSize(maximum, -1);
        public override void NextValue(ref Game.GameManagerNetworkVariables.CustomGameRules rules) => ChaosPlugin.Instance.SetPatchSize(maximum, 1);
        public override void ValidateValue(ref Game.GameManagerNetworkVariables.CustomGameRules rules) { }
        public override void ApplyValue(ref Game.GameManagerNetworkVariables.CustomGameRules rules) { }
        public override string ValueLabel(Game.GameManagerNetworkVariables.CustomGameRules rules) => Value + " tiles";
        /// <summary>
        /// The defaults are 12 tiles for the maximum and 8 for the minimum. For example, a minimum
        /// of 10 compares as 1, so the row shows as changed.
        /// </summary>
        public override int CompareToDefaultValue(Game.GameManagerNetworkVariables.CustomGameRules rules) => Value.CompareTo(maximum ? 12 : 8);
        public override void UpdateNameLabel(string text) => nameLabel.text = maximum ? "Chaos: maximum surface patch tiles" : "Chaos: target minimum surface patch tiles";
        public override void UpdateRules(Game.GameManagerNetworkVariables.CustomGameRules rules) => UpdateStyle();
    }
    /// <summary>
    /// Inserts the chaos rows into the first option list that has a live row. Guards against adding
    /// them twice, both in this list and anywhere under GameRulesMenu.
    /// </summary>
    internal static class ChaosLobbySettings
    {
        internal static void Ensure(GameRulesValuesMenu menu)
        {
            // A menu with this name is skipped, so the chaos rows do not go into that menu.
            if (menu && menu.name == "LanleVo Mod Settings") return;
            if (GameRulesMenu.instance && GameRulesMenu.instance.GetComponentsInChildren<GameRulesOption>(true).Any(o => o is ChaosLobbyOption)) return;
            if (!ChaosPlugin.Instance || !menu || menu.options == null || menu.options.Length == 0) return;
            // Picks the first sub-list holding at least one non-destroyed option; that option's
            // row becomes the template for all three clones.
            var list = menu.options.FirstOrDefault(x => x != null && x.gameRulesOptionList != null && x.gameRulesOptionList.Any(o => o));
            if (list == null || list.gameRulesOptionList.Any(x => x is ChaosLobbyOption)) return;
            GameRulesOption template = list.gameRulesOptionList.First(x => x);
            // Each AddOption puts its row in front, so the final order from the top is maximum
            // patch, minimum patch, then the permanent toggle.
            AddOption(list, template, typeof(ChaosLobbyOption), false);
            AddOption(list, template, typeof(ChaosPatchLobbyOption), false);
            AddOption(list, template, typeof(ChaosPatchLobbyOption), true);
        }
        /// <summary>
        /// Builds one row by cloning template's GameObject and swapping its option component for
        /// one of the given type. On any exception, the half-built row is destroyed and list stays
        /// unchanged.
        /// </summary>
        private static void AddOption(GameRulesValuesMenu.GameRulesOptionList list, GameRulesOption template, Type type, bool maximum)
        {
            // The clone is instantiated under an inactive staging object and kept inactive, so its
            // components do not start while the clone is being rewired.
            var holder = new GameObject("Chaos Rules Staging"); holder.SetActive(false); GameObject live = null;
            try
            {
                live = UnityEngine.Object.Instantiate(template.gameObject, holder.transform); live.SetActive(false);
                live.name = "Chaos surface rules";
                GameRulesOption template2 = live.GetComponent<GameRulesOption>();
                GameRulesOption option = (GameRulesOption)live.AddComponent(type);
                if (option is ChaosPatchLobbyOption patch) patch.maximum = maximum;
                // Copies every public instance field of GameRulesOption, such as the label and
                // button references, from the cloned component to the new one.
                FieldInfo[] fields = typeof(GameRulesOption).GetFields(BindingFlags.Instance | BindingFlags.Public);
                foreach (FieldInfo f in fields) f.SetValue(option, f.GetValue(template2));
                option.optionDisplayName = null;
                // Fresh events replace the ones copied with the clone, dropping listeners wired to
                // the cloned component that is destroyed next.
                option.customButton.onEnter = new UnityEngine.Events.UnityEvent();
                option.customButton.onSubmit = new UnityEngine.Events.UnityEvent();
                option.previousButton.onSubmit = new UnityEngine.Events.UnityEvent();
                option.nextButton.onSubmit = new UnityEngine.Events.UnityEvent();
                // Removes the copied original component, so the row ends with a single
                // GameRulesOption, the new one.
                UnityEngine.Object.DestroyImmediate(template2);

                Transform parent = template.transform.parent;
                float slotSpacing = 0;
                live.transform.SetParent(parent, false);
                RectTransform first = template.transform as RectTransform;
                // The list's front row (the template, or the row an earlier call added); the new row takes
                // its slot and its sibling place.
                GameRulesOption front = list.gameRulesOptionList.First(x => x);
                // Positions are adjusted by hand only when no layout group does it and the rows
                // sit directly in the scroll content.
                if (first && !parent.GetComponent<LayoutGroup>() && template.scrollRect && template.scrollRect.content == parent)
                {
                    // One slot is the template's height, but at least 40; for example, a 32-unit
                    // row gives 40.
                    slotSpacing = Mathf.Max(first.rect.height, 40f);
                    // Records the front row's position before shifting, so the new row can take
                    // that slot.
                    Vector2 old = ((RectTransform)front.transform).anchoredPosition;
                    foreach (GameRulesOption item in list.gameRulesOptionList)
                    {
                        RectTransform r = item && item.transform is RectTransform rt && rt.parent == parent ? rt : null;
                        if (r) r.anchoredPosition -= new Vector2(0, slotSpacing);
                    }
                    ((RectTransform)live.transform).anchoredPosition = old;
                    // Grows the scroll content by one slot, so the lowest shifted row can still be
                    // scrolled into view.
                    template.scrollRect.content.sizeDelta += new Vector2(0, slotSpacing);
                }
                // Taking the front row's sibling index puts the new row before it in the hierarchy
                // as well.
                live.transform.SetSiblingIndex(front.transform.GetSiblingIndex());
                // Prepends the option so the menu's list order matches the on-screen order.
                list.gameRulesOptionList = new[] { option }.Concat(list.gameRulesOptionList).ToArray();
                live.SetActive(true);
            }
            catch (Exception) { if (live) UnityEngine.Object.Destroy(live); }
            finally { UnityEngine.Object.Destroy(holder); }
        }
        /// <summary>
        /// Restyles the chaos rows that are visible, and does nothing while the rules canvas is
        /// missing or hidden.
        /// </summary>
        internal static void Refresh()
        {
            var m = GameRulesMenu.instance;
            if (!m || !m.canvas || !m.canvas.enabled) return;
            foreach (var o in m.GetComponentsInChildren<GameRulesOption>(true))
                if (o && o.gameObject.activeInHierarchy && (o is ChaosLobbyOption || o is ChaosPatchLobbyOption)) o.UpdateStyle();
        }
    }
    /// <summary>
    /// As a prefix, Ensure runs before BuildUI, so the added rows already exist when the menu
    /// builds from its option lists.
    /// </summary>
    [HarmonyPatch(typeof(GameRulesValuesMenu), "BuildUI")]
    internal static class ChaosLobbyUiPatch
    {
        [HarmonyPrefix]
        private static void Prefix(GameRulesValuesMenu __instance) => ChaosLobbySettings.Ensure(__instance);
    }
    /// <summary>
    /// After the game resets its rules, the host also turns permanent chaos off and restores both
    /// patch sizes.
    /// </summary>
    [HarmonyPatch(typeof(GameRulesMenu), "ResetRules")]
    internal static class ChaosLobbyResetPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (ChaosPlugin.Instance && ChaosPlugin.Instance.IsHost) { ChaosPlugin.Instance.SetPermanentChaos(false); ChaosPlugin.Instance.ResetPatchSizes(); }
        }
    }
    [HarmonyPatch(typeof(GameRulesOption), "UpdateLabels")]
    internal static class CustomLobbyLabelPatch
    {
        [HarmonyPrefix]
        private static void Prefix(GameRulesOption __instance)
        {
            // Every mod row keeps optionDisplayName null each time its labels update, as AddOption
            // also does, so the name text comes from its UpdateNameLabel override.
            if (__instance is ChaosLobbyOption || __instance is ChaosPatchLobbyOption || __instance is LanleVo.TankCards.TankLobbyOption || __instance is LanleVo.RaceWorkshop.WorkshopLobbyOption || __instance is LanleVo.RaceWorkshop.WorkshopSettingsSectionOption)
                __instance.optionDisplayName = null;
        }
    }
    /// <summary>
    /// The empty type array selects the parameterless GetLocalizedString overload.
    /// </summary>
    [HarmonyPatch(typeof(LocalizedString), "GetLocalizedString", new Type[0])]
    internal static class ChaosCardDirectTextPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(LocalizedString __instance, ref string __result)
        {
            // Returning false skips the original method and hands back the plugin's text; any
            // string the plugin does not claim goes through the normal lookup.
            if (ChaosPlugin.Instance && ChaosPlugin.Instance.Text(__instance, out string translated)) { __result = translated; return false; }
            return true;
        }
    }
    [HarmonyPatch]
    internal static class OrdinaryTilePatch
    {
        /// <summary>
        /// Chooses the SwapSurface overload by its exact parameter types, because the name alone
        /// could match more than one method.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(LevelManager), "SwapSurface", new Type[] { typeof(LevelTileObject), typeof(Surface), typeof(bool) });
        /// <summary>
        /// Harmony binds the prefix arguments by the original parameter names, so tile and
        /// surfaceToSwapTo must keep those names. The swap itself still runs afterwards.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(LevelTileObject tile, Surface surfaceToSwapTo) => ChaosPlugin.Instance?.OrdinaryTerrain(tile, surfaceToSwapTo);
    }
    [HarmonyPatch(typeof(ObstacleManager), "SwapSurface", new Type[] { typeof(Obstacle), typeof(Surface) })]
    internal static class OrdinaryObstaclePatch
    {
        [HarmonyPrefix]
        private static void Prefix(Obstacle obstacle, Surface surfaceToSwapTo) => ChaosPlugin.Instance?.OrdinaryTerrain(obstacle, surfaceToSwapTo);
    }
}
