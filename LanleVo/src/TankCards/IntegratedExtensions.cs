/*
 * Runs a laser mounted on a car and keeps the per-round rules for a four-weapon suite.
 * MountedLaser takes over an existing obstacle: it stops the obstacle's own motion, and in each
 * late update it places the obstacle above its owner's car and aims the rays forward. The rays are
 * switched on only during a burst set by BurstUntil. WeaponSuiteRules holds the laser and
 * black-hole settings plus per-player weapon grants stored as bitmasks: Queue fills a pending set,
 * Begin promotes it to the active set, and Ready and Commit enforce per-weapon cooldowns and ammo
 * limits. Snapshot and Apply convert this state to a SuiteState of parallel arrays and back,
 * storing cooldown timers as seconds remaining relative to the caller's now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Menus.UI.Rules;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LanleVo.TankCards
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with lower order values, so
    /// the pose it writes wins within a frame.
    /// </summary>
    [DefaultExecutionOrder(29000)]
    public sealed class MountedLaser : MonoBehaviour
    {
        /// <summary>
        /// Native radius of each ray, captured in Init, so that width scaling always starts from
        /// the original value rather than compounding.
        /// </summary>
        private readonly Dictionary<Obstacles.Ray, float> widths = new Dictionary<Obstacles.Ray, float>();
        /// <summary>
        /// Player indices already hit in the current burst; BurstUntil empties it.
        /// </summary>
        private readonly HashSet<int> hitPlayers = new HashSet<int>();
        private Obstacles.Obstacle obstacle;
        private Obstacles.Ray[] rays;
        private Quaternion correction;
        private float until;

        /// <summary>
        /// Uses unscaled time, so slow motion or a zero time scale does not stretch a burst.
        /// </summary>
        internal bool Firing => TankPlugin.Instance && TankPlugin.Instance.ActiveRound && Time.unscaledTime < until;
        internal int Shooter => !obstacle ? -1 : obstacle.playerInfosIndex.Value;

        /// <summary>
        /// The shooter's own client claims hits only for the player it owns. HashSet.Add returns
        /// false on a repeat, so each player counts as hit at most once per burst.
        /// </summary>
        internal bool ClaimHit(Player.PlayerData player) => Firing && player && player.IsOwner &&
            TankPlugin.Instance.Suite.Rules.LaserCanDamage(Shooter, player.playerIndex.Value) && hitPlayers.Add(player.playerIndex.Value);

        /// <summary>
        /// For example, a native radius of 0.4 at 150% gives 0.6. Rays that Init did not record are
        /// left as they are.
        /// </summary>
        internal void SetWidth(Obstacles.Ray ray)
        {
            if (widths.TryGetValue(ray, out float width) && TankPlugin.Instance)
                ray.rayRadius = width * TankPlugin.Instance.Suite.Rules.LaserWidthPercent / 100f;
        }

        /// <summary>
        /// Must run before LateUpdate does anything, because obstacle and rays stay null until this
        /// call.
        /// </summary>
        internal void Init(Obstacles.Obstacle obj)
        {
            obstacle = obj;
            rays = obj.GetComponentsInChildren<Obstacles.Ray>(true);
            // Turns off the obstacle's own easing and makes its body kinematic, so neither fights
            // the pose that LateUpdate writes every frame.
            if (obj.positionEase) obj.positionEase.enabled = false;
            if (obj.rotationEase) obj.rotationEase.enabled = false;
            if (rays.Length == 0 && TankPlugin.Instance)
                TankPlugin.Instance.Note("Roof Laser has no native ray components; please send the log");

            Rigidbody body = obj.GetComponent<Rigidbody>();
            if (body) body.isKinematic = true;

            // The inverse of the first ray's aim direction in obstacle space. When LateUpdate
            // multiplies this into the car's facing, the model turns so that its built-in ray
            // direction points along the car's forward.
            if (rays.Length > 0)
                correction = Quaternion.Inverse(Quaternion.LookRotation(
                    obj.transform.InverseTransformDirection(rays[0].aimTransform.forward), Vector3.up));
            else
                correction = Quaternion.identity;

            // Rays start switched off and remember their native radius for SetWidth.
            foreach (Obstacles.Ray ray in rays)
            {
                widths[ray] = ray.rayRadius;
                ray.enabled = false;
            }
        }

        /// <summary>
        /// Sets the burst end in unscaled time and clears the hit set, so every player can be hit
        /// again in the new burst.
        /// </summary>
        internal void BurstUntil(float value)
        {
            until = value;
            hitPlayers.Clear();
        }

        private void LateUpdate()
        {
            if (!obstacle || rays == null) return;
            // Looks up the car of the player whose index matches the obstacle's owner.
            Player.PlayerData player = Game.GameManager.instance
                ? Game.GameManager.Players.FirstOrDefault(p => p && p.playerIndex.Value == obstacle.playerInfosIndex.Value)
                : null;
            bool alive = TankPlugin.Instance && TankPlugin.Instance.ActiveRound && !obstacle.Destroyed && player &&
                         player.controller && !player.isDead.Value && !player.finishedRace.Value;
            foreach (Obstacles.Ray ray in rays)
            {
                // Width is reapplied every frame, so a change to LaserWidthPercent takes effect
                // during a burst.
                SetWidth(ray);
                ray.enabled = alive && Firing;
            }
            // When the owner is gone, dead or finished, the rays are already off and the model
            // stays where it last was.
            if (!alive) return;

            Player.SphereCarController controller = player.controller;
            // The model sits 1.25 sphere radii above the car; the ray origins below sit at 1.3
            // radii up and one radius plus 0.5 ahead.
            obstacle.transform.position = controller.car.position + controller.car.up * (controller.SphereRadius * 1.25f);
            obstacle.transform.rotation = Quaternion.LookRotation(controller.car.forward, controller.car.up) * correction;
            obstacle.transform.localScale = Vector3.one * 0.55f;
            // Colliders are switched off every frame, so the mounted model cannot collide with the
            // car that carries it.
            foreach (Collider c in obstacle.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (Obstacles.Ray ray in rays)
            {
                ray.aimTransform.position = controller.sphereRigidbody.position + controller.car.up * (controller.SphereRadius * 1.3f) +
                                            controller.car.forward * (controller.SphereRadius + 0.5f);
                ray.aimTransform.rotation = Quaternion.LookRotation(controller.car.forward, controller.car.up);
            }
        }
    }

    /// <summary>
    /// Keeps weapon grants as a bitmask per player. Usage counts and last-fire times are keyed by
    /// player × 4 + weapon.
    /// </summary>
    public sealed class WeaponSuiteRules
    {
        public const int Count = 4;
        public float LaserDuration { get; private set; } = 0.75f;
        public bool LaserFriendlyFire { get; private set; } = true;
        public bool LaserRequiresHeist { get; private set; } = true;
        public int LaserWidthPercent { get; private set; } = 100;
        public int BlackHoleSizePercent { get; private set; } = 25;
        private readonly Dictionary<int, int> pending = new Dictionary<int, int>(), active = new Dictionary<int, int>(), used = new Dictionary<int, int>();
        private readonly Dictionary<int, double> last = new Dictionary<int, double>();
        /// <summary>
        /// Cooldowns are in seconds. A limit of 0 means unlimited ammo.
        /// </summary>
        public readonly int[] cooldown = { 3, 3, 3, 3 }, limit = new int[Count];

        public void ConfigureLaser(float duration, bool friendlyFire, bool requiresHeist, int width)
        {
            // NaN and infinite durations fall back to 0.75 s; other durations are clamped to
            // 0.25–10 s, and widths to 25–500%.
            LaserDuration = float.IsNaN(duration) || float.IsInfinity(duration) ? 0.75f : Math.Max(0.25f, Math.Min(10f, duration));
            LaserFriendlyFire = friendlyFire;
            LaserRequiresHeist = requiresHeist;
            LaserWidthPercent = Math.Max(25, Math.Min(500, width));
        }
        public bool LaserCanDamage(int shooter, int target) => LaserFriendlyFire || shooter != target;
        /// <summary>
        /// For example, with a heist required, native 0 and heist 2 give 1 reflection and heist 0
        /// gives none. With no heist required, the result is at least 1.
        /// </summary>
        public int LaserReflections(int native, int heist)
        {
            if (!LaserRequiresHeist) return Math.Max(1, native);
            return heist <= 0 ? 0 : Math.Max(1, native);
        }
        public void SetBlackHoleSize(int percent) => BlackHoleSizePercent = Math.Max(5, Math.Min(200, percent));

        /// <summary>
        /// For example, player 2 and weapon 3 give key 11, which splits back as 11 / 4 = 2 and 11 %
        /// 4 = 3. Checked arithmetic throws rather than wrapping for very large player indices.
        /// </summary>
        private static int Key(int player, int weapon) => checked(player * Count + weapon);
        public void Queue(int player, int weapon)
        {
            if (player < 0 || weapon < 0 || weapon >= Count) throw new ArgumentOutOfRangeException();
            pending.TryGetValue(player, out int bits);
            // Queueing weapons 0 and 2 for one player leaves the bits 0b101, which is 5; queueing
            // the same weapon twice changes nothing.
            pending[player] = bits | (1 << weapon);
        }

        /// <summary>
        /// Replaces the active grants with the queued ones and starts fresh ammo counts and
        /// cooldowns.
        /// </summary>
        public void Begin()
        {
            active.Clear();
            foreach (var pair in pending) active[pair.Key] = pair.Value;
            pending.Clear();
            used.Clear();
            last.Clear();
        }

        /// <summary>
        /// Unlike Begin, this keeps pending grants, so weapons queued during a round survive into
        /// the next Begin.
        /// </summary>
        public void End()
        {
            active.Clear();
            used.Clear();
            last.Clear();
        }

        public void ClearPending() => pending.Clear();

        public void Reset()
        {
            End();
            ClearPending();
        }

        public void Remove(int player)
        {
            pending.Remove(player);
            active.Remove(player);
            for (int w = 0; w < Count; w++)
            {
                used.Remove(Key(player, w));
                last.Remove(Key(player, w));
            }
        }

        public bool Has(int player, int weapon) => active.TryGetValue(player, out int bits) && (bits & (1 << weapon)) != 0;
        public bool Any(int player) => active.ContainsKey(player);
        public int Used(int player, int weapon) => used.TryGetValue(Key(player, weapon), out int value) ? value : 0;
        /// <summary>
        /// Returns −1 for unlimited ammo; otherwise returns the shots left, never below 0.
        /// </summary>
        public int Remaining(int player, int weapon)
        {
            return limit[weapon] == 0 ? -1 : Math.Max(0, limit[weapon] - Used(player, weapon));
        }
        public double CooldownRemaining(int player, int weapon, double now)
        {
            if (!Has(player, weapon) || double.IsNaN(now) || double.IsInfinity(now) ||
                !last.TryGetValue(Key(player, weapon), out double at)) return 0;
            // For example, a 3 s cooldown last fired at 10 gives 1.5 at time 11.5. The result is
            // clamped to between 0 and the cooldown.
            return Math.Max(0, Math.Min(cooldown[weapon], at + cooldown[weapon] - now));
        }
        public bool Ready(int player, int weapon, double now)
        {
            if (!Has(player, weapon) || double.IsNaN(now) || double.IsInfinity(now) ||
                (limit[weapon] > 0 && Used(player, weapon) >= limit[weapon])) return false;
            // A weapon never fired this round is ready at once, and a cooldown of 0 makes it ready
            // again immediately.
            return !last.TryGetValue(Key(player, weapon), out double at) || now >= at + cooldown[weapon];
        }
        /// <summary>
        /// Counts a shot and starts its cooldown only if Ready passes; it returns false otherwise,
        /// leaving the state unchanged.
        /// </summary>
        public bool Commit(int player, int weapon, double now)
        {
            if (!Ready(player, weapon, now)) return false;
            int key = Key(player, weapon);
            used[key] = Used(player, weapon) + 1;
            last[key] = now;
            return true;
        }

        public void Configure(int weapon, int seconds, int ammo)
        {
            // Clamps cooldowns to 0–10 s and ammo limits to 0–100.
            cooldown[weapon] = Math.Max(0, Math.Min(10, seconds));
            limit[weapon] = Math.Max(0, Math.Min(100, ammo));
        }

        /// <summary>
        /// The Keys and Values arrays of a dictionary are enumerated in the same order, so index i
        /// pairs a key with its value. With the default NaN, every timerRemaining entry comes out
        /// as 0.
        /// </summary>
        public SuiteState Snapshot(double now = double.NaN) => new SuiteState {
            laserDuration = LaserDuration, laserFriendlyFire = LaserFriendlyFire,
            laserRequiresHeist = LaserRequiresHeist, laserWidthPercent = LaserWidthPercent,
            blackHoleSizePercent = BlackHoleSizePercent,
            activeKeys = active.Keys.ToArray(), activeBits = active.Values.ToArray(),
            pendingKeys = pending.Keys.ToArray(), pendingBits = pending.Values.ToArray(),
            usageKeys = used.Keys.ToArray(), usageValues = used.Values.ToArray(),
            cooldowns = (int[])cooldown.Clone(), limits = (int[])limit.Clone(),
            timerKeys = last.Keys.ToArray(), timerRemaining = last.Keys.Select(key => CooldownRemaining(
                key / Count, key % Count, now)).ToArray()
        };

        /// <summary>
        /// Replaces all of the state from state. Zero or negative settings fall back to the
        /// defaults, and mismatched key and value arrays leave that dictionary empty.
        /// </summary>
        public void Apply(SuiteState state, double now = double.NaN)
        {
            if (state == null) return;
            ConfigureLaser(state.laserDuration > 0 ? state.laserDuration : 0.75f,
                state.laserFriendlyFire, state.laserRequiresHeist,
                state.laserWidthPercent > 0 ? state.laserWidthPercent : 100);
            SetBlackHoleSize(state.blackHoleSizePercent > 0 ? state.blackHoleSizePercent : 25);
            Copy(active, state.activeKeys, state.activeBits);
            Copy(pending, state.pendingKeys, state.pendingBits);
            Copy(used, state.usageKeys, state.usageValues);
            // Cooldowns and limits are applied only as a complete set of four, and before the
            // timers, so the timers below use the new cooldowns.
            if (state.cooldowns != null && state.limits != null && state.cooldowns.Length == Count && state.limits.Length == Count)
                for (int w = 0; w < Count; w++) Configure(w, state.cooldowns[w], state.limits[w]);
            last.Clear();
            if (!double.IsNaN(now) && !double.IsInfinity(now) && state.timerKeys != null && state.timerRemaining != null &&
                state.timerKeys.Length == state.timerRemaining.Length)
                for (int i = 0; i < state.timerKeys.Length; i++)
                {
                    int key = state.timerKeys[i]; double remaining = state.timerRemaining[i];
                    // Rebuilds the last-fire time so that CooldownRemaining(now) returns remaining
                    // again. For example, now 100, remaining 1.5 and cooldown 3 give 98.5, and
                    // 98.5 + 3 − 100 = 1.5. Timers for weapons the player no longer holds are
                    // dropped.
                    if (key >= 0 && Has(key / Count, key % Count) && !double.IsNaN(remaining) && !double.IsInfinity(remaining) &&
                        remaining >= 0 && remaining <= cooldown[key % Count]) last[key] = now + remaining - cooldown[key % Count];
                }
        }

        /// <summary>
        /// Entries with a negative key or value are skipped.
        /// </summary>
        private static void Copy(Dictionary<int, int> target, int[] keys, int[] values)
        {
            target.Clear();
            if (keys == null || values == null || keys.Length != values.Length) return;
            for (int i = 0; i < keys.Length; i++) if (keys[i] >= 0 && values[i] >= 0) target[keys[i]] = values[i];
        }
    }

    /// <summary>
    /// Serializable state as parallel arrays, where each keys array pairs index by index with its
    /// values array. The defaults match those in WeaponSuiteRules.
    /// </summary>
    [Serializable]
    public sealed class SuiteState
    {
        public int[] activeKeys, activeBits, pendingKeys, pendingBits, usageKeys, usageValues, cooldowns, limits, timerKeys;
        public double[] timerRemaining;
        public float laserDuration = 0.75f;
        public bool laserFriendlyFire = true, laserRequiresHeist = true;
        public int laserWidthPercent = 100, blackHoleSizePercent = 25;
    }
}
