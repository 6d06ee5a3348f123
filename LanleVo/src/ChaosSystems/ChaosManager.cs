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
                x.description.type==ObstacleType.Block&&x.description.maxQuantity!=0&&
                x.description.rarity==plugin.Cards[8].rarity).ToArray();
            if(pool.Length==0) pool=manager.allowedObstacleDescriptions.Select((description,index)=>
                new{description,index}).Where(x=>x.description&&x.description.id!=ChaosPlugin.CardId(8)&&
                x.description.type==ObstacleType.Block&&x.description.maxQuantity!=0).ToArray();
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

}
