/*
 * Holds the workshop's bookkeeping and geometry. It covers a round history with one entry per
 * epoch, a transfer that splits and rebuilds report text in chunks, and per-player dash, hit and
 * death checks. It also has one-shot attack credits and the double-precision vector math that
 * WorkshopIcons.Line uses. Each stateful class keeps its own collections and offers Clear to reset
 * them. Bad ids, stale serials and duplicate inputs are refused with false rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Game.GameManagerNetworkVariables;

namespace LanleVo.RaceWorkshop
{
    public sealed class WorkshopMatchHistory
    {
        readonly List<Round> rounds = new List<Round>();
        public int Revision { get; private set; }
        public bool Contains(int epoch) => rounds.Any(r => r.epoch == epoch);
        /// <summary>
        /// A repeated epoch returns false and keeps the first text; null text is stored as empty.
        /// </summary>
        public bool Add(int epoch, int number, string text)
        {
            if (rounds.Any(r => r.epoch == epoch)) return false;
            rounds.Add(new Round { epoch = epoch, number = number, text = text ?? "" });
            Revision++;
            return true;
        }
        /// <summary>
        /// Rounds are ordered by epoch, newest first, so epochs 3, 7, 5 render as 7, 5, 3. totals
        /// is appended only when there is at least one round.
        /// </summary>
        public string Render(string totals) => rounds.Count == 0 ? "No completed rounds yet." :
            "COMPLETED ROUNDS: " + rounds.Count + "\nNewest round first. Times are completed start-to-finish runs.\n\n" +
            string.Join("\n\n", rounds.OrderByDescending(r => r.epoch).Select(r => r.text)) + "\n\n" + totals;
        public void Clear() { rounds.Clear(); Revision = 0; }
        sealed class Round { internal int epoch, number; internal string text; }
    }

    public sealed class WorkshopHistoryTransfer
    {
        /// <summary>
        /// Measured in UTF-16 chars, not bytes.
        /// </summary>
        public const int ChunkSize = 2400;
        public static string[] Split(string report)
        {
            var parts = new List<string>();
            report = report ?? "";
            for (int offset = 0; offset < report.Length;)
            {
                var size = Math.Min(ChunkSize, report.Length - offset);
                // Moves the cut back one char rather than split a surrogate pair; a pair at
                // 2399–2400 makes this chunk 2399 long.
                if (offset + size < report.Length && char.IsHighSurrogate(report[offset + size - 1]) && char.IsLowSurrogate(report[offset + size])) size--;
                parts.Add(report.Substring(offset, size));
                offset += size;
            }
            // A null or empty report still gives one empty chunk, so the receiver sees count 1.
            if (parts.Count == 0) parts.Add("");
            return parts.ToArray();
        }
        string[] parts;
        int revision, received;
        public int AppliedRevision { get; private set; }
        /// <summary>
        /// Returns true only on the call that completes a version, with the joined text in report.
        /// A newer version drops any partial older one, and older or already applied versions are
        /// refused.
        /// </summary>
        public bool Accept(int version, int index, int count, string text, out string report)
        {
            report = null;
            // Capping count at 4096 bounds the array made for a new version.
            if (version <= AppliedRevision || version < revision || count < 1 || count > 4096 || index < 0 || index >= count || text == null || text.Length > ChunkSize) return false;
            if (version > revision) { revision = version; parts = new string[count]; received = 0; }
            // A chunk whose count differs from the one that opened this version is refused.
            if (parts == null || parts.Length != count) return false;
            if (parts[index] != null) return false;
            parts[index] = text;
            received++;
            if (received != parts.Length) return false;
            report = string.Concat(parts);
            AppliedRevision = version;
            // Further chunks of this version fail the version <= AppliedRevision check.
            parts = null;
            return true;
        }
        public void Clear() { parts = null; revision = received = AppliedRevision = 0; }
    }

    public sealed class WorkshopCombatRules
    {
        readonly Dictionary<int, int> dashSerial = new Dictionary<int, int>(), deaths = new Dictionary<int, int>();
        readonly Dictionary<int, double> dashUntil = new Dictionary<int, double>();
        readonly HashSet<string> hits = new HashSet<string>();
        /// <summary>
        /// Opens a 0.65-second dash window. Serials must rise per player, so replayed or reordered
        /// dashes are refused.
        /// </summary>
        public bool Dash(int player, int serial, double now)
        {
            int last;
            if (player < 0 || serial <= 0 || !WorkshopRules.Finite(now) || (dashSerial.TryGetValue(player, out last) && serial <= last)) return false;
            dashSerial[player] = serial;
            dashUntil[player] = now + 0.65;
            return true;
        }
        public bool Hit(int attacker, int victim, double now)
        {
            double until; int serial;
            // A hit counts only inside the current dash window and once per dash serial and
            // victim. Example: a dash at 10.0 allows 10.0 to 10.65, and the key "2:5:4" blocks a
            // second hit on player 4 in dash 5 of player 2.
            return attacker >= 0 && victim >= 0 && attacker != victim && WorkshopRules.Finite(now) && dashUntil.TryGetValue(attacker, out until) && now <= until && now >= until - .65 && dashSerial.TryGetValue(attacker, out serial) && hits.Add(attacker + ":" + serial + ":" + victim);
        }
        public bool Death(int victim, int serial)
        {
            int last;
            // Death serials must rise strictly per victim, so a repeated death report is refused.
            if (victim < 0 || serial <= 0 || (deaths.TryGetValue(victim, out last) && serial <= last)) return false;
            deaths[victim] = serial;
            return true;
        }
        public void Clear() { dashSerial.Clear(); dashUntil.Clear(); deaths.Clear(); hits.Clear(); }
    }

    public sealed class WorkshopAttackCredits
    {
        sealed class Attack { internal int attacker; internal string cause; internal readonly HashSet<int> victims = new HashSet<int>(); }
        readonly Dictionary<int, Attack> attacks = new Dictionary<int, Attack>();
        int sequence;
        public int Authorize(int attacker, string cause)
        {
            // Tokens start at 1, so 0 always means no authorization.
            if (attacker < 0) return 0;
            int token = ++sequence;
            attacks[token] = new Attack { attacker = attacker, cause = cause };
            return token;
        }
        public bool Consume(int token, int victim, out int attacker, out string cause)
        {
            attacker = -1; cause = null; Attack attack;
            // Tokens are not removed on use, so one token can credit several victims, each only
            // once, and never the player it was issued to.
            if (victim < 0 || !attacks.TryGetValue(token, out attack) || attack.attacker == victim || !attack.victims.Add(victim)) return false;
            attacker = attack.attacker; cause = attack.cause;
            return true;
        }
        /// <summary>
        /// sequence is not reset, so tokens issued after Clear never match older ones.
        /// </summary>
        public void Clear() { attacks.Clear(); }
    }

    public static class WorkshopMath
    {
        public struct Point
        {
            public double x, y, z;
            public Point(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
            public static Point operator -(Point a, Point b) { return new Point(a.x - b.x, a.y - b.y, a.z - b.z); }
            public static Point operator +(Point a, Point b) { return new Point(a.x + b.x, a.y + b.y, a.z + b.z); }
            public static Point operator *(Point a, double t) { return new Point(a.x * t, a.y * t, a.z * t); }
        }
        public static bool IsLandingContact(bool vehicle, bool supportingSurface, double upNormal)
        {
            // With a unit normal, upNormal >= .5 accepts surfaces tilted up to 60 degrees from
            // flat.
            return !vehicle && supportingSurface && !double.IsNaN(upNormal) && !double.IsInfinity(upNormal) && upNormal >= .5;
        }
        public static double Dot(Point a, Point b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        static double Clamp(double n, double min, double max) { return Math.Max(min, Math.Min(max, n)); }
        public static double ClosingSpeed(Point offset, Point relativeVelocity)
        {
            var distance = Math.Sqrt(Dot(offset, offset));
            // Projects the relative velocity onto the offset direction; points closer than 1e-9
            // give 0 instead of dividing by zero.
            return distance < 1e-9 ? 0 : Dot(offset, relativeVelocity) / distance;
        }
        public static double LateralDelta(double sideSpeed, double projection, double polarity, double strength, double dt, double cap)
        {
            var delta = projection * polarity * strength * dt;
            // Returns the change in the clamped speed. Example: sideSpeed 9, delta 3, cap 10 gives
            // 10 - 9 = 1; at sideSpeed 12 it gives 0.
            return Clamp(sideSpeed + delta, -cap, cap) - Clamp(sideSpeed, -cap, cap);
        }
        public static double SegmentDistanceSquared(Point p, Point a, Point b)
        {
            var ab = b - a; var den = Dot(ab, ab);
            // t is the projection of p onto ab, clamped to the segment; a zero-length segment uses
            // a.
            var t = den < 1e-9 ? 0 : Clamp(Dot(p - a, ab) / den, 0, 1);
            var closest = a + ab * t; var d = p - closest;
            return Dot(d, d);
        }
        /// <summary>
        /// Finds parameter s on the first segment and t on the second for the closest pair of
        /// points, clamps both, and solves s again when t is clamped.
        /// </summary>
        public static double SegmentsDistanceSquared(Point p1, Point q1, Point p2, Point q2)
        {
            var d1 = q1 - p1; var d2 = q2 - p2; var r = p1 - p2;
            double a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r);
            // Both segments are single points, so their distance is just the offset between them.
            if (a < 1e-9 && e < 1e-9) return Dot(r, r);
            double s, t;
            if (a < 1e-9)
            {
                s = 0; t = Clamp(f / e, 0, 1);
            }
            else
            {
                var c = Dot(d1, r);
                if (e < 1e-9) { t = 0; s = Clamp(-c / a, 0, 1); }
                else
                {
                    double b = Dot(d1, d2), den = a * e - b * b;
                    // Near-parallel segments (den near 0) take s = 0 and let t follow from it.
                    s = Math.Abs(den) > 1e-9 ? Clamp((b * f - c * e) / den, 0, 1) : 0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Clamp(-c / a, 0, 1); }
                    else if (t > 1) { t = 1; s = Clamp((b - c) / a, 0, 1); }
                }
            }
            var delta = p1 + d1 * s - (p2 + d2 * t); return Dot(delta, delta);
        }
    }
}
