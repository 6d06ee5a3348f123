using BepInEx;
using HarmonyLib;
using Menus.UI.Rules;
using Player;
using CyvoLio.Expanded;
using LanleVo.ChaosSystems;
using LanleVo.ChaosCards;
using LanleVo.TankCards;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.InputSystem;
namespace LanleVo.RaceWorkshop
{
 public sealed class WorkshopSettingsBrowser:MonoBehaviour{WorkshopSettingsBrowser.Entry[] entries;WorkshopSettingsSectionOption selector;GameRulesValuesMenu values;RectTransform content;UnityEngine.UI.ScrollRect scroll;float height;int section;bool pending;
  internal string SectionLabel=>WorkshopSettingsSections.Names[section]+" ("+entries.Count(e=>WorkshopSettingsSections.Includes(section,e.category,e.cooldown))+")";
  internal static void Attach(GameRulesValuesMenu values,GameRulesOption[] rows,RectTransform content,UnityEngine.UI.ScrollRect scroll,float height){var b=values.gameObject.AddComponent<WorkshopSettingsBrowser>();
   // Cooldown settings sort first, then by category, then by title ignoring case.
   b.values=values;b.content=content;b.scroll=scroll;b.height=height;b.entries=rows.Select(Describe).OrderBy(e=>e.cooldown?0:1).ThenBy(e=>e.category).ThenBy(e=>e.title,StringComparer.OrdinalIgnoreCase).ToArray();
   // The copy is built under an inactive parent so its components don't run while it is being
   // converted; public fields are copied from the original row, fresh events drop the original's
   // listeners, and the parent is destroyed even if setup fails.
   var pool=new GameObject("Settings section staging");pool.SetActive(false);try{var o=UnityEngine.Object.Instantiate(rows[0].gameObject,pool.transform);o.SetActive(false);o.name="Mod settings section";var r=o.GetComponent<GameRulesOption>();var f=o.AddComponent<WorkshopSettingsSectionOption>();foreach(var field in typeof(GameRulesOption).GetFields(BindingFlags.Instance|BindingFlags.Public))field.SetValue(f,field.GetValue(r));f.optionDisplayName=null;f.browser=b;f.customButton.onEnter=new UnityEvent();f.customButton.onSubmit=new UnityEvent();f.previousButton.onSubmit=new UnityEvent();f.nextButton.onSubmit=new UnityEvent();UnityEngine.Object.DestroyImmediate(r);o.transform.SetParent(content,false);f.scrollRect=scroll;f.topScrollGradient=rows[0].topScrollGradient;f.bottomScrollGradient=rows[0].bottomScrollGradient;b.selector=f;b.Filter(false);}finally{UnityEngine.Object.Destroy(pool);}}
  /// <summary>
  /// Tank kinds 3 to 10 come in pairs per weapon: odd offsets are ammo, even are cooldown, e.g.
  /// kind 6 gives weapon 1 ammo.
  /// </summary>
  static Entry Describe(GameRulesOption row){var source="Workshop";var key="";var title=row.name;if(row is TankLobbyOption tank){source="Tank";switch(tank.kind){case 0:key="CannonCooldown";title="Tank cannon cooldown";break;case 1:key="TurretAlignment";title="Tank turret alignment";break;case 2:key="TankAmmo";title="Tank ammo per race";break;case var k when k>=12:key="RoofLaser"+tank.kind.ToString();title=tank.SettingTitle;break;case 11:key="BlackHoleSize";title="Black Hole Drop size";break;default:int w=(tank.kind-3)/2;bool ammo=(tank.kind-3)%2==1;key=ammo?"WeaponAmmo":"WeaponCooldown";title=WeaponSuite.Titles[w]+(ammo?" ammo per race":" cooldown");break;}}else if(row is ChaosLobbyOption chaos){source="Chaos";var provider=ChaosPlugin.Instance.Settings.options[chaos.index];key=provider.key;title=provider.title;}else if(row is WorkshopLobbyOption workshop){var provider=WorkshopPlugin.Instance.Settings.options[workshop.index];key=provider.key;title=provider.title;}else if(row.GetType().Namespace=="LanleVo.ChaosCards"){source="Shuffle";var shuffle=row as ChaosPatchLobbyOption;title=shuffle?shuffle.maximum?"Maximum surface patch tiles":"Minimum surface patch tiles":"Permanent surface randomisation";}
   return new Entry{row=row,title=title,category=WorkshopSettingsSections.Category(source,key),cooldown=WorkshopSettingsSections.IsCooldown(key,title)};}
  /// <summary>
  /// Refiltering waits until LateUpdate so the menu isn't rebuilt in the middle of the selector's
  /// own input handling.
  /// </summary>
  internal void Change(int delta){section=WorkshopSettingsSections.Next(section,delta);pending=true;selector.UpdateStyle();}void LateUpdate(){if(pending&&isActiveAndEnabled){pending=false;Filter(true);}}
  /// <summary>
  /// On rebuild, selection moves to the first row before rows are hidden so no hidden row stays
  /// selected.
  /// </summary>
  void Filter(bool rebuild){if(rebuild)AccessTools.Method(typeof(GameRulesValuesMenu),"SelectOption").Invoke(values,new object[]{0,0,true});foreach(var e in entries){e.row.Deselect();e.row.gameObject.SetActive(false);}
   // The section selector is always row 0, followed by the rows matching the current section.
   var visible=new GameRulesOption[]{selector}.Concat(entries.Where(e=>WorkshopSettingsSections.Includes(section,e.category,e.cooldown)).Select(e=>e.row)).ToArray();
   // Rows are stacked from the top with a 16-unit margin, one height apart; maskable is forced so
   // rows are clipped by the scroll view.
   for(int i=0;i<visible.Length;i++){var option=visible[i];option.gameObject.SetActive(true);option.transform.localScale=Vector3.one;var t=(RectTransform)option.transform;t.anchorMin=new Vector2(0,1);t.anchorMax=new Vector2(1,1);t.pivot=new Vector2(.5f,1);t.sizeDelta=new Vector2(-16,height);t.anchoredPosition=new Vector2(0,-16-i*height);foreach(var graphic in option.GetComponentsInChildren<MaskableGraphic>(true)){graphic.maskable=true;graphic.RecalculateMasking();}option.customButton.onEnter=new UnityEvent();}
   // Content height adds 16 units of margin above and below the rows, and the view scrolls back to
   // the top.
   content.sizeDelta=new Vector2(0,height*visible.Length+32);content.anchoredPosition=Vector2.zero;scroll.StopMovement();scroll.verticalNormalizedPosition=1;values.options=new[]{new GameRulesValuesMenu.GameRulesOptionList{gameRulesOptionList=visible}};if(rebuild){AccessTools.Method(typeof(GameRulesValuesMenu),"BuildUI").Invoke(values,null);AccessTools.Method(typeof(GameRulesValuesMenu),"SelectOption").Invoke(values,new object[]{0,0,false});}}
  private sealed class Entry{internal GameRulesOption row;internal string title;internal int category;internal bool cooldown;}}
 public static class WorkshopSettingsSections{public static readonly string[] Names={"Cooldowns","Weapons","Roles & abilities","Chaos effects","Track objects","Hazards","Cargo","Scoring","Testing","All settings"};
  public static bool IsCooldown(string key,string title){string value=(key+" "+title).ToLowerInvariant();return value.Contains("cooldown")||value.Contains("lockout")||value.Contains("interval");}
  /// <summary>
  /// DraftCard always goes to Testing; after that the source is checked before key prefixes, so a
  /// Chaos "Gate" key goes to Hazards through the Chaos branch.
  /// </summary>
  public static int Category(string source,string key){key=key??"";if(key=="DraftCard")return 8;if(source=="Tank")return 1;if(source=="Shuffle")return 3;if(source=="Chaos")return key.StartsWith("Gate",StringComparison.Ordinal)||key.StartsWith("Pea",StringComparison.Ordinal)?5:key.StartsWith("Magnet",StringComparison.Ordinal)||key.StartsWith("Side",StringComparison.Ordinal)||key.StartsWith("Echo",StringComparison.Ordinal)||key.StartsWith("Trail",StringComparison.Ordinal)||key=="Fuse"||key=="PassLockout"?3:2;if(key.StartsWith("Cargo",StringComparison.Ordinal))return 6;if(key.StartsWith("Spawn",StringComparison.Ordinal)||key.StartsWith("Gate",StringComparison.Ordinal)||key.StartsWith("Nuke",StringComparison.Ordinal))return 5;if(key.StartsWith("Stunt",StringComparison.Ordinal)||key.StartsWith("Highlight",StringComparison.Ordinal)||key=="FinishForStunts")return 7;return 4;}
  /// <summary>
  /// Section 9 shows everything and section 0 shows only cooldowns; every other section matches its
  /// category.
  /// </summary>
  public static bool Includes(int section,int category,bool cooldown)=>section==9||(section==0?cooldown:section==category);
  /// <summary>
  /// Double modulo keeps the result in range for negative deltas, e.g. section 0 with delta -1
  /// gives 9.
  /// </summary>
  public static int Next(int section,int delta)=>((section+delta)%Names.Length+Names.Length)%Names.Length;}
 internal static class WorkshopSettingSteps{
  internal static int Change(string key,int value,int delta,int min,int max){
   // Nuke radii move by 10 per step; everything else by 1, always clamped to min..max.
   int step=key=="NukeRadius"||key=="NukeShockRadius"?10:1;
   return Math.Max(min,Math.Min(max,value+delta*step));
  }
 }
 public sealed class WorkshopCargoSupport:MonoBehaviour{}
 internal sealed class WorkshopSolid{internal GameObject root;internal BoxCollider box;Rigidbody body;
  /// <summary>
  /// Falls back from the MapObstacle layer to Obstacle, then to the default layer. The kinematic
  /// body lets the collider be moved without physics acting on it, and the box starts disabled
  /// until Sync turns it on.
  /// </summary>
  internal static WorkshopSolid Create(string name,Vector3 size){var item=new WorkshopSolid();item.root=new GameObject(name);int obstacleLayer=LayerMask.NameToLayer("MapObstacle");if(obstacleLayer<0)obstacleLayer=LayerMask.NameToLayer("Obstacle");item.root.layer=obstacleLayer>=0?obstacleLayer:0;item.body=item.root.AddComponent<Rigidbody>();item.body.isKinematic=true;item.body.useGravity=false;var detection=typeof(Rigidbody).GetProperty("collisionDetectionMode");if(detection!=null&&detection.CanWrite)try{detection.SetValue(item.body,Enum.Parse(detection.PropertyType,"ContinuousSpeculative"),null);}catch(Exception){}item.root.AddComponent<WorkshopCargoSupport>();item.box=item.root.AddComponent<BoxCollider>();item.box.size=size;item.box.isTrigger=false;item.box.enabled=false;return item;}
  internal void Sync(Vector3 position,Quaternion rotation,bool active){if(!root)return;body.isKinematic=true;body.useGravity=false;body.detectCollisions=true;body.position=position;body.rotation=rotation;box.enabled=active;}internal void Dispose(){if(root)UnityEngine.Object.Destroy(root);}}
 public sealed class WorkshopTrafficLight:MonoBehaviour
 {
  private WorkshopObject owner;
  private readonly List<Renderer> boundaryRenderers=new List<Renderer>();
  private Renderer zoneRenderer,redRenderer,greenRenderer;
  private readonly Dictionary<int,Vector3> previous=new Dictionary<int,Vector3>();
  private readonly HashSet<int> triggered=new HashSet<int>();
  private readonly Dictionary<int,float> lastKill=new Dictionary<int,float>();
  private int lastEpoch=-1;private bool lastRed;
  static readonly Color Red=new Color(1,.08f,.06f,.48f),Green=new Color(.06f,1,.16f,.38f);

