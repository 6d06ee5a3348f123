/*
 * Host-side code times how long each player holds a drift and pays out highlight points, while the
 * owner's screen shows a matching progress bar. A drift counts when horizontal speed is above a
 * minimum, the car's heading is 20 to 72 degrees off its direction of travel, and vertical speed
 * stays small. Each time the drift time reaches the configured seconds, the host adds one point to
 * the workshop stats, up to a cap, and emits a bonus packet and a reward packet. The HUD runs the
 * same test on the car's own rigidbody, and Reward lets other code push in the host's earned
 * count. Both sides keep per-player state keyed by player index and clear it when the rules epoch
 * changes, so progress never carries over between rounds.
 */
using System.Collections.Generic;
using CyvoLio.Expanded;
using UnityEngine;

namespace LanleVo.ChaosSystems;

internal sealed class ChaosTofuDrift
{
    private readonly ChaosPlugin plugin;
    /// <summary>
    /// Per-player drift state keyed by frame id. An entry is created the first time a player ticks
    /// and is cleared whenever the rules epoch changes.
    /// </summary>
    private readonly Dictionary<int, State> drivers = new();
    private int epoch = -1;
    internal ChaosTofuDrift(ChaosPlugin p) { plugin = p; }

    /// <summary>
    /// Runs for one player's car frame at a time, and only on the host while a round is active and
    /// racing. Returning early skips the reward but still leaves the state object in place.
    /// </summary>
    internal void Tick(CarFrame frame)
    {
        if (!plugin.IsHost || !plugin.Rules.RoundActive || !plugin.Racing) return;
        if (epoch != plugin.Rules.Epoch) { epoch = plugin.Rules.Epoch; drivers.Clear(); }
        var wp = RaceWorkshop.WorkshopPlugin.Instance;
        if (!wp || !wp.Host || !wp.Rules.active) return;
        var driver = ChaosPlugin.Find(frame.id);
        if (!driver || !driver.controller || driver.isDead.Value || driver.finishedRace.Value) return;
        var enabled = plugin.Rules.TofuEnabled ||
            plugin.Rules.HasRole(frame.id, Role.Stuntman);
        if (!drivers.TryGetValue(frame.id, out var state)) drivers[frame.id] = state = new State();
        // dt is the time since this player's previous tick, clamped to 0 to 0.15s. For example,
        // ticks at 10.00 and 10.05 give 0.05, and a 2s gap counts as only 0.15. The first tick
        // adds 0 because last starts at 0.
        float now = Time.unscaledTime, dt = state.last > 0 ? Mathf.Clamp(now - state.last, 0, 0.15f) : 0;
        // last is updated before the enabled check, so time spent disabled never arrives later as
        // one large step.
        state.last = now;
        // Being disabled or suppressed drops the partial progress but keeps earned.
        if (!enabled || ModifierImmunity.IsSuppressed(frame.id)) { state.accumulated = 0; return; }
        // Both vectors are flattened onto the horizontal plane, so slopes and vertical motion do
        // not change the drift angle.
        var velocity = frame.velocity; velocity.y = 0;
        var forward = frame.rotation * Vector3.forward; forward.y = 0;
        float min = plugin.Settings["TofuMinSpeed"];
        // Squared values are compared to avoid a square root. Like the angle and cap returns
        // below, this return leaves accumulated untouched, so a short break keeps the progress
        // already made.
        if (velocity.sqrMagnitude < min * min || forward.sqrMagnitude < .01f) return;
        float angle = Vector3.Angle(forward, velocity);
        // Only angles from 20 to 72 degrees inclusive count. Vertical speed above 3.5 in either
        // direction also rejects the frame.
        if (angle < 20 || angle > 72 || Mathf.Abs(frame.velocity.y) > 3.5f) return;
        // The cap is checked before time is added, so a capped player stops accumulating entirely.
        if (state.earned >= plugin.Settings["TofuCap"]) return;
        state.accumulated += dt;
        int threshold = plugin.Settings["TofuSeconds"];
        if (state.accumulated < threshold) return;
        // The overshoot is subtracted rather than reset: with a threshold of 3 and 3.1
        // accumulated, 0.1 carries toward the next point. A threshold of 0 would award a point on
        // every qualifying tick until the cap.
        state.accumulated -= threshold;
        state.earned++;
        var stats = wp.Rules.Stats(frame.id);
        stats.highlightPoints++;
        // The bonus packet reads pending bonus, cargo points and stunt points from the same stats
        // just incremented.
        wp.Emit(new RaceWorkshop.WorkshopPacket
        {
            kind = "bonus", player = frame.id, number = wp.Rules.PendingBonus(frame.id),
            card = stats.cargoPoints, other = stats.stuntPoints, text = ""
        });
        // Carries the cumulative earned count, not a delta.
        plugin.Emit(new ChaosPacket { kind = "tofureward", player = frame.id, other = state.earned });
        plugin.Note("Tofu Driver: player=" + frame.id + " earned=" + state.earned);
    }

