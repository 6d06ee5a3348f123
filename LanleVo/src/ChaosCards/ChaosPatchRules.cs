/*
 * Tests whether two boxes share a side and splits indexed cells into random, connected groups.
 * Adjacent compares two boxes axis by axis within a 0.15 tolerance. Groups repeatedly starts from
 * a least-connected cell that is still free and grows a breadth-first group to a random size.
 * Every index lands in exactly one group. Ordering is sorted wherever sets are walked, so the
 * result depends only on the Random's sequence.
 */
using System.Linq;

namespace LanleVo.ChaosCards
{
    public static class ChaosPatchRules
    {
        /// <summary>
        /// The overlap arithmetic treats the 0 fields as lower bounds and the 1 fields as upper
        /// bounds.
        /// </summary>
        public struct Box
        {
            public Box(double x0, double y0, double z0, double x1, double y1, double z1)
            {
                this.x0 = x0;
                this.y0 = y0;
                this.z0 = z0;
                this.x1 = x1;
                this.y1 = y1;
                this.z1 = z1;
            }

            public double x0, y0, z0, x1, y1, z1;
        }

        public static bool Adjacent(Box a, Box b)
        {
            double overlapX = System.Math.Min(a.x1, b.x1) - System.Math.Max(a.x0, b.x0);
            double overlapZ = System.Math.Min(a.z1, b.z1) - System.Math.Max(a.z0, b.z0);
            double overlapY = System.Math.Min(a.y1, b.y1) - System.Math.Max(a.y0, b.y0);
            // A gap wider than 0.15 on any axis, Y included, means the boxes are apart.
            if (overlapX < -0.15 || overlapZ < -0.15 || overlapY < -0.15)
            {
                return false;
            }
            // Edges must touch on one horizontal axis and overlap more than 0.2 on the other. For
            // example, x 0..1 and 1..2 with shared z 0..1 gives overlapX 0 and overlapZ 1, which
            // is true. Touching corners give 0 and 0, which is false.
            return System.Math.Abs(overlapX) <= 0.15 && overlapZ > .2 || System.Math.Abs(overlapZ) <= 0.15 && overlapX > .2;
        }

        public static System.Collections.Generic.List<int[]> Groups(int[][] neighbours,
            int minimum, int maximum, System.Random random)
        {
            // The maximum is capped at 64. An empty neighbours array skips the loop and returns an
            // empty list.
            if (minimum < 1 || maximum < minimum || maximum > 64)
            {
                throw new System.ArgumentOutOfRangeException();
            }
            var available = new System.Collections.Generic.HashSet<int>(
                System.Linq.Enumerable.Range(0, neighbours.Length));
            var groups = new System.Collections.Generic.List<int[]>();
            while (available.Count > 0)
            {
                int lowest = int.MaxValue;
                var choices = new System.Collections.Generic.List<int>();
                foreach (int index in available.OrderBy(x => x))
                {
                    // Only neighbours still available count, so out-of-range entries add nothing.
                    // Tied cells are collected and one is picked at random.
                    int count = neighbours[index].Count(available.Contains);
                    if (count < lowest)
                    {
                        lowest = count;
                        choices.Clear();
                    }
                    if (count == lowest)
                    {
                        choices.Add(index);
                    }
                }
                int start = choices[random.Next(choices.Count)];
                // The upper bound of Next is exclusive, so the +1 makes the maximum reachable.
                int target = random.Next(minimum, maximum + 1);
                var queue = new System.Collections.Generic.Queue<int>();
                var queued = new System.Collections.Generic.HashSet<int>();
                var group = new System.Collections.Generic.List<int>();
                queue.Enqueue(start);
                queued.Add(start);
                // Growth also stops when the connected free region runs out, so a group can end up
                // smaller than the minimum.
                while (queue.Count > 0 && group.Count < target)
                {
                    int current = queue.Dequeue();
                    if (!available.Remove(current))
                    {
                        continue;
                    }
                    group.Add(current);
                    foreach (int candidate in neighbours[current].OrderBy(x => x))
                    {
                        // Out-of-range neighbour entries are ignored, and queued stops a cell from
                        // being enqueued twice.
                        if (candidate >= 0 && candidate < neighbours.Length
                            && available.Contains(candidate) && queued.Add(candidate))
                        {
                            queue.Enqueue(candidate);
                        }
                    }
                }
                groups.Add(group.ToArray());
            }
            return groups;
        }
    }
}
