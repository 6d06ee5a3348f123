/*
 * Registry and catalog builder for extension cards. Register stores copies in a tag-indexed table
 * and invalidates the caches. EnsureCatalog then clones a suitable game description for each new
 * card, renames it, maps its localized strings to the card's text, and rewrites the manager's
 * allowed and hidden lists. The reference-identity fields let repeat calls return at once until
 * the manager, its arrays or the card count change. Modifier cards never spawn. Their hook runs
 * once per card and player per draft, either from the spawn patch or when placements are checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game;
using Obstacles;
using Obstacles.ObstacleGenerationContexts;
using Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Localization;

namespace CyvoLio.ExtendedCore;

public static class CoreCards
{
    /// <summary>
    /// catalogOwner, lastAllowed, lastHidden and installedCount record the last build.
    /// installedCount starts at -1 and is reset on each registration so the next EnsureCatalog
    /// rebuilds.
    /// </summary>
    static readonly RegistrationTable<CardHandle> table=new();static CardHandle[] ordered;static int installedCount=-1;static ObstacleManager catalogOwner;static ObstacleDescription[] lastAllowed;static ObstacleDescription[] lastHidden;
    /// <summary>
    /// Cached in the order of table.Ids and cleared by Register, so the next read picks up new
    /// cards.
    /// </summary>
    internal static IEnumerable<CardHandle> Entries=>ordered??=table.Ids.Select(id=>{table.TryGet(id,out CardHandle handle);return handle;}).ToArray();
    public static int Count=>table.Count;
    /// <summary>
    /// Keys have the form "cardId:networkObjectId" and guard against running a modifier hook twice
    /// in one draft.
    /// </summary>
    static readonly HashSet<string> modifierSelections=new();
    /// <summary>
    /// Keys match by object identity, so only the exact copies made in EnsureCatalog resolve, not
    /// other strings that point at the same table entry.
    /// </summary>
    static readonly Dictionary<LocalizedString,string> text=new(new ReferenceComparer());
    sealed class ReferenceComparer:IEqualityComparer<LocalizedString>
    { public bool Equals(LocalizedString a,LocalizedString b)=>ReferenceEquals(a,b);public int GetHashCode(LocalizedString s)=>System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(s); }

    public static CardHandle Register(CardDefinition definition)
    {
        if(definition==null)throw new ArgumentNullException(nameof(definition));
        // Registration must happen before networking starts, presumably so host and clients build
        // matching tables.
        if(NetworkManager.Singleton&&NetworkManager.Singleton.IsListening)throw new InvalidOperationException("Register cards before joining a network lobby.");
        if(!CorePlugin.Instance)throw new InvalidOperationException("Extended Core must load before its dependent mods.");
        CorePlugin.Instance.RequireModule(definition.ModuleId);
        if(string.IsNullOrWhiteSpace(definition.Name))throw new ArgumentException("Card name is required.");
        // The definition is copied, so later edits to the caller's object have no effect, and a
        // null Description becomes empty text.
        definition=new CardDefinition{Id=definition.Id,ModuleId=definition.ModuleId,Name=definition.Name,Description=definition.Description??"",Template=definition.Template,Rarity=definition.Rarity,ResolveRarity=definition.ResolveRarity,Hidden=definition.Hidden,LegacyAffixTag=definition.LegacyAffixTag,LoadArtwork=definition.LoadArtwork,Attach=definition.Attach,NetworkSpawned=definition.NetworkSpawned,ModifierSelected=definition.ModifierSelected};
        // The tag returned by table.Add is stored on the handle. Clearing ordered and
        // installedCount forces the next EnsureCatalog to install the card.
        var handle=new CardHandle(definition);handle.AffixTag=table.Add(definition.Id,handle,definition.LegacyAffixTag);ordered=null;installedCount=-1;return handle;
    }
    public static CardHandle Find(string id){return id!=null&&table.TryGet(id,out var h)?h:null;}
    internal static CardHandle Find(int tag){return table.TryGet(tag,out var h)?h:null;}    internal static void Freeze()=>table.Freeze();
    internal static void Unfreeze()=>table.Unfreeze();
    internal static bool LocalText(LocalizedString key,out string value){if(key==null){value=null;return false;}return text.TryGetValue(key,out value);}
    /// <summary>
    /// A null source yields an empty LocalizedString. Otherwise a new object is made with the same
    /// table references, so it is a distinct dictionary key.
    /// </summary>
    static LocalizedString Copy(LocalizedString value)=>value==null?new():new(){TableReference=value.TableReference,TableEntryReference=value.TableEntryReference};

    public static void EnsureCatalog()
    {
        var manager=ObstacleManager.instance;if(!manager||manager.allowedObstacleDescriptions==null||manager.allowedObstacleDescriptions.Length==0)return;
        // This early exit needs the same manager, the same array instances and every registered
        // card installed. A card whose template found no source keeps installedCount below Count,
        // so each call retries.
        if(ReferenceEquals(catalogOwner,manager)&&ReferenceEquals(lastAllowed,manager.allowedObstacleDescriptions)&&ReferenceEquals(lastHidden,manager.hiddenObstacleDescriptions)&&installedCount==table.Count)return;
        var source=manager.allowedObstacleDescriptions.Concat(manager.hiddenObstacleDescriptions??Array.Empty<ObstacleDescription>()).Where(d=>d).ToArray();
        foreach(var handle in Entries)
        {
            // Cards that already have a clone are skipped, so repeat runs only build new ones.
            var definition=handle.Definition;if(handle.Description)continue;
            // A game or foreign description already using the card's ID is treated as a conflict
            // and stops the build.
            if(source.Any(d=>d.id==definition.Id))throw new InvalidOperationException("Card ID already registered outside Extended Core: "+definition.Id);
            ObstacleDescription chosen=null;
            // DeleteTool and Modifier sources exclude registered cards so a clone is never copied
            // from another card.
            if(definition.Template==CardTemplate.Pickup)chosen=source.FirstOrDefault(d=>d.id=="bed8133d-50d9-43f9-a313-d5331e2727a6");
            else if(definition.Template==CardTemplate.DeleteTool)chosen=source.FirstOrDefault(d=>Find(d.id)==null&&d.prefab&&d.prefab.GetComponent<ObstacleDelete>());
            else chosen=source.FirstOrDefault(d=>Find(d.id)==null&&d.type==ObstacleType.Turret&&d.prefab);
            if(!chosen)continue;handle.Source=chosen;
            // The clone has unlimited quantity, no generation contexts and no allowed affixes. Its
            // rarity comes from ResolveRarity when set. Its display strings are fresh copies
            // mapped to the card's name and description.
            var clone=UnityEngine.Object.Instantiate(chosen);clone.name=definition.Name;clone.id=definition.Id;clone.maxQuantity=-1;clone.rarity=definition.ResolveRarity?.Invoke()??definition.Rarity;clone.generationContexts=Array.Empty<ObstacleDescriptionGenerationContext>();clone.allowedAffixes=Array.Empty<Obstacles.ObstacleAffixes.ObstacleAffixDescription>();clone.displayName=Copy(chosen.displayName);clone.description=Copy(chosen.description);text[clone.displayName]=definition.Name;text[clone.description]=definition.Description;
            // If artwork loading throws, the clone keeps the source's thumbnail and a note is
            // logged.
            try{if(definition.LoadArtwork!=null)clone.thumbnail=definition.LoadArtwork();}catch(Exception error){CorePlugin.Instance.Note("Artwork fallback for "+definition.Id+": "+error.Message);}
            handle.Description=clone;        }
        var visible=Entries.Where(h=>h.Description&&!h.Definition.Hidden).Select(h=>h.Description).ToArray();
        var hidden=Entries.Where(h=>h.Description&&h.Definition.Hidden).Select(h=>h.Description).ToArray();
        // Registered IDs are removed before the current clones are appended, so rebuilding never
        // duplicates cards. Null entries are kept in place.
        manager.allowedObstacleDescriptions=manager.allowedObstacleDescriptions.Where(d=>!d||Find(d.id)==null).Concat(visible).ToArray();
        manager.hiddenObstacleDescriptions=(manager.hiddenObstacleDescriptions??Array.Empty<ObstacleDescription>()).Where(d=>!d||Find(d.id)==null).Concat(hidden).ToArray();
        // The arrays just assigned are remembered so the next call can detect that nothing
        // changed.
        catalogOwner=manager;lastAllowed=manager.allowedObstacleDescriptions;lastHidden=manager.hiddenObstacleDescriptions;installedCount=Entries.Count(h=>h.Description);
    }
    internal static void BeginDraft()=>modifierSelections.Clear();
    internal static void NotifyModifier(CardHandle card,PlayerData player)
    {
        // Only the host runs hooks. The key lets the spawn patch and the placement check share one
        // notification.
        if(!CorePlugin.Instance.Host||!player)return;string key=card.Id+":"+player.NetworkObjectId;
        if(!modifierSelections.Add(key))return;
        card.Definition.ModifierSelected?.Invoke(player);
    }
    internal static void CompleteModifierPlacements()
    {
        // This only runs during PlaceObstacles. Each player's chosen slot is translated through
        // the networked indices into the manager's description list, with every step
        // bounds-checked.
        var game=GameManager.instance;var manager=ObstacleManager.instance;if(!manager||!CoreGame.IsState(GameManager.GameState.PlaceObstacles))return;
        var indices=game.networkVariables.obstaclesToSelectIndices;var descriptions=manager.allowedObstacleDescriptions;if(indices==null||descriptions==null)return;
        foreach(var player in CoreGame.Players)
        {
            if(!player||!player.selectedObstacle.Value)continue;int slot=player.selectedObstacleIndex.Value;if(slot<0||slot>=indices.Count)continue;
            int index=indices[slot];if(index<0||index>=descriptions.Length||!descriptions[index])continue;var handle=Find(descriptions[index].id);
            if(handle==null||handle.Definition.Template!=CardTemplate.Modifier)continue;
            NotifyModifier(handle,player);
            // The flag is written only where this instance owns the player object.
            if(player.IsOwner&&!player.placedObstacle.Value)player.placedObstacle.Value=true;
        }
    }
}