    private sealed class State { internal float accumulated, last; internal int earned; }
}

/// <summary>Owner-local progress for sustained controlled Tofu Driver drift. The
/// host grants the confirmed highlight; this view reflects the car's own velocity
/// and race lifecycle.</summary>
internal sealed class ChaosTofuHud : MonoBehaviour
{
    /// <summary>
    /// Single live HUD used by the static Reward. It is set in Awake and cleared in OnDestroy only
    /// while it still points at this component.
    /// </summary>
    private static ChaosTofuHud instance;
    private readonly Dictionary<int, LocalDrift> locals = new();
    private int epoch = -1;

    private void Awake() { instance = this; }

    /// <summary>
    /// Ignores players this client does not own. Max keeps the count from going backwards if an
    /// older, lower value arrives late. elapsed is reset so the bar starts over after each reward.
    /// </summary>
    internal static void Reward(int id, int earned)
    {
        if (!instance) return;
        var player = ChaosPlugin.Find(id);
        if (!player || !player.IsOwner) return;
        if (!instance.locals.TryGetValue(id, out var local)) instance.locals[id] = local = new LocalDrift { id = id };
        local.earned = Mathf.Max(local.earned, earned);
        local.elapsed = 0;
        local.rewardUntil = Time.unscaledTime + 1.6f;
    }

    private void Update()
    {
        var chaos = ChaosPlugin.Instance;
        // Outside an active racing round all local state is wiped and epoch returns to -1, so the
        // next round starts empty.
        if (!chaos || !chaos.Rules.RoundActive || !chaos.Racing) { locals.Clear(); epoch = -1; return; }
        if (epoch != chaos.Rules.Epoch) { epoch = chaos.Rules.Epoch; locals.Clear(); }
        if (!Game.GameManager.instance) return;
        // threshold is at least 1 so that the elapsed limit and the fill division stay positive.
        int threshold = Mathf.Max(1, chaos.Settings["TofuSeconds"]), cap = chaos.Settings["TofuCap"];
        float minimumSpeed = chaos.Settings["TofuMinSpeed"];
        foreach (var player in Game.GameManager.Players)
        {
            if (!player || !player.IsOwner || !player.controller) continue;
            int id = player.playerIndex.Value;
            bool enabled = chaos.Rules.TofuEnabled ||
                chaos.Rules.HasRole(id, Role.Stuntman);
            // Removing the entry, rather than resetting it, means a re-enabled player starts again
            // from earned 0 until the next Reward.
            if (!enabled || ModifierImmunity.IsSuppressed(id)) { locals.Remove(id); continue; }
            if (!locals.TryGetValue(id, out var local)) locals[id] = local = new LocalDrift { id = id };
            // Once at the cap the bar stops advancing; OnGUI then draws it full.
            if (local.earned >= cap) { local.drifting = false; local.elapsed = 0; continue; }
            if (player.isDead.Value || player.finishedRace.Value) { local.drifting = false; continue; }
            var controller = player.controller;
            var body = controller.sphereRigidbody;
            if (!body) { local.drifting = false; continue; }
            // Velocity comes from the sphere rigidbody and heading from the car transform.
            // Vertical speed is read before the vector is flattened.
            var velocity = body.velocity;
            var forward = controller.car.rotation * Vector3.forward;
            forward.y = 0;
            float vertical = Mathf.Abs(velocity.y);
            velocity.y = 0;
            // A degenerate heading gives angle 0, which fails the 20-degree test.
            float angle = forward.sqrMagnitude > .01f ? Vector3.Angle(forward, velocity) : 0;
            local.drifting = velocity.sqrMagnitude >= minimumSpeed * minimumSpeed &&
                forward.sqrMagnitude > .01f && angle >= 20 && angle <= 72 && vertical <= 3.5f;
            // elapsed only rises while drifting and stops at threshold, and it does not decay when
            // the drift ends. At 60 fps with a threshold of 3, about 180 drifting frames fill it.
            if (local.drifting) local.elapsed = Mathf.Min(threshold, local.elapsed + Mathf.Clamp(Time.unscaledDeltaTime, 0, .15f));
        }
    }

