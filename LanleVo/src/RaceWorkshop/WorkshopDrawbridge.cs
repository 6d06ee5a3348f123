/*
 * Builds a drawbridge from primitive shapes and moves its two lifting leaves every physics step.
 * Init places the hinge pivots, builds the leaves, landings, ramps and machinery, and registers
 * snap anchors on the native obstacle. Every deck and railing records a CollisionSurface that
 * pairs a moving anchor with its own solid. FixedUpdate turns the schedule angle into opposite
 * hinge rotations and then moves each solid to the pose of its anchor.
 */
using System.Collections.Generic;
using Obstacles;
using UnityEngine;

namespace LanleVo.RaceWorkshop {
    // A crossing with fixed landings and approach ramps whose two hinged
    // leaves rise and fall on the shared bridge schedule; collision boxes
    // follow the moving parts.
    public sealed class WorkshopDrawbridge : MonoBehaviour {
        private const float Width = 5f, DeckThickness = .5f;
        /// <summary>
        /// Along z the pieces butt together. The leaves run from the hinges at ±4.85 inward to
        /// ±.01. The landings, centred at ±5.95, span 4.85 to 7.05. The ramps span 7.05 to 9.45,
        /// which is the outer anchor distance.
        /// </summary>
        private const float HingeDistance = 4.85f, LeafLength = 4.84f;
        private const float FlatLength = 2.2f, RampLength = 2.4f, DeckHeight = .25f, RampRise = .45f;

        private static readonly Color DeckColor = new Color(.43f,.49f,.53f), EdgeColor = new Color(.25f,.31f,.36f);
        private static readonly Color RailColor = new Color(.73f,.77f,.77f), MachineryColor = new Color(.20f,.24f,.28f);
        private static readonly Color WarningYellow = new Color(.97f,.72f,.10f), WarningBlack = new Color(.12f,.14f,.15f);

        /// <summary>
        /// Pairs a transform that moves with the visuals with a solid that Sync places at that
        /// transform's world pose.
        /// </summary>
        private sealed class CollisionSurface {
            internal Transform anchor; internal WorkshopSolid solid;
            internal void Sync(bool enabled){ if (solid != null && anchor) solid.Sync(anchor.position,anchor.rotation,enabled); }
            internal void Disable(){ if (solid != null && solid.box) solid.box.enabled=false; }
            internal void Dispose(){ if(solid!=null)solid.Dispose(); }
        }

        private WorkshopObject bridge;
        private readonly List<CollisionSurface> surfaces = new List<CollisionSurface>();
        private Transform leftHinge, rightHinge;

        // Registers native snap anchors along the bridge axis: the outer ramp
        // tips, points along the deck and a pair either side of the centre.
        private void RegisterPlacementAnchors() {
            if (!bridge || !bridge.obstacle) return;
            var obstacle = bridge.obstacle;
            var root = NewRoot("Drawbridge snap anchors (temporary)", obstacle.transform, Vector3.zero, Quaternion.identity);
            // deckTop is DeckHeight plus half of DeckThickness (.25 + .25). About .05 is the top
            // of the tilted ramp at its outer end.
            float outerEnd = 9.450001f, rampTipHeight = .050000012f, deckTop = .5f;
            var anchors = new List<Transform>();
            // Anchors beyond ±7.05, the seam between landing and ramp, follow the ramp slope down
            // to ramp-tip height at the outer end. The ±.03 pair straddles the .02 gap between the leaves.
            foreach (float z in new float[] { -outerEnd,-7.1f,-5f,-3f,-1f,-.03f,.03f,1f,3f,5f,7.1f,outerEnd }) {
                float height = Mathf.Abs(z) > 7.05f ? Mathf.Lerp(deckTop, rampTipHeight, Mathf.InverseLerp(7.05f, outerEnd, Mathf.Abs(z))) : deckTop;
                Vector3 pointWorld = transform.TransformPoint(new Vector3(0,height,z));
                // Anchors on the negative side are turned 180 degrees, so every anchor faces
                // outward along the bridge axis.
                Quaternion worldRotation = transform.rotation * Quaternion.Euler(0,z<0?180:0,0);
                // Poses are computed in the bridge's frame and then converted into the root's
                // local space, so they stay right even if the obstacle transform differs from this
                // one.
                anchors.Add(NewRoot("Snap at "+z.ToString("0.00"), root, root.InverseTransformPoint(pointWorld), Quaternion.Inverse(root.rotation)*worldRotation));
            }
            if (obstacle.anchors==null) obstacle.anchors=new Obstacle.ObstacleAnchors();
            obstacle.anchors.anchorsTransforms = anchors.ToArray();
            obstacle.anchors.Init(obstacle);
            if (WorkshopPlugin.Instance) WorkshopPlugin.Instance.Note("Drawbridge: initialized "+anchors.Count.ToString()+" native snap anchors (outer ends and centre included).");
        }

