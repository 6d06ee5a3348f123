/*
 * Builds the workshop's placeable obstacles at runtime from primitive shapes. WorkshopSolid is a
 * hidden kinematic box that Sync repositions each call and only makes solid while active.
 * WorkshopTrafficLight switches between green and red on a fixed clock and watches each locally
 * owned player's position in its own local space. When a player crosses the zone plane on red, it
 * sends a traffic violation request through the plugin. WorkshopUfo animates a hovering saucer
 * and, on a staggered timer, shows a tractor cone and applies upward swirling forces to locally
 * owned players inside it. Both behaviours stop and reset when the owner object is not placed or
 * the race rules are inactive.
 */
namespace LanleVo.RaceWorkshop;
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Game;
using Obstacles;
using CyvoLio.Expanded;
using Unity.Netcode;
using UnityEngine;

/// <summary>Marks a workshop solid as cargo support.</summary>
public sealed class WorkshopCargoSupport : MonoBehaviour { }

/// <summary>Kinematic box collider on the obstacle layer, enabled while active.</summary>
internal sealed class WorkshopSolid
{
    /// <summary>
    /// The root owns the rigidbody, collider and marker component, so destroying it in Dispose
    /// removes all three.
    /// </summary>
    private Rigidbody body; internal GameObject root; internal BoxCollider box;
    internal static WorkshopSolid Create(string name, Vector3 size) {
        var item = new WorkshopSolid();
        item.root = new GameObject(name);
        int layer = LayerMask.NameToLayer("MapObstacle");
        // Falls back from the "MapObstacle" layer to "Obstacle", and then to layer 0 when neither
        // name exists.
        if (layer < 0) layer = LayerMask.NameToLayer("Obstacle");
        item.root.layer = layer >= 0 ? layer : 0;
        item.body = item.root.AddComponent<Rigidbody>(); item.body.isKinematic = true; item.body.useGravity = false;
        // The detection mode is set through reflection and only if the property exists and is
        // writable; any failure is ignored, which leaves the default mode.
        var mode = typeof(Rigidbody).GetProperty("collisionDetectionMode");
        if (mode != null && mode.CanWrite) {
            try { mode.SetValue(item.body, Enum.Parse(mode.PropertyType, "ContinuousSpeculative"), null); }
            catch (Exception) { }
        }
        item.root.AddComponent<WorkshopCargoSupport>();
        // The collider starts disabled and only becomes solid once Sync is called with active set
        // to true.
        item.box = item.root.AddComponent<BoxCollider>(); item.box.size = size; item.box.isTrigger = false; item.box.enabled = false;
        return item;
    }
    internal void Sync(Vector3 position, Quaternion rotation, bool active) {
        if (!root) return;
        // Reapplies the kinematic, no-gravity and collision flags on each sync before moving the
        // body, so the box is always placed as a kinematic object.
        body.isKinematic = true; body.useGravity = false; body.detectCollisions = true;
        body.position = position; body.rotation = rotation;
        box.enabled = active;
    }
    internal void Dispose() { if (root) UnityEngine.Object.Destroy(root); }
}
/// <summary>
/// The local display cue for a confirmed Stop Light penalty: the offender's screen shows the
/// point lost, the light owner's screen the point won. Preload builds the overlay ahead.
/// </summary>
public sealed class WorkshopTrafficFeedback : MonoBehaviour
{
    internal static void Preload() => WorkshopOverlay.StartUi();
    internal static void Show(int offender, int owner) {
        Player.PlayerData driver = WorkshopPlugin.Player(offender), light = WorkshopPlugin.Player(owner);
        if (driver && driver.IsOwner) WorkshopOverlay.Notice("Stop Light: crossed on red, -1 point");
        if (light && light.IsOwner && owner != offender) WorkshopOverlay.Notice("Stop Light: " + (driver ? driver.DisplayNameRaw : "a driver") + " crossed on red, +1 point");
    }
}

