/*
 * Keeps candidates in input order. It skips ids that are taken or ineligible, self pairs, and
 * pairs that are ineligible or not mutual. Null candidates or a limit of 0 or less give an empty
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanleVo.RaceWorkshop {
    // Paired objects are selected together or not at all, and both count
    // toward the limit; unpaired objects count once.
    public static class WorkshopDuplicateRules {
        public static ulong[] Select(IEnumerable<ulong> candidates, Func<ulong,bool> eligible,
                                     Func<ulong,ulong> partner, int limit) {
            var sources=new List<ulong>(); var used=new HashSet<ulong>();
            if(candidates==null||limit<=0)return sources.ToArray();
            foreach(var id in candidates){ if(used.Contains(id)||!eligible(id))continue; var other=partner(id);
                if(other==id||(other!=0&&(!eligible(other)||partner(other)!=id)))continue;
                // With limit 2, pair A–B fills both slots. A later unpaired C (cost 1) is then
                // skipped without ending the loop.
                int cost=1+((other!=0&&!used.Contains(other))?1:0); if(sources.Count+cost>limit)continue;
                sources.Add(id); used.Add(id); if(cost==2){sources.Add(other);used.Add(other);}
            }
            return sources.ToArray();
        }
    }
}
