/*
 * Keeps per-player gate cooldowns and exit ids, rejects placement tokens that do not increase, and
 * tests car points and segments against a ring footprint centred at the origin. Travel records the
 * cooldown and exit that Ready later checks. Crosses clips a segment to a height band, then tests
 * its nearest horizontal point.
 */
using System;
using System.Collections.Generic;

namespace LanleVo.RaceWorkshop;

/// <summary>Server-owned travel gates surviving player objects.</summary>
public sealed class WorkshopPortalLocks
{
 readonly Dictionary<int,Gate> gates=new();
 public ulong Exit(int player){ return gates.TryGetValue(player,out Gate g)?g.Exit:0;}
 /// <summary>
 /// A player with no record is ready whenever now is finite; otherwise the cooldown must have
 /// passed and clearedExit must hold.
 /// </summary>
 public bool Ready(int player,double now,bool clearedExit){ return WorkshopRules.Finite(now)&&(!gates.TryGetValue(player,out Gate g)||(now>=g.Next&&clearedExit));}
 /// <summary>
 /// Cooldown must be finite and between 0 and 10; now 5 with cooldown 2 makes the player ready from
 /// 7.
 /// </summary>
 public void Travel(int player,double now,double cooldown,ulong exit){ if(!WorkshopRules.Finite(now)||!WorkshopRules.Finite(cooldown)||cooldown<0||cooldown>10) throw new ArgumentOutOfRangeException(); gates[player]=new Gate{Next=now+cooldown,Exit=exit};}
 public void Reset(){ gates.Clear();}
 sealed class Gate{public double Next;public ulong Exit;}
}

/// <summary>Monotonically accepted placement requests.</summary>
public sealed class WorkshopPortalTokens
{
 readonly Dictionary<int,int> last=new();
 /// <summary>
 /// Tokens must be positive and above the last accepted one, so 3 after 5 fails and leaves 5
 /// stored.
 /// </summary>
 public bool Accept(int player,int token){ if(token<=0||(last.TryGetValue(player,out int l)&&token<=l))return false;last[player]=token;return true;}
 public void Reset(){ last.Clear();}
}

/// <summary>Torus footprint and sweep predicates.</summary>
public static class WorkshopPortalRules
{
 public const double Radius=1.8,MinimumSpacing=6;
 public static bool Contains(WorkshopMath.Point point,double carRadius)=>Crosses(point,point,carRadius);
 /// <summary>
 /// A strict outside test that ignores height: with carRadius 1 the point must lie beyond 3.1.
 /// </summary>
 public static bool ClearExit(WorkshopMath.Point point,double carRadius){ double outer=Radius+carRadius+.3; return point.x*point.x+point.z*point.z>outer*outer;}
 public static bool Spaced(WorkshopMath.Point a,WorkshopMath.Point b){ if(!Finite(a)||!Finite(b))return false; WorkshopMath.Point d=a-b; return WorkshopMath.Dot(d,d)>=MinimumSpacing*MinimumSpacing;}
 public static bool Crosses(WorkshopMath.Point a,WorkshopMath.Point b,double carRadius)
 {
  if(!Finite(a)||!Finite(b)||!WorkshopRules.Finite(carRadius)||carRadius<=0||carRadius>10)return false;
  // The height band is carRadius ±0.65; a sloped segment is clipped to the part inside it.
  double first=0,last=1,dy=b.y-a.y,lo=carRadius-.65,hi=carRadius+.65;
  if(Math.Abs(dy)<1e-9){if(a.y<lo||a.y>hi)return false;}
  else
  {
   double n=(lo-a.y)/dy,f=(hi-a.y)/dy; if(n>f){double t=n;n=f;f=t;}
   first=Math.Max(first,n);last=Math.Min(last,f); if(first>last)return false;
  }
  // u is the segment's point nearest the vertical axis, kept inside the band; a purely vertical
  // segment uses the band start.
  double dx=b.x-a.x,dz=b.z-a.z,length=dx*dx+dz*dz,u=length<1e-9?first:Math.Max(first,Math.Min(last,-(a.x*dx+a.z*dz)/length));
  // The limit is Radius plus 30% of carRadius, giving 2.1 for carRadius 1.
  double x=a.x+dx*u,z=a.z+dz*u,limit=Radius+carRadius*.3;
  return x*x+z*z<=limit*limit;
 }
 static bool Finite(WorkshopMath.Point p)=>WorkshopRules.Finite(p.x)&&WorkshopRules.Finite(p.y)&&WorkshopRules.Finite(p.z);
}
