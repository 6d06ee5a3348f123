/*
 * Extends the game's lobby rules menu, builds the on-track mailbox target, and keeps a report of
 * completed rounds that can be cut into chunks and rebuilt. A Harmony prefix on the rules menu's
 * BuildUI calls WorkshopLobby.Ensure, which clones one built-in rule row per Workshop setting and
 * appends the clones to the menu's option list before the UI is built. A postfix on ResetRules
 * restores the Workshop defaults. WorkshopMailbox assembles cube parts in Awake, moves their
 * collision solids to follow its transform every LateUpdate, and lights up after Delivered.
 * WorkshopMatchHistory renders the rounds into one text, which WorkshopHistoryTransfer splits into
 * chunks and reassembles by revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Menus;
using Menus.UI.Rules;
using UnityEngine;
using UnityEngine.UI;

namespace LanleVo.RaceWorkshop;

/// Adds Workshop's settings to the built-in lobby rules menu as cloned rows.
internal static class WorkshopLobby
{
    /// <summary>
    /// Returns early for the mod's own settings menu, or when any Workshop row already exists under
    /// the rules menu, so repeated BuildUI calls add the rows only once. The template comes from
    /// the first option group with at least one live rule. It must be a rule whose type lies
    /// outside the LanleVo namespaces, so another LanleVo row is never cloned.
    /// </summary>
    internal static void Ensure(GameRulesValuesMenu menu)
    {
        if (menu && menu.name == "LanleVo Mod Settings") return;
        if (GameRulesMenu.instance &&
            Enumerable.Any(GameRulesMenu.instance.GetComponentsInChildren<GameRulesOption>(true), o => o is WorkshopLobbyOption))
            return;
        var p = WorkshopPlugin.Instance;
        if (!p || !menu || menu.options == null) return;
        var source = menu.options.FirstOrDefault(x => x != null && x.gameRulesOptionList != null && x.gameRulesOptionList.Any(o => o));
        if (source == null || source.gameRulesOptionList.Any(x => x is WorkshopLobbyOption)) return;
        var vanillaRule = source.gameRulesOptionList.FirstOrDefault(x => x && !x.GetType().Namespace.StartsWith("LanleVo."));
        if (!vanillaRule) return;
        // The clones are made under an inactive parent and are set inactive themselves, so they
        // stay inactive while their components are swapped and rewired. The finally block destroys
        // this parent after the clones have been moved into the real list.
        var staging = new GameObject("Workshop Rules Staging");
        staging.SetActive(false);
        var added = new System.Collections.Generic.List<WorkshopLobbyOption>();
        try
        {
            var list = vanillaRule.transform.parent;
            // One row is made per entry in the Settings options list, and the row's index ties it
            // to setting i.
            for (var i = 0; i < p.Settings.options.Count; i++)
            {
                var c = UnityEngine.Object.Instantiate(vanillaRule.gameObject, staging.transform);
                c.SetActive(false);
                c.name = "Workshop lobby rule " + i;
                var old = c.GetComponent<GameRulesOption>();
                // The new component is added before the template component is destroyed, so the
                // old field values can still be read when they are copied.
                var o = c.AddComponent<WorkshopLobbyOption>();
                // Copy the cloned rule's public Unity wiring, then
                // customize only its label/click behavior below.
                foreach (var field in typeof(GameRulesOption).GetFields(
                         System.Reflection.BindingFlags.Instance |
                         System.Reflection.BindingFlags.Public))
                    field.SetValue(o, field.GetValue(old));
                // Clearing the copied display name stops the template rule's name from carrying
                // over to the Workshop row.
                o.optionDisplayName = null;
                o.index = i;
                // Clear the template's button events.
                o.customButton.onEnter = new UnityEngine.Events.UnityEvent();
                o.customButton.onSubmit = new UnityEngine.Events.UnityEvent();
                o.previousButton.onSubmit = new UnityEngine.Events.UnityEvent();
                o.nextButton.onSubmit = new UnityEngine.Events.UnityEvent();
                // DestroyImmediate removes the old component at once rather than at the end of the
                // frame. This leaves one GameRulesOption on the row before any later component
                // scan.
                UnityEngine.Object.DestroyImmediate(old);
                added.Add(o);
            }
            // Append the cloned rows below the lowest existing row when the
            // list is laid out by hand, and grow the scroll content to fit.
            var first = vanillaRule.transform as RectTransform;
            // The anchor is the row with the smallest anchoredPosition.y. Because y grows upward,
            // that is the lowest row.
            var anchor = source.gameRulesOptionList.Where(o => o && o.transform.parent == list).Select(o => o.transform as RectTransform)
                .Where(r => r).OrderBy(r => r.anchoredPosition.y).FirstOrDefault();
            // Passing false for worldPositionStays keeps the cloned local layout values instead of
            // converting them from the staging parent's position.
            foreach (var o in added) o.transform.SetParent(list, false);
            if (first && anchor && !list.GetComponent<LayoutGroup>() && vanillaRule.scrollRect &&
                vanillaRule.scrollRect.content == list)
            {
                // The row height is at least 40. Example: rows at y 0, -40 and -80 with height 40
                // make -80 the anchor. The first clone then goes to -120 and the second to -160,
                // and the content grows by 80.
                var height = Mathf.Max(first.rect.height, 40f);
                for (var i = 0; i < added.Count; i++)
                    ((RectTransform)added[i].transform).anchoredPosition =
                        anchor.anchoredPosition - new Vector2(0, height * (i + 1f));
                vanillaRule.scrollRect.content.sizeDelta += new Vector2(0, height * added.Count);
            }
            // The option array is replaced with a longer copy. This appended entry is what the Any
            // check on WorkshopLobbyOption finds on later calls.
            source.gameRulesOptionList = source.gameRulesOptionList.Concat(added.Cast<GameRulesOption>()).ToArray();
            // Rows are shown only after they have been placed and registered in the option list.
            foreach (var o in added) o.gameObject.SetActive(true);
            p.Note("Added " + added.Count + " Workshop settings to lobby rules.");
        }
        catch (Exception e)
        {
            // On failure the clones made so far are destroyed, so a half-built set of rows is not
            // left in the scene.
            foreach (var o in added) if (o) UnityEngine.Object.Destroy(o.gameObject);
            p.Note("Workshop lobby UI failed: " + e);
        }
        finally { UnityEngine.Object.Destroy(staging); }
    }

    /// <summary>
    /// Restyles only active Workshop rows, and only while the rules menu canvas is enabled. This
    /// lets a setting change show up without rebuilding the menu.
    /// </summary>
    internal static void Refresh()
    {
        var m = GameRulesMenu.instance;
        if (!m || !m.canvas || !m.canvas.enabled) return;
        foreach (var option in m.GetComponentsInChildren<GameRulesOption>(true))
            if (option && option.gameObject.activeInHierarchy && option is WorkshopLobbyOption)
                option.UpdateStyle();
    }
}

[HarmonyPatch(typeof(GameRulesValuesMenu), "BuildUI")]
static class WorkshopRulesUiPatch
{
    /// <summary>
    /// Ordered after the Harmony patch with that ID, so any rows it adds exist first. Ensure still
    /// skips rows from the LanleVo namespaces when it picks its template.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyAfter("lanlevo.tankcards")]
    static void Prefix(GameRulesValuesMenu __instance) => WorkshopLobby.Ensure(__instance);
}

[HarmonyPatch(typeof(GameRulesMenu), "ResetRules")]
static class WorkshopRulesResetPatch
{
    /// <summary>
    /// After the menu resets its built-in rules, the Workshop settings are reset too, but only when
    /// the plugin instance exists.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix() { if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.Defaults(); }
}
/// On-track delivery mailbox: a curved roof, solid rotated colliders, and
/// a ring of lights that flash when a delivery is recorded.
public sealed class WorkshopMailbox : MonoBehaviour
{
    private static readonly Color Red = new Color(.77f, .12f, .10f);
    private static readonly Color Dark = new Color(.24f, .26f, .29f);
    private static readonly Color Green = new Color(.12f, 1f, .32f);
    /// <summary>
    /// A collision solid with its pose relative to the mailbox, which LateUpdate turns into a world
    /// pose each frame.
    /// </summary>
    private sealed class Piece
    {
        internal WorkshopSolid solid;
        internal Vector3 pos;
        internal Quaternion rot;
    }

    private readonly List<Piece> pieces = new List<Piece>();
    /// <summary>
    /// Renderers of the delivery lights, which LateUpdate recolours each frame.
    /// </summary>
    private readonly List<Renderer> glow = new List<Renderer>();
    private Transform flag;
    /// <summary>
    /// Deadlines in unscaled time. The lights stay bright and the flag stays raised while the
    /// current time is below them.
    /// </summary>
    private float flashUntil, flagRaisedUntil;

    /// <summary>
    /// Adds a visual cube as a child of the mailbox. When solid is set, it also creates a separate
    /// collision solid of the same size that is not made a child here; its stored pose is applied
    /// in LateUpdate.
    /// </summary>
    private GameObject Part(string name, Vector3 pos, Vector3 size, Color color, Quaternion? rotation = null,
        bool solid = true, bool support = false)
    {
        var part = WorkshopVisual.Shape(PrimitiveType.Cube, name, color, size);
        part.transform.SetParent(transform, false);
        part.transform.localPosition = pos;
        part.transform.localRotation = rotation ?? Quaternion.identity;
        if (solid)
            pieces.Add(new Piece
            {
                solid = WorkshopSolid.Create("Mailbox collision: " + name, size),
                pos = pos,
                rot = rotation ?? Quaternion.identity
            });
        return part;
    }

    private void Awake()
    {
        Part("Mailbox raised floor", new Vector3(0, 0.76f, 0), new Vector3(4.9f, 0.22f, 8.1f), Dark);
        Part("Mailbox central square post", new Vector3(0, 0.325f, 0), new Vector3(.85f, .65f, .85f), Red);
        Part("Mailbox post mounting collar", new Vector3(0, .61f, 0), new Vector3(1.18f, .10f, 1.18f), Dark, null, false);
        Part("Mailbox left wall", new Vector3(-2.58f, 1.75f, 0), new Vector3(.26f, 2.9f, 8.1f), Red);
        Part("Mailbox right wall", new Vector3(2.58f, 1.75f, 0), new Vector3(.26f, 2.9f, 8.1f), Red);
        // Seventeen slats follow a half ellipse for a from 0 to π. The variable y is used as the x
        // position, running from 2.46 to -2.46, and z is the height, 3.14 + 1.05·sin a, which
        // peaks at 4.19. Each slat is turned to the curve's tangent: at a = 0 the angle is 90°
        // (upright beside the right wall), and at a = π/2 it is 180° (flat on top).
        for (var i = 0; i < 17; i++)
        {
            var a = Mathf.PI * i / 16f;
            var y = 2.46f * Mathf.Cos(a);
            var z = 3.14f + 1.05f * Mathf.Sin(a);
            var angle = Mathf.Atan2(1.05f * Mathf.Cos(a), -2.46f * Mathf.Sin(a)) * Mathf.Rad2Deg;
            Part("Curved mailbox roof " + i, new Vector3(y, z, 0), new Vector3(.75f, .24f, 8.1f), Red,
                Quaternion.Euler(0, 0, angle));
        }
        // The folded-down door ramp is solid, so it remains drivable.
        Part("Folded mailbox door ramp", new Vector3(0, .39f, -5.65f), new Vector3(4.85f, .16f, 3.30f), Red,
            Quaternion.Euler(-14f, 0, 0));
        Part("Door hinge", new Vector3(0, .82f, -4.08f), new Vector3(4.9f, .14f, .2f), Dark);
        Part("Rear edge trim", new Vector3(0, .86f, 4f), new Vector3(4.9f, .1f, .15f), Dark);
        // Places 24 lights every 15° on a ring of radius 1.65. They sit at 0.92, just above the
        // floor top at 0.76 + 0.11 = 0.87, and each is turned by its own angle so its wide side
        // runs along the ring. They have no collision.
        for (var i = 0; i < 24; i++)
        {
            var a = i * Mathf.PI * 2 / 24f;
            var led = Part("Delivery light " + i,
                new Vector3(Mathf.Sin(a) * 1.65f, .92f, Mathf.Cos(a) * 1.65f),
                new Vector3(.32f, .045f, .22f), new Color(.10f, .42f, .17f),
                Quaternion.Euler(0, a * Mathf.Rad2Deg, 0), false);
            glow.Add(led.GetComponent<Renderer>());
        }
        Part("Flag bracket", new Vector3(2.8f, 2.65f, 1.9f), new Vector3(.16f, .95f, .18f), Dark, null, false);
        // The flag hangs from a pivot that turns about its local z axis: 75° is the lowered pose
        // and 0° the raised one, the same values LateUpdate uses.
        flag = new GameObject("Green delivery flag").transform;
        flag.SetParent(transform, false);
        flag.localPosition = new Vector3(2.83f, 2.9f, 1.9f);
        var cloth = WorkshopVisual.Shape(PrimitiveType.Cube, "Flag", Green, new Vector3(.12f, .68f, .9f));
        cloth.transform.SetParent(flag, false);
        cloth.transform.localPosition = new Vector3(0, .28f, .42f);
        flag.localRotation = Quaternion.Euler(0, 0, 75);
    }

    /// <summary>
    /// Checks a world point in mailbox-local space, so the test follows the mailbox's position and
    /// rotation. Example: a point at local x 2, z 1, height 1 is inside, while one at z 1.6 is
    /// outside.
    /// </summary>
    internal bool Contains(Vector3 position)
    {
        var p = transform.InverseTransformPoint(position);
        return Mathf.Abs(p.x) < 2.2f && Mathf.Abs(p.z) < 1.55f && p.y > -.2f && p.y < 4.8f;
    }

    /// <summary>
    /// Unscaled time keeps the 1.4 s flash and 2.5 s raised flag on the clock even when the game's
    /// time scale changes. Calling it again restarts both from the current time.
    /// </summary>
    internal void Delivered()
    {
        flashUntil = Time.unscaledTime + 1.4f;
        flagRaisedUntil = Time.unscaledTime + 2.5f;
    }

    /// <summary>
    /// armed is false when there is no parent WorkshopObject or before that object reports Placed.
    /// The solids are still moved every frame.
    /// </summary>
    private void LateUpdate()
    {
        var root = GetComponentInParent<WorkshopObject>();
        var armed = root && root.Placed;
        foreach (var piece in pieces)
            if (piece.solid != null)
                piece.solid.Sync(transform.TransformPoint(piece.pos), transform.rotation * piece.rot, armed);
        var on = Time.unscaledTime < flashUntil;
        foreach (var r in glow)
            if (r)
            {
                var c = on ? new Color(.18f, 1f, .28f) : new Color(.10f, .42f, .17f);
                // The shared material is edited, not a per-renderer copy, so every renderer using
                // it changes together. Both _BaseColor and _Color are set when the shader has
                // them.
                var m = r.sharedMaterial;
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            }
        if (flag) flag.localRotation = Quaternion.Euler(0,
            0, Time.unscaledTime < flagRaisedUntil ? 0 : 75f);
    }

    private void OnDestroy()
    {
        // Each solid is disposed here because it came from WorkshopSolid.Create and is not one of
        // the cubes parented to the mailbox.
        foreach (var p in pieces)
            if (p.solid != null) p.solid.Dispose();
        pieces.Clear();
    }
}
/// History of completed rounds, keyed by round epoch so each round is
/// recorded only once.
public sealed class WorkshopMatchHistory
{
    private sealed class Round
    {
        internal int epoch, number;
        internal string text;
    }
    private readonly List<Round> rounds = new List<Round>();
    /// <summary>
    /// Goes up by one on each successful Add and returns to 0 on Clear, so callers can tell that
    /// the rendered text has changed.
    /// </summary>
    public int Revision { get; private set; }
    public bool Contains(int epoch)
    {
        return rounds.Any(r => r.epoch == epoch);
    }
    /// <summary>
    /// A repeated epoch returns false and changes nothing. Null text is stored as an empty string.
    /// </summary>
    public bool Add(int epoch, int number, string text)
    {
        if (rounds.Any(r => r.epoch == epoch)) return false;
        rounds.Add(new Round { epoch = epoch, number = number, text = text ?? "" });
        ++Revision;
        return true;
    }
    /// <summary>
    /// Rounds are ordered by epoch, newest first, not by the order they were added. Example: epochs
    /// added as 3, 1, 2 render as 3, 2, 1. The totals text follows after a blank line.
    /// </summary>
    public string Render(string totals)
    {
        if (rounds.Count == 0) return "No completed rounds yet.";
        return "COMPLETED ROUNDS: " + rounds.Count + "\n" +
            "Newest round first. Times are completed start-to-finish runs.\n\n" +
            string.Join("\n\n", rounds.OrderByDescending(r => r.epoch).Select(r => r.text)) +
            "\n\n" + totals;
    }
    public void Clear()
    {
        rounds.Clear();
        Revision = 0;
    }
}

/// Splits a large host report into bounded chunks and reassembles them
/// on the receiving side.
public sealed class WorkshopHistoryTransfer
{
    /// <summary>
    /// Also the largest chunk Accept will take.
    /// </summary>
    public const int ChunkSize = 2400;
    /// <summary>
    /// parts holds the chunks of the version being assembled. revision is that version, and
    /// received counts the filled slots.
    /// </summary>
    private string[] parts;
    private int revision, received;
    /// <summary>
    /// Example: 5000 characters split into 2400, 2400 and 200. If a cut would separate a surrogate
    /// pair, that chunk becomes 2399 and the next one starts with the high surrogate. An empty or
    /// null report still yields one empty chunk, so the count is at least 1, as Accept requires.
    /// </summary>
    public static string[] Split(string report)
    {
        var chunks = new List<string>();
        report = report ?? "";
        for (var i = 0; i < report.Length;)
        {
            var n = Math.Min(ChunkSize, report.Length - i);
            // Never split a .NET surrogate pair across two chunks.
            if (i + n < report.Length && char.IsHighSurrogate(report[i + n - 1]) &&
                char.IsLowSurrogate(report[i + n]))
                --n;
            chunks.Add(report.Substring(i, n));
            i += n;
        }
        if (chunks.Count == 0) chunks.Add("");
        return chunks.ToArray();
    }
    public int AppliedRevision { get; private set; }
    /// <summary>
    /// Chunks may arrive in any order, and each version is applied at most once. Rejected: versions
    /// already applied or older than the one being built, counts outside 1 to 4096, indexes out of
    /// range, and null or oversized text.
    /// </summary>
    public bool Accept(int version, int index, int count, string text, out string report)
    {
        report = null;
        if (version <= AppliedRevision || version < revision ||
            count < 1 || count > 4096 || index < 0 || index >= count ||
            text == null || text.Length > ChunkSize)
            return false;
        // A newer envelope supersedes an interrupted older
        // one.  The previously applied report remains visible.
        if (version > revision)
        {
            revision = version;
            parts = new string[count];
            received = 0;
        }
        // A chunk whose count differs from the one this version started with, or that repeats an
        // index, is dropped. Late copies of a completed version are already refused by the
        // AppliedRevision check.
        if (parts == null || parts.Length != count || parts[index] != null)
            return false;
        parts[index] = text;
        // Example: with count 3, the third distinct chunk completes the report, and the pieces are
        // joined by index rather than by arrival order.
        if (++received != parts.Length) return false;
        report = string.Concat(parts);
        AppliedRevision = version;
        parts = null;
        return true;
    }
    public void Clear()
    {
        parts = null;
        revision = received = AppliedRevision = 0;
    }
}
