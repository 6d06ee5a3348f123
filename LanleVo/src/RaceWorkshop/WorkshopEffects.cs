/*
 * Runs a host-driven flipper obstacle that launches racers and then blocks briefly. The host
 * samples each living racer's sphere every 20 ms and sweeps its previous-to-current position
 * through each flipper's local volume using WorkshopFlipperRules. WorkshopFlipperEntries lets only
 * a fresh entry start a timed cycle, which is sent out as state and launch packets. Clients mirror
 * cycles from snapshots and events, and each owning client applies its own launch. WorkshopFlipper
 * animates the hinge and colliders from the shared cycle, Harmony prefixes mute camera and
 * steering input while the overlay captures it, and WorkshopHistoryScroll holds the scroll
 * clamping math.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LanleVo.RaceWorkshop
{
    /// <summary>
    /// Tracks which players were inside each flap's influence. Entry into the
    /// enlarged volume, rather than into the unsafe collider itself, grants the
    /// impulse; staying inside therefore cannot accumulate kinetic energy.
    /// </summary>
    public sealed class WorkshopFlipperEntries
    {
        /// <summary>
        /// Keys are "platformId:playerIndex"; a key is present exactly while the latest observation
        /// said that player is inside that platform's volume.
        /// </summary>
        readonly HashSet<string> inside = new HashSet<string>();
        /// <summary>
        /// Membership is updated from contains first, and an entry is reported only when the key
        /// was absent before this call and the path crossed. Example: two calls with (true,true)
        /// return true, then false; after a (false,false) call, the next (true,true) returns true
        /// again.
        /// </summary>
        public bool Observe(ulong platform, int player, bool contains, bool crossed)
        {
            string key = platform + ":" + player;
            bool wasInside = inside.Contains(key);
            if (contains) inside.Add(key); else inside.Remove(key);
            return !wasInside && crossed;
        }
        public void Reset() => inside.Clear();
    }

    /// <summary>Pure collision-window geometry kept separate from Unity for tests.</summary>
    public static class WorkshopFlipperRules
    {
        /// <summary>
        /// For radius .5 the window is x in [-2.175, 2.175], y in [.41, 1.21] and z in [-2.675,
        /// 2.675]. X and z grow by 35% of the radius, and y is a band of Top+radius±Tolerance
        /// around the height a ball centre would have on the flap.
        /// </summary>
        public const double HalfWidth = 2;
        public const double HalfLength = 2.5;
        public const double Top = 0.31;
        public const double Tolerance = 0.4;

        /// <summary>
        /// A zero-length segment makes every Slab call take its no-motion branch, so this is a
        /// plain per-axis range test.
        /// </summary>
        public static bool Contains(WorkshopMath.Point point, double radius)
            => Crosses(point, point, radius);

        /// <summary>
        /// Conservative segment/box intersection for fast spheres. Corners are
        /// conservatively included because a safety hazard should not require a
        /// sample to arrive inside the exact visible box.
        /// </summary>
        public static bool Crosses(WorkshopMath.Point from, WorkshopMath.Point to, double radius)
        {
            // Non-finite input, or a radius that is not positive or is above 10, returns false, so
            // such samples can never trigger a flipper.
            if (!WorkshopRules.Finite(radius) || radius <= 0 || radius > 10 || !Finite(from) || !Finite(to)) return false;
            // near and far bound the part of from→to that lies in the box, as parameters from 0
            // (from) to 1 (to); each axis narrows them, and the && chain stops at the first axis
            // that empties the window.
            double near = 0, far = 1;
            return Slab(from.x, to.x, -HalfWidth - radius * .35, HalfWidth + radius * .35, ref near, ref far)
                && Slab(from.y, to.y, Top + radius - Tolerance, Top + radius + Tolerance, ref near, ref far)
                && Slab(from.z, to.z, -HalfLength - radius * .35, HalfLength + radius * .35, ref near, ref far);
        }
        static bool Finite(WorkshopMath.Point p) => WorkshopRules.Finite(p.x) && WorkshopRules.Finite(p.y) && WorkshopRules.Finite(p.z);
        /// <summary>
        /// Clips the parametric window against one axis slab; near and far carry the result across
        /// axes.
        /// </summary>
        static bool Slab(double from, double to, double min, double max, ref double near, ref double far)
        {
            double delta = to - from;
            // With almost no motion on this axis the whole segment is either inside or outside the
            // slab, and the window is left unchanged.
            if (Math.Abs(delta) < 1e-9) return from >= min && from <= max;
            // Example: from -5 to 5 against [-2, 2] gives a=.3 and b=.7, so the window shrinks to
            // at most [.3, .7].
            double a = (min - from) / delta, b = (max - from) / delta;
            // Movement toward negative values yields a > b, so the two are swapped to keep a as
            // the entry parameter.
            if (a > b) { double tmp = a; a = b; b = tmp; }
            near = Math.Max(near, a); far = Math.Min(far, b);
            return near <= far;
        }
    }

    /// <summary>Host deterministic flipper, block-window, authority and network layer.</summary>
    sealed class WorkshopFlippers
    {
        /// <summary>
        /// serial numbers the cycles this host starts; tickAt is the unscaled time before which
        /// Tick does no sampling.
        /// </summary>
        readonly WorkshopPlugin p; int serial; float tickAt;
        /// <summary>
        /// cycles maps a flipper network id to its current cycle. previous holds the last sampled
        /// sphere position per player index. impulses holds the highest launch serial already
        /// applied per "objectId:player" key.
        /// </summary>
        readonly Dictionary<ulong, WorkshopFlipperCycle> cycles = new Dictionary<ulong, WorkshopFlipperCycle>();
        readonly Dictionary<int, Vector3> previous = new Dictionary<int, Vector3>();
        readonly Dictionary<string, int> impulses = new Dictionary<string, int>();
        readonly WorkshopFlipperEntries entries = new WorkshopFlipperEntries();
        int epoch = -1;
        internal WorkshopFlippers(WorkshopPlugin plugin) { p = plugin; }
        void EnsureRound()
        {
            // A change of Rules.epoch discards cycles, positions, entries and applied impulses,
            // and serials restart at 1.
            if (epoch == p.Rules.epoch) return;
            Reset(); epoch = p.Rules.epoch;
        }
        internal WorkshopFlipperCycle Cycle(ulong id)
        {
            EnsureRound();
            WorkshopFlipperCycle cycle; return cycles.TryGetValue(id, out cycle) ? cycle : null;
        }
        internal void Reset() { cycles.Clear(); previous.Clear(); impulses.Clear(); entries.Reset(); serial = 0; epoch = -1; tickAt = 0; }
        /// <summary>
        /// Players lacking a controller or rigidbody, dead or finished, are skipped by Tick and
        /// refuse launches in Event.
        /// </summary>
        bool Alive(Player.PlayerData player)
            => (UnityEngine.Object)player && (UnityEngine.Object)player.controller
            && (UnityEngine.Object)player.controller.sphereRigidbody && !player.isDead.Value && !player.finishedRace.Value;
        internal void Tick()
        {
            // Inactive rules clear all state on whichever peer calls Tick, not only on the host.
            if (!p.Rules.active) { Reset(); return; }
            EnsureRound();
            // Only the host samples, and only while racing. Sampling happens at most once per 20
            // ms of unscaled time, so timeScale does not change the sampling rate.
            if (!p.Host || !p.Racing || Time.unscaledTime < tickAt) return;
            tickAt = Time.unscaledTime + .02f;
            float now = p.World.Elapsed;
            // Iterating a ToArray copy allows removal; dropping resting cycles lets that flipper
            // trigger again.
            foreach (var pair in cycles.ToArray()) if (pair.Value.Phase(now) == FlipperPhase.Resting) cycles.Remove(pair.Key);
            // Sorting by player index fixes which player's entry starts a cycle when several enter
            // in the same tick, whatever the manager's list order.
            var players = Game.GameManager.Players.Where(Alive).OrderBy(x => x.playerIndex.Value).ToArray();
            // Only placed, spawned flippers that are not being placed and not reserved by Relocate
            // take part.
            var flippers = p.World.objects.Where(o =>
                (UnityEngine.Object)o && o.kind == 9 && o.Placed && (UnityEngine.Object)o.obstacle.NetworkObject
                && o.obstacle.NetworkObject.IsSpawned && !o.obstacle.IsCurrentlyBeingPlaced
                && !p.Relocate.Reserved(o.obstacle)).ToArray();
            foreach (var player in players)
            {
                int id = player.playerIndex.Value; Vector3 now3 = player.controller.sphereRigidbody.position;
                // A first sample, or a jump of more than 25 units (sqrMagnitude 625), is treated
                // as no motion. A respawn or teleport therefore does not sweep a long segment
                // through flippers.
                if (!previous.TryGetValue(id, out var old) || (now3 - old).sqrMagnitude > 625) old = now3;
                previous[id] = now3;
                foreach (var flipper in flippers)
                {
                    ulong networkId = flipper.obstacle.NetworkObjectId;
                    float ball = player.controller.SphereRadius;
                    // The simulation is local to the platform. Scaled or
                    // oddly rotated floors must not create world-space depths.
                    var localPrevious = Point(flipper.Area.InverseTransformPoint(old));
                    var localCurrent = Point(flipper.Area.InverseTransformPoint(now3));
                    bool contains = WorkshopFlipperRules.Contains(localCurrent, ball);
                    bool crosses = WorkshopFlipperRules.Crosses(localPrevious, localCurrent, ball);
                    // Observe runs before the cycle check, so a player who enters during a running
                    // cycle is recorded as inside and cannot trigger later just by staying.
                    if (!entries.Observe(networkId, id, contains, crosses)) continue;
                    // A flipper runs one cycle at a time; further entries are ignored until the
                    // cycle rests and is pruned.
                    if (cycles.ContainsKey(networkId)) continue;
                    var cycle = new WorkshopFlipperCycle(++serial, now, p.Settings["FlipperHold"], p.Settings["FlipperReturn"]);
                    cycles[networkId] = cycle;
                    // Packet fields are reused here: number carries the start, volume the hold and
                    // scale.x the return duration, and Event reads them back the same way.
                    p.Emit(new WorkshopPacket{kind="flipperstate",objectId=networkId,id=cycle.serial,number=(float)cycle.start,volume=(float)cycle.hold,scale=new Vector3((float)cycle.lower,0,0)});
                    foreach(var nearby in players)
                    {
                        // The triggering player is always launched; other players only if their
                        // current position is inside this flipper's volume.
                        bool direct=nearby==player;
                        var local = flipper.Area.InverseTransformPoint(nearby.controller.sphereRigidbody.position);
                        if(!direct && !WorkshopFlipperRules.Contains(new WorkshopMath.Point(local.x,local.y,local.z),nearby.controller.SphereRadius)) continue;
                        // Local (0,1,1) normalized points up and forward at 45 degrees.
                        // TransformDirection applies only the platform's rotation, so the speed
                        // stays FlipperStrength at any platform scale.
                        Vector3 velocity=flipper.Area.TransformDirection(new Vector3(0,1,1).normalized)*(float)p.Settings["FlipperStrength"];
                        // The launch carries the cycle serial, so each client applies it at most
                        // once per flipper and player.
                        p.Emit(new WorkshopPacket{kind="flipperlaunch",objectId=networkId,id=cycle.serial,player=nearby.playerIndex.Value,velocity=velocity});
                    }
                }
            }
        }
        static WorkshopMath.Point Point(Vector3 value) => new WorkshopMath.Point(value.x, value.y, value.z);
        internal void Snapshot(WorkshopPacket packet)
        {
            EnsureRound();
            // Snapshots list only non-resting cycles, sorted by object id, as parallel arrays;
            // inactive rules send empty arrays.
            var active = p.Rules.active
                ? cycles.Where(x => x.Value.Phase(p.World.Elapsed) != FlipperPhase.Resting).OrderBy(x => x.Key).ToArray()
                : new KeyValuePair<ulong, WorkshopFlipperCycle>[0];
            packet.flipperObjects = active.Select(x => x.Key).ToArray();
            packet.flipperSerials = active.Select(x => x.Value.serial).ToArray();
            packet.flipperStarts = active.Select(x => (float)x.Value.start).ToArray();
            packet.flipperHolds = active.Select(x => (float)x.Value.hold).ToArray();
            packet.flipperReturns = active.Select(x => (float)x.Value.lower).ToArray();
        }
        internal void Synchronize(WorkshopPacket packet)
        {
            // The host ignores snapshots, since its own cycles are authoritative; an inactive
            // snapshot clears client state.
            if (p.Host) return; if (!packet.active) { Reset(); return; }
            EnsureRound(); int count = packet.flipperObjects == null ? 0 : packet.flipperObjects.Length;
            // Each array must be present and match flipperObjects' length, which counts as 0 when
            // null; any mismatch drops the whole snapshot.
            if (packet.flipperSerials == null || packet.flipperStarts == null || packet.flipperHolds == null || packet.flipperReturns == null
                || packet.flipperSerials.Length != count || packet.flipperStarts.Length != count || packet.flipperHolds.Length != count || packet.flipperReturns.Length != count)
                return; // keep the last coherent cycle frame during packet reordering
            var next = new Dictionary<ulong, WorkshopFlipperCycle>();
            // If the cycle constructor rejects values with ArgumentOutOfRangeException, the whole
            // snapshot is abandoned and the current cycles stay.
            for (int i = 0; i < count; i++) try { next[packet.flipperObjects[i]] = new WorkshopFlipperCycle(packet.flipperSerials[i], packet.flipperStarts[i], packet.flipperHolds[i], packet.flipperReturns[i]); }
                catch (ArgumentOutOfRangeException) { return; }
            // Cycles are replaced only after the full snapshot parsed, so they are never left
            // half-updated.
            cycles.Clear(); foreach (var pair in next) cycles[pair.Key] = pair.Value;
        }
        internal void Event(WorkshopPacket packet)
        {
            if (!p.Rules.active) return; EnsureRound();
            if (packet.kind == "flipperstate")
            {
                // A state whose serial is not newer than the stored cycle is ignored, so a late
                // packet cannot restart a flipper.
                var old = Cycle(packet.objectId); if (old != null && old.serial >= packet.id) return;
                // A state with values the constructor rejects is dropped without changing the
                // stored cycle.
                try { cycles[packet.objectId]=new WorkshopFlipperCycle(packet.id,packet.number,packet.volume,packet.scale.x); } catch (ArgumentOutOfRangeException) { }
                return;
            }
            // A launch needs a positive serial and a velocity that passes WorkshopPlugin.Valid,
            // with a magnitude of at most 81.
            if (packet.kind != "flipperlaunch" || packet.id <= 0 || !WorkshopPlugin.Valid(packet.velocity) || packet.velocity.magnitude > 81) return;
            var player = WorkshopPlugin.Player(packet.player);
            // Only the client owning that player applies the force, and only while racing.
            if(!Alive(player) || !player.IsOwner || !p.Racing) return;
            string key = packet.objectId+":"+packet.player;
            // A launch is applied only if its serial exceeds the last one applied for this flipper
            // and player. Example: serials 3, 3, 2 arriving in that order apply once.
            int already; if (impulses.TryGetValue(key,out already) && already>=packet.id) return; impulses[key]=packet.id;
            // VelocityChange adds the packet velocity directly to the sphere, independent of its
            // mass.
            player.controller.sphereRigidbody.AddForce(packet.velocity, UnityEngine.ForceMode.VelocityChange);
        }
    }

    /// <summary>Green force arrow, alternating safe flap, moving block, and locally mapped 90-degree animation.</summary>
    public sealed class WorkshopFlipper : MonoBehaviour
    {
        WorkshopObject platform; Transform hinge; Rigidbody body; BoxCollider flap, baseCollider; TextMeshPro label;
        internal void Init(WorkshopObject owner)
        {
            platform=owner; var baseShape=WorkshopVisual.Shape(PrimitiveType.Cube,"Flipper base",new Color(.16f,.18f,.2f),new Vector3(4.4f,.12f,5.4f));
            // Both colliders start disabled; Update enables them once the platform is active.
            baseShape.transform.SetParent(transform,false); baseShape.transform.localPosition=Vector3.up*.04f; baseCollider=baseShape.AddComponent<BoxCollider>(); baseCollider.enabled=false;
            hinge=new GameObject("Flipper hinge").transform; hinge.SetParent(transform,false);
            // Front hinge line, so the safe flap swings away from local forward.
            hinge.localPosition=new Vector3(0,.185f,-2.5f);
            var flapShape=WorkshopVisual.Shape(PrimitiveType.Cube,"Flipper flap",new Color(1,.55f,.12f),new Vector3(4,.25f,5));
            // Offsetting the flap by 2.5 puts its near edge on the hinge, so rotating the hinge
            // swings the flap about that edge.
            flapShape.transform.SetParent(hinge,false); flapShape.transform.localPosition=new Vector3(0,0,2.5f); flap=flapShape.AddComponent<BoxCollider>(); flap.enabled=false;
            // The kinematic, interpolated body is moved in FixedUpdate, so the flap pushes other
            // rigidbodies without being pushed back.
            body=hinge.gameObject.AddComponent<Rigidbody>(); body.isKinematic=true; body.useGravity=false; body.interpolation=RigidbodyInterpolation.Interpolate;
            var axle=WorkshopVisual.Shape(PrimitiveType.Cylinder,"Hinge axle",new Color(.35f,.4f,.45f),new Vector3(.18f,2.2f,.18f));
            // A cylinder's axis is its local y; rotating 90 degrees about z lays it along x,
            // matching the hinge axis.
            axle.transform.SetParent(transform,false); axle.transform.localPosition=new Vector3(0,.185f,-2.5f); axle.transform.localRotation=Quaternion.Euler(0,0,90);
            WorkshopObject.Arrow(hinge,new Vector3(0,.135f,3),new Color(.2f,1,.5f),false);
            var text=new GameObject("Flipper status"); text.transform.SetParent(transform,false);
            text.transform.localPosition=new Vector3(-2.5f,1.3f,-1.6f); label=text.AddComponent<TextMeshPro>(); label.fontSize=3; label.alignment=TextAlignmentOptions.Center; label.rectTransform.sizeDelta=new Vector2(4,1.5f);
            if ((UnityEngine.Object)Game.GameManager.instance)
            {
                var floorMask = (int)Game.GameManager.instance.floorLayer;
                // Base and flap take the lowest layer set in the game's floor mask, so code
                // testing that mask treats them as floor.
                for(int i=0;i<32;i++) if((floorMask&(1<<i))!=0) { baseShape.layer=flapShape.layer=i; break; }
            }
        }
        WorkshopFlipperCycle Current()
        {
            // Returns null when the plugin is missing, the rules are inactive or the platform has
            // no network object; callers treat null as resting at angle 0.
            var p=WorkshopPlugin.Instance; if(!(UnityEngine.Object)p||!p.Rules.active||!(UnityEngine.Object)platform||!(UnityEngine.Object)platform.obstacle||!(UnityEngine.Object)platform.obstacle.NetworkObject) return null;
            return p.Flippers.Cycle(platform.obstacle.NetworkObjectId);
        }
        void Update()
        {
            var p=WorkshopPlugin.Instance; if(!(UnityEngine.Object)p||!(UnityEngine.Object)platform||!(UnityEngine.Object)flap) return;
            bool active=platform.Placed&&!platform.obstacle.IsCurrentlyBeingPlaced&&!p.Relocate.Reserved(platform.obstacle); var c=Current();
            // The base is solid whenever the platform is active, but the flap collider is off
            // while Rising.
            var phase=c==null?FlipperPhase.Resting:c.Phase(p.World.Elapsed); baseCollider.enabled=active; flap.enabled=active&&phase!=FlipperPhase.Rising;
            // The BLOCK countdown rounds start+.18+hold-elapsed up. Example: start 10, hold 3 and
            // elapsed 11 give 2.18, shown as "BLOCK 3s".
            if(label) label.text=phase==FlipperPhase.Resting?"READY":phase==FlipperPhase.Raised?"BLOCK "+Mathf.CeilToInt((float)(c.start+.18+c.hold-p.World.Elapsed))+"s":phase==FlipperPhase.Rising?"FLIP!":"RESET";
        }
        void FixedUpdate()
        {
            var p=WorkshopPlugin.Instance; if(!(UnityEngine.Object)p||!(UnityEngine.Object)platform||!(UnityEngine.Object)body) return;
            var c=Current(); float angle=c==null?0:(float)c.Angle(p.World.Elapsed);
            if(!platform.Placed||platform.obstacle.IsCurrentlyBeingPlaced||p.Relocate.Reserved(platform.obstacle)) angle=0;
            // The pose is rewritten every physics step from the platform transform, so the hinge
            // follows a moved platform. Rotating by -angle about local x lifts the free +z end.
            body.position=transform.TransformPoint(new Vector3(0,.185f,-2.5f));
            body.rotation=transform.rotation*Quaternion.Euler(-angle,0,0);
        }
    }

    /// <summary>Already-popped overlay owns Mouse ScrollWheel even if the native panel starts opening.</summary>
    [HarmonyPatch]
    static class WorkshopHistoryCameraInputPatch
    {
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Every instance overload with one of these names is patched by the same prefix.
            foreach (var m in typeof(CameraUtils.CinemachineOrbitalInputBind).GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance))
                if (m.Name == "Zoom" || m.Name == "RotateX" || m.Name == "RotateY" || m.Name == "HandleMouseOrbitalInputs") yield return m;
        }
        [HarmonyPrefix]
        static bool Prefix(object[] __args)
        {
            if (!WorkshopOverlay.CapturesInput) return true;
            // With the overlay capturing input, single-float methods still run but receive 0;
            // every other patched method is skipped.
            if (__args.Length == 1 && __args[0] is float) { __args[0] = 0f; return true; }
            return false;
        }
    }
    [HarmonyPatch(typeof(CameraUtils.CinemachineOrbitalInputBind), "Update")]
    static class WorkshopHistoryCameraUpdatePatch
    {
        /// <summary>
        /// The private field and method are looked up once, when this patch class initializes.
        /// </summary>
        static readonly System.Reflection.FieldInfo zoom=AccessTools.Field(typeof(CameraUtils.CinemachineOrbitalInputBind),"_zoomInput");
        static readonly System.Reflection.MethodInfo clear=AccessTools.Method(typeof(CameraUtils.CinemachineOrbitalInputBind),"ClearRotation");
        [HarmonyPrefix]
        static bool Prefix(CameraUtils.CinemachineOrbitalInputBind __instance)
        {
            if (!WorkshopOverlay.CapturesInput) return true;
            // Zeroing the stored zoom and clearing rotation before skipping Update stops input
            // already buffered from still moving the camera.
            zoom.SetValue(__instance, 0f); clear.Invoke(__instance, null); return false;
        }
    }
    /// <summary>History may inspect a local controller's kinematics while dormant.</summary>
    [HarmonyPatch]
    static class WorkshopHistorySteeringPatch
    {
        static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var m in typeof(Player.SphereCarController).GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance))
                if (m.Name == "SetSteer" || m.Name == "SetVerticalSteer" || m.Name == "HandleMouseVerticalSteerInputs") yield return m;
        }
        [HarmonyPrefix]
        static bool Prefix(Player.SphereCarController __instance, object[] __args)
        {
            // Only the locally owned car is muted, and only while the overlay captures input;
            // every other call runs unchanged.
            if (!WorkshopOverlay.CapturesInput || !__instance.player || !__instance.player.IsOwner) return true;
            if (__args.Length == 1 && __args[0] is float) { __args[0] = 0f; return true; }
            // These calls pass back through this prefix with a float argument and take the zeroing
            // branch, so they run the originals with 0 instead of recursing.
            __instance.SetSteer(0); __instance.SetVerticalSteer(0); return false;
        }
    }

    /// <summary>Pure History scroll data used by both input and tests.</summary>
    public static class WorkshopHistoryScroll
    {
        /// <summary>
        /// Applies one mouse-wheel detent against the full logical viewport.
        /// Every non-finite measurement is treated as unusable rather than
        /// allowing a garbage clamp to freeze scrolling.
        /// </summary>
        public static double Move(double offset, double content, double viewport, double pixels)
        {
            // Any non-finite input returns 0, the top of the list.
            if (!Finite(offset) || !Finite(content) || !Finite(viewport) || !Finite(pixels)) return 0;
            // Example: content 1000, viewport 400, offset 550 and pixels 120 give a limit of 600,
            // so the result is 600; a negative viewport counts as 0.
            double limit = Math.Max(0, content - Math.Max(0, viewport));
            return Math.Max(0, Math.Min(limit, offset + pixels));
        }
        /// <summary>Converts only a clear vertical stick deflection into a scroll amount.</summary>
        public static double Stick(double value)
        {
            if (!Finite(value)) return 0;
            double magnitude = Math.Min(1, Math.Abs(value));
            // Example: 0.6 maps to (0.6-.2)/.8 = .5, -1.5 clamps to magnitude 1 and gives -1, and
            // 0.15 gives 0.
            return magnitude > .2 ? Math.Sign(value) * (magnitude - .2) / .8 : 0; // 0 creates the dead zone.
        }
        static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
    }
}
