/*
 * The Stuntman role's reward. The host grants a reward for each new stunt total a driver reports,
 * every peer applies it once, and the tracker on the owner's car gives the speed boost and the
 * dashes back.
 */
using System.Collections.Generic;
using HarmonyLib;
using Player;
using UnityEngine;

namespace LanleVo.ChaosSystems;

/// <summary>
/// Stunt serials are each player's running stunt total. Granted (host) and applied (every peer)
/// totals are counted apart, because the host applies its own reward right after granting it.
/// </summary>
internal sealed class StuntmanRules
{
    private readonly Dictionary<int, int> granted = new(), applied = new();
    internal void Clear() { granted.Clear(); applied.Clear(); }
    internal int Grant(int player, int serial) => Advance(granted, player, serial);
    /// <summary>
    /// Capped at 8 new stunts, the most a single report may carry.
    /// </summary>
    internal int Apply(int player, int serial) => Mathf.Min(8, Advance(applied, player, serial));
    /// <summary>
    /// Returns how far serial passes the last total, 0 for a repeated or older total.
    /// </summary>
    private static int Advance(Dictionary<int, int> totals, int player, int serial)
    {
        totals.TryGetValue(player, out int last);
        if (serial <= last) return 0;
        totals[player] = serial;
        return serial - last;
    }
}

/// <summary>
/// Lives on a car and changes it only on the owner. While the car is off the ground it adds up the
/// car's turning about its forward axis (barrel roll) and its right axis (front- or backflip); on
/// landing, each full turn (within 40 degrees) is one stunt, reported through ChaosPlugin.Stunt.
/// Turning about the up axis and ordinary jumps count nothing. A reward multiplies acceleration and top speed
/// by the packet's multiplier (other) for its duration in seconds (amount) and restores one dash per
/// new stunt; a stunt during the boost only refreshes its end. When the boost ends, ApplyModifiers
/// rebuilds the car's stats.
/// </summary>
internal sealed class StuntmanTracker : MonoBehaviour
{
    private SphereCarController car;
    private float until;
    private bool boosted, airborne;
    private float roll, pitch;
    private Quaternion last;
    internal static StuntmanTracker Ensure(SphereCarController car)
    {
        var tracker = car.GetComponent<StuntmanTracker>();
        if (!tracker) { tracker = car.gameObject.AddComponent<StuntmanTracker>(); tracker.car = car; }
        return tracker;
    }
    internal void Reward(ChaosPacket p, int capped)
    {
        if (!car || !car.player || !car.player.IsOwner) return;
        if (!boosted) { car.speed *= p.other; car.maxSpeed *= p.other; boosted = true; }
        until = Time.unscaledTime + p.amount;
        car.boostPhase = Mathf.Max(0, car.boostPhase - capped);
        AccessTools.Field(typeof(SphereCarController), "_canBoost").SetValue(car, car.maxBoostCount > 0 && car.boostPhase <= car.maxBoostCount);
    }
    private void Update()
    {
        if (boosted && Time.unscaledTime >= until) End();
        if (!car || !car.car || !car.player || !car.player.IsOwner) return;
        var rotation = car.car.rotation;
        if (car.OnGround)
        {
            int stunts = (int)((Mathf.Abs(roll) + 40) / 360) + (int)((Mathf.Abs(pitch) + 40) / 360);
            if (airborne && stunts > 0 && ChaosPlugin.Instance) ChaosPlugin.Instance.Stunt(car.player, Mathf.Min(8, stunts));
            airborne = false; roll = pitch = 0;
        }
        else if (!airborne) airborne = true;
        else
        {
            // The turn since the last frame, in the car's own axes, as a signed angle.
            (Quaternion.Inverse(last) * rotation).ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180) angle -= 360;
            roll += angle * axis.z; pitch += angle * axis.x;
        }
        last = rotation;
    }
    private void OnDestroy() => End();
    private void End()
    {
        if (!boosted) return;
        boosted = false;
        var rebuild = AccessTools.Method(typeof(SphereCarController), "ApplyModifiers");
        if (car && rebuild != null) rebuild.Invoke(car, null);
    }
}
