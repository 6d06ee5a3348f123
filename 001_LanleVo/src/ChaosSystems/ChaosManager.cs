/*
 * Double-precision vector helpers for distances and steering, plus Harmony patches that tie the
 * plugin into the card catalog, the draft, game start, round end and cleanup. Two postfixes on
 * GenerateObstaclesToSelect run on the host only. One forces the chosen test card into the last
 * draft slot. The other runs last and swaps out card 8 while roles are on or pending. Both write
 * to the local draft array and to the networked index lists, so clients get the same cards.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Game;
using Obstacles;
using Unity.Netcode;
using UnityEngine;

namespace LanleVo.ChaosSystems
{
    public static class ChaosMath
    {
        public struct Point { public double x,y,z; public Point(double x,double y,double z){this.x=x;this.y=y;this.z=z;} public static Point operator-(Point a,Point b)=>new Point(a.x-b.x,a.y-b.y,a.z-b.z); public static Point operator+(Point a,Point b)=>new Point(a.x+b.x,a.y+b.y,a.z+b.z); public static Point operator*(Point a,double t)=>new Point(a.x*t,a.y*t,a.z*t);}
        public static double Dot(Point a,Point b)=>a.x*b.x+a.y*b.y+a.z*b.z;
        static double Clamp(double n,double min,double max)=>Math.Max(min,Math.Min(max,n));
        /// <summary>
        /// Gives the relative velocity's component along the offset; offset (3,4,0) with velocity
        /// (3,0,0) gives 9/5 = 1.8. A near-zero offset returns 0 instead of dividing.
        /// </summary>
        public static double ClosingSpeed(Point offset,Point relativeVelocity){double d=Math.Sqrt(Dot(offset,offset)); return d < 1e-9 ? 0 : Dot(offset,relativeVelocity)/d;}
        /// <summary>
        /// Returns the side-speed change once the push is added, with both speeds clamped to ±cap.
        /// With speed 8, push 5 and cap 10, the result is 10-8 = 2. With speed 12, it is 10-10 = 0,
        /// so a push never carries speed past the cap.
        /// </summary>
        public static double LateralDelta(double sideSpeed,double projection,double polarity,double strength,double dt,double cap)
        {
            double requested=projection*polarity*strength*dt;
            return Clamp(sideSpeed+requested,-cap,cap)-Clamp(sideSpeed,-cap,cap);
        }
        /// <summary>
        /// Projects p onto the segment and clamps t to 0..1, and a near-zero segment falls back to
        /// a. With p (1,1,0) and segment (0,0,0)-(2,0,0), t is 0.5, the nearest point is (1,0,0),
        /// and the result is 1.
        /// </summary>
        public static double SegmentDistanceSquared(Point p,Point a,Point b)
        {
            Point ab=b-a; double denom=Dot(ab,ab); double t=denom<1e-9?0:Clamp(Dot(p-a,ab)/denom,0,1);
            Point offset=p-(a+ab*t); return Dot(offset,offset);
        }
        /// <summary>
        /// Finds the clamped parameters s and t of the nearest points on both segments, handling
        /// degenerate or parallel segments. For (0,0,0)-(2,0,0) and (1,1,0)-(1,3,0): s=0.5, then
        /// t=-0.5 clamps to 0 and s is recomputed as 0.5. The nearest points are (1,0,0) and
        /// (1,1,0), so the result is 1.
        /// </summary>
        public static double SegmentsDistanceSquared(Point p1,Point q1,Point p2,Point q2)
        {
            Point d1=q1-p1,d2=q2-p2,r=p1-p2; double a=Dot(d1,d1),e=Dot(d2,d2),f=Dot(d2,r);
            if(a<1e-9&&e<1e-9)return Dot(r,r);
            double s,t;
            if(a<1e-9){s=0;t=Clamp(f/e,0,1);}
            else{double c=Dot(d1,r); if(e<1e-9){t=0;s=Clamp(-c/a,0,1);}
                else{double b=Dot(d1,d2),den=a*e-b*b; s=Math.Abs(den)>1e-9?Clamp((b*f-c*e)/den,0,1):0;
                    t=(b*s+f)/e; if(t<0){t=0;s=Clamp(-c/a,0,1);}else if(t>1){t=1;s=Clamp((b-c)/a,0,1);}}}
            Point offset=p1+d1*s-(p2+d2*t); return Dot(offset,offset);
        }
    }

    /// <summary>
    /// Cards are ensured both when the obstacle manager wakes and before each random draft pick.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ObstacleManager),"Awake")]
    internal static class ChaosCatalogPatch{[HarmonyLib.HarmonyPostfix][HarmonyLib.HarmonyAfter("lanlevo.tankcards")]static void Postfix(){if(ChaosPlugin.Instance)ChaosPlugin.Instance.EnsureCards();}}
    [HarmonyLib.HarmonyPatch(typeof(ObstacleManager),"GetRandomObstaclesDescriptions")]
    internal static class ChaosDraftPatch{[HarmonyLib.HarmonyPrefix][HarmonyLib.HarmonyAfter("lanlevo.tankcards")]static void Prefix(){if(ChaosPlugin.Instance)ChaosPlugin.Instance.EnsureCards();}}

    [HarmonyLib.HarmonyPatch(typeof(GameManager),"GenerateObstaclesToSelect")]
    internal static class ChaosTestDraftPatch
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyAfter("lanlevo.tankcards")]
        static void Postfix(GameManager __instance)
        {
            var plugin=ChaosPlugin.Instance;
            if(!plugin||!plugin.IsHost||plugin.Settings["DraftCard"]==0) return;
            int offset=plugin.Settings["DraftCard"]-1;
            // Card offset 8 is not forced while roles are on or pending, since the last-priority
            // patch below would replace it anyway.
            if(offset==8 && (plugin.Rules.RolesEnabled||plugin.Rules.PendingRoles)) return;
            var card=plugin.Cards[offset]; if(!card) return;
            // Private draft arrays are fetched by reflection and changed in place.
            var visible=HarmonyLib.AccessTools.Field(typeof(GameManager),"_obstaclesToSelect").GetValue(__instance)
                as ValueTuple<int,ObstacleDescription>[];
            var affixes=HarmonyLib.AccessTools.Field(typeof(GameManager),"_obstacleAffixDescriptions").GetValue(__instance)
                as ValueTuple<int,Obstacles.ObstacleAffixes.ObstacleAffixDescription>[];
            if(visible==null||visible.Length==0)return;
            // The forced card always takes the last visible slot, mirrored into the networked
            // index list.
            int last=visible.Length-1; int index=ObstacleManager.GetIndexFromDescription(card,false);
            visible[last]=new ValueTuple<int,ObstacleDescription>(index,card);
            __instance.networkVariables.obstaclesToSelectIndices[last]=index;
            if(affixes!=null&&last<affixes.Length)
            {
                // The forced card gets no affix: index 0 with ObstacleAffixManager.None.
                affixes[last]=new ValueTuple<int,Obstacles.ObstacleAffixes.ObstacleAffixDescription>(0,Obstacles.ObstacleAffixes.ObstacleAffixManager.None);
                __instance.networkVariables.obstaclesModifiersIndices[last]=0;
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameManager),"GenerateObstaclesToSelect")]
    internal static class ChaosRolesOneShotDraftPatch
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        static void Postfix(GameManager __instance)
        {
            var plugin=ChaosPlugin.Instance;
            if(!plugin||!plugin.IsHost||(!plugin.Rules.RolesEnabled&&!plugin.Rules.PendingRoles)||
               !plugin.Cards[8]) return;
            var manager=ObstacleManager.instance;
            if(!manager||manager.allowedObstacleDescriptions==null)return;
            var visible=HarmonyLib.AccessTools.Field(typeof(GameManager),"_obstaclesToSelect").GetValue(__instance)
                as ValueTuple<int,ObstacleDescription>[];
            if(visible==null)return;
            // Candidates are normal cards with nonzero maxQuantity, excluding card 8, of card 8's
            // rarity. If none match, the rarity filter is dropped, and if the pool is still empty
            // the slot is left alone.
            var pool=manager.allowedObstacleDescriptions.Select((description,index)=>
                new{description,index}).Where(x=>x.description&&x.description.id!=ChaosPlugin.CardId(8)&&
                x.description.type==ObstacleType.Normal&&x.description.maxQuantity!=0&&
                x.description.rarity==plugin.Cards[8].rarity).ToArray();
            if(pool.Length==0) pool=manager.allowedObstacleDescriptions.Select((description,index)=>
                new{description,index}).Where(x=>x.description&&x.description.id!=ChaosPlugin.CardId(8)&&
                x.description.type==ObstacleType.Normal&&x.description.maxQuantity!=0).ToArray();
            if(pool.Length==0)return;
            for(int i=0;i<visible.Length;i++)
            {
                var card=visible[i].Item2;
                if(!card||card.id!=ChaosPlugin.CardId(8))continue;
                var chosen=pool[UnityEngine.Random.Range(0,pool.Length)];
                visible[i]=new ValueTuple<int,ObstacleDescription>(chosen.index,chosen.description);
                __instance.networkVariables.obstaclesToSelectIndices[i]=chosen.index;
                // The note is logged once per replaced slot, only when the test-card setting had
                // chosen this card.
                if(plugin.Settings["DraftCard"]==9)plugin.Note("Roles test-card override ignored: Roles already selected this match.");
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameManager),"StartGame")]
    internal static class ChaosStartPatch{[HarmonyLib.HarmonyPrefix]static bool Prefix()=>!ChaosPlugin.Instance||ChaosPlugin.Instance.CanStart();}
    [HarmonyLib.HarmonyPatch(typeof(GameManager),"CleanUpGame")]
    internal static class ChaosCleanupPatch{[HarmonyLib.HarmonyPrefix]static void Prefix(){if(ChaosPlugin.Instance)ChaosPlugin.Instance.Reset();}}
    [HarmonyLib.HarmonyPatch(typeof(GameManager),"EndRoundClientRpc")]
    internal static class ChaosEndPatch{[HarmonyLib.HarmonyPrefix]static void Prefix(){if(ChaosPlugin.Instance)ChaosPlugin.Instance.EndRound();}}
    [HarmonyLib.HarmonyPatch(typeof(GameManager),"ResetPlayers")]
    internal static class ChaosTemporaryCleanupPatch{[HarmonyLib.HarmonyPostfix]static void Postfix(){if(ChaosPlugin.Instance)ChaosPlugin.Instance.World.CleanTemporary();}}
    [HarmonyLib.HarmonyPatch(typeof(Obstacle),"Respawn")]
    internal static class ChaosTemporaryRespawnPatch{[HarmonyLib.HarmonyPrefix]static bool Prefix(Obstacle __instance)=>__instance.affixIndex.Value!=-90903;}
}
