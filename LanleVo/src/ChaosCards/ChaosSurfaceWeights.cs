/*
 * Gives each surface a pick weight from text in its name, icon and material, and chooses an index
 * from a cumulative ticket.
 */
namespace LanleVo.ChaosCards;

using System;

public static class ChaosSurfaceWeights {
    public static int Weight(string name,string icon,string material) {
        string value=(name+" "+icon+" "+material).ToLowerInvariant();
        // Substring checks run in order: magma or lava gives 1, ice or icy gives 2, and anything
        // else gives 4.
        if(value.Contains("magma") || value.Contains("lava")) return 1;
        if(value.Contains("ice") || value.Contains("icy")) return 2;
        return 4;
    }
    /// Select by deterministic ordinal ticket inside the already-finalized candidate total.
    public static int Pick(int[] weights,int ticket) {
        if(weights == null || ticket < 0) return -1;
        // Negative weights count as 0. For weights [1,2,4] and ticket 2, the first weight leaves
        // ticket 1 and the second returns index 1. A ticket of 7 or more returns -1.
        for(int i=0;i<weights.Length;i++) { int weight=Math.Max(0,weights[i]); if(ticket < weight)return i; ticket-=weight; }
        return -1;
    }
}
