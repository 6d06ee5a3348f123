/*
 * Stores values under a unique id and a unique integer tag, taking the given tag or deriving one
 * from the id's characters, and looks values up by either key. Add throws between Freeze and
 * Unfreeze.
 */
using System;
using System.Collections.Generic;
namespace CyvoLio.ExtendedCore;
/// <summary>Cards by stable id and by affix tag. A card without a legacy tag gets one derived from its id, so every peer assigns the same tag.</summary>
internal sealed class RegistrationTable<T>
{
    const int AutoBase=-1000000000,AutoRange=100000000;
    readonly List<string> ids=new();readonly Dictionary<string,T> byId=new(StringComparer.Ordinal);readonly Dictionary<int,T> byTag=new();bool frozen;
    public IEnumerable<string> Ids=>ids;
    public int Count=>ids.Count;
    public bool TryGet(string id,out T value)=>byId.TryGetValue(id,out value);
    public bool TryGet(int tag,out T value)=>byTag.TryGetValue(tag,out value);
    public int Add(string id,T value,int? legacyTag)
    {
        // Every check throws before any insert, so a rejected Add leaves ids, byId and byTag
        // unchanged.
        if(frozen)throw new InvalidOperationException("Registrations are closed while a network session is running.");
        if(string.IsNullOrWhiteSpace(id)||id.Length>128)throw new ArgumentException("A stable card ID of at most 128 characters is required.");
        if(byId.ContainsKey(id))throw new InvalidOperationException("Duplicate card ID: "+id);
        int tag=legacyTag??AutoTag(id);
        if(byTag.ContainsKey(tag))throw new InvalidOperationException("Affix tag "+tag+" is already taken; card "+id);
        ids.Add(id);byId.Add(id,value);byTag.Add(tag,value);return tag;
    }
    int AutoTag(string id)
    {
        uint hash=2166136261;foreach(char c in id){hash^=c;hash*=16777619;}
        // Tags fall between AutoBase and AutoBase+AutoRange-1. A taken tag probes upward and wraps
        // from the top back to AutoBase. For example, hash%AutoRange of 5 gives -999999995, or
        // -999999994 if that is taken.
        int tag=AutoBase+(int)(hash%AutoRange);while(byTag.ContainsKey(tag))tag=tag==AutoBase+AutoRange-1?AutoBase:tag+1;return tag;
    }
    public void Freeze()=>frozen=true;
    public void Unfreeze()=>frozen=false;
}