/// <summary>
/// Traffic light crossing zone. A local player who crosses the zone while the
/// light is red is reported as a traffic violation.
/// </summary>
public sealed class WorkshopTrafficLight : MonoBehaviour
{
    private static readonly Color Red = new Color(1f, .08f, .06f, .48f);
    private static readonly Color Green = new Color(.06f, 1f, .16f, .38f);
    /// <summary>
    /// Set by Init; until then Update treats the light as inactive.
    /// </summary>
    private WorkshopObject owner;
    private Renderer zoneRenderer, redRenderer, greenRenderer;
    private readonly List<Renderer> boundaryRenderers = new List<Renderer>();
    /// <summary>
    /// Last local-space position of each player index, used to detect a change of side between
    /// frames.
    /// </summary>
    private readonly Dictionary<int, Vector3> previous = new Dictionary<int, Vector3>();
    /// <summary>
    /// Player indices that may not be reported again until they are re-armed in Update.
    /// </summary>
    private readonly HashSet<int> triggered = new HashSet<int>();
    /// <summary>
    /// Unscaled time of each player's last reported violation, keyed by player index.
    /// </summary>
    private readonly Dictionary<int, float> lastKill = new Dictionary<int, float>();
    /// <summary>
    /// lastEpoch starts at -1 so the first active frame always clears the tracking state.
    /// </summary>
    private bool lastRed; private int lastEpoch = -1;

