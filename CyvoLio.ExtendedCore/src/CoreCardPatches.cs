/*
 * Harmony patches that connect CoreCards to the game's obstacle pipeline. The catalog is rebuilt
 * when the ObstacleManager wakes and again before any draft is rolled. Spawning a card's
 * description swaps in the source obstacle tagged with the card's affix number. When that object
 * network-spawns, the tag finds the card again to restore its description and run its hooks.
 * Localized-string lookups are answered from CoreCards' own text. Modifier picks are marked placed
 * before the game checks placements. Start and cleanup are routed to CorePlugin.
 */
using System;
using System.Linq;
using HarmonyLib;
using Game;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Obstacles.ObstacleGenerationContexts;
using UI;
using UnityEngine;
using UnityEngine.Localization;
using Unity.Netcode;

namespace CyvoLio.ExtendedCore;

[HarmonyPatch(typeof(ObstacleManager),"Awake")] static class CoreCatalogPatch{
    /// <summary>
    /// This runs after the postfixes of the listed Harmony IDs, so descriptions those patches add
    /// to the manager are present when the catalog is built.
    /// </summary>
    [HarmonyPostfix,HarmonyAfter("lanlevo.tankcards","lanlevo.chaossystems","lanlevo.chaoscards")]
    static void Postfix()=>CoreCards.EnsureCatalog();}

[HarmonyPatch(typeof(ObstacleManager),"GetRandomObstaclesDescriptions")]static class CoreDraftCatalogPatch{
    /// <summary>
    /// Priority 800 runs ahead of default-priority prefixes, so other patches already see the
    /// installed cards.
    /// </summary>
    [HarmonyPrefix,HarmonyPriority(800)]
    static void Prefix()=>CoreCards.EnsureCatalog();}