        internal void Init(WorkshopObject owner) {
            bridge = owner;
            leftHinge = NewRoot("Left lifting hinge", transform, new Vector3(0,DeckHeight,-HingeDistance), Quaternion.identity);
            rightHinge = NewRoot("Right lifting hinge", transform, new Vector3(0,DeckHeight,HingeDistance), Quaternion.identity);
            BuildLeaf(leftHinge,1,"Left leaf");
            // The inward sign makes each leaf extend from its hinge toward the centre. For
            // example, the left leaf is centred at -4.85 + 2.42.
            BuildLeaf(rightHinge,-1,"Right leaf");
            float outerZ=5.95f, rampZ=8.25f;
            // atan2(.45, 2.4) is about 10.6 degrees. The hypotenuse, about 2.44, makes the tilted
            // ramp cover 2.4 along z.
            float rampAngleDegrees=Mathf.Atan2(RampRise,RampLength)*Mathf.Rad2Deg;
            float rampHypotenuse=Mathf.Sqrt(RampLength*RampLength+RampRise*RampRise);
            for (int side=-1; side<=1; side+=2) {
                string lane=side<0?"Left":"Right";
                var flat = BuildDeck(transform,lane+" fixed landing",new Vector3(0,DeckHeight,side*outerZ),Quaternion.identity,new Vector3(Width,DeckThickness,FlatLength+.04f));
                BuildEdges(flat,FlatLength,false); BuildHandrails(flat,FlatLength,false);
                // A positive x rotation lowers the +z end, and the left side uses the negative
                // angle, so both ramps slope down outward. The extra .04 overlaps the seams.
                var ramp = BuildDeck(transform,lane+" approach ramp",new Vector3(0,DeckHeight*.1f,side*rampZ),Quaternion.Euler(side*rampAngleDegrees,0,0),new Vector3(Width,DeckThickness,rampHypotenuse+.04f));
                BuildEdges(ramp,rampHypotenuse,false); BuildHandrails(ramp,rampHypotenuse,false);
                BuildHingeMachinery(side);
            }
            RegisterPlacementAnchors();
        }

        private static Transform NewRoot(string name, Transform parent, Vector3 position, Quaternion rotation) {
            var t = new GameObject(name).transform; t.SetParent(parent,false); t.localPosition=position; t.localRotation=rotation; return t;
        }

        private Transform BuildDeck(Transform parent,string name,Vector3 position,Quaternion rotation,Vector3 size) {
            var anchor = NewRoot(name,parent,position,rotation);
            WorkshopVisual.Shape(PrimitiveType.Cube,name+" surface",DeckColor,size).transform.SetParent(anchor,false);
            var solid = WorkshopSolid.Create(name+" physics",size);
            surfaces.Add(new CollisionSurface { anchor=anchor, solid=solid });
            return anchor;
        }

        private void BuildLeaf(Transform hinge,int inward,string name) {
            var leaf = BuildDeck(hinge,name,new Vector3(0,0,inward*LeafLength*.5f),Quaternion.identity,new Vector3(Width,DeckThickness,LeafLength));
            BuildEdges(leaf,LeafLength,true); BuildHandrails(leaf,LeafLength,true);
            // seamZ is measured from the leaf centre. Going 2.24 inward puts the stripes about .18
            // short of the leaf's inner tip, beside the central gap.
            float seamZ=inward*(FlatLength+.04f);
            for (int i=0;i<6;i++) {
                var stripe=WorkshopVisual.Shape(PrimitiveType.Cube,name+" centre hazard stripe "+i,i%2==0?WarningYellow:WarningBlack,new Vector3(Width/6f,.014f,.30f));
                stripe.transform.SetParent(leaf,false); stripe.transform.localPosition=new Vector3(-Width*.5f+Width*(i+.5f)/6f,DeckThickness*.5f+.01f,seamZ);
            }
        }