  internal void Init(WorkshopObject item)
  {
   owner=item;
   var zone=WorkshopVisual.Shape(PrimitiveType.Cube,"Traffic light crossing zone",Green,new Vector3(7,.045f,1.15f));zone.transform.SetParent(transform,false);zone.transform.localPosition=new Vector3(0,.08f,0);zoneRenderer=zone.GetComponent<Renderer>();
   float half=3.6f,beam=.65f,height=6.3f;var active=new Color(1,.09f,.08f,.9f);
   Vector3[] corners=new []{new Vector3(-half,.12f,-beam),new Vector3(half,.12f,-beam),new Vector3(half,.12f,beam),new Vector3(-half,.12f,beam)};
   for(int i=0;i<4;i++)
   {
    var a=corners[i];var b=corners[(i+1)%4];
    AddBoundary(a,b,active);
    AddBoundary(a,new Vector3(a.x,height,a.z),active);
    AddBoundary(new Vector3(a.x,height,a.z),new Vector3(b.x,height,b.z),active);
   }
   var pole=WorkshopVisual.Shape(PrimitiveType.Cylinder,"Traffic light pole",new Color(.22f,.24f,.27f),new Vector3(.13f,2.4f,.13f));pole.transform.SetParent(transform,false);pole.transform.localPosition=new Vector3(-4,2.4f,0);
   var box=WorkshopVisual.Shape(PrimitiveType.Cube,"Traffic signal",new Color(.09f,.1f,.11f),new Vector3(.85f,2.1f,.65f));box.transform.SetParent(transform,false);box.transform.localPosition=new Vector3(-4,5.1f,0);
   var red=WorkshopVisual.Shape(PrimitiveType.Sphere,"Red lens",Red,new Vector3(.55f,.55f,.16f));red.transform.SetParent(transform,false);red.transform.localPosition=new Vector3(-4,5.7f,-.37f);redRenderer=red.GetComponent<Renderer>();
   var green=WorkshopVisual.Shape(PrimitiveType.Sphere,"Green lens",Green,new Vector3(.55f,.55f,.16f));green.transform.SetParent(transform,false);green.transform.localPosition=new Vector3(-4,4.5f,-.37f);greenRenderer=green.GetComponent<Renderer>();
   SetLight(false);
  }
  private void AddBoundary(Vector3 a,Vector3 b,Color color)
  {
   var line=WorkshopVisual.Line(a,b,color,.065f);line.transform.SetParent(transform,false);boundaryRenderers.Add(line.GetComponent<Renderer>());
  }
  /// <summary>
  /// Sets the shared material, so every renderer using that material changes colour too.
  /// </summary>
  static void Tint(Renderer renderer,Color color){if(!renderer)return;var m=renderer.sharedMaterial;if(m.HasProperty("_BaseColor"))m.SetColor("_BaseColor",color);if(m.HasProperty("_Color"))m.SetColor("_Color",color);}
  private void SetLight(bool red)
  {
   lastRed=red;
   Tint(zoneRenderer,red?Red:Green);
   foreach(var line in boundaryRenderers)Tint(line,red?new Color(1,.06f,.05f,.95f):new Color(.08f,.7f,.22f,.32f));
   Tint(redRenderer,red?new Color(1,.08f,.06f):new Color(.19f,.035f,.03f));
   Tint(greenRenderer,red?new Color(.025f,.16f,.035f):new Color(.08f,1,.12f));
  }
  private void Update()
  {
   var w=WorkshopPlugin.Instance;
   // Outside an active race all tracking is dropped and the light returns to green.
   if(!w||!owner||!owner.Placed||!w.Racing||!w.Rules.active){previous.Clear();triggered.Clear();lastKill.Clear();if(lastRed)SetLight(false);return;}
   // A new rules epoch starts tracking fresh so positions from an earlier race can't produce a
   // crossing.
   if(lastEpoch!=w.Rules.epoch){lastEpoch=w.Rules.epoch;previous.Clear();triggered.Clear();lastKill.Clear();}
   // Light alternates every 3 seconds of race time: 0-3 green, 3-6 red, 6-9 green.
   bool red=(int)(w.World.Elapsed/3.0f)%2==1;
   if(red!=lastRed)SetLight(red);
   foreach(var player in Game.GameManager.Players)
   {
    // Only locally owned players are checked, so each client reports its own racers and a
    // violation is requested once.
    if(!player||!player.IsOwner||!player.controller||!player.controller.sphereRigidbody)continue;
    int index=player.playerIndex.Value;
    Vector3 local=transform.InverseTransformPoint(player.controller.sphereRigidbody.position);
    // Dead or finished racers stay flagged and lose their last position, so respawning on the
    // other side is never read as a crossing.
    if(player.isDead.Value||player.finishedRace.Value){previous.Remove(index);triggered.Add(index);continue;}
    // A flagged racer is re-armed only after moving more than 2 units from the line and, if it was
    // reported, at least 2 unscaled seconds later, so one crossing sends one report.
    if(triggered.Contains(index)){previous.Remove(index);if(Mathf.Abs(local.z)>2f&&(!lastKill.ContainsKey(index)||Time.unscaledTime-lastKill[index]>2)) triggered.Remove(index);continue;}
    // A crossing is a sign change of local z between two frames while red; product <= 0 also
    // catches landing exactly on the plane, and the 0.015 minimum z travel skips jitter on the
    // line and keeps the division below from being by zero.
    if(previous.TryGetValue(index,out var old)&&red&&old.z*local.z<=0&&Mathf.Abs(old.z-local.z)>.015f)
    {
     // Fraction of the frame's movement at which z reached 0, e.g. old.z=-0.4 and local.z=0.6 give
     // t=0.4, used to interpolate where the kart passed through the plane.
     float t=old.z/(old.z-local.z);
     float xHit=Mathf.Lerp(old.x,local.x,t),yHit=Mathf.Lerp(old.y,local.y,t);
     // Only crossings inside the drawn gate count: within the 3.6 half-width and between just
     // below the ground and the 6.3 beam height.
     if(Mathf.Abs(xHit)<=3.6f&&yHit>=-.5f&&yHit<=6.3f&&!triggered.Contains(index))
     {
      triggered.Add(index);
      lastKill[index]=Time.unscaledTime;
      w.Request(new WorkshopPacket{kind="trafficviolation",player=index,objectId=owner.obstacle.NetworkObjectId});
     }
    }
    previous[index]=local;
   }
  }
 }