[HarmonyPatch(typeof(GameManager),"GenerateObstaclesToSelect")]static class CoreModifierDraftPatch{
    /// <summary>
    /// Clears the once-per-draft record of modifier notifications before new choices are generated.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix()=>CoreCards.BeginDraft();}

[HarmonyPatch(typeof(GameManager),"GenerateObstaclesToSelect")]static class CoreForceDraftPatch{
    /// <summary>
    /// Priority.Last lets every other postfix fill the selection first, then overwrites only the
    /// final slot.
    /// </summary>
    [HarmonyPostfix,HarmonyPriority(Priority.Last)]
    static void Postfix(GameManager __instance){
        CorePlugin plugin=CorePlugin.Instance;
        // Only the host with a non-blank forced ID changes the draft, because the indices it
        // writes are network variables.
        if(!plugin||!plugin.Host||string.IsNullOrWhiteSpace(plugin.ForcedDraftId))
            return;
        CoreCards.EnsureCatalog();
        CardHandle handle=CoreCards.Find(plugin.ForcedDraftId.Trim());
        // Cards that are unresolved, still uninstalled or Hidden are refused with a note, and the
        // draft is left untouched.
        if(handle==null||!handle.Description||handle.Definition.Hidden){
            plugin.Note("Forced draft card is not an available registered card: "+plugin.ForcedDraftId);
            return;
        }
        var descriptions=AccessTools.Field(typeof(GameManager),"_obstaclesToSelect").GetValue(__instance) as ValueTuple<int,ObstacleDescription>[];
        var affixes=AccessTools.Field(typeof(GameManager),"_obstacleAffixDescriptions").GetValue(__instance) as ValueTuple<int,ObstacleAffixDescription>[];
        if(descriptions==null||descriptions.Length==0)
            return;
        int slot=descriptions.Length-1;
        // The slot stores a position in the manager's list. A card missing from that list returns
        // a negative index, and the draft is left as generated.
        int index=ObstacleManager.GetIndexFromDescription(handle.Description,false);
        if(index<0)
            return;
        descriptions[slot]=new ValueTuple<int,ObstacleDescription>(index,handle.Description);
        __instance.networkVariables.obstaclesToSelectIndices[slot]=index;
        // The forced slot gets affix 0 with ObstacleAffixManager.None, so no random modifier rides
        // on the card. This only happens when the affix array covers that slot.
        if(affixes!=null&&slot<affixes.Length){
            affixes[slot]=new ValueTuple<int,ObstacleAffixDescription>(0,ObstacleAffixManager.None);
            __instance.networkVariables.obstaclesModifiersIndices[slot]=0;
        }
    }
}

[HarmonyPatch(typeof(ObstacleDescription),nameof(ObstacleDescription.Spawn),new[]{typeof(Player.PlayerData),typeof(Vector3),typeof(Quaternion),typeof(Vector3),typeof(bool),typeof(int)})]
static class CoreSpawnPatch{
    [HarmonyPrefix]
    static bool Prefix(ObstacleDescription __instance,Player.PlayerData __0,Vector3 __1,Quaternion __2,Vector3 __3,bool __4,int __5,ref Obstacle __result){
        CardHandle handle=CoreCards.Find(__instance.id);
        if(handle==null)
            return true;
        // The catalog is rebuilt here, after the handle is found and before Source is read.
        CoreCards.EnsureCatalog();
        // Modifier cards spawn nothing. They fire the selection hook and return a null obstacle.
        if(handle.Definition.Template==CardTemplate.Modifier){
            CoreCards.NotifyModifier(handle,__0);
            __result=null;
            return false;        }
        // The source obstacle spawns with the card's AffixTag in place of the requested affix,
        // which lets OnNetworkSpawn find the card. If no source was found, the result is null.
        __result=handle.Source?handle.Source.Spawn(__0,__1,__2,__3,__4,handle.AffixTag):null;
        return false;
    }
}

[HarmonyPatch(typeof(Obstacle),"OnNetworkSpawn")]static class CoreObjectPatch{
    [HarmonyPrefix]
    static void Prefix(Obstacle __instance){
        // The affix index carries the card tag, so obstacles whose index matches no card are
        // ignored.
        var handle=CoreCards.Find(__instance.affixIndex.Value);
        if(handle==null)return;
        CoreCards.EnsureCatalog();
        // This runs before the game's own spawn logic so the object presents the card's cloned
        // description rather than the source's.
        if(handle.Description)__instance.description=handle.Description;
    }
    [HarmonyPostfix]
    static void Postfix(Obstacle __instance){
        var handle=CoreCards.Find(__instance.affixIndex.Value);
        if(handle==null)return;
        // Pickups get a single CorePlacedObject. The GetComponent check stops a second spawn call
        // from adding a duplicate.
        if(handle.Definition.Template==CardTemplate.Pickup&&!__instance.GetComponent<CorePlacedObject>())__instance.gameObject.AddComponent<CorePlacedObject>().Initialize(__instance,handle);
        handle.Definition.NetworkSpawned?.Invoke(__instance);
    }
}

[HarmonyPatch(typeof(LocalizedString),"GetLocalizedString",new Type[0])]static class CoreLocalePatch{
    [HarmonyPrefix]
    static bool Prefix(LocalizedString __instance,ref string __result){if(!CoreCards.LocalText(__instance,out string text))return true;__result=text;return false;}
}

[HarmonyPatch(typeof(TextProcessor),"Process",new[]{typeof(LocalizedString)})]static class CoreTextPatch{
    // TextProcessor gets the same replacement so processed card text shows the card's own name and
    // description.
    [HarmonyPrefix]
    static bool Prefix(LocalizedString __0,ref string __result){if(!CoreCards.LocalText(__0,out string text))return true;__result=text;return false;}
}

[HarmonyPatch(typeof(GameManager),"CheckIfPlayersPlacedObstacles")]static class CoreModifierCompletionPatch{
    /// <summary>
    /// Modifier picks never place an object, so they are marked placed before the game checks
    /// whether everyone has finished.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix()=>CoreCards.CompleteModifierPlacements();}

[HarmonyPatch(typeof(GameManager),"StartGame")]static class CoreStartPatch{
    /// <summary>
    /// Returning false cancels StartGame, which only happens when the plugin exists and CanStart
    /// refuses.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix()=>!CorePlugin.Instance||CorePlugin.Instance.CanStart();}

[HarmonyPatch(typeof(GameManager),"CleanUpGame")]static class CoreCleanupPatch{
    [HarmonyPostfix]
    static void Postfix(){if(CorePlugin.Instance)CorePlugin.Instance.MatchEnded();}}
