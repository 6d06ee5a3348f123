/*
 * Hooks a chaos mode into the game's obstacle draft, obstacle spawning, text lookup, horn, dash,
 * push and death handling through Harmony patches, and runs an explosive-pea mode. Most patches
 * check ChaosPlugin.Instance and pass the event to it, and a prefix that returns false skips the
 * game's method. Spawning a chaos card either reports the selection to the plugin or spawns a
 * catalog obstacle carrying a tag, and OnNetworkSpawn reads the affix index back to swap in the
 * card description and attach ChaosPlaced. ChaosPeas caches pea obstacles, and on the host it
 * tests car spheres against their colliders, then marks each hit pea spent, destroys it and emits
 * an explosion packet that clients use to hide the pea and play an effect. ChaosMath holds
 * double-precision geometry helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Game;
using HarmonyLib;
using Menus.UI;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using TMPro;
using UI;
using UnityEngine.Localization;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;

namespace LanleVo.ChaosSystems
{
    /// <summary>
    /// Double-precision geometry helpers: the closing speed along an offset, a clamped change in
    /// side speed, and squared distances from a point to a segment and between two segments.
    /// </summary>
    public static class ChaosMath
    {
        public struct Point
        {
            public double x;
            public double y;
            public double z;

            public Point(double x, double y, double z)
            {
                this.x = x;
                this.y = y;
                this.z = z;
            }

            /// <summary>
            /// All three operators are component-wise and return a new Point, so the operands are
            /// left unchanged.
            /// </summary>
            public static Point operator -(Point a, Point b)
            {
                return new Point(a.x - b.x, a.y - b.y, a.z - b.z);
            }

            public static Point operator +(Point a, Point b)
            {
                return new Point(a.x + b.x, a.y + b.y, a.z + b.z);
            }

            public static Point operator *(Point a, double t)
            {
                return new Point(a.x * t, a.y * t, a.z * t);
            }
        }

        public static double Dot(Point a, Point b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        static double Clamp(double n, double min, double max)
        {
            return Math.Max(min, Math.Min(max, n));
        }

        /// <summary>
        /// Projects the relative velocity onto the offset direction: Dot(offset, v) / |offset|. For
        /// example, offset (3,4,0) and velocity (6,8,0) give 50 / 5 = 10. The result is positive
        /// when the velocity points the same way as the offset. An offset shorter than 1e-9 returns
        /// 0 instead of dividing by a near-zero length.
        /// </summary>
        public static double ClosingSpeed(Point offset, Point relativeVelocity)
        {
            double length = Math.Sqrt(Dot(offset, offset));
            return length < 1e-9 ? 0 : Dot(offset, relativeVelocity) / length;
        }

        /// <summary>
        /// Returns how much the side speed actually changes after a push of
        /// projection*polarity*strength*dt, with both the old and new speeds clamped to ±cap. For
        /// example, with cap 10, side speed 8 and a push of +5, the result is 10 - 8 = 2. A speed
        /// of 12 that is already over the cap gets 0 for a further positive push, but -3 for a push
        /// of -5 (7 - 10).
        /// </summary>
        public static double LateralDelta(
            double sideSpeed,
            double projection,
            double polarity,
            double strength,
            double dt,
            double cap)
        {
            double after = Clamp(
                sideSpeed + projection * polarity * strength * dt,
                -cap,
                cap);
            return after - Clamp(sideSpeed, -cap, cap);
        }

        /// <summary>
        /// Projects p onto segment a→b and clamps the fraction to [0,1], so the nearest point
        /// always lies on the segment. A segment shorter than 1e-9 is treated as the point a. For
        /// example, with a (0,0,0), b (10,0,0) and p (15,3,0), the fraction 1.5 clamps to 1, the
        /// offset is (5,3,0), and the result is 34.
        /// </summary>
        public static double SegmentDistanceSquared(Point p, Point a, Point b)
        {
            Point edge = b - a;
            double denominator = Dot(edge, edge);
            double fraction = denominator < 1e-9
                ? 0
                : Clamp(Dot(p - a, edge) / denominator, 0, 1);
            Point offset = p - (a + edge * fraction);
            return Dot(offset, offset);
        }

        /// <summary>
        /// Finds the closest points p1+s*d1 and p2+t*d2 with s and t in [0,1], then returns their
        /// squared distance. For example, (0,0,0)-(2,0,0) against (1,1,0)-(1,3,0) gives s = 0.5 and
        /// t = -0.5, t is clamped to 0, s is recomputed as 0.5, and the offset (0,-1,0) gives 1.
        /// </summary>
        public static double SegmentsDistanceSquared(
            Point p1,
            Point q1,
            Point p2,
            Point q2)
        {
            Point d1 = q1 - p1;
            Point d2 = q2 - p2;
            Point r = p1 - p2;
            double a = Dot(d1, d1);
            double e = Dot(d2, d2);
            double f = Dot(d2, r);

            // When both segments are shorter than 1e-9, both act as points and the distance is
            // between their start points.
            if (a < 1e-9 && e < 1e-9)
            {
                return Dot(r, r);
            }

            double s;
            double t;

            // When only the first segment is degenerate, s is fixed at 0 and t comes from
            // projecting p1 onto the second segment.
            if (a < 1e-9)
            {
                s = 0;
                t = Clamp(f / e, 0, 1);
            }
            else
            {
                double c = Dot(d1, r);

                // When only the second segment is degenerate, t is fixed at 0 and s comes from
                // projecting p2 onto the first segment.
                if (e < 1e-9)
                {
                    t = 0;
                    s = Clamp(-c / a, 0, 1);
                }
                else
                {
                    double b = Dot(d1, d2);
                    // A denominator near zero means the segments are parallel. Then s starts at 0
                    // and the clamping of t below chooses the endpoints.
                    double denominator = a * e - b * b;
                    s = Math.Abs(denominator) > 1e-9
                        ? Clamp((b * f - c * e) / denominator, 0, 1)
                        : 0;
                    t = (b * s + f) / e;

                    // If the best t for this s falls off the second segment, t is clamped to that
                    // end and s is projected again from the clamped point.
                    if (t < 0)
                    {
                        t = 0;
                        s = Clamp(-c / a, 0, 1);
                    }
                    else if (t > 1)
                    {
                        t = 1;
                        s = Clamp((b - c) / a, 0, 1);
                    }
                }
            }

            Point offset = p1 + d1 * s - (p2 + d2 * t);
            return Dot(offset, offset);
        }
    }

    /// <summary>
    /// Runs after ObstacleManager.Awake so the plugin's chaos cards exist once the obstacle catalog
    /// is set up. HarmonyAfter orders this after the patch registered under that Harmony id.
    /// </summary>
    [HarmonyPatch(typeof(ObstacleManager), "Awake")]
    static class ChaosCatalogPatch
    {
        [HarmonyPostfix]
        [HarmonyAfter("lanlevo.tankcards")]
        static void Postfix()
        {
            if (ChaosPlugin.Instance)
            {
                ChaosPlugin.Instance.EnsureCards();
            }
        }
    }

    /// <summary>
    /// Before the game draws random obstacle descriptions, makes sure the chaos cards are present
    /// so they can be drawn.
    /// </summary>
    [HarmonyPatch(typeof(ObstacleManager), "GetRandomObstaclesDescriptions")]
    static class ChaosDraftPatch
    {
        [HarmonyPrefix]
        [HarmonyAfter("lanlevo.tankcards")]
        static void Prefix()
        {
            if (ChaosPlugin.Instance)
            {
                ChaosPlugin.Instance.EnsureCards();
            }
        }
    }

    /// <summary>
    /// Host-only test hook that forces one chaos card into the last draft slot. A DraftCard setting
    /// of 0 turns it off, and n selects Cards[n-1], so 1 gives Cards[0].
    /// </summary>
    [HarmonyPatch(typeof(GameManager), "GenerateObstaclesToSelect")]
    static class ChaosTestDraftPatch
    {
        [HarmonyPostfix]
        [HarmonyAfter("lanlevo.tankcards")]
        static void Postfix(GameManager __instance)
        {
            var plugin = ChaosPlugin.Instance;

            if (
                !plugin
                || !plugin.IsHost
                || plugin.Settings["DraftCard"] == 0
            )
            {
                return;
            }

            var index = plugin.Settings["DraftCard"] - 1;
            // Card index 8 is not forced while roles are on or pending, since the last-priority
            // patch below would replace it anyway.
            if(index==8 && (plugin.Rules.RolesEnabled||plugin.Rules.PendingRoles)) return;
            var card = plugin.Cards[index];

            if (!card)
            {
                return;
            }

            // Reads the private draft arrays by reflection. The `as` cast gives null if a field
            // holds some other type, and that case is handled below.
            var choices = AccessTools.Field(
                typeof(GameManager),
                "_obstaclesToSelect"
            ).GetValue(__instance) as ValueTuple<int, ObstacleDescription>[];
            var modifiers = AccessTools.Field(
                typeof(GameManager),
                "_obstacleAffixDescriptions"
            ).GetValue(__instance) as ValueTuple<int, ObstacleAffixDescription>[];

            if (choices == null || choices.Length == 0)
            {
                return;
            }

            var last = choices.Length - 1;
            // The catalog index is written both to the local array and to the networked index
            // array, so clients show the same forced card.
            var descriptionsIndex = ObstacleManager.GetIndexFromDescription(card, false);
            choices[last] = new ValueTuple<int, ObstacleDescription>(
                descriptionsIndex,
                card
            );
            __instance.networkVariables.obstaclesToSelectIndices[last] = descriptionsIndex;

            // The modifier slot is reset to ObstacleAffixManager.None with index 0, so the forced
            // card carries no affix. This is skipped when the modifier array is missing or shorter
            // than the choices.
            if (modifiers != null && last < modifiers.Length)
            {
                modifiers[last] = new ValueTuple<int, ObstacleAffixDescription>(
                    0,
                    ObstacleAffixManager.None
                );
                __instance.networkVariables.obstaclesModifiersIndices[last] = 0;
            }
        }
    }

    [HarmonyPatch(typeof(GameManager), "StartGame")]
    static class ChaosStartPatch
    {
        [HarmonyPrefix]
        static bool Prefix()
        {
            // Returning false cancels StartGame. With no plugin, the game starts normally.
            return !ChaosPlugin.Instance || ChaosPlugin.Instance.CanStart();
        }
    }

    [HarmonyPatch(typeof(GameManager), "CleanUpGame")]
    static class ChaosCleanupPatch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            // The plugin resets before the game runs its own cleanup.
            if (ChaosPlugin.Instance)
            {
                ChaosPlugin.Instance.Reset();
            }
        }
    }

    [HarmonyPatch(typeof(GameManager), "EndRoundClientRpc")]
    static class ChaosEndPatch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            // The plugin's end-of-round handling runs before the game's EndRoundClientRpc body.
            if (ChaosPlugin.Instance)
            {
                ChaosPlugin.Instance.EndRound();
            }
        }
    }

    [HarmonyPatch(typeof(GameManager), "ResetPlayers")]
    static class ChaosTemporaryCleanupPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            if (ChaosPlugin.Instance)
            {
                // After players are reset, the world's temporary objects are cleaned up.
                ChaosPlugin.Instance.World.CleanTemporary();
            }
        }
    }

    [HarmonyPatch(typeof(Obstacle), "Respawn")]
    static class ChaosTemporaryRespawnPatch
    {
        [HarmonyPrefix]
        static bool Prefix(Obstacle __instance)
        {
            // Obstacles whose affix index equals ChaosPlaced.TemporaryTag skip Respawn entirely,
            // and all other obstacles respawn as usual.
            return __instance.affixIndex.Value != ChaosPlaced.TemporaryTag;
        }
    }

    [HarmonyPatch(
        typeof(ObstacleDescription),
        "Spawn",
        new[]
        {
            typeof(PlayerData),
            typeof(Vector3),
            typeof(Quaternion),
            typeof(Vector3),
            typeof(bool),
            typeof(int)
        }
    )]
    static class ChaosSpawnPatch
    {
        // The arguments are bound by position (__0 to __5) because the overload is matched by type
        // list. __0 is the owning player, and __5 is the final int that the chaos branch replaces
        // with a tag.
        [HarmonyPrefix]
        static bool Prefix(
            ObstacleDescription __instance,
            PlayerData __0,
            Vector3 __1,
            Quaternion __2,
            Vector3 __3,
            bool __4,
            int __5,
            ref Obstacle __result
        )
        {
            var plugin = ChaosPlugin.Instance;

            if (!plugin)
            {
                return true;
            }

            // A negative CardIndex means this description is not a chaos card, so the game's own
            // Spawn runs.
            var type = plugin.CardIndex((string)__instance.id);

            if (type < 0)
            {
                return true;
            }

            // Card types 2 and up place no object. The plugin is told which player picked the
            // card, and Spawn returns null with the original skipped.
            if (type >= 2)
            {
                plugin.Selected(__0, type);
                __result = null;
                return false;
            }

            // Types 0 and 1 spawn the catalog obstacle with this id, which is the same id as
            // ChaosPeas.PeaId. PadTag or GateTag is passed as the last argument in place of __5.
            // If the catalog lookup fails, the result is null.
            var bed = plugin.Catalog("bed8133d-50d9-43f9-a313-d5331e2727a6");
            __result = bed
                ? bed.Spawn(
                    __0,
                    __1,
                    __2,
                    __3,
                    __4,
                    type == 0 ? ChaosPlaced.PadTag : ChaosPlaced.GateTag
                )
                : null;
            return false;
        }
    }

    [HarmonyPatch(typeof(Obstacle), "OnNetworkSpawn")]
    static class ChaosPlacedPatch
    {
        /// <summary>
        /// Before the obstacle's own network-spawn logic runs, replaces its description with
        /// Cards[0] or Cards[1] when the affix index is one of the two recognised values. Any other
        /// affix leaves the obstacle untouched.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(Obstacle __instance)
        {
            var plugin = ChaosPlugin.Instance;

            if (!plugin)
            {
                return;
            }

            var affix = __instance.affixIndex.Value;
            var type =
                affix == -90900
                    ? 0
                    : affix == -90901
                        ? 1
                        : -1;

            if (type >= 0)
            {
                plugin.EnsureCards();

                // A missing card keeps the spawned obstacle's original description.
                if (plugin.Cards[type])
                {
                    __instance.description = plugin.Cards[type];
                }
            }
        }

        /// <summary>
        /// Adds ChaosPlaced at most once per object because of the GetComponent check, then
        /// initialises it with the same type that the prefix mapped. Because ChaosPeas.IsPea
        /// excludes objects carrying ChaosPlaced, pads and gates built on the pea obstacle are not
        /// treated as peas.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Obstacle __instance)
        {
            if (
                !ChaosPlugin.Instance
                || __instance.GetComponent<ChaosPlaced>()
            )
            {
                return;
            }

            var affix = __instance.affixIndex.Value;
            var type =
                affix == -90900
                    ? 0
                    : affix == -90901
                        ? 1
                        : -1;

            if (type >= 0)
            {
                var placed = __instance.gameObject.AddComponent<ChaosPlaced>();
                placed.Init(__instance, type);
            }
        }
    }

    [HarmonyPatch(typeof(LocalizedString), "GetLocalizedString", new Type[] { })]
    static class ChaosLocalizationPatch
    {
        // Patches only the parameterless GetLocalizedString overload. When the plugin supplies
        // custom text, that text becomes the result and the normal lookup is skipped.
        [HarmonyPrefix]
        static bool Prefix(LocalizedString __instance, ref string __result)
        {
            string value;

            if (
                ChaosPlugin.Instance
                && ChaosPlugin.Instance.CustomText(__instance, out value)
            )
            {
                __result = value;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(TextProcessor), "Process", new[] { typeof(LocalizedString) })]
    static class ChaosTextPatch
    {
        // Same substitution for TextProcessor.Process. A null localized string falls through to
        // the original method.
        [HarmonyPrefix]
        static bool Prefix(LocalizedString __0, ref string __result)
        {
            string value;

            if (
                !ReferenceEquals(__0, null)
                && ChaosPlugin.Instance
                && ChaosPlugin.Instance.CustomText(__0, out value)
            )
            {
                __result = value;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(
        typeof(SphereCarController),
        "SetHonk",
        new[] { typeof(InputAction.CallbackContext) }
    )]
    static class ChaosHornPatch
    {
        [HarmonyPrefix]
        static void Prefix(SphereCarController __instance, InputAction.CallbackContext ctx)
        {
            // Only the performed phase (press, sent as true) and the canceled phase (release, sent
            // as false) are forwarded, and the started phase is ignored. As a prefix that returns
            // nothing, it leaves the game's honk running.
            if (ChaosPlugin.Instance && (ctx.performed || ctx.canceled))
            {
                ChaosPlugin.Instance.Horn(__instance.player, ctx.performed);
            }
        }
    }

    [HarmonyPatch(typeof(SphereCarController), "SetHonk", new[] { typeof(bool) })]
    static class ChaosHornValuePatch
    {
        [HarmonyPrefix]
        static void Prefix(SphereCarController __instance, bool v)
        {
            if (ChaosPlugin.Instance)
            {
                // The bool overload forwards its value as given.
                ChaosPlugin.Instance.Horn(__instance.player, v);
            }
        }
    }

    [HarmonyPatch(typeof(SphereCarController), "PerformDash")]
    static class ChaosDashPatch
    {
        [HarmonyPostfix]
        static void Postfix(SphereCarController __instance, bool __runOriginal)
        {
            // __runOriginal is false when an earlier prefix skipped PerformDash. In that case no
            // dash is reported to the plugin.
            if (__runOriginal && ChaosPlugin.Instance)
            {
                ChaosPlugin.Instance.Dash(__instance.player);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerData), "Die")]
    static class ChaosMedicPatch
    {
        [HarmonyPrefix]
        [HarmonyAfter("lanlevo.tankcards")]
        static bool Prefix(PlayerData __instance, Obstacle obstacle, bool __runOriginal)
        {
            // Returning false cancels the death. Protect is asked only while the original would
            // still run, and if an earlier prefix has already cancelled it, this patch leaves that
            // decision alone. HarmonyAfter places this after that Harmony id's prefix so its
            // decision is visible.
            return (
                    !__runOriginal
                    || !ChaosPlugin.Instance
                    || !ChaosPlugin.Instance.Protect(__instance, obstacle)
                );
        }
    }

    [HarmonyPatch(typeof(SphereCarController), "ApplyPushForceToPlayer")]
    static class ChaosMedicDashPatch
    {
        [HarmonyPrefix]
        static bool Prefix(
            SphereCarController __instance,
            PlayerNetworking pushing,
            PlayerNetworking pushed
        )
        {
            var plugin = ChaosPlugin.Instance;

            // Intervenes only when the pushed player is this controller's own player and the
            // plugin reports the pusher's player index as dashing. In every other case the push
            // runs unchanged.
            if (
                !plugin
                || !pushing
                || !pushed
                || pushed.carController != __instance
                || !plugin.IsDashing(pushing.playerInfos.playerIndex.Value)
            )
            {
                return true;
            }

            // If the plugin predicts a shield for this player, the push is skipped.
            return !plugin.PredictShield(__instance.player);
        }
    }

    /// <summary>
    /// Keeps the description label of the card with CardId(9) matching plugin.PeaDescription every
    /// frame. `shown` caches the last text written, so the label is assigned only when the text
    /// changes.
    /// </summary>
    public sealed class ChaosPeaCardDescription : MonoBehaviour
    {
        ObstacleSelectionElement card;
        ObstacleDescription description;
        string shown;

        internal void Bind(
            ObstacleSelectionElement view,
            ObstacleDescription value
        )
        {
            card = view;
            description = value;
            // Clearing `shown` makes the Refresh that follows write the label even if the text
            // equals the previous card's text.
            shown = null;
            Refresh();
        }

        void Update()
        {
            Refresh();
        }

        void Refresh()
        {
            var plugin = ChaosPlugin.Instance;

            // Does nothing unless the bound description is the card with CardId(9). A selection
            // element that is re-bound to another card therefore keeps the component but stops
            // updating its label.
            if (
                !plugin
                || !card
                || !description
                || description.id != ChaosPlugin.CardId(9)
                || !card.descriptionLabel
            )
            {
                return;
            }

            var current = plugin.PeaDescription;

            if (current != shown)
            {
                card.descriptionLabel.text = current;
                shown = current;
            }
        }
    }

    [HarmonyPatch(typeof(ObstacleSelectionElement), "Init")]
    static class ChaosPeaCardDescriptionPatch
    {
        [HarmonyPostfix]
        static void Postfix(
            ObstacleSelectionElement __instance,
            ObstacleDescription __0
        )
        {
            // The component is added only for the card with CardId(9), but an existing component
            // is re-bound on every Init whatever card it shows.
            var attachment = __instance.GetComponent<ChaosPeaCardDescription>();
            if (!attachment && __0 && __0.id == ChaosPlugin.CardId(9))
            {
                attachment = __instance.gameObject.AddComponent<ChaosPeaCardDescription>();
            }

            if (attachment)
            {
                attachment.Bind(__instance, __0);
            }
        }
    }

    internal sealed class ChaosPeas
    {
        internal const string PeaId = "bed8133d-50d9-43f9-a313-d5331e2727a6";

        readonly ChaosPlugin p;
        /// <summary>
        /// Cache of pea obstacles, filled by the periodic scan and by host requests. Destroyed
        /// entries are dropped on each scan.
        /// </summary>
        readonly HashSet<Obstacle> peas = new HashSet<Obstacle>();
        /// <summary>
        /// Network ids of peas already detonated in the current epoch. Membership hides a pea and
        /// blocks a second detonation.
        /// </summary>
        readonly HashSet<ulong> spent = new HashSet<ulong>();
        /// <summary>
        /// Last sphere position for each player index, used to sweep a car's motion between host
        /// checks.
        /// </summary>
        readonly Dictionary<int, Vector3> previous = new Dictionary<int, Vector3>();
        /// <summary>
        /// Client-side unscaled time of the last touch request for each pea, used to throttle
        /// repeats to one per 0.2 s.
        /// </summary>
        readonly Dictionary<ulong, float> sent = new Dictionary<ulong, float>();
        /// <summary>
        /// The round the per-round sets belong to. The value -1 after Reset makes the next
        /// Synchronize clear them.
        /// </summary>
        int epoch = -1;
        float scanAt;
        float tickAt;

        internal ChaosPeas(ChaosPlugin plugin)
        {
            p = plugin;
        }

        /// <summary>
        /// The mode is active only when the rule is on, a round is active and the plugin reports
        /// racing.
        /// </summary>
        internal bool Active
        {
            get { return p.Rules.ExplosivePeas && p.Rules.RoundActive && p.Racing; }
        }

        internal static bool IsPea(Obstacle o)
        {
            return o
                && o.description
                && (string)o.description.id == PeaId
                && !o.GetComponent<ChaosPlaced>();
        }

        /// <summary>
        /// Returns a copy of the spent ids as a new array.
        /// </summary>
        internal ulong[] Spent()
        {
            return spent.ToArray();
        }

        /// <summary>
        /// A new round number first clears the spent ids, the positions and the send times. The
        /// given ids are then added to the spent set, which only ever grows. For example, at epoch
        /// 3, Synchronize(4, [7]) leaves spent = {7}.
        /// </summary>
        internal void Synchronize(int round, ulong[] ids)
        {
            if (epoch != round)
            {
                spent.Clear();
                previous.Clear();
                sent.Clear();
                epoch = round;
            }

            if (ids != null)
            {
                foreach (var id in ids)
                {
                    spent.Add(id);
                }
            }
        }

        /// <summary>
        /// Also clears the pea cache and both timers, so the next Tick scans and checks
        /// immediately.
        /// </summary>
        internal void Reset()
        {
            spent.Clear();
            previous.Clear();
            sent.Clear();
            peas.Clear();
            epoch = -1;
            scanAt = 0;
            tickAt = 0;
        }

        /// <summary>
        /// Every machine follows the epoch, rescans peas every 0.5 s and hides spent peas. Only the
        /// host then tests cars against peas, at most once every 0.02 s.
        /// </summary>
        internal void Tick()
        {
            Synchronize(p.Rules.Epoch, null);

            // With the rule off or no round active, the stored positions are cleared, so a later
            // sweep cannot start from a stale point.
            if (!p.Rules.ExplosivePeas || !p.Rules.RoundActive)
            {
                previous.Clear();
                return;
            }

            if (Time.unscaledTime >= scanAt)
            {
                scanAt = Time.unscaledTime + 0.5f;
                peas.RemoveWhere(o => !o);

                foreach (var o in UnityEngine.Object.FindObjectsOfType<Obstacle>())
                {
                    if (IsPea(o))
                    {
                        peas.Add(o);
                    }
                }
            }

            foreach (var o in peas)
            {
                if (
                    o
                    && o.NetworkObject
                    && spent.Contains(o.NetworkObjectId)
                )
                {
                    Hide(o);
                }
            }

            // Clients stop here, because detonation is decided only on the host.
            if (!Active || !p.IsHost)
            {
                previous.Clear();
                return;
            }

            if (Time.unscaledTime < tickAt)
            {
                return;
            }

            tickAt = Time.unscaledTime + 0.02f;
            var cars = GameManager.Players
                .Where(x =>
                    x
                    && x.controller
                    && !x.isDead.Value
                    && !x.finishedRace.Value
                )
                .ToArray();

            foreach (var car in cars)
            {
                var trigger = car.playerIndex.Value;
                var center = car.controller.sphereRigidbody.position;
                Vector3 prior;

                // When a player has no stored position, or has moved more than 12 units since the
                // last check, the sweep starts at the current position, so no motion is swept for
                // that step.
                if (!previous.TryGetValue(trigger, out prior) || (center - prior).sqrMagnitude > 12 * 12)
                {
                    prior = center;
                }

                previous[trigger] = center;

                foreach (var o in peas.ToArray())
                {
                    if (!Ready(o))
                    {
                        continue;
                    }

                    var collisions = o.GetComponentsInChildren<Collider>();

                    foreach (var collision in collisions)
                    {
                        if (!collision.enabled || !collision.gameObject.activeInHierarchy)
                        {
                            continue;
                        }

                        // A direct hit is when the collider's closest point lies within the sphere
                        // radius plus 0.15.
                        var limit = car.controller.SphereRadius + 0.15f;
                        var touches = (collision.ClosestPoint(center) - center).sqrMagnitude
                            <= limit * limit;
                        var motion = center - prior;

                        // Sweep fallback for fast cars: the collider's bounding box grows by limit
                        // on each side. It counts as a hit if the previous position is inside that
                        // box or the ray along the motion enters it within the distance moved.
                        // This test is coarser than the collider test because it uses the box.
                        if (!touches && motion.sqrMagnitude > 0.0001f)
                        {
                            var wide = collision.bounds;
                            wide.Expand(limit * 2);
                            float distance;
                            touches =
                                wide.Contains(prior)
                                || (
                                    wide.IntersectRay(
                                        new UnityEngine.Ray(prior, motion.normalized),
                                        out distance
                                    )
                                    && distance <= motion.magnitude
                                );
                        }

                        if (touches)
                        {
                            Detonate(o, collision.bounds.center, car.playerIndex.Value);
                            // After a detonation the pea's other colliders are skipped for this
                            // car. Later cars are turned away by Ready because the id is now
                            // spent.
                            break;
                        }
                    }
                }
            }
        }

        bool Ready(Obstacle o)
        {
            // A pea can detonate only while it is spawned, not destroyed, not being placed, placed
            // by a player and not yet spent.
            return IsPea(o)
                && o.NetworkObject
                && o.NetworkObject.IsSpawned
                && !o.Destroyed
                && !o.IsCurrentlyBeingPlaced
                && o.state == Obstacle.ObstacleState.PLACED_BY_PLAYER
                && !spent.Contains(o.NetworkObjectId);
        }

        /// <summary>
        /// Only the owning player's machine reports a touch. The host resolves it directly, and a
        /// client sends at most one "peatouch" request per pea every 0.2 s.
        /// </summary>
        internal void Touch(Obstacle o, PlayerData player)
        {
            if (
                !Active
                || !player
                || !player.IsOwner
                || !Ready(o)
            )
            {
                return;
            }

            if (p.IsHost)
            {
                Request(player, o.NetworkObjectId);
            }
            else
            {
                float at;

                if (
                    sent.TryGetValue(o.NetworkObjectId, out at)
                    && Time.unscaledTime - at < 0.2f
                )
                {
                    return;
                }

                sent[o.NetworkObjectId] = Time.unscaledTime;
                p.Request(new ChaosPacket
                {
                    kind = "peatouch",
                    player = player.playerIndex.Value,
                    objectId = o.NetworkObjectId
                });
            }
        }

        /// <summary>
        /// The host re-checks each request: the player must be alive and not finished, and the id
        /// must resolve to a ready pea. The pea is added to the cache so it is known before the
        /// next scan.
        /// </summary>
        internal void Request(PlayerData player, ulong id)
        {
            if (
                !p.IsHost
                || !Active
                || !player
                || !player.controller
                || player.isDead.Value
                || player.finishedRace.Value
            )
            {
                return;
            }

            var network = NetworkManager.Singleton;
            NetworkObject candidate;

            if (
                !network
                || !network.SpawnManager.SpawnedObjects.TryGetValue(id, out candidate)
            )
            {
                return;
            }

            var o = candidate.GetComponent<Obstacle>();

            if (!Ready(o))
            {
                return;
            }

            peas.Add(o);
            var origin = player.controller.sphereRigidbody.position;
            // Confirmation uses the sphere radius plus 1.5, a wider margin than the 0.15 that Tick
            // uses.
            var radius = player.controller.SphereRadius + 1.5f;
            var collisions = o.GetComponentsInChildren<Collider>();

            foreach (var collision in collisions)
            {
                if (!collision.enabled || !collision.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if ((collision.ClosestPoint(origin) - origin).sqrMagnitude <= radius * radius)
                {
                    Detonate(o, collision.bounds.center, player.playerIndex.Value);
                    return;
                }
            }
        }

        void Detonate(Obstacle o, Vector3 position, int trigger)
        {
            // spent.Add returns false for an id that is already present, so each pea detonates at
            // most once per epoch.
            if (!Ready(o) || !spent.Add(o.NetworkObjectId))
            {
                return;
            }

            o.Destroy();
            p.Emit(new ChaosPacket
            {
                kind = "peaexplosion",
                objectId = o.NetworkObjectId,
                position = position
            });

            // Every living car that has not finished is tested. With area of effect on, that is
            // any sphere reaching the radius, and with it off, only the triggering player.
            float radius = p.Settings["PeaRadius"];
            var cars = GameManager.Players
                .Where(x =>
                    x
                    && x.controller
                    && !x.isDead.Value
                    && !x.finishedRace.Value
                )
                .ToArray();

            foreach (var car in cars)
            {
                var impact = car.controller.sphereRigidbody.position - position;
                var radial = impact.magnitude;

                if (
                    !ExplosivePeaRules.Affects(
                        trigger,
                        car.playerIndex.Value,
                        p.Settings["PeaAOE"] == 1,
                        radial,
                        radius,
                        car.controller.SphereRadius
                    )
                )
                {
                    continue;
                }

                if (p.Settings["PeaDeathOnImpact"] == 1)
                {
                    // For a kill, a temporary workshop object passes -1 as the owner, and any
                    // other pea passes its placing player's index.
                    p.Kill(
                        car.playerIndex.Value,
                        o.affixIndex.Value == LanleVo.RaceWorkshop.WorkshopObject.Temporary ? -1 : o.playerInfosIndex.Value,
                        "Explosive Pea"
                    );
                }
                else
                {
                    var direction = new Vector3(
                        impact.x,
                        0,
                        impact.z
                    );
                    // A car sitting exactly at the blast point has no horizontal direction, so the
                    // car's flattened forward vector is used instead.
                    if (direction.sqrMagnitude < 0.0001f)
                    {
                        direction = car.controller.car.forward;
                        direction.y = 0;
                    }

                    // With area of effect on, the push scales from 1 at the centre down to 0.35 at
                    // the edge. For example, radius 10, car radius 1 and distance 5.5 give
                    // Clamp01(0.5) = 0.5, so the scale is Lerp(0.35, 1, 0.5) = 0.675.
                    var scale = p.Settings["PeaAOE"] == 0
                        ? 1f
                        : Mathf.Lerp(
                            0.35f,
                            1f,
                            1f - Mathf.Clamp01(radial / (radius + car.controller.SphereRadius))
                        );
                    var send = ExplosivePeaRules.Force(p.Settings["PeaKnockback"]);
                    // The impulse is the horizontal force plus an upward part of 0.6 times the
                    // force, both scaled. At knockback 30 and full scale, that is 15 outward and 9
                    // up.
                    p.Impulse(
                        car.playerIndex.Value,
                        (direction.normalized * send + Vector3.up * (send * 0.6f)) * scale
                    );
                }
            }
        }

        /// <summary>
        /// Disables every child object and sets the non-public Destroyed setter, which makes Ready
        /// reject the pea afterwards. A pea already marked destroyed is left as it is.
        /// </summary>
        static void Hide(Obstacle o)
        {
            if (o.Destroyed)
            {
                return;
            }

            for (int i = 0; i < o.transform.childCount; i++)
            {
                o.transform.GetChild(i).gameObject.SetActive(false);
            }

            AccessTools
                .PropertySetter(typeof(Obstacle), "Destroyed")
                .Invoke(o, new object[] { true });
        }

        /// <summary>
        /// Handles an explosion packet: marks the id spent, hides the cached pea with that id, and
        /// plays an explosion effect at the packet position.
        /// </summary>
        internal void Explosion(ChaosPacket packet)
        {
            spent.Add(packet.objectId);

            foreach (var o in peas)
            {
                if (
                    o
                    && o.NetworkObject
                    && o.NetworkObjectId == packet.objectId
                )
                {
                    Hide(o);
                }
            }

            // Borrows the first CarExplosionVFX found under any player's death effects as the
            // blast visual.
            Transform source = GameManager.Players
                .Where(x =>
                    x
                    && x.controller
                    && x.controller.effects
                    && x.controller.effects.deathEffects
                )
                .Select(x =>
                    x.controller.effects.deathEffects.transform.Find("CarExplosionVFX")
                )
                .FirstOrDefault(x => x);
            if (source)
            {
                var visual = UnityEngine.Object.Instantiate(source.gameObject);
                visual.transform.position = packet.position;
                visual.SetActive(true);

                // Includes inactive particle systems so every part of the copied effect plays. The
                // copy is destroyed after 5 s.
                foreach (var particle in visual.GetComponentsInChildren<ParticleSystem>(true))
                {
                    particle.Play();
                }

                UnityEngine.Object.Destroy(visual, 5f);
            }
            else
            {
                // If no player has that effect, a colour pulse is shown at the position instead.
                ChaosVisual.Pulse(packet.position, new Color(1f, 0.65f, 0.1f));
            }
        }

        /// <summary>
        /// Called with a component on a pea and the collider that touched it. It returns false when
        /// the mode is inactive or the object is not a pea. For any active pea contact it returns
        /// true, even when no player is found, and Touch then drops the null victim.
        /// </summary>
        internal static bool Replace(Component component, Collider other)
        {
            var plugin = ChaosPlugin.Instance;

            if (!plugin || !plugin.Peas.Active)
            {
                return false;
            }

            var o = component.GetComponentInParent<Obstacle>();

            if (!IsPea(o))
            {
                return false;
            }

            var network = other ? other.GetComponentInParent<PlayerNetworking>() : null;
            // The player is found through a PlayerNetworking parent, then a PlayerData parent, and
            // then the collider's attached rigidbody.
            var victim =
                network
                    ? network.playerInfos
                    : other
                        ? other.GetComponentInParent<PlayerData>()
                        : null;

            if (!victim && other && other.attachedRigidbody)
            {
                victim = other.attachedRigidbody.GetComponentInParent<PlayerData>();
            }

            plugin.Peas.Touch(o, victim);
            return true;
        }
    }

    /// <summary>
    /// Explosive Peas under the host settings: the card text, who a blast reaches and how hard.
    /// </summary>
    internal static class ExplosivePeaRules
    {
        /// <summary>
        /// At the default settings (no death, whole match, area of effect) this is the card text.
        /// </summary>
        internal static string Description(bool deathOnImpact, bool match, bool aoe)
        {
            // For example, (true, false, false) gives "All peas explode on impact, killing the
            // player who hits them for the next race only."
            return "All peas explode on impact, "
                + (deathOnImpact ? "killing " : "launching ")
                + (aoe ? "nearby players" : "the player who hits them")
                + (match ? " for the rest of the match." : " for the next race only.");
        }

        /// <summary>
        /// With area of effect, every car whose sphere reaches into the blast radius; without it,
        /// only the triggering player.
        /// </summary>
        internal static bool Affects(int trigger, int target, bool aoe, float distance, float radius, float carRadius)
        {
            // For example, radius 5 and car radius 1 reach a car at distance 5.8 but not one at
            // 6.2. Without area of effect the distance is ignored.
            return aoe ? distance <= radius + carRadius : target == trigger;
        }

        /// <summary>
        /// Horizontal velocity change for the knockback setting (0 to 100); the default 30 gives 15,
        /// the push of the gate's "Skyward!" launch.
        /// </summary>
        internal static float Force(int knockback)
        {
            // The mapping is linear: 0 gives 0 and 100 gives 50.
            return knockback * 0.5f;
        }
    }
}
