/*
 * Tracks one round of acknowledgements from the two players of a linked pair.
 */
using System.Collections.Generic;
namespace LanleVo.ChaosSystems {
 public sealed class ChaosLinkCycle {
  public readonly int Epoch,Serial,Pair,A,B;public readonly double Started;
  readonly HashSet<int> ready=new HashSet<int>();
  public ChaosLinkCycle(int epoch,int serial,int pair,int a,int b,double now){Epoch=epoch;Serial=serial;Pair=pair;A=a;B=b;Started=now;}
  public bool Acknowledge(int epoch,int serial,int player){
   // Accepts only a matching epoch and serial from A or B, and returns true the first time each of
   // them acknowledges.
   return epoch==Epoch&&serial==Serial&&(player==A||player==B)?ready.Add(player):false;}
  /// <summary>
  /// When A equals B the cycle can never complete.
  /// </summary>
  public bool Complete=>A!=B&&ready.Count==2;
  public static bool ShouldRespawn(int mode,int lives,bool respawning,bool partnerAvailable){return mode==1&&lives>0&&respawning&&partnerAvailable;}
 }
}