    /// <summary>
    /// Must be called once after the component is added; it builds the visuals and starts the light
    /// green.
    /// </summary>
    internal void Init(WorkshopObject item) {
        owner = item; WorkshopTrafficFeedback.Preload();
        var zone = WorkshopVisual.Shape(PrimitiveType.Cube, "Traffic light crossing zone", Green,
            new Vector3(7f, .045f, 1.15f));
        zone.transform.SetParent(transform, false);
        zone.transform.localPosition = new Vector3(0f, .08f, 0f);
        zoneRenderer = zone.GetComponent<Renderer>();
        // These half sizes and height match the bounds Update tests the crossing point against
        // (3.6 wide, up to 6.3 high).
        const float halfWidth = 3.6f, halfDepth = .65f, height = 6.3f;
        Color boundary = new Color(1f, .09f, .08f, .9f);
        Vector3[] f = { new Vector3(-halfWidth,.12f,-halfDepth), new Vector3(halfWidth,.12f,-halfDepth),
            new Vector3(halfWidth,.12f,halfDepth), new Vector3(-halfWidth,.12f,halfDepth) };
        // Each corner adds a floor edge, a vertical post and a top edge, giving 12 boundary lines.
        for (int i = 0; i < 4; i++) {
            Vector3 a = f[i], b = f[(i+1)%4];
            AddBoundary(a, b, boundary); AddBoundary(a, new Vector3(a.x,height,a.z), boundary);
            AddBoundary(new Vector3(a.x,height,a.z), new Vector3(b.x,height,b.z), boundary);
        }
        var pole = WorkshopVisual.Shape(PrimitiveType.Cylinder, "Traffic light pole",
            new Color(.22f,.24f,.27f), new Vector3(.13f,2.4f,.13f));
        pole.transform.SetParent(transform,false); pole.transform.localPosition = new Vector3(-4f,2.4f,0f);
        var box = WorkshopVisual.Shape(PrimitiveType.Cube,"Traffic signal",new Color(.09f,.10f,.11f),
            new Vector3(.85f,2.1f,.65f));
        box.transform.SetParent(transform,false); box.transform.localPosition=new Vector3(-4f,5.1f,0f);
        var red=WorkshopVisual.Shape(PrimitiveType.Sphere,"Red lens",Red,new Vector3(.55f,.55f,.16f));
        red.transform.SetParent(transform,false); red.transform.localPosition=new Vector3(-4f,5.7f,-.37f);
        redRenderer=red.GetComponent<Renderer>();
        var green=WorkshopVisual.Shape(PrimitiveType.Sphere,"Green lens",Green,new Vector3(.55f,.55f,.16f));
        green.transform.SetParent(transform,false); green.transform.localPosition=new Vector3(-4f,4.5f,-.37f);
        greenRenderer=green.GetComponent<Renderer>();
        SetLight(false);
    }
    private void AddBoundary(Vector3 a, Vector3 b, Color color) {
        var line=WorkshopVisual.Line(a,b,color,.065f); line.transform.SetParent(transform,false);
        boundaryRenderers.Add(line.GetComponent<Renderer>());
    }
    private static void Tint(Renderer renderer, Color color) {
        if (!renderer) return;
        // Colours the renderer's shared material, setting whichever of the "_BaseColor" and
        // "_Color" properties it has.
        Material material=renderer.sharedMaterial;
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor",color);
        if (material.HasProperty("_Color")) material.SetColor("_Color",color);
    }
    private void SetLight(bool red) {
        lastRed=red; Tint(zoneRenderer,red?Red:Green);
        foreach (Renderer line in boundaryRenderers) Tint(line,red
            ? new Color(1f,.06f,.05f,.95f) : new Color(.08f,.70f,.22f,.32f));
        Tint(redRenderer,red?new Color(1f,.08f,.06f):new Color(.19f,.035f,.03f));
        Tint(greenRenderer,red?new Color(.025f,.16f,.035f):new Color(.08f,1f,.12f));
    }
    /// <summary>
    /// Runs on every client but only checks players this client owns, so each client reports only
    /// its own local player.
    /// </summary>
    private void Update() {
        var plugin = WorkshopPlugin.Instance;
        if (!plugin || !owner || !owner.Placed || !plugin.Racing || !plugin.Rules.active) {
            previous.Clear(); triggered.Clear(); lastKill.Clear();
            if (lastRed) SetLight(false);
            return;
        }
        // A new rules epoch drops all crossing history, so a violation from an earlier round does
        // not block re-arming.
        if (lastEpoch != plugin.Rules.epoch) { lastEpoch=plugin.Rules.epoch; previous.Clear(); triggered.Clear(); lastKill.Clear(); }
        // The light changes every TrafficSeconds of world time, green first: at 3 seconds, Elapsed
        // 4.5 gives 4.5/3 = 1 (odd), so the light is red.
        bool red = ((int)(plugin.World.Elapsed / plugin.Settings["TrafficSeconds"]) % 2) == 1;
        if (red != lastRed) SetLight(red);
        foreach (Player.PlayerData data in Game.GameManager.Players) {
            if (!data || !data.IsOwner || !data.controller || !data.controller.sphereRigidbody) continue;
            int player = data.playerIndex.Value;
            // Working in the light's local space makes the zone plane z = 0 whatever the
            // obstacle's rotation.
            Vector3 current = transform.InverseTransformPoint(data.controller.sphereRigidbody.position);
            // Dead or finished players are marked as triggered, so they must move clear of the
            // zone before they can be reported again.
            if (data.isDead.Value || data.finishedRace.Value) { previous.Remove(player); triggered.Add(player); continue; }
            if (triggered.Contains(player)) {
                // A triggered player is re-armed only after moving clearly away
                // from the zone and some time after the last violation.
                previous.Remove(player);
                if (Mathf.Abs(current.z) > 2f && (!lastKill.ContainsKey(player)
                    || Time.unscaledTime-lastKill[player]>2f)) triggered.Remove(player);
                continue;
            }
            // A sign change in local z between frames means the plane was crossed; the 0.015
            // minimum move skips jitter and keeps the divisor below away from zero.
            if (previous.TryGetValue(player, out Vector3 before) && red && before.z*current.z<=0f
                && Mathf.Abs(before.z-current.z)>.015f) {
                // Fraction of the frame's movement at which z reaches zero. Example: before.z 0.4
                // and current.z -0.6 give t = 0.4/1.0 = 0.4.
                float t=before.z/(before.z-current.z);
                float x=Mathf.Lerp(before.x,current.x,t), y=Mathf.Lerp(before.y,current.y,t);
                // The crossing point must lie within the zone's width and height.
                if (Mathf.Abs(x)<=3.6f && y>=-.5f && y<=6.3f && !triggered.Contains(player))
                { triggered.Add(player); lastKill[player]=Time.unscaledTime;
                    plugin.Request(new WorkshopPacket { kind="trafficviolation", player=player,
                        objectId=owner.obstacle.NetworkObjectId });
                }
            }
            // Only players that are not triggered update their stored position, so a crossing
            // check always needs two tracked frames in a row.
            previous[player]=current;
        }
    }
}