        private static void BuildEdges(Transform deck,float length,bool lifting) {
            for(int s=-1;s<=1;s+=2){
                var edge=WorkshopVisual.Shape(PrimitiveType.Cube,lifting?"Lifting side girder":"Approach side girder",EdgeColor,new Vector3(.20f,.35f,length));
                edge.transform.SetParent(deck,false); edge.transform.localPosition=new Vector3(s*(Width*.5f-.07f),-.2f,0);
            }
        }

        private void BuildHandrails(Transform deck,float length,bool lifting) {
            for(int s=-1;s<=1;s+=2){
                float x=s*(Width*.5f-.11f);
                var rail=WorkshopVisual.Shape(PrimitiveType.Cube,"Drawbridge guardrail",RailColor,new Vector3(.10f,.10f,length-.14f));
                rail.transform.SetParent(deck,false); rail.transform.localPosition=new Vector3(x,.52f+.25f,0);
                // Each railing gets its own moving solid, so the railings on a leaf lift with it.
                // The box spans heights .235 to .835 in the deck's frame.
                var railAnchor=NewRoot("Drawbridge railing collision anchor",deck,new Vector3(x,.535f,0),Quaternion.identity);
                var solid=WorkshopSolid.Create("Drawbridge solid railing",new Vector3(.14f,.60f,length-.14f));
                surfaces.Add(new CollisionSurface { anchor=railAnchor, solid=solid });
                for(int i=0;i<3;i++){
                    var post=WorkshopVisual.Shape(PrimitiveType.Cube,"Drawbridge rail post",MachineryColor,new Vector3(.12f,.65f,.12f));
                    post.transform.SetParent(deck,false); post.transform.localPosition=new Vector3(x,.23f+.25f,(i-1)*(length*.5f-.16f));
                }
            }
        }

        private void BuildHingeMachinery(int side) {
            float z=side*HingeDistance;
            var axle=WorkshopVisual.Shape(PrimitiveType.Cylinder,"Drawbridge hinge axle",MachineryColor,new Vector3(.2f,Width*.56f,.2f));
            axle.transform.SetParent(transform,false); axle.transform.localPosition=new Vector3(0,DeckHeight,z); axle.transform.localRotation=Quaternion.Euler(0,0,90);
            for(int side2=-1;side2<=1;side2+=2){
                var housing=WorkshopVisual.Shape(PrimitiveType.Cube,"Drawbridge machinery housing",MachineryColor,new Vector3(.55f,.85f,1.05f));
                housing.transform.SetParent(transform,false); housing.transform.localPosition=new Vector3(side2*2.82f,.28f,z);
                var top=WorkshopVisual.Shape(PrimitiveType.Cube,"Drawbridge machinery top",RailColor,new Vector3(.66f,.12f,1.16f));
                top.transform.SetParent(transform,false); top.transform.localPosition=new Vector3(side2*2.82f,.75f,z);
            }
        }

        private void FixedUpdate() {
            var plugin = WorkshopPlugin.Instance; if (!plugin || !bridge || leftHinge==null || rightHinge==null) return;
            // While the bridge is unplaced, still being placed, or reserved by the relocation
            // service, the leaves stay flat and the solids are synced as disabled.
            bool enabled = bridge.Placed && !bridge.obstacle.IsCurrentlyBeingPlaced && !plugin.Relocate.Reserved(bridge.obstacle);
            // The angle depends only on shared elapsed world time and three settings, so bridges
            // with the same settings move in step. With the rules inactive, the angle is 0.
            float angle=enabled && plugin.Rules.active ? (float)WorkshopBridgeRules.Angle(plugin.World.Elapsed,plugin.Settings["BridgeOn"],plugin.Settings["BridgeOff"],plugin.Settings["BridgeMove"]) : 0;
            // The leaves point opposite ways. -angle tips the left leaf's +z end up, and +angle
            // tips the right leaf's -z end up, so both rise from the middle.
            leftHinge.localRotation=Quaternion.Euler(-angle,0,0);
            rightHinge.localRotation=Quaternion.Euler(angle,0,0);
            for(int i=0;i<surfaces.Count;i++) surfaces[i].Sync(enabled);
        }


        /// <summary>
        /// FixedUpdate stops while the component is disabled, so the boxes are switched off
        /// directly here.
        /// </summary>
        private void OnDisable() {
            for(int i=0;i<surfaces.Count;i++) surfaces[i].Disable();
        }

        private void OnDestroy() {
            // Solids are reached only through surfaces, so each one is disposed here and the list
            // is cleared.
            for(int i=0;i<surfaces.Count;i++) surfaces[i].Dispose();
            surfaces.Clear();
        }
    }
}
