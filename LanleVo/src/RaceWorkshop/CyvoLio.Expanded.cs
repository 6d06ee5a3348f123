/*
 * Builds a hinged flipper obstacle whose colliders, label text and hinge pose follow a shared
 * flipper cycle clock. It adds Harmony prefixes that neutralise orbital camera input and local car
 * steering whenever WorkshopOverlay.CapturesInput is set. It also provides scroll and stick
 * dead-zone math, paints 128×128 procedural icons, carries a per-thread kill-credit token through
 * a death callback, and formats lobby option values. Both of the flipper's update methods fetch
 * the cycle keyed by the obstacle's network id and sample it at the world's elapsed time: Update
 * sets colliders and the label, and FixedUpdate poses the hinge.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using CameraUtils;
namespace LanleVo.RaceWorkshop
{
    /// <summary>
    /// Inert until Init runs, because Update and FixedUpdate return early while platform, flap or
    /// body is null.
    /// </summary>
    public sealed class WorkshopFlipper : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// The colliders start disabled and are switched only by Update, so the obstacle never
        /// collides until it is fully placed. The flap is a child of hinge, so rotating hinge
        /// swings the flap.
        /// </summary>
        private WorkshopObject platform; private UnityEngine.Transform hinge; private UnityEngine.Rigidbody body; private UnityEngine.BoxCollider flap, baseCollider; private TMPro.TMP_Text label;
        internal void Init(WorkshopObject owner)
        {
            platform = owner; var basePart = WorkshopVisual.Shape(UnityEngine.PrimitiveType.Cube, "Flipper base", new UnityEngine.Color(.16f, .18f, .20f), new UnityEngine.Vector3(4.4f, .12f, 5.4f));
            basePart.transform.SetParent(transform, false); basePart.transform.localPosition = UnityEngine.Vector3.up * .04f; baseCollider = basePart.AddComponent<UnityEngine.BoxCollider>(); baseCollider.enabled = false;
            // At z = -2.5 the hinge sits on the flap's back edge: the flap is 5 deep and offset
            // +2.5 under the hinge, so it spans z 0..5 in hinge space and pivots about its rear
            // edge.
            hinge = new UnityEngine.GameObject("Flipper hinge").transform; hinge.SetParent(transform, false); hinge.localPosition = new UnityEngine.Vector3(0f, .185f, -2.5f);
            var flapPart = WorkshopVisual.Shape(UnityEngine.PrimitiveType.Cube, "Flipper flap", new UnityEngine.Color(1f, .55f, .12f), new UnityEngine.Vector3(4f, .25f, 5f)); flapPart.transform.SetParent(hinge, false); flapPart.transform.localPosition = new UnityEngine.Vector3(0f, 0f, 2.5f); flap = flapPart.AddComponent<UnityEngine.BoxCollider>(); flap.enabled = false;
            // Kinematic and without gravity, so only FixedUpdate moves it, by setting position and
            // rotation directly. Interpolation smooths the pose between physics steps.
            body = hinge.gameObject.AddComponent<UnityEngine.Rigidbody>(); body.isKinematic = true; body.useGravity = false; body.interpolation = UnityEngine.RigidbodyInterpolation.Interpolate;
            // A 90° turn about Z lays the cylinder's long Y axis (scale 2.2) along X, which is the
            // line the hinge turns about.
            var axle = WorkshopVisual.Shape(UnityEngine.PrimitiveType.Cylinder, "Hinge axle", new UnityEngine.Color(.35f, .4f, .45f), new UnityEngine.Vector3(.18f, 2.2f, .18f)); axle.transform.SetParent(transform, false); axle.transform.localPosition = new UnityEngine.Vector3(0f, .185f, -2.5f); axle.transform.localRotation = UnityEngine.Quaternion.Euler(0f, 0f, 90f);
            WorkshopObject.Arrow(hinge, new UnityEngine.Vector3(0f, .135f, 3f), new UnityEngine.Color(.2f, 1f, .5f), false);
            var statusObject = new UnityEngine.GameObject("Flipper status"); statusObject.transform.SetParent(transform, false); statusObject.transform.localPosition = new UnityEngine.Vector3(-2.5f, 1.3f, -1.6f); label = statusObject.AddComponent<TMPro.TextMeshPro>(); label.fontSize = 3f; label.alignment = TMPro.TextAlignmentOptions.Center; label.rectTransform.sizeDelta = new UnityEngine.Vector2(4f, 1.5f);
            // GameObject.layer needs a layer index, not a mask, so the lowest set bit of
            // floorLayer is used. A mask of 8 (binary 1000) gives layer 3. With no GameManager or
            // an empty mask, both parts keep their default layer.
            if (Game.GameManager.instance != null) { int mask = (int)Game.GameManager.instance.floorLayer; for (int bit = 0; bit < 32; bit++) if ((mask & (1 << bit)) != 0) { basePart.layer = flapPart.layer = bit; break; } }
        }
        private WorkshopFlipperCycle Current()
        {
            var plugin = WorkshopPlugin.Instance;
            // Returns null when rules are inactive or the obstacle is not networked. Callers treat
            // null as Resting with angle 0.
            return plugin == null || !plugin.Rules.active || platform == null || platform.obstacle == null || platform.obstacle.NetworkObject == null ? null : plugin.Flippers.Cycle(platform.obstacle.NetworkObjectId);
        }
        private void Update()
        {
            var plugin = WorkshopPlugin.Instance; if (plugin == null || platform == null || flap == null) return;
            // Ready only when placed, no longer being placed, and not reserved by Relocate.
            // FixedUpdate applies the same three tests to the angle.
            bool ready = platform.Placed && !platform.obstacle.IsCurrentlyBeingPlaced && !plugin.Relocate.Reserved(platform.obstacle);
            var cycle = Current(); var phase = cycle == null ? FlipperPhase.Resting : cycle.Phase(plugin.World.Elapsed);
            // The base collides whenever ready. The flap collides whenever ready except during
            // Rising.
            baseCollider.enabled = ready; flap.enabled = ready && phase != FlipperPhase.Rising;
            // cycle cannot be null for Raised, since null maps to Resting. Example: start 10, hold
            // 3, elapsed 11.5 gives ceil(1.68), shown as "BLOCK 2s". Any phase other than Raised,
            // Rising or Resting shows RESET.
            if (label != null) label.text = phase == FlipperPhase.Raised ? "BLOCK " + UnityEngine.Mathf.CeilToInt((float)(cycle.start + .18 + cycle.hold - plugin.World.Elapsed)) + "s" : phase == FlipperPhase.Rising ? "FLIP!" : phase == FlipperPhase.Resting ? "READY" : "RESET";
        }
        private void FixedUpdate()
        {
            var plugin = WorkshopPlugin.Instance; if (plugin == null || platform == null || body == null) return;
            var cycle = Current(); float angle = cycle == null ? 0f : (float)cycle.Angle(plugin.World.Elapsed);
            // Overrides the cycle so the flap lies flat while the obstacle is not ready.
            if (!platform.Placed || platform.obstacle.IsCurrentlyBeingPlaced || plugin.Relocate.Reserved(platform.obstacle)) angle = 0f;
            // Recomputed every step from the object's transform, so the hinge follows the obstacle
            // when it moves. It uses the same local point Init gave the hinge.
            body.position = transform.TransformPoint(new UnityEngine.Vector3(0f, .185f, -2.5f));
            // A negative rotation about local X tips +Z upward, so a positive cycle angle lifts
            // the flap's free end.
            body.rotation = transform.rotation * UnityEngine.Quaternion.Euler(-angle, 0f, 0f);
        }
    }
    [HarmonyPatch]
    internal static class WorkshopHistoryCameraInputPatch
    {
        /// <summary>
        /// Yields every overload with one of these names, public or not, so each one gets the
        /// prefix below.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var method in typeof(CinemachineOrbitalInputBind).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (method.Name == "Zoom" || method.Name == "RotateX" || method.Name == "RotateY" || method.Name == "HandleMouseOrbitalInputs") yield return method;
        }
        /// <summary>
        /// While input is captured, single-float methods run with their argument forced to 0, and
        /// every other target is skipped. When not capturing, the original always runs.
        /// </summary>
        [HarmonyPrefix] private static bool Prefix(object[] __args)
        {
            if (!WorkshopOverlay.CapturesInput) return true;
            if (__args.Length == 1 && __args[0] is float) __args[0] = 0f;
            return __args.Length == 1 && __args[0] is float;
        }
    }
    [HarmonyPatch(typeof(CinemachineOrbitalInputBind), "Update")]
    internal static class WorkshopHistoryCameraUpdatePatch
    {
        /// <summary>
        /// Resolved once when the class loads. The private field and method are reached only
        /// through these handles.
        /// </summary>
        private static readonly System.Reflection.FieldInfo zoom = HarmonyLib.AccessTools.Field(typeof(CinemachineOrbitalInputBind), "_zoomInput");
        private static readonly System.Reflection.MethodInfo clear = HarmonyLib.AccessTools.Method(typeof(CinemachineOrbitalInputBind), "ClearRotation");
        [HarmonyPrefix] private static bool Prefix(CinemachineOrbitalInputBind __instance)
        {
            if (!WorkshopOverlay.CapturesInput) return true;
            // Clears the stored zoom and rotation, then skips the original Update, so no camera
            // input is read for that frame.
            zoom.SetValue(__instance, 0f); clear.Invoke(__instance, null); return false;
        }
    }
    [HarmonyPatch]
    internal static class WorkshopHistorySteeringPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var method in typeof(Player.SphereCarController).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (method.Name == "SetSteer" || method.Name == "SetVerticalSteer" || method.Name == "HandleMouseVerticalSteerInputs") yield return method;
        }
        [HarmonyPrefix] private static bool Prefix(Player.SphereCarController __instance, object[] __args)
        {
            // Affects only the locally owned car. Remote players' controllers always run
            // unchanged.
            if (!WorkshopOverlay.CapturesInput || __instance.player == null || !__instance.player.IsOwner) return true;
            if (__args.Length == 1 && __args[0] is float) { __args[0] = 0f; return true; }
            // Targets with other signatures are skipped after both steer axes are zeroed. These
            // SetSteer calls pass back through this prefix with a float argument, so they run with
            // 0.
            __instance.SetSteer(0f); __instance.SetVerticalSteer(0f); return false;
        }
    }
    public static class WorkshopHistoryScroll
    {
        /// <summary>
        /// Clamps the new offset to [0, content - viewport]. Example: offset 350 plus 300 pixels,
        /// with content 1000 and viewport 400, gives a maximum of 600, so the result is 600. A
        /// negative viewport counts as 0, content shorter than the viewport pins the offset at 0,
        /// and any NaN or infinite input returns 0.
        /// </summary>
        public static double Move(double offset, double content, double viewport, double pixels)
        {
            if (!Finite(offset) || !Finite(content) || !Finite(viewport) || !Finite(pixels)) return 0;
            double maximum = Math.Max(0, content - Math.Max(0, viewport)); return Math.Max(0, Math.Min(maximum, offset + pixels));
        }
        /// <summary>
        /// Applies a 0.2 dead zone and rescales the rest to 0..1 while keeping the sign. 0.6
        /// becomes (0.6 - 0.2) / 0.8 = 0.5, -1.5 is capped at -1, and 0.15 becomes 0.
        /// </summary>
        public static double Stick(double value)
        {
            if (!Finite(value)) return 0; double magnitude = Math.Min(1, Math.Abs(value));
            return magnitude <= .2 ? 0 : Math.Sign(value) * (magnitude - .2) / .8;
        }
        private static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }
    }
    internal static class WorkshopIcons
    {
        /// <summary>
        /// Indexed by kind. A kind outside the array uses the last colour.
        /// </summary>
        private static readonly UnityEngine.Color[] colors = { new UnityEngine.Color(1f,.6f,.1f), new UnityEngine.Color(1f,.4f,.05f), new UnityEngine.Color(.8f,.25f,1f), new UnityEngine.Color(.2f,1f,.45f), new UnityEngine.Color(.2f,.85f,1f), new UnityEngine.Color(.1f,.9f,1f), new UnityEngine.Color(.5f,1f,.4f), new UnityEngine.Color(.5f,.8f,1f), new UnityEngine.Color(1f,.8f,.3f), new UnityEngine.Color(1f,.55f,.1f), new UnityEngine.Color(.2f,.85f,1f), new UnityEngine.Color(.85f,.4f,1f), new UnityEngine.Color(1f,.15f,.1f), new UnityEngine.Color(.3f,.85f,.95f), new UnityEngine.Color(1f,.35f,.1f), new UnityEngine.Color(.8f,.12f,.12f), new UnityEngine.Color(.65f,.25f,.95f), new UnityEngine.Color(.24f,.9f,.85f), new UnityEngine.Color(.2f,1f,.5f), new UnityEngine.Color(1f,.38f,.12f), new UnityEngine.Color(1f,.67f,.12f), new UnityEngine.Color(.3f,1f,.86f), new UnityEngine.Color(1f,.65f,.18f), new UnityEngine.Color(.24f,.94f,1f) };
        internal static UnityEngine.Texture2D Create(int kind)
        {
            // No mipmaps. The pixel array is row-major at y*128+x and SetPixels starts at the
            // bottom-left, so shape y coordinates grow upward.
            var texture = new UnityEngine.Texture2D(128,128,UnityEngine.TextureFormat.RGBA32,false); var pixels = new UnityEngine.Color[128*128];
            for (int y=0;y<128;y++) for(int x=0;x<128;x++){ bool solid=false;
                // Each kind is a union of shape tests over the same pixel. Kinds without a branch
                // fall through to the final else shape.
                if(kind==0) solid=Circle(x,y,60,56,30)||Line(x,y,69,85,85,105,5)||Circle(x,y,89,107,6);
                else if(kind==1) solid=Line(x,y,28,20,28,107,7)||Line(x,y,100,20,100,107,7)||Line(x,y,28,107,100,107,7)||x>36&&x<92&&y>28&&y<96&&((x+y)%15)<4;
                else if(kind==2) solid=Line(x,y,30,95,30,46,10)||Line(x,y,98,95,98,46,10)||Line(x,y,30,46,48,26,10)||Line(x,y,48,26,80,26,10)||Line(x,y,80,26,98,46,10);
                else if(kind==3) solid=Arrow(x,y,25,43,100,43)||Arrow(x,y,100,85,25,85);
                else if(kind==4) solid=Car(x,y,43,78)||Car(x,y,82,43);
                else if(kind==5) solid=Line(x,y,15,25,58,25,5)||Line(x,y,58,25,58,70,5)||Line(x,y,58,70,110,70,5)||Car(x,y,100,99);
                else if(kind==6) solid=Circle(x,y,33,64,22)||Circle(x,y,95,64,22)||Line(x,y,54,64,74,64,6);
                else if(kind==7) solid=(x>36&&x<94&&y>25&&y<65)||Line(x,y,40,55,40,93,6)||Line(x,y,55,55,55,104,6)||Line(x,y,70,55,70,109,6)||Line(x,y,85,55,85,100,6)||Line(x,y,38,35,22,55,7);
                else if(kind==9) solid=Line(x,y,20,26,105,26,5)||Line(x,y,25,30,84,96,7)||Arrow(x,y,40,52,83,95);
                else if(kind==10) solid=Circle(x,y,32,64,24)&&!Circle(x,y,32,64,15)||Circle(x,y,96,64,24)&&!Circle(x,y,96,64,15)||Arrow(x,y,45,100,84,100)||Arrow(x,y,84,28,45,28);
                else if(kind==21) solid=(x>25&&x<103&&y>20&&y<42)||Circle(x,y,64,75,28)||Line(x,y,64,47,64,103,7);
                else if(kind==22) solid=(x>32&&x<97&&y>18&&y<112&&(x<39||x>90||y<25||y>105))||Circle(x,y,64,65,20);
                else if(kind==20) solid=(x>16&&x<112&&y>53&&y<72&&Math.Abs(x-64)<(y-52)*5)||Circle(x,y,64,65,31)||Circle(x,y,64,80,20)||(y<53&&y>13&&Math.Abs(x-64)<(53-y)*0.6f);
                else if(kind==18||kind==19) solid=(x>35&&x<81&&y>25&&y<89)||Circle(x,y,58,24,13)||(y>=89&&y<115&&Math.Abs(x-58)<(115-y)*.48f)||(kind==19&&x>85&&x<107&&y>36&&y<88);
                else if(kind==16||kind==17) solid=(x>30&&x<75&&y>25&&y<105&&!(x>=36&&x<=69&&y>=34&&y<=96))||(x>41&&x<64&&y>48&&y<81)||(kind==17&&x>79&&x<109&&y>40&&y<105&&!(x>=85&&x<=103&&y>=49&&y<=98));
                else if(kind==15) solid=Line(x,y,20,26,108,26,4)||Line(x,y,20,26,20,100,4)||Line(x,y,108,26,108,100,4)||Line(x,y,20,100,108,100,4)||Line(x,y,43,84,85,84,5)||Line(x,y,43,84,52,56,5)||Line(x,y,85,84,76,56,5)||Line(x,y,52,56,76,56,5)||Circle(x,y,48,92,6)||Circle(x,y,80,92,6);
                else if(kind==14) solid=Circle(x,y,64,64,38)||Circle(x,y,64,64,12)||Line(x,y,64,15,64,113,5);
                else if(kind==13) solid=Circle(x,y,64,64,33)||Line(x,y,64,24,64,104,5)||Line(x,y,24,64,104,64,5);
                else if(kind==12) solid=Line(x,y,64,20,64,110,6)||Circle(x,y,64,88,15)||Circle(x,y,64,52,15);
                else if(kind==11) solid=Line(x,y,25,25,75,25,4)||Line(x,y,25,25,25,75,4)||Line(x,y,25,75,75,75,4)||Line(x,y,75,25,75,75,4)||Line(x,y,53,53,103,53,4)||Line(x,y,53,53,53,103,4)||Line(x,y,53,103,103,103,4)||Line(x,y,103,53,103,103,4);
                else solid=Circle(x,y,64,96,14)||Circle(x,y,30,40,14)||Circle(x,y,98,40,14)||Line(x,y,59,78,39,57,4)||Line(x,y,69,78,89,57,4)||Line(x,y,47,40,81,40,4);
                // Pixels outside every shape get the dark background. Apply uploads the pixel data
                // before the texture is returned.
                pixels[y*128+x]= solid ? colors[kind>=0&&kind<colors.Length?kind:colors.Length-1] : new UnityEngine.Color(.035f,.055f,.085f);} texture.SetPixels(pixels); texture.Apply(); return texture;
        }
        /// <summary>
        /// A strict less-than leaves pixels exactly at radius r unfilled.
        /// </summary>
        private static bool Circle(int x,int y,int cx,int cy,int r){return (x-cx)*(x-cx)+(y-cy)*(y-cy)<r*r;}
        /// <summary>
        /// Compares the squared distance to the segment against width squared, so no square root is
        /// needed and width acts as a half-thickness.
        /// </summary>
        private static bool Line(int x,int y,int ax,int ay,int bx,int by,int width){
            return WorkshopMath.SegmentDistanceSquared(new WorkshopMath.Point(x,y,0),new WorkshopMath.Point(ax,ay,0),new WorkshopMath.Point(bx,by,0))<width*width;
        }
        /// <summary>
        /// h follows the sign of bx - ax. The two head strokes run 18 back along x and 15 to either
        /// side in y from the tip, so the head only points left or right.
        /// </summary>
        private static bool Arrow(int x,int y,int ax,int ay,int bx,int by){int h=bx>ax?1:-1;return Line(x,y,ax,ay,bx,by,5)||Line(x,y,bx,by,bx-h*18,by-15,5)||Line(x,y,bx,by,bx-h*18,by+15,5);}
        /// <summary>
        /// A 30×42 body plus two 42-wide bars at 10..18 above and below the centre.
        /// </summary>
        private static bool Car(int x,int y,int cx,int cy){return (x>cx-15&&x<cx+15&&y>cy-21&&y<cy+21)||(x>cx-21&&x<cx+21&&((y>cy-18&&y<cy-10)||(y>cy+10&&y<cy+18)));}
    }
    internal static class WorkshopKillCredit
    {
        /// <summary>
        /// ThreadStatic gives each thread its own token, starting at 0.
        /// </summary>
        [ThreadStatic] internal static int CurrentToken;
        internal static int Authorize(int attacker,string cause)
        {
            // Returns 0 when the plugin or world is missing. Otherwise it returns the world's
            // AuthorizeAttack result.
            var plugin=WorkshopPlugin.Instance; return plugin==null||plugin.World==null?0:plugin.World.AuthorizeAttack(attacker,cause);
        }
        /// <summary>
        /// Sets the token only for the duration of the callback and restores the previous one even
        /// if death throws, so nested runs give the outer token back.
        /// </summary>
        internal static void Run(int token,Action death){int previous=CurrentToken; try{CurrentToken=token; death();}finally{CurrentToken=previous;}}
    }
    public sealed class WorkshopLobbyOption : Menus.UI.Rules.GameRulesOption
    {
        /// <summary>
        /// Option reads the plugin's settings list on every access, so labels always show the
        /// current value.
        /// </summary>
        internal int index; private WorkshopOption Option { get { return WorkshopPlugin.Instance.Settings.options[index]; } }
        /// <summary>
        /// The step goes to the plugin's Setting with -1 or +1. The rules struct is not touched.
        /// </summary>
        public override void PreviousValue(ref Game.GameManagerNetworkVariables.CustomGameRules rules){WorkshopPlugin.Instance.Setting(index,-1);} 
        public override void NextValue(ref Game.GameManagerNetworkVariables.CustomGameRules rules){WorkshopPlugin.Instance.Setting(index,1);} 
        /// <summary>
        /// Left empty because values live in the plugin settings changed by Setting, not in
        /// CustomGameRules.
        /// </summary>
        public override void ValidateValue(ref Game.GameManagerNetworkVariables.CustomGameRules rules){} public override void ApplyValue(ref Game.GameManagerNetworkVariables.CustomGameRules rules){}
        public override string ValueLabel(Game.GameManagerNetworkVariables.CustomGameRules rules)
        {
            // A value of 0 means Off. Otherwise names are one-based: value 3 shows Names[2].
            if(Option.key=="DraftCard") return Option.value==0?"Off":WorkshopPlugin.Names[Option.value-1];
            if(Option.key=="SpawnPool") return Option.value==0?"Hazards":Option.value==1?"Safe props":"Both";
            // Any option whose max is 1 is shown as a toggle. This check comes after DraftCard and
            // SpawnPool but before the percentage keys.
            if(Option.max==1) return Option.value==1?"On":"Off"; if(Option.key=="FlightFlapPower"||Option.key=="FlightGlidePower") return Option.value.ToString()+"%";
            // These values are stored in tenths: 25 shows as "2.5s".
            if(Option.key=="RocketBurn"||Option.key=="UfoDuration") return (Option.value/10f).ToString("0.0")+"s"; if(Option.key=="RocketSwivel") return Option.value.ToString()+"°"; return Option.value.ToString();
        }
        /// <summary>
        /// Negative, zero or positive as the current value is below, equal to or above the default.
        /// </summary>
        public override int CompareToDefaultValue(Game.GameManagerNetworkVariables.CustomGameRules rules){return Option.value.CompareTo(Option.defaultValue);} 
        /// <summary>
        /// The name comes from FriendlyTitle instead of the text argument. UpdateRules only
        /// refreshes the style.
        /// </summary>
        public override void UpdateNameLabel(string text){nameLabel.text=WorkshopSettingsHelpPanel.FriendlyTitle(Option.key,Option.title);} public override void UpdateRules(Game.GameManagerNetworkVariables.CustomGameRules rules){UpdateStyle();}
    }
}