/// <summary>Floating flying-saucer visual and timed translucent tractor cone.</summary>
public sealed class WorkshopUfo : MonoBehaviour
{
    /// <summary>
    /// HoverHeight places the saucer, and BeamHeight is both the cone's top and the upper limit of
    /// the pull zone.
    /// </summary>
    private const float HoverHeight=7.4f, BeamHeight=7f;
    private WorkshopObject owner;
    private WorkshopPlugin plugin;
    private Transform saucer;
    private GameObject beam;
    private Mesh beamMesh;
    private Transform[] lamps;
    private readonly Color lampDim=new Color(.18f,.57f,.55f);
    private readonly Color lampBright=new Color(.57f,1f,.83f);

    /// <summary>
    /// Must run before the first Update, which does nothing while the saucer, beam or plugin is
    /// missing.
    /// </summary>
    internal void Init(WorkshopObject placed) { owner=placed; plugin=WorkshopPlugin.Instance; BuildModel(); }

    private static GameObject Part(Transform parent, PrimitiveType shape, string name, Color color, Vector3 position, Vector3 scale) {
        var item=WorkshopVisual.Shape(shape,name,color,scale);
        item.transform.SetParent(parent,false); item.transform.localPosition=position; return item;
    }
    private void BuildModel() {
        var hull=new Color(.64f,.72f,.79f); var dark=new Color(.20f,.27f,.35f);
        var glass=new Color(.17f,.67f,.82f); var gold=new Color(1f,.75f,.23f);
        saucer=new GameObject("UFO - rotating flying saucer").transform;
        saucer.SetParent(transform,false); saucer.localPosition=new Vector3(0f,HoverHeight,0f);
        Part(saucer,PrimitiveType.Sphere,"Oversized saucer hull",hull,Vector3.zero,new Vector3(6.4f,.74f,6.4f));
        Part(saucer,PrimitiveType.Cylinder,"Dark lower saucer rim",dark,new Vector3(0f,-.20f,0f),new Vector3(3.05f,.13f,3.05f));
        Part(saucer,PrimitiveType.Sphere,"Cartoon glass cockpit dome",glass,new Vector3(0f,.55f,0f),new Vector3(2.5f,1.5f,2.5f));
        Part(saucer,PrimitiveType.Cylinder,"Gold dome collar",gold,new Vector3(0f,.27f,0f),new Vector3(1.38f,.10f,1.38f));
        Part(saucer,PrimitiveType.Cylinder,"Tractor emitter",dark,new Vector3(0f,-.58f,0f),new Vector3(1.25f,.24f,1.25f));
        Part(saucer,PrimitiveType.Sphere,"Tractor emitter glow",new Color(.48f,1f,.79f),new Vector3(0f,-.79f,0f),new Vector3(.8f,.22f,.8f));
        Part(saucer,PrimitiveType.Cylinder,"Wobbly antenna",dark,new Vector3(0f,1.44f,0f),new Vector3(.065f,.35f,.065f));
        Part(saucer,PrimitiveType.Sphere,"Antenna tip",gold,new Vector3(0f,1.79f,0f),Vector3.one*.24f);
        lamps=new Transform[12];
        for (int i=0;i<lamps.Length;i++) {
            float angle=i*Mathf.PI*2f/lamps.Length;
            lamps[i]=Part(saucer,PrimitiveType.Sphere,"Perimeter light "+i,i%2==0?lampBright:lampDim,
                new Vector3(Mathf.Cos(angle)*2.96f,-.04f,Mathf.Sin(angle)*2.96f),Vector3.one*.33f).transform;
        }
        beam=new GameObject("UFO tractor beam - no collider"); beam.transform.SetParent(transform,false);
        var filter=beam.AddComponent<MeshFilter>(); beamMesh=MakeBeamMesh(); filter.sharedMesh=beamMesh;
        var renderer=beam.AddComponent<MeshRenderer>();
        Material beamMaterial=WorkshopVisual.Material(new Color(.32f,1f,.83f,.18f));
        renderer.sharedMaterial=beamMaterial; // rendering-only
        // The beam material is registered with WorkshopMaterials, so that component owns it and it
        // is not shared with other renderers.
        beam.AddComponent<WorkshopMaterials>().owned.Add(beamMaterial);
        for (int i=0;i<16;i++) {
            float angle=i*Mathf.PI*2f/16f;
            Part(beam.transform,PrimitiveType.Sphere,"Beam landing marker",new Color(.44f,1f,.79f,.52f),
                new Vector3(Mathf.Cos(angle)*5f,.12f,Mathf.Sin(angle)*5f),Vector3.one*.2f);
        }
        // The beam starts hidden; Update shows it only while BeamOn is true.
        beam.SetActive(false);
    }
    private static Mesh MakeBeamMesh() {
        Mesh mesh=new Mesh(); mesh.name="UFO translucent tractor cone";
        // Each of the 24 sides has one ground vertex and one top vertex, and four triangles of
        // three indices each, 12 indices per side.
        const int sides=24; Vector3[] vertices=new Vector3[sides*2]; int[] triangles=new int[sides*12];
        for (int i=0;i<sides;i++) {
            float angle=i*Mathf.PI*2f/sides;
            vertices[i*2]=new Vector3(Mathf.Cos(angle)*5f,.12f,Mathf.Sin(angle)*5f);
            vertices[i*2+1]=new Vector3(Mathf.Cos(angle)*1.1f,BeamHeight,Mathf.Sin(angle)*1.1f);
            int next=(i+1)%sides, b=i*2, topB=b+1, c=next*2, topC=c+1; int t=i*12;
            // The first two triangles face one way and the last two repeat them with reversed
            // winding, so the cone renders from inside and outside.
            triangles[t]=b; triangles[t+1]=topB; triangles[t+2]=c;
            triangles[t+3]=c; triangles[t+4]=topB; triangles[t+5]=topC;
            triangles[t+6]=c; triangles[t+7]=topB; triangles[t+8]=b;
            triangles[t+9]=topC; triangles[t+10]=topB; triangles[t+11]=c;
        }
        mesh.vertices=vertices; mesh.triangles=triangles; mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
    /// <summary>
    /// The beam is off while the obstacle is being placed, reserved by Relocate, or outside active
    /// racing.
    /// </summary>
    private bool IsPlacedAndRacing() => plugin && owner && owner.Placed && owner.obstacle
        && !owner.obstacle.IsCurrentlyBeingPlaced && plugin.Relocate != null
        && !plugin.Relocate.Reserved(owner.obstacle) && plugin.Rules.active && plugin.Racing;
    private bool BeamOn() {
        if (!IsPlacedAndRacing() || plugin.World==null) return false;
        // UfoDuration is in tenths of a second and is capped at half a second less than the
        // interval, so the beam is always off for part of each cycle.
        float interval=plugin.Settings["UfoInterval"],duration=Mathf.Min(plugin.Settings["UfoDuration"]*.1f,interval-.5f);
        // Offsets each UFO by its network id modulo 7. Example: interval 10, duration 3 and id 9
        // give phase 2 × 10/7 ≈ 2.86, so the beam is on for Elapsed in [12.86, 15.86), then
        // [22.86, 25.86), and so on.
        float phase=(owner.obstacle.NetworkObjectId%7UL)*interval/7f;
        float cycle=plugin.World.Elapsed-interval-phase;
        return cycle>=0f && Mathf.Repeat(cycle,interval)<duration;
    }
    private void Update() {
        if (!saucer || !beam || !plugin) return;
        float t=Time.unscaledTime;
        // Hover bob and spin use unscaled time, so they keep moving while the beam timer follows
        // world time.
        saucer.localPosition=new Vector3(0f,HoverHeight+.2f*Mathf.Sin(t*1.25f),0f);
        saucer.localRotation=Quaternion.Euler(0f,t*27f,3f*Mathf.Sin(t*.9f));
        bool on=BeamOn();
        if (beam.activeSelf!=on) beam.SetActive(on);
        if (on) {
            // Cone base radius is five units; preserve the round landing zone.
            float radiusScale=plugin.Settings["UfoRadius"]/5f;
            // A 3.5% sine pulse in width only; the height stays at BeamHeight.
            float pulse=1f+.035f*Mathf.Sin(t*5f); beam.transform.localScale=new Vector3(radiusScale*pulse,1f,radiusScale*pulse);
        }
        // Perimeter lights pulse in a wave around the rim.
        for(int i=0;i<lamps.Length;i++) if(lamps[i]) {
            float blink=.85f+.15f*Mathf.Sin(t*2f+i*.65f);
            lamps[i].localScale=Vector3.one*(.33f*blink);
        }
    }
    private void FixedUpdate() {
        // Forces are applied only on the client that owns each player, matching the ownership
        // check below.
        if (!BeamOn() || Game.GameManager.Players==null) return;
        Vector3 center=transform.position;
        Vector3 focus=center+Vector3.up*(BeamHeight-.25f);
        float radius=plugin.Settings["UfoRadius"], pull=plugin.Settings["UfoPull"];
        foreach (Player.PlayerData data in Game.GameManager.Players) {
            if (!data || !data.IsOwner || data.isDead.Value || data.finishedRace.Value
                || !data.controller || !data.controller.sphereRigidbody
                || ModifierImmunity.IsSuppressed(data)) continue;
            Rigidbody body=data.controller.sphereRigidbody;
            Vector3 position=body.position;
            float above=position.y-center.y;
            // Only players between 1.5 below the base and 1.6 above the beam top are considered.
            if (above<-1.5f || above>BeamHeight+1.6f) continue;
            Vector3 horizontal=Vector3.ProjectOnPlane(position-center,Vector3.up);
            float yFactor=Mathf.Clamp01(above/HoverHeight);
            // The catch radius narrows from UfoRadius at ground level to 23% of it at hover
            // height. Example: radius 8 and above 3.7 give yFactor 0.5 and cone 4.92.
            float cone=Mathf.Lerp(radius,radius*.23f,yFactor);
            if (horizontal.sqrMagnitude>cone*cone) continue;
            Vector3 toFocus=focus-position;
            // Players within about 0.39 units of the focus are left alone, which avoids
            // normalising a near-zero vector.
            if (toFocus.sqrMagnitude<.15f) continue;
            // The pull is strongest at the cone centre and eases toward the rim;
            // a sine-driven sideways push makes the carried car swirl.
            float edge=Mathf.Lerp(1f,.75f,horizontal.magnitude/Mathf.Max(.1f,cone));
            Vector3 tangent=Vector3.Cross(Vector3.up,horizontal.normalized);
            float swirlPhase=Time.unscaledTime*7f+data.playerIndex.Value*1.7f;
            float swirl=Mathf.Sin(swirlPhase);
            Vector3 lift=Vector3.up*(pull*.24f)+tangent*(pull*.17f*swirl);
            Vector3 accel=toFocus.normalized*(pull*edge)+lift;
            // Acceleration mode ignores the car's mass, so every car is pulled the same way.
            body.AddForce(accel, ForceMode.Acceleration);
            // Adds a small yaw that follows the swirl, limited to 18 rad/s.
            body.angularVelocity=Vector3.ClampMagnitude(
                body.angularVelocity+Vector3.up*(pull*.06f*swirl)*Time.fixedDeltaTime, 18f);
            // Speed inside the beam is capped at 115.
            if (body.velocity.sqrMagnitude>13225f) body.velocity=Vector3.ClampMagnitude(body.velocity,115f);
        }
    }
    /// <summary>
    /// Hides the beam as soon as the component is disabled, even though Update has not run.
    /// </summary>
    private void OnDisable() { if (beam) beam.SetActive(false); }
    /// <summary>
    /// The cone mesh was created at runtime by this component, so it is destroyed here along with
    /// it.
    /// </summary>
    private void OnDestroy() { if (beamMesh) UnityEngine.Object.Destroy(beamMesh); }
}
