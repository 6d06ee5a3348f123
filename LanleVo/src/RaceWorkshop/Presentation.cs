/*
 * Builds the workshop's in-game presentation: procedural 128x128 icon textures, a thread-local
 * token that scopes kill credit around a death callback, and lobby rule rows that mirror
 * WorkshopPlugin settings. A Harmony prefix on GameRulesValuesMenu.BuildUI calls
 * WorkshopLobby.Ensure, which clones one of the game's own option rows per setting before BuildUI
 * runs. A postfix on ResetRules restores plugin defaults. Each WorkshopLobbyOption reads and steps
 * its setting through WorkshopPlugin.Instance by index, so rows and Settings.options must keep the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Menus;
using Menus.UI.Rules;
using Game.GameManagerNetworkVariables;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LanleVo.RaceWorkshop
{
    /// <summary>
    /// Rasterizes icons by testing every pixel against simple shapes; the shapes of a kind are
    /// joined with ||, so a hit on any one of them paints the pixel.
    /// </summary>
    internal static class WorkshopIcons
    {
        /// <summary>
        /// Foreground color per icon kind, indexed by kind; the table holds 17 entries, and kinds
        /// outside it use the last one.
        /// </summary>
        static readonly Color[] colors = {
            new Color(1f, .6f, .1f), new Color(1f, .4f, .05f), new Color(.8f, .25f, 1f),
            new Color(.2f, 1f, .45f), new Color(.2f, .85f, 1f), new Color(.1f, .9f, 1f),
            new Color(.5f, 1f, .4f), new Color(.5f, .8f, 1f), new Color(1f, .8f, .3f),
            new Color(1f, .55f, .1f), new Color(.2f, .85f, 1f), new Color(.85f, .4f, 1f),
            new Color(1f, .15f, .1f), new Color(.3f, .85f, .95f), new Color(1f, .35f, .1f),
            new Color(.8f, .12f, .12f), new Color(.65f, .25f, .95f)
        };
        /// <summary>
        /// Builds a new texture on every call. Kind 8, and any kind with no branch of its own,
        /// falls through to the final else shape.
        /// </summary>
        internal static Texture2D Create(int kind)
        {
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            // 16384 is 128*128. Pixel (x, y) goes to index y*128+x, and Unity's SetPixels treats
            // index 0 as the bottom-left corner.
            var pixels = new Color[16384];
            for (var y = 0; y < 128; y++)
            {
                for (var x = 0; x < 128; x++)
                {
                    bool on;
                    // Coordinates are pixels on the 128 grid. Line's last argument acts as a
                    // half-width, because a pixel is on when its distance to the segment is below
                    // it.
                    if (kind == 0) on = Circle(x, y, 60, 56, 30) || Line(x, y, 69, 85, 85, 105, 5) || Circle(x, y, 89, 107, 6);
                    else if (kind == 1) on = Line(x, y, 28, 20, 28, 107, 7) || Line(x, y, 100, 20, 100, 107, 7) || Line(x, y, 28, 107, 100, 107, 7) || (x > 36 && x < 92 && y > 28 && y < 96 && (x + y) % 15 < 4);
                    else if (kind == 2) on = Line(x, y, 30, 95, 30, 46, 10) || Line(x, y, 98, 95, 98, 46, 10) || Line(x, y, 30, 46, 48, 26, 10) || Line(x, y, 48, 26, 80, 26, 10) || Line(x, y, 80, 26, 98, 46, 10);
                    else if (kind == 3) on = Arrow(x, y, 25, 43, 100, 43) || Arrow(x, y, 100, 85, 25, 85);
                    else if (kind == 4) on = Car(x, y, 43, 78) || Car(x, y, 82, 43);
                    else if (kind == 5) on = Line(x, y, 15, 25, 58, 25, 5) || Line(x, y, 58, 25, 58, 70, 5) || Line(x, y, 58, 70, 110, 70, 5) || Car(x, y, 100, 99);
                    else if (kind == 6) on = Circle(x, y, 33, 64, 22) || Circle(x, y, 95, 64, 22) || Line(x, y, 54, 64, 74, 64, 6);
                    else if (kind == 7) on = (x > 36 && x < 94 && y > 25 && y < 65) || Line(x, y, 40, 55, 40, 93, 6) || Line(x, y, 55, 55, 55, 104, 6) || Line(x, y, 70, 55, 70, 109, 6) || Line(x, y, 85, 55, 85, 100, 6) || Line(x, y, 38, 35, 22, 55, 7);
                    else if (kind == 9) on = Line(x, y, 20, 26, 105, 26, 5) || Line(x, y, 25, 30, 84, 96, 7) || Arrow(x, y, 40, 52, 83, 95);
                    else if (kind == 10) on = (Circle(x, y, 32, 64, 24) && !Circle(x, y, 32, 64, 15)) || (Circle(x, y, 96, 64, 24) && !Circle(x, y, 96, 64, 15)) || Arrow(x, y, 45, 100, 84, 100) || Arrow(x, y, 84, 28, 45, 28);
                    else if (kind == 15) on = Line(x, y, 20, 26, 108, 26, 4) || Line(x, y, 20, 26, 20, 100, 4) || Line(x, y, 108, 26, 108, 100, 4) || Line(x, y, 20, 100, 108, 100, 4) || Line(x, y, 43, 84, 85, 84, 5) || Line(x, y, 43, 84, 52, 56, 5) || Line(x, y, 85, 84, 76, 56, 5) || Line(x, y, 52, 56, 76, 56, 5) || Circle(x, y, 48, 92, 6) || Circle(x, y, 80, 92, 6);
                    else if (kind == 14) on = Circle(x, y, 64, 64, 38) || Circle(x, y, 64, 64, 12) || Line(x, y, 64, 15, 64, 113, 5);
                    else if (kind == 13) on = Circle(x, y, 64, 64, 33) || Line(x, y, 64, 24, 64, 104, 5) || Line(x, y, 24, 64, 104, 64, 5);
                    else if (kind == 12) on = Line(x, y, 64, 20, 64, 110, 6) || Circle(x, y, 64, 88, 15) || Circle(x, y, 64, 52, 15);
                    else if (kind == 11) on = Line(x, y, 25, 25, 75, 25, 4) || Line(x, y, 25, 25, 25, 75, 4) || Line(x, y, 25, 75, 75, 75, 4) || Line(x, y, 75, 25, 75, 75, 4) || Line(x, y, 53, 53, 103, 53, 4) || Line(x, y, 53, 53, 53, 103, 4) || Line(x, y, 53, 103, 103, 103, 4) || Line(x, y, 103, 53, 103, 103, 4);
                    else on = Circle(x, y, 64, 96, 14) || Circle(x, y, 30, 40, 14) || Circle(x, y, 98, 40, 14) || Line(x, y, 59, 78, 39, 57, 4) || Line(x, y, 69, 78, 89, 57, 4) || Line(x, y, 47, 40, 81, 40, 4);
                    // Background pixels get a fixed dark color. The bounds check sends negative or
                    // too-large kinds to colors[16].
                    pixels[y * 128 + x] = on ? colors[kind >= 0 && kind < colors.Length ? kind : colors.Length - 1] : new Color(.035f, .055f, .085f);
                }
            }
            texture.SetPixels(pixels);
            // Apply uploads the pixel array; without it, SetPixels changes would not show when the
            // texture is drawn.
            texture.Apply();
            return texture;
        }
        /// <summary>
        /// The strict &lt; leaves out the rim: with r = 6, a pixel exactly 6 away stays off.
        /// </summary>
        static bool Circle(int x, int y, int cx, int cy, int r) { return (x - cx) * (x - cx) + (y - cy) * (y - cy) < r * r; }
        /// <summary>
        /// Compares squared distance with squared width to avoid a square root; z = 0 lets the 3D
        /// helper work in 2D.
        /// </summary>
        static bool Line(int x, int y, int ax, int ay, int bx, int by, int width) { return WorkshopMath.SegmentDistanceSquared(new WorkshopMath.Point(x, y, 0), new WorkshopMath.Point(ax, ay, 0), new WorkshopMath.Point(bx, by, 0)) < width * width; }
        static bool Arrow(int x, int y, int ax, int ay, int bx, int by)
        {
            // Direction depends only on x, so the barbs go 18 back along x and ±15 in y. When bx
            // equals ax, direction is -1 and the barbs sit at bx + 18.
            var direction = bx > ax ? 1 : -1;
            return Line(x, y, ax, ay, bx, by, 5) || Line(x, y, bx, by, bx - direction * 18, by - 15, 5) || Line(x, y, bx, by, bx - direction * 18, by + 15, 5);
        }
        /// <summary>
        /// A body spanning ±15 in x and ±21 in y around (cx, cy), plus two bars spanning ±21 in x
        /// at 10 to 18 above and below the center.
        /// </summary>
        static bool Car(int x, int y, int cx, int cy) { return (x > cx - 15 && x < cx + 15 && y > cy - 21 && y < cy + 21) || (x > cx - 21 && x < cx + 21 && ((y > cy - 18 && y < cy - 10) || (y > cy + 10 && y < cy + 18))); }
    }
    internal static class WorkshopKillCredit
    {
        /// <summary>
        /// ThreadStatic gives each thread its own value, which starts at 0, the same value
        /// Authorize returns when there is no world.
        /// </summary>
        [ThreadStatic] internal static int CurrentToken;

        internal static int Authorize(int attacker, string cause)
        {
            var plugin = WorkshopPlugin.Instance;
            // The implicit Unity bool treats a destroyed plugin as missing, so this returns 0
            // instead of calling World.
            return !plugin || plugin.World == null ? 0 : plugin.World.AuthorizeAttack(attacker, cause);
        }

        internal static void Run(int token, System.Action death)
        {
            // The previous token is restored in finally, so nested Run calls unwind in order and
            // an exception in death leaves no stale token behind.
            var previous = CurrentToken;
            try { CurrentToken = token; death(); }
            finally { CurrentToken = previous; }
        }
    }
    /// <summary>
    /// Lobby row bound to Settings.options[index]. It ignores the CustomGameRules it is passed and
    /// keeps its value in the plugin.
    /// </summary>
    public sealed class WorkshopLobbyOption : GameRulesOption
    {
        internal int index;
        /// <summary>
        /// Looked up on each access, so labels always reflect the current plugin settings.
        /// </summary>
        WorkshopOption Option => WorkshopPlugin.Instance.Settings.options[index];
        public override void PreviousValue(ref CustomGameRules rules) { WorkshopPlugin.Instance.Setting(index, -1); }
        public override void NextValue(ref CustomGameRules rules) { WorkshopPlugin.Instance.Setting(index, 1); }
        public override void ValidateValue(ref CustomGameRules rules) { }
        public override void ApplyValue(ref CustomGameRules rules) { }
        public override string ValueLabel(CustomGameRules rules)
        {
            // Value 0 means off; value n shows Names[n - 1], so card values are one-based.
            if (Option.key == "DraftCard") return Option.value == 0 ? "Off" : WorkshopPlugin.Names[Option.value - 1];
            // SpawnPool maps 0 and 1 to their own labels and every other value to "Both".
            if (Option.key == "SpawnPool") return Option.value == 0 ? "Hazards" : Option.value == 1 ? "Safe props" : "Both";
            // Options with max 1 show as On/Off toggles; the others show the raw number.
            return Option.max == 1 ? (Option.value == 1 ? "On" : "Off") : Option.value.ToString();
        }
        public override int CompareToDefaultValue(CustomGameRules rules) { return Option.value.CompareTo(Option.defaultValue); }
        /// <summary>
        /// The text argument is ignored; the label always comes from the option title.
        /// </summary>
        public override void UpdateNameLabel(string text) { nameLabel.text = "Workshop: " + Option.title; }
        public override void UpdateRules(CustomGameRules rules) { UpdateStyle(); }
    }

    internal static class WorkshopLobby
    {
        /// <summary>
        /// Adds one cloned row per plugin setting to the first page that has a live option, and
        /// does nothing if workshop rows already exist.
        /// </summary>
        internal static void Ensure(GameRulesValuesMenu menu)
        {
            // The menu with this exact name is skipped, so no rows are added to it.
            if (menu && menu.name == "LanleVo Mod Settings") return;
            // Includes inactive children, so rows added by an earlier call are found even while
            // hidden.
            if (GameRulesMenu.instance && GameRulesMenu.instance.GetComponentsInChildren<GameRulesOption>(true).Any(o => o is WorkshopLobbyOption)) return;
            var plugin = WorkshopPlugin.Instance;
            if (!plugin || !menu || menu.options == null) return;
            // The (bool)o cast uses Unity's object check, so a page holding only destroyed entries
            // is skipped.
            var page = menu.options.FirstOrDefault(x => x != null && x.gameRulesOptionList != null && x.gameRulesOptionList.Any(o => (bool)o));
            if (page == null || page.gameRulesOptionList.Any(x => x is WorkshopLobbyOption)) return;
            // The row to copy must come from the game, not from a LanleVo namespace, so this code
            // does not copy another add-on's rows.
            var sample = page.gameRulesOptionList.FirstOrDefault(x => x && !x.GetType().Namespace.StartsWith("LanleVo."));
            if (!sample) return;

            // Clones are made under an inactive parent, so their components do not wake up while
            // they are being converted.
            var staging = new GameObject("Workshop Rules Staging");
            staging.SetActive(false);
            var options = new List<WorkshopLobbyOption>();
            try
            {
                var parent = sample.transform.parent;
                for (int option = 0; option < plugin.Settings.options.Count; option++)
                {
                    var copy = UnityEngine.Object.Instantiate(sample.gameObject, staging.transform);
                    copy.SetActive(false);
                    copy.name = "Workshop lobby rule " + option;
                    var original = copy.GetComponent<GameRulesOption>();
                    var item = copy.AddComponent<WorkshopLobbyOption>();
                    // Copies every public instance field of the base type, so the new row keeps
                    // the clone's buttons, labels and scrollRect once the copied component is
                    // removed.
                    foreach (var field in typeof(GameRulesOption).GetFields(BindingFlags.Public | BindingFlags.Instance)) field.SetValue(item, field.GetValue(original));
                    item.optionDisplayName = null;
                    item.index = option;
                    // Fresh UnityEvents drop the listeners the clone's buttons carried over from
                    // the sample row.
                    item.customButton.onEnter = new UnityEvent();
                    item.customButton.onSubmit = new UnityEvent();
                    item.previousButton.onSubmit = new UnityEvent();
                    item.nextButton.onSubmit = new UnityEvent();
                    // DestroyImmediate leaves exactly one GameRulesOption on the object right
                    // away, before any later GetComponentsInChildren call in the same frame.
                    UnityEngine.Object.DestroyImmediate(original);
                    options.Add(item);
                }
                var sampleRect = sample.transform as RectTransform;
                // The lowest existing row is the sibling under the same parent with the smallest
                // anchoredPosition.y.
                var lastRect = page.gameRulesOptionList
                    .Where(o => o && o.transform.parent == parent)
                    .Select(o => o.transform as RectTransform)
                    .Where(r => r)
                    .OrderBy(r => r.anchoredPosition.y)
                    .FirstOrDefault();
                foreach (var option in options) option.transform.SetParent(parent, false);
                // Rows are placed by hand only when no LayoutGroup arranges them and the parent is
                // the scroll content.
                if (sampleRect && lastRect && !parent.GetComponent<LayoutGroup>() && sample.scrollRect && sample.scrollRect.content == parent)
                {
                    // Example: a sample 32 high gives a pitch of 40, so the third new row sits 120
                    // below the lowest row and the content grows by 40 per row.
                    var pitch = Mathf.Max(sampleRect.rect.height, 40f);
                    for (int option = 0; option < options.Count; option++)
                        ((RectTransform)options[option].transform).anchoredPosition = lastRect.anchoredPosition - new Vector2(0f, pitch * (option + 1));
                    sample.scrollRect.content.sizeDelta += new Vector2(0f, pitch * options.Count);
                }
                page.gameRulesOptionList = page.gameRulesOptionList.Concat(options.Cast<GameRulesOption>()).ToArray();
                // Rows are shown only after they are parented and listed on the page.
                foreach (var option in options) option.gameObject.SetActive(true);
                plugin.Note("Added " + options.Count + " Workshop settings to lobby rules.");
            }
            catch (Exception error)
            {
                // On failure, clones already made are removed; staging is destroyed in finally
                // either way.
                foreach (var option in options) if (option) UnityEngine.Object.Destroy(option.gameObject);
                plugin.Note("Workshop lobby UI failed: " + error);
            }
            finally { UnityEngine.Object.Destroy(staging); }
        }

        /// <summary>
        /// Restyles only active workshop rows, and only while the rules menu canvas is enabled.
        /// </summary>
        internal static void Refresh()
        {
            var menu = GameRulesMenu.instance;
            if (!menu || !menu.canvas || !menu.canvas.enabled) return;
            foreach (var option in menu.GetComponentsInChildren<GameRulesOption>(true))
                if (option && option.gameObject.activeInHierarchy && option is WorkshopLobbyOption) option.UpdateStyle();
        }
    }

    [HarmonyPatch(typeof(GameRulesValuesMenu), "BuildUI")]
    internal static class WorkshopRulesUiPatch
    {
        /// <summary>
        /// Orders this prefix after the one registered under the "lanlevo.tankcards" Harmony ID
        /// when both are present.
        /// </summary>
        [HarmonyPrefix, HarmonyAfter("lanlevo.tankcards")]
        static void Prefix(GameRulesValuesMenu __instance) { WorkshopLobby.Ensure(__instance); }
    }

    [HarmonyPatch(typeof(GameRulesMenu), "ResetRules")]
    internal static class WorkshopRulesResetPatch
    {
        /// <summary>
        /// After the game resets its rules, the plugin settings go back to their defaults too.
        /// </summary>
        [HarmonyPostfix] static void Postfix() { if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.Defaults(); }
    }
}