    /// <summary>
    /// Projects the car into its own player's camera and places a 52px-tall box below it in GUI
    /// coordinates. Returns false if the player is not drawable or the car is behind the camera.
    /// </summary>
    private static bool TryGetHudRect(int playerId, out Rect hud)
    {
        hud = default;
        var player = ChaosPlugin.Find(playerId);
        if (!player || !player.IsOwner || !player.controller || player.isDead.Value ||
            player.finishedRace.Value) return false;
        // Find the exact camera viewport for this player (works in local splitscreen).
        Camera camera = null;
        if (CameraUtils.CameraManager.instance)
            camera = CameraUtils.CameraManager.GetCamerasFromIndex(player.LocalIndex).Item1;
        if (!camera) camera = Camera.main;
        if (!camera) return false;
        var screen = camera.WorldToScreenPoint(player.controller.car.position);
        if (screen.z <= 0) return false;
        var view = camera.pixelRect;
        // Width is the viewport width minus 20, kept between 160 and 240. A 200px viewport gives
        // 180, a 1000px viewport gives 240, and a 100px viewport gives 160.
        float width = Mathf.Min(240, Mathf.Max(160, view.width - 20));
        // Screen y runs bottom-up and GUI y runs top-down, so y is flipped and then pushed 165px
        // lower on screen.
        float x = screen.x - width * .5f, y = Screen.height - screen.y + 165;
        // Clamp to the viewport. IMGUI's GUI.Box is top-left anchored;
        // the camera rect is bottom-left in Unity's screen space.
        float minimumX = view.x + 8f, maximumX = view.x + view.width - width - 8f;
        float minimumY = Screen.height - (view.y + view.height) + 8f;
        float maximumY = Screen.height - view.y - 52f - 8f;
        // Mathf.Max stops the upper bound falling below the lower one when the viewport is smaller
        // than the box; the box then sits at the minimum edge.
        hud = new Rect(Mathf.Clamp(x, minimumX, Mathf.Max(minimumX, maximumX)),
            Mathf.Clamp(y, minimumY, Mathf.Max(minimumY, maximumY)), width, 52);
        return true;
    }

    private void OnGUI()
    {
        var chaos = ChaosPlugin.Instance;
        // Styles are rebuilt on every OnGUI call, and nothing is drawn while no local entries
        // exist.
        if (!chaos || !chaos.Rules.RoundActive || !chaos.Racing || locals.Count == 0) return;
        var label = new GUIStyle { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        label.normal.textColor = new Color(.98f, .92f, .68f);
        var white = new GUIStyle();
        white.normal.background = Texture2D.whiteTexture;
        foreach (var local in locals.Values)
        {
            if (!TryGetHudRect(local.id, out var hud)) continue;
            float x = hud.x, y = hud.y, w = hud.width, h = hud.height;
            GUI.Box(new Rect(x, y, w, h), "");
            GUI.Box(new Rect(x + 8, y + 4, w - 16, 24), new GUIContent("Drift to earn points"), label);
            float seconds = Mathf.Max(1, chaos.Settings["TofuSeconds"]);
            int cap = chaos.Settings["TofuCap"];
            // Fill is elapsed divided by seconds: with 3 seconds and 1.5 elapsed, the bar is half
            // full. It is forced to full once earned reaches the cap.
            float fill = local.earned >= cap ? 1 : Mathf.Clamp01(local.elapsed / seconds);
            Color outer = GUI.color;
            GUI.color = new Color(.13f, .13f, .13f, .95f);
            GUI.Box(new Rect(x + 12, y + 34, w - 24, 10), new GUIContent(""), white);
            GUI.color = new Color(.96f, .65f, .15f, 1);
            GUI.Box(new Rect(x + 12, y + 34, (w - 24) * fill, 10), new GUIContent(""), white);
            // Restores the colour saved before the bar, so later IMGUI drawing is not tinted.
            GUI.color = outer;
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private sealed class LocalDrift
    {
        internal int id, earned;
        internal float elapsed, rewardUntil;
        internal bool drifting;
    }
}
