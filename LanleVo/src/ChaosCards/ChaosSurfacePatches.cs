/*
 * Splits level tiles into connected patches and hands the patches to ChaosPatchRules.Groups. For
 * each tile it builds a world-space bounding box and, for readable meshes, a set of world vertices
 * snapped to a 0.1-unit grid. Two tiles are connected when they share at least two snapped
 * vertices. Box adjacency is used instead when either tile has no vertex data or they share
 * exactly one vertex. The adjacency lists are grouped within the minimum and maximum sizes using
 * the given random source, and the indices are mapped back to tiles.
 */
namespace LanleVo.ChaosCards;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using World;

internal static class ChaosSurfacePatches {
    /// <summary>
    /// Mesh properties are read through reflection. A null property skips the bounds or vertex
    /// step, leaving the GetBounds box and the box-only test.
    /// </summary>
    static readonly PropertyInfo Readable=typeof(Mesh).GetProperty("isReadable");
    static readonly PropertyInfo Vertices=typeof(Mesh).GetProperty("vertices");
    static readonly PropertyInfo MeshBounds=typeof(Mesh).GetProperty("bounds");
    internal static List<List<LevelTileObject>> Build(List<LevelTileObject> tiles,int minimum,int maximum,System.Random random) {
        int count=tiles.Count;
        var ownBoxNearby=new HashSet<int>[count]; var useVertices=new bool[count];
        var boxes=new ChaosPatchRules.Box[count];
        var vertexOwners=new Dictionary<Vertex,List<int>>();
        for(int i=0;i<count;i++) {
            ownBoxNearby[i]=new HashSet<int>();
            LevelTileObject current=tiles[i];
            Mesh mesh=current.nonBatchedMesh;
            if(!mesh) { var filter=current.GetComponent<MeshFilter>(); if(filter) mesh=filter.sharedMesh; }
            Bounds world=current.GetBounds().Item1;
            try {
                if(mesh && MeshBounds!=null) { var local=(Bounds)MeshBounds.GetValue(mesh,null);
                    world=new Bounds(current.transform.TransformPoint(local.center),Vector3.zero);
                    // All eight corners of the local box are transformed because rotation can tilt
                    // it. Encapsulating them gives an axis-aligned world box that fully contains
                    // the mesh.
                    for(int corner=0;corner<8;++corner) world.Encapsulate(current.transform.TransformPoint(local.center+new Vector3((corner&1)==0?-local.extents.x:local.extents.x,(corner&2)==0?-local.extents.y:local.extents.y,(corner&4)==0?-local.extents.z:local.extents.z))); }
                if(mesh && Readable!=null && Vertices!=null && (bool)Readable.GetValue(mesh,null)) {
                    var localVertices=Vertices.GetValue(mesh,null) as Vector3[];
                    // Meshes above 50,000 vertices are left to the box test.
                    if(localVertices!=null && localVertices.Length>0 && localVertices.Length<=50000) { useVertices[i]=true;
                        var unique=new HashSet<Vertex>();
                        // The per-tile set ensures each snapped vertex lists a tile once. Tiles
                        // are visited in ascending order, so each owners list stays sorted.
                        foreach(var local in localVertices) { var key=new Vertex(current.transform.TransformPoint(local)); if(unique.Add(key)) { if(!vertexOwners.TryGetValue(key,out var owners))vertexOwners[key]=owners=new List<int>();owners.Add(i);} }
                    }
                }
            }catch(Exception) {
                useVertices[i]=false;
            }
            boxes[i]=new ChaosPatchRules.Box(world.min.x,world.min.y,world.min.z,world.max.x,world.max.y,world.max.z);
        }
        var ownVertexHits=new Dictionary<ulong,int>();
        foreach(var shared in vertexOwners.Values)
            for(int i=0;i<shared.Count;i++) for(int j=i+1;j<shared.Count;j++) { var key=(ulong)(uint)shared[i]<<32 | (uint)shared[j]; ownVertexHits.TryGetValue(key,out var hits); ownVertexHits[key]=hits+1; }
        for(int i=0;i<count;i++) for(int j=i+1;j<count;j++) {
            ownVertexHits.TryGetValue((ulong)(uint)i<<32 | (uint)j,out var hits);
            bool connected=hits>=2;
            // A single shared vertex alone does not connect two tiles. For example, tiles with 1
            // hit still need their boxes to be adjacent.
            if(!connected && (!useVertices[i] || !useVertices[j] || hits==1))
                connected=ChaosPatchRules.Adjacent(boxes[i],boxes[j]);
            if(connected) { ownBoxNearby[i].Add(j); ownBoxNearby[j].Add(i); }
        }
        var nearby=ownBoxNearby.Select(x=>x.ToArray()).ToArray();
        return ChaosPatchRules.Groups(nearby,minimum,maximum,random).Select(group=>group.Select(i=>tiles[i]).ToList()).ToList();
    }
    readonly struct Vertex:IEquatable<Vertex> {
        readonly long x,y,z;
        /// <summary>
        /// Rounds each coordinate to a 0.1 grid, so for example x = 1.04 gives 10 and x = 1.06
        /// gives 11. Points on adjacent tiles that nearly coincide then hash alike.
        /// </summary>
        internal Vertex(Vector3 point){x=(long)Math.Round(point.x/0.1);y=(long)Math.Round(point.y/0.1);z=(long)Math.Round(point.z/0.1);}
        public bool Equals(Vertex other)=>x==other.x && y==other.y && z==other.z;
        public override bool Equals(object other)=>other is Vertex && Equals((Vertex)other);
        public override int GetHashCode()=>unchecked((int)(x*73856093L^y*19349663L^z*83492791L));
    }
}