 public sealed class WorkshopVertigo:MonoBehaviour
 {
  private readonly Dictionary<Camera,OriginalView> originals=new Dictionary<Camera,OriginalView>();
  private struct OriginalView{internal Matrix4x4 matrix;internal bool automatic;}
  static readonly Matrix4x4 UpsideDown=Matrix4x4.Scale(new Vector3(-1,-1,1));
  static readonly Matrix4x4 CameraZ=Matrix4x4.Scale(new Vector3(1,1,-1));

  /// <summary>
  /// Hooks both the scriptable pipeline events and the built-in pipeline callbacks, so the tilt
  /// works under either renderer.
  /// </summary>
  private void OnEnable(){UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering+=Begin;UnityEngine.Rendering.RenderPipelineManager.endCameraRendering+=End;Camera.onPreRender+=Before;Camera.onPostRender+=After;}
  /// <summary>
  /// Restores every camera on disable so none keeps the tilted matrix.
  /// </summary>
  private void OnDisable(){UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering-=Begin;UnityEngine.Rendering.RenderPipelineManager.endCameraRendering-=End;Camera.onPreRender-=Before;Camera.onPostRender-=After;RestoreAll();}
  private void Begin(UnityEngine.Rendering.ScriptableRenderContext context,Camera camera){Before(camera);}
  private void End(UnityEngine.Rendering.ScriptableRenderContext context,Camera camera){After(camera);}
  static bool Enabled(){var w=WorkshopPlugin.Instance;return w&&w.Rules.active&&w.Rules.vertigo&&w.Racing;}
  static bool PlayerView(Camera camera){if(!camera||!Game.GameManager.instance)return false;var m=CameraUtils.CameraManager.instance;return m&&(camera==m.playerCamera1||camera==m.playerCamera2||camera==m.playerCamera3||camera==m.playerCamera4);}
  static bool ProtectedCamera(Camera camera)
  {
   var m=CameraUtils.CameraManager.instance;if(!m||!Game.GameManager.instance||!camera)return false;
   int index=camera==m.playerCamera1?0:camera==m.playerCamera2?1:camera==m.playerCamera3?2:camera==m.playerCamera4?3:-1;
   if(index<0)return false;
   var player=Game.GameManager.Players.FirstOrDefault(x=>x&&x.IsOwner&&x.LocalIndex==index);
   return ModifierImmunity.IsSuppressed(player);
  }
  static bool Similar(Matrix4x4 a,Matrix4x4 b){for(int i=0;i<16;i++)if(Mathf.Abs(a[i]-b[i])>0.0001f)return false;return true;}
  private void Before(Camera camera)
  {
   // A camera already in originals is tilted for this frame; skipping it keeps the rotation from
   // stacking and the stored original untouched.
   if(!Enabled()||!PlayerView(camera)||ProtectedCamera(camera)||originals.ContainsKey(camera))return;
   var matrix=camera.worldToCameraMatrix;
   // Remembers whether the camera was on Unity's automatic view matrix (transform inverse with z
   // flipped), so After can return it to automatic mode instead of pinning a fixed matrix.
   originals.Add(camera,new OriginalView{matrix=matrix,automatic=Similar(matrix,CameraZ*camera.transform.worldToLocalMatrix)});
   // Rolls the view about the camera's forward axis by vertigoAngle degrees, applied after the
   // world-to-camera transform.
   camera.worldToCameraMatrix=Matrix4x4.Rotate(Quaternion.Euler(0,0,WorkshopPlugin.Instance.Rules.vertigoAngle))*matrix;
  }
  private void After(Camera camera)
  {
   if(!camera||!originals.TryGetValue(camera,out var original))return;
   if(original.automatic)camera.ResetWorldToCameraMatrix();else camera.worldToCameraMatrix=original.matrix;
   originals.Remove(camera);
  }
  private void RestoreAll(){foreach(var pair in originals)if(pair.Key)if(pair.Value.automatic)pair.Key.ResetWorldToCameraMatrix();else pair.Key.worldToCameraMatrix=pair.Value.matrix;originals.Clear();}
  /// <summary>
  /// Any camera left tilted because its end-of-render callback did not run is restored before the
  /// next frame.
  /// </summary>
  private void Update(){if(originals.Count>0)RestoreAll();}
 }
 /// <summary>
 /// Destroys the materials this object created when it is destroyed, since Unity doesn't free them
 /// along with the renderers.
 /// </summary>
 public sealed class WorkshopMaterials:MonoBehaviour{internal readonly List<Material> owned=new List<Material>();private void OnDestroy(){foreach(var m in owned)if(m)Destroy(m);}}
}
