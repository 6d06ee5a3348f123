/*
 * Harmony patches route game events to the TankPlugin singleton: adding custom obstacle cards,
 * replacing their spawn with a request, rewriting text, taking over the horn, preventing some
 * deaths and blocking dashes near the start line. Every patch checks TankPlugin.Instance first, so
 * with no plugin the original methods run unchanged. TankRules holds per-round tank state: cards
 * are queued into a pending set, BeginRound promotes them to active under a strictly increasing
 * epoch, and each round starts with fresh cooldown and ammo counts. TankStartZone caches the start
 * area's bounds in the start line's local space and refreshes them every half second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Effects;
using Game;
using Game.Levels;
using HarmonyLib;
using Obstacles;
using Player;
using UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using World;

namespace LanleVo.TankCards
{
    /// <summary>
    /// Destroys the referenced material along with this component, so the material lives exactly as
    /// long as its GameObject.
    /// </summary>
    public sealed class OwnedMaterial : MonoBehaviour { public Material material; private void OnDestroy() { if (material) Destroy(material); } }
    /// <summary>
    /// Runs after ObstacleManager.Awake; together with the prefix below, EnsureCards is called
    /// before any random card descriptions are drawn.
    /// </summary>
    [HarmonyPatch(typeof(ObstacleManager), "Awake")]
    internal static class CatalogPatch { [HarmonyPostfix] private static void Postfix() { if (TankPlugin.Instance) TankPlugin.Instance.EnsureCards(); } }
    [HarmonyPatch(typeof(ObstacleManager), nameof(ObstacleManager.GetRandomObstaclesDescriptions))]
    internal static class BeforeDraftPatch { [HarmonyPrefix] private static void Prefix() { if (TankPlugin.Instance) TankPlugin.Instance.EnsureCards(); } }
    /// <summary>
    /// Runs after the selection is generated, so ForceDraft can change the choices the GameManager
    /// just produced.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.GenerateObstaclesToSelect))]
    internal static class DraftPatch { [HarmonyPostfix] private static void Postfix(GameManager __instance) { if (TankPlugin.Instance) TankPlugin.Instance.ForceDraft(__instance); } }
    /// <summary>
    /// A Harmony prefix returning false skips the original, so StartGame proceeds only when no
    /// plugin exists or CanStartGame allows it.
    /// </summary>
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.StartGame))]
    internal static class StartPatch { [HarmonyPrefix] private static bool Prefix() => !TankPlugin.Instance || TankPlugin.Instance.CanStartGame(); }
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.EndRoundClientRpc))]
    internal static class EndPatch { [HarmonyPrefix] private static void Prefix() { if (TankPlugin.Instance) TankPlugin.Instance.EndRoundNow(); } }
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.CleanUpGame))]
    internal static class CleanupPatch { [HarmonyPrefix] private static void Prefix() { if (TankPlugin.Instance) TankPlugin.Instance.CancelGame(); } }
    /// <summary>
    /// For card ids the plugin handles, the stock Spawn is skipped, RequestCard receives the
    /// placing player, and callers get null instead of an Obstacle.
    /// </summary>
    [HarmonyPatch(typeof(ObstacleDescription), nameof(ObstacleDescription.Spawn), new[] { typeof(PlayerData), typeof(Vector3), typeof(Quaternion), typeof(Vector3), typeof(bool), typeof(int) })]
    internal static class CardSpawnPatch { [HarmonyPrefix] private static bool Prefix(ObstacleDescription __instance, PlayerData player, ref Obstacle __result) { if (!TankPlugin.Instance || !TankPlugin.Instance.HandlesCard(__instance.id)) return true; TankPlugin.Instance.RequestCard(player, __instance.id); __result = null; return false; } }
    /// <summary>
    /// When CustomText returns true, Process is skipped and its out value becomes the result;
    /// otherwise stock localisation runs.
    /// </summary>
    [HarmonyPatch(typeof(TextProcessor), nameof(TextProcessor.Process), new[] { typeof(LocalizedString) })]
    internal static class TextPatch { [HarmonyPrefix] private static bool Prefix(LocalizedString s, ref string __result) { if (TankPlugin.Instance && TankPlugin.Instance.CustomText(s, out __result)) return false; return true; } }
    /// <summary>
    /// Both SetHonk overloads, the input callback (using ctx.performed) and the bool version, go
    /// through Honk, whose return value decides whether the stock horn runs.
    /// </summary>
    [HarmonyPatch(typeof(SphereCarController), "SetHonk", new[] { typeof(InputAction.CallbackContext) })]
    internal static class HornInputPatch { [HarmonyPrefix] private static bool Prefix(SphereCarController __instance, InputAction.CallbackContext ctx) => !TankPlugin.Instance || TankPlugin.Instance.Honk(__instance, ctx.performed); }
    [HarmonyPatch(typeof(SphereCarController), nameof(SphereCarController.SetHonk), new[] { typeof(bool) })]
    internal static class HornNetworkPatch { [HarmonyPrefix] private static bool Prefix(SphereCarController __instance, bool v) => !TankPlugin.Instance || TankPlugin.Instance.Honk(__instance, v); }
    /// <summary>
    /// The check is inverted: when TankHorn returns true, the stock honk sound is suppressed.
    /// </summary>
    [HarmonyPatch(typeof(CarEffects), nameof(CarEffects.Honk))]
    internal static class TankHornSoundPatch { [HarmonyPrefix] private static bool Prefix(CarEffects __instance) => !TankPlugin.Instance || !TankPlugin.Instance.TankHorn(__instance); }
    /// <summary>
    /// Death is cancelled when the killing obstacle carries an AxeDropSafety protecting this
    /// player, or when the plugin reports a hit from the player's own shell; a null obstacle skips
    /// the safety check.
    /// </summary>
    [HarmonyPatch(typeof(PlayerData), "Die")]
    internal static class WeaponDamageProtectionPatch { [HarmonyPrefix] private static bool Prefix(PlayerData __instance, Obstacle obstacle) { AxeDropSafety safety = obstacle ? obstacle.GetComponent<AxeDropSafety>() : null; if (safety && safety.Protects(__instance)) return false; return !TankPlugin.Instance || !TankPlugin.Instance.ProtectedFromOwnShell(__instance, obstacle); } }
    /// <summary>
    /// __runOriginal is false when a prefix such as the start-zone dash block cancelled
    /// PerformDash, so OnTankDash fires only for dashes that actually happened.
    /// </summary>
    [HarmonyPatch(typeof(SphereCarController), "PerformDash")]
    internal static class TankDashMinePatch { [HarmonyPostfix] private static void Postfix(SphereCarController __instance, bool __runOriginal) { if (__runOriginal && TankPlugin.Instance) TankPlugin.Instance.OnTankDash(__instance); } }

    public enum TankMode { None, Personal, Warfare }
    /// <summary>
    /// Plain state with no Unity calls; player ids are non-negative integers and negative ids are
    /// rejected or ignored throughout.
    /// </summary>
    public sealed class TankRules
    {
        public const double DefaultShotInterval = 3.0;
        public double ShotInterval { get; private set; } = DefaultShotInterval;
        public int AmmoLimit { get; private set; }
        /// <summary>
        /// Both ids must be valid and different: (1,3) is true, (2,2) and (-1,3) are false.
        /// </summary>
        public static bool ShellCanDamage(int shooter, int victim) => shooter >= 0 && victim >= 0 && shooter != victim;
        /// <summary>
        /// pending holds players queued for the next round, active holds players with a personal
        /// card this round; spentAmmo and lastShot are per-player and cleared whenever a round
        /// starts or ends.
        /// </summary>
        private readonly HashSet<int> pending = new HashSet<int>();
        private readonly HashSet<int> active = new HashSet<int>();
        private readonly Dictionary<int, int> spentAmmo = new Dictionary<int, int>();
        private readonly Dictionary<int, double> lastShot = new Dictionary<int, double>();
        /// <summary>
        /// True only for players with a personal card; a Warfare round alone does not make mines
        /// permanent.
        /// </summary>
        public bool PermanentMines(int player) => RoundActive && active.Contains(player);
        /// <summary>
        /// The epoch must match the current round, so a request carrying the previous round's epoch
        /// is refused.
        /// </summary>
        public bool CanDropOnDash(int player, int epoch, bool owner, bool racing, bool alive) => player >= 0 && epoch == Epoch && owner && racing && alive && Mode(player) != TankMode.None;
        public bool PendingWarfare { get; private set; }
        public bool Warfare { get; private set; }
        public bool RoundActive { get; private set; }
        public int Epoch { get; private set; }
        /// <summary>
        /// A global card sets PendingWarfare instead of queuing the player.
        /// </summary>
        public void Queue(int player, bool global) { if (player < 0) throw new ArgumentOutOfRangeException(nameof(player)); if (global) PendingWarfare = true; else pending.Add(player); }
        /// <summary>
        /// The epoch must rise strictly: after Epoch 3, BeginRound(3) throws and BeginRound(4)
        /// works. Pending players move to active and are cleared, so a queued card lasts exactly
        /// one round.
        /// </summary>
        public void BeginRound(int epoch)
        {
            if (epoch <= Epoch) throw new ArgumentOutOfRangeException(nameof(epoch), "Round generations must increase.");
            Epoch = epoch; RoundActive = true; active.Clear(); foreach (int id in pending) active.Add(id);
            Warfare = PendingWarfare; pending.Clear(); PendingWarfare = false; lastShot.Clear(); spentAmmo.Clear();
        }
        /// <summary>
        /// Precedence: no round gives None, Warfare covers every player whether queued or not,
        /// otherwise Personal only for active players.
        /// </summary>
        public TankMode Mode(int player) { if (!RoundActive) return TankMode.None; if (Warfare) return TankMode.Warfare; return active.Contains(player) ? TankMode.Personal : TankMode.None; }
        public bool TryFire(int player, int epoch, double now, bool ownsVehicle, bool racing, bool alive, bool aimValid)
        {
            // Non-finite times are refused so they can never be stored in lastShot and block later
            // shots.
            if (player < 0 || epoch != Epoch || !ownsVehicle || !racing || !alive || !aimValid || Mode(player) == TankMode.None || double.IsNaN(now) || double.IsInfinity(now)) return false;
            // AmmoLimit 0 means unlimited; with a limit of 5 the sixth shot is refused.
            if (AmmoLimit > 0 && ShotsUsed(player) >= AmmoLimit) return false;
            // With interval 3 and a shot at 10.0, a shot at 12.5 is refused (12.5 < 13) and one at
            // 13.0 is allowed; time and ammo are recorded only after every check passes.
            if (lastShot.TryGetValue(player, out double previous) && now < previous + ShotInterval) return false;
            lastShot[player] = now;
            spentAmmo[player] = ShotsUsed(player) + 1;
            return true;
        }

        /// <summary>
        /// Zero if the player never fired; last shot 10, interval 3, now 11.2 gives 1.8, and the
        /// result is clamped at 0.
        /// </summary>
        public double CooldownRemaining(int player, double now)
        {
            if (!lastShot.TryGetValue(player, out double last)) return 0;
            return Math.Max(0, last + ShotInterval - now);
        }

        /// <summary>
        /// NaN or infinity falls back to 3 seconds; other values clamp to 0..10, so 15 becomes 10
        /// and -2 becomes 0.
        /// </summary>
        public void SetShotInterval(double seconds) => ShotInterval = double.IsNaN(seconds) || double.IsInfinity(seconds) ? DefaultShotInterval : Math.Max(0, Math.Min(10, seconds));
        public void SetAmmoLimit(int limit) => AmmoLimit = Math.Max(0, Math.Min(100, limit));
        public int ShotsUsed(int player) => spentAmmo.TryGetValue(player, out int count) ? count : 0;
        /// <summary>
        /// Returns -1 to signal no limit; limit 10 with 4 used gives 6.
        /// </summary>
        public int AmmoRemaining(int player) => AmmoLimit == 0 ? -1 : Math.Max(0, AmmoLimit - ShotsUsed(player));
        /// <summary>
        /// Only raises a count, never lowers it, so applying an older count cannot give ammo back.
        /// </summary>
        public void RecordShots(int player, int count) { if (player >= 0 && count >= 0) spentAmmo[player] = Math.Max(ShotsUsed(player), count); }
        /// <summary>
        /// AmmoPlayers and AmmoCounts are parallel arrays sorted by id, in the shape
        /// ApplyAmmoCounts expects.
        /// </summary>
        public int[] AmmoPlayers() { int[] ids = new int[spentAmmo.Count]; spentAmmo.Keys.CopyTo(ids, 0); Array.Sort(ids); return ids; }
        public int[] AmmoCounts() { int[] ids = AmmoPlayers(), counts = new int[ids.Length]; for (int i = 0; i < ids.Length; i++) counts[i] = ShotsUsed(ids[i]); return counts; }
        /// <summary>
        /// Null or mismatched arrays cause the whole update to be ignored.
        /// </summary>
        public void ApplyAmmoCounts(int[] players, int[] counts) { if (players == null || counts == null || players.Length != counts.Length) return; for (int i = 0; i < players.Length; i++) RecordShots(players[i], counts[i]); }
        public int[] ActivePlayers() => Sorted(active);
        public int[] PendingPlayers() => Sorted(pending);
        private static int[] Sorted(HashSet<int> items) { int[] result = new int[items.Count]; items.CopyTo(result); Array.Sort(result); return result; }
        /// <summary>
        /// Older epochs are ignored; unlike BeginRound, an equal epoch is accepted without
        /// throwing, and timers and ammo survive only when the epoch is unchanged and the round is
        /// still active.
        /// </summary>
        public void ApplySnapshot(int epoch, bool roundActive, bool warfare, int[] activePlayers, bool pendingWarfare, int[] pendingPlayers)
        {
            if (epoch < Epoch) return;
            if (epoch != Epoch || !roundActive) { lastShot.Clear(); spentAmmo.Clear(); }
            Epoch = epoch; RoundActive = roundActive; Warfare = warfare; PendingWarfare = pendingWarfare; active.Clear(); pending.Clear();
            if (activePlayers != null) foreach (int id in activePlayers) if (id >= 0) active.Add(id);
            if (pendingPlayers != null) foreach (int id in pendingPlayers) if (id >= 0) pending.Add(id);
        }
        /// <summary>
        /// Keeps pending, PendingWarfare and Epoch, so cards queued during a round carry into the
        /// next BeginRound.
        /// </summary>
        public void EndRound() { RoundActive = false; Warfare = false; active.Clear(); lastShot.Clear(); spentAmmo.Clear(); }
        public void RemovePlayer(int player) { pending.Remove(player); active.Remove(player); lastShot.Remove(player); spentAmmo.Remove(player); }
        /// <summary>
        /// Resetting Epoch to 0 makes BeginRound(1) valid again.
        /// </summary>
        public void ResetSession() { EndRound(); pending.Clear(); PendingWarfare = false; Epoch = 0; }
        public void ClearPending() { pending.Clear(); PendingWarfare = false; }
    }

    internal static class TankStartZone
    {
        /// <summary>
        /// Static cache shared by every caller; refreshAt is on the unscaled clock so pausing or
        /// time scaling does not stall refreshes.
        /// </summary>
        private static Transform start; private static LevelTileObject tile; private static float refreshAt;
        private static Bounds area; private static bool found;
        /// <summary>
        /// Padding by the sphere radius makes a car count as inside once its edge reaches the area.
        /// </summary>
        internal static bool Contains(SphereCarController car) => car && car.sphereRigidbody && Contains(car.sphereRigidbody.position, car.SphereRadius);
        internal static bool Contains(Vector3 point, float padding = 0)
        {
            LevelDefinition level = LevelManager.instance ? LevelManager.instance.levelDefinition : null;
            if (!level || !level.startLine) return false;
            Transform startLine = level.startLine.transform;
            // Recomputed when the level's start line changes or half a second has passed.
            if (start != startLine || Time.unscaledTime >= refreshAt)
            {
                start = startLine; refreshAt = Time.unscaledTime + 0.5f;
                tile = start.GetComponentInParent<LevelTileObject>();
                // If the start line is not under a tile, pick the tile whose bounds lie nearest a
                // point 2 units behind the line, skipping tiles with near-empty bounds.
                if (!tile)
                {
                    Vector3 approach = start.position - start.forward * 2f;
                    tile = level.tiles.Where(t => t).Select(t => new { tile = t, bounds = t.GetBounds().Item1 }).Where(t => t.bounds.size.sqrMagnitude > 0.01f).OrderBy(t => t.bounds.SqrDistance(approach)).Select(t => t.tile).FirstOrDefault();
                }
                IEnumerable<Collider> colliders = tile ? tile.GetComponentsInChildren<Collider>(true) : start.GetComponentsInChildren<Collider>(true);
                area = default(Bounds);
                found = false;
                // Only enabled, non-trigger colliders count; renderer bounds are used only when no
                // collider contributed.
                foreach (Collider collider in colliders.Where(c => c && !c.isTrigger && c.enabled)) AddBounds(collider.bounds, start, ref area, ref found);
                if (!found && tile) foreach (Renderer renderer in tile.GetComponentsInChildren<Renderer>(true).Where(r => r)) AddBounds(renderer.bounds, start, ref area, ref found);
            }
            if (!found) return false;
            // The test is done in the start line's local space on x and z only, so height is
            // ignored. Padding is divided by the axis scale to turn world units into local ones:
            // padding 0.5 with x scale 2 gives 0.25, and the 0.001 floor avoids dividing by zero.
            Vector3 point_local = start.InverseTransformPoint(point), scale = start.lossyScale;
            float xPad = padding / Mathf.Max(0.001f, Mathf.Abs(scale.x)), zPad = padding / Mathf.Max(0.001f, Mathf.Abs(scale.z));
            return point_local.x >= area.min.x - xPad && point_local.x <= area.max.x + xPad && point_local.z >= area.min.z - zPad && point_local.z <= area.max.z + zPad;
        }
        /// <summary>
        /// Transforms all eight corners of a world box into root's local space and grows the local
        /// box around them, the first corner seeding it; a rotated box therefore yields a local box
        /// that can be larger than the real area.
        /// </summary>
        private static void AddBounds(Bounds world, Transform root, ref Bounds local, ref bool found)
        {
            for (int x=-1;x<=1;x+=2) for (int y=-1;y<=1;y+=2) for (int z=-1;z<=1;z+=2)
            {
                Vector3 corner = root.InverseTransformPoint(world.center + Vector3.Scale(world.extents, new Vector3(x,y,z)));
                if (!found) { local = new Bounds(corner, Vector3.zero); found = true; } else local.Encapsulate(corner);
            }
        }
    }
    [HarmonyPatch]
    internal static class TankStartDashInputPatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        { yield return AccessTools.Method(typeof(SphereCarController), "SetBoost", new[] { typeof(bool) }); yield return AccessTools.Method(typeof(SphereCarController), "ForceDash", new[] { typeof(int) }); yield return AccessTools.Method(typeof(SphereCarController), "PerformDash"); }
        /// <summary>
        /// SetBoost(false) always runs so a held boost can be released; SetBoost(true), ForceDash
        /// and PerformDash are skipped while StartZoneBlocksDash is true.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(SphereCarController __instance, System.Reflection.MethodBase __originalMethod, object[] __args) { if (__originalMethod.Name == "SetBoost" && __args.Length == 1 && __args[0] is bool value && !value) return true; return !TankPlugin.Instance || !TankPlugin.Instance.StartZoneBlocksDash(__instance); }
    }
    /// <summary>
    /// Clearing the private _wantsToBoost flag before each Simulate stops a boost request made
    /// before the block from firing inside the zone.
    /// </summary>
    [HarmonyPatch(typeof(SphereCarController), "Simulate")]
    internal static class TankStartDashSimulationPatch { private static readonly System.Reflection.FieldInfo wants = AccessTools.Field(typeof(SphereCarController), "_wantsToBoost"); [HarmonyPrefix] private static void Prefix(SphereCarController __instance) { if (TankPlugin.Instance && TankPlugin.Instance.StartZoneBlocksDash(__instance)) wants.SetValue(__instance, false); } }
    /// <summary>
    /// Only changes true to false, so the HUD shows boost as unavailable while it is blocked and is
    /// otherwise untouched.
    /// </summary>
    [HarmonyPatch(typeof(SphereCarController), "get_IsBoostAvailable")]
    internal static class TankStartDashHudPatch { [HarmonyPostfix] private static void Postfix(SphereCarController __instance, ref bool __result) { if (__result && TankPlugin.Instance && TankPlugin.Instance.StartZoneBlocksDash(__instance)) __result = false; } }
}
