/*
 * Loads the game's native mine obstacle description and a native turret accessory prefab, then
 * uses them to spawn host-owned mines marked by special affix values, to resolve network-reported
 * direct hits and shell blasts, and to build an aimable turret mount on a car. Update must be
 * polled: it looks up the mine description, starts at most one addressable turret load at a time
 * with a ten-second retry gate, and drains the blast and hit queues. Spawned mines are tracked
 * with their original owner client so scoring, reset, owner removal and Dispose can delete them.
 * NativeTankMount keeps the pivot, muzzle and hidden skin parts until Remove restores them.
 */
using System.Linq; using System.Collections.Generic; using UnityEngine; using UnityEngine.AddressableAssets; using UnityEngine.ResourceManagement.AsyncOperations; using Unity.Netcode; using HarmonyLib; using Effects; using Effects.MotionEasing; using Game; using Game.UnlockableContent; using Obstacles; using Player;
namespace LanleVo.TankCards{internal sealed class NativeAssets:System.IDisposable{
/// <summary>
/// Negative values written into affixIndex mark a mine's role (round-only, permanent, or invisible
/// shell source); IsFired, IsPermanent and IsShell read them back.
/// </summary>
internal const int FiredMineAffix=-424202,PermanentMineAffix=-424203,ShellAffix=-424204;
internal const string TurretId="f042232c-522e-4631-9b5b-7afc5eefd54c";const string MineId="c68ee67e-4213-4716-8133-1d69dbb29eb1";
/// <summary>
/// loading blocks a second load while one is pending, held records that turretHandle still needs
/// releasing, and retryAt is the earliest time of the next load attempt.
/// </summary>
readonly TankPlugin plugin;AsyncOperationHandle<GameObject> turretHandle;bool loading;bool held;bool disposed;float retryAt;
internal GameObject TurretPrefab{get;private set;}
internal ObstacleDescription MineDescription{get;private set;}
readonly List<Obstacle> spawned=new List<Obstacle>(),retired=new List<Obstacle>();
/// <summary>
/// Maps a mine's NetworkObjectId to the client that owned it at spawn; RemoveOwner uses it to find
/// a leaving client's mines.
/// </summary>
readonly Dictionary<ulong,ulong> originalOwners=new Dictionary<ulong,ulong>();
/// <summary>
/// epoch and deadline let Update drop entries from another round or older than three seconds. In a
/// blast, lives[j] is the lifeCount of players[j] when queued, so a player who has since lost a
/// life is not killed again.
/// </summary>
sealed class PendingHit{public ulong objectId;public int player;public int epoch;public float deadline;}sealed class PendingBlast{internal ulong id;internal int epoch;internal float deadline;internal int[] players;internal int[] lives;}
readonly List<PendingHit> hits=new List<PendingHit>();readonly HashSet<ulong> cues=new HashSet<ulong>();readonly List<PendingBlast> blasts=new List<PendingBlast>();
internal NativeAssets(TankPlugin plugin){this.plugin=plugin;}
internal void Update()
{if(disposed)return;
 // Retried on each Update until found; the hidden descriptions are searched too when that array is
 // not null.
 if(!MineDescription&&ObstacleManager.instance)MineDescription=ObstacleManager.instance.allowedObstacleDescriptions.Concat(ObstacleManager.instance.hiddenObstacleDescriptions??new ObstacleDescription[0]).FirstOrDefault(d=>d&&d.id==MineId);
 if(!TurretPrefab&&!loading&&Time.unscaledTime>=retryAt&&UnlockableContentManager.instance){
  var accessory=UnlockableContentManager.GetContentFromId(TurretId) as CarAccessoryDescription;
  // Falls back to scanning every loaded CarAccessoryDescription when the content lookup by id
  // returns nothing.
  if(!accessory)accessory=Resources.FindObjectsOfTypeAll<CarAccessoryDescription>().FirstOrDefault(d=>d&&d.id==TurretId);
  // retryAt is pushed ten seconds ahead before loading, so after a failed load the next attempt
  // waits that long.
  if(accessory&&accessory.reference!=null){loading=true;retryAt=Time.unscaledTime+10f;turretHandle=Addressables.LoadAssetAsync<GameObject>(accessory.reference);held=true;
   // loading is cleared even after Dispose, but the disposed check keeps a late completion from
   // assigning a prefab whose handle was already released.
   turretHandle.Completed+= operation=>{loading=false;if(disposed)return;
    if(operation.Status==AsyncOperationStatus.Succeeded&&operation.Result){TurretPrefab=operation.Result;plugin.Note("Native tank accessory loaded");}
    else{plugin.Note("Native tank accessory failed to load; check LogOutput.log");if(held){Addressables.Release(turretHandle);held=false;}}
   };}}
 // Walked backwards so RemoveAt does not skip entries. A blast stays queued while its shell object
 // has not appeared locally, and is removed once found as a shell or when stale.
 for(int i=blasts.Count-1;i>=0;i-- )
 {PendingBlast bl=blasts[i];if(bl.epoch!=plugin.Epoch||!plugin.ActiveRound||Time.unscaledTime>bl.deadline){blasts.RemoveAt(i);continue;}
  var nm=NetworkManager.Singleton;NetworkObject source;
  if(nm&&nm.SpawnManager.SpawnedObjects.TryGetValue(bl.id,out source))
  {Obstacle ob=source.GetComponent<Obstacle>();
   if(ob&&IsShell(ob))
   {for(int j=0;j<bl.players.Length;j++)
    {int id=bl.players[j];PlayerData pls=GameManager.Players.FirstOrDefault(p=>p&&p.IsOwner&&p.playerIndex.Value==id);
     // A queued player dies only if still locally owned, still damageable by the shell's owner,
     // alive, not finished, and on the same life count as when the blast was queued.
     if(pls&&TankRules.ShellCanDamage(ob.playerInfosIndex.Value,id)&&pls.lifeCount.Value==bl.lives[j]
      &&!pls.isDead.Value&&!pls.finishedRace.Value)pls.playerNetworking.Die(ob);
    }blasts.RemoveAt(i);}
  }}
 // A hit waits until its mine is spawned locally; once mine, victim and controller all exist it is
 // removed whether or not DirectHit ran.
 for(int i=hits.Count-1;i>=0;i-- )
 {PendingHit hit=hits[i];
  if(hit.epoch!=plugin.Epoch||!plugin.ActiveRound||Time.unscaledTime>hit.deadline)
  {if(Time.unscaledTime>hit.deadline)plugin.Note("A direct-hit mine did not arrive before its timeout");hits.RemoveAt(i);continue;}
  var manager=NetworkManager.Singleton;NetworkObject source;
  if(!manager||!manager.SpawnManager.SpawnedObjects.TryGetValue(hit.objectId,out source))continue;
  Obstacle mine=source.GetComponent<Obstacle>();PlayerData victim=GameManager.Players.FirstOrDefault(p=>p&&p.playerIndex.Value==hit.player&&p.IsOwner);
  if(!mine||!victim||!victim.controller)continue;
  if(!mine.Destroyed&&!victim.isDead.Value&&!victim.finishedRace.Value)
  {FiredTankMine fired=mine.GetComponent<FiredTankMine>();if(fired)fired.DirectHit(victim);}
  hits.RemoveAt(i);}}
/// <summary>
/// A hit is queued only when the packet's player is owned on this machine.
/// </summary>
internal void QueueHit(Packet packet)
{if(!GameManager.instance||!GameManager.Players.Any(p=>p&&p.IsOwner&&p.playerIndex.Value==packet.player))return;
 hits.Add(new PendingHit{objectId=packet.objectId,player=packet.player,epoch=packet.epoch,deadline=Time.unscaledTime+3f});}
internal void QueueBlast(Packet packet)
{if(!GameManager.instance)return;
 // Victims are locally owned, alive, unfinished players whose sphere centre is within 3 units plus
 // their sphere radius of the blast, compared squared: with radius 0.5 the limit is 3.5, so
 // sqrMagnitude must be at most 12.25.
 int[] victims=GameManager.Players.Where(p=>p&&p.IsOwner&&p.controller&&TankRules.ShellCanDamage(packet.player,p.playerIndex.Value)
  &&!p.isDead.Value&&!p.finishedRace.Value&&(p.controller.sphereRigidbody.position-packet.position).sqrMagnitude<=
  Mathf.Pow(3f+p.controller.SphereRadius,2f)).Select(p=>p.playerIndex.Value).ToArray();
 // Nothing is queued when no player is in range.
 if(victims.Length>0)blasts.Add(new PendingBlast{id=packet.objectId,epoch=packet.epoch,deadline=Time.unscaledTime+3f,players=victims,
  lives=victims.Select(id=>GameManager.Players.First(p=>p&&p.playerIndex.Value==id).lifeCount.Value).ToArray()});}
internal static bool IsShell(Obstacle mine){return mine&&mine.affixIndex.Value==ShellAffix;}
internal static bool IsPermanent(Obstacle mine){return mine&&mine.affixIndex.Value==PermanentMineAffix;}
internal Obstacle SpawnMine(PlayerData owner,Vector3 position,Vector3 normal,bool permanent=false,bool shell=false)
{if(!plugin.IsHost||!owner||!MineDescription||!MineDescription.prefab)return null;
 Obstacle mine=Object.Instantiate(MineDescription.prefab);mine.transform.position=position;
 // A near-zero normal (sqrMagnitude at most 0.001) falls back to world up so the mine stands
 // upright.
 mine.transform.rotation=Quaternion.FromToRotation(Vector3.up,normal.sqrMagnitude>.001f?normal.normalized:Vector3.up);
 // shell wins over permanent when both flags are set.
 mine.playerInfosIndex.Value=owner.playerIndex.Value;mine.affixIndex.Value=shell?ShellAffix:permanent?PermanentMineAffix:FiredMineAffix;mine.state=Obstacle.ObstacleState.PLACED_BY_PLAYER;mine.spawnState.Value=Obstacle.ObstacleState.PLACED_BY_PLAYER;
 // The owner's client id is recorded right after spawning so owner cleanup works even if ownership
 // later changes.
 mine.GetComponent<NetworkObject>().SpawnWithOwnership(owner.OwnerClientId,true);originalOwners[mine.NetworkObjectId]=owner.OwnerClientId;spawned.Add(mine);
 plugin.Note((shell?"Tank shell impact source: object=":permanent?"Permanent tank mine placed: object=":"Round-only tank mine placed: object=")
  +mine.NetworkObjectId+" owner="+owner.playerIndex.Value+" aliveFiredMines="+spawned.Count(m=>m&&!m.Destroyed)+" position="+position);return mine;}
/// <summary>
/// Both the native mine id and one of the three affixes are required, so ordinary mines of the same
/// description are not treated as fired.
/// </summary>
internal static bool IsFired(Obstacle mine)
{return mine&&mine.description&&mine.description.id==MineId&&(mine.affixIndex.Value==FiredMineAffix||IsPermanent(mine)||IsShell(mine));}
internal void OnSpawn(Obstacle mine)
{if(!IsFired(mine))return;
 // Shells only serve as the kill source for blasts, so their colliders and renderers are turned
 // off and no FiredTankMine is attached.
 if(IsShell(mine)){foreach(Collider c in mine.GetComponentsInChildren<Collider>(true))c.enabled=false;foreach(Renderer r in mine.GetComponentsInChildren<Renderer>(true))r.enabled=false;return;}
 FiredTankMine fired=mine.GetComponent<FiredTankMine>();if(!fired)fired=mine.gameObject.AddComponent<FiredTankMine>();
 fired.Initialize(mine);}
internal static void FastPlacement(Obstacle mine)
{if(!IsFired(mine)&&!WeaponSuite.IsTemporary(mine))return;
 // Reflection shortens the private spawn scale tween to 0.001 seconds so placement looks instant;
 // nothing changes if the tween or its duration field is absent.
 var tweenField=AccessTools.Field(typeof(Obstacle),"_spawnScaleTween");object tween=tweenField.GetValue(mine);
 if(tween!=null){var duration=AccessTools.Field(tween.GetType(),"duration");if(duration!=null)duration.SetValue(tween,0.001f);}}
internal void OnDestroyed(Obstacle mine)
{if(IsShell(mine))return;
 if(!mine||!mine.Destroyed||!mine.description||mine.description.id!=MineId||!plugin.HasTanks)return;
 // cues.Add is false for an id already seen, so each detonation is logged once until cues is
 // cleared.
 if(cues.Add(mine.NetworkObjectId)&&IsFired(mine)&&plugin.IsHost)
  plugin.Note("Tank mine detonated: object="+mine.NetworkObjectId+" aliveFiredMines="+spawned.Count(m=>m&&!m.Destroyed));}
internal GameObject ProjectileVisual(Vector3 position)
{
 // Only the prefab's "Mine" child is copied; null is returned if the prefab or that child is
 // missing.
 if(!MineDescription||!MineDescription.prefab)return null;Transform source=MineDescription.prefab.transform.Find("Mine");if(!source)return null;
 var root=new GameObject("Tank Fired Native Mine Visual");root.transform.position=position;
 var copy=Object.Instantiate(source.gameObject,root.transform);copy.transform.localPosition=source.localPosition;
 copy.transform.localRotation=source.localRotation;copy.transform.localScale=source.localScale;
 // Colliders and scripts are disabled before Destroy so they do nothing during the frame before
 // destruction takes effect, leaving a purely visual copy.
 foreach(Collider c in copy.GetComponentsInChildren<Collider>(true)){c.enabled=false;Object.Destroy(c);}foreach(MonoBehaviour m in copy.GetComponentsInChildren<MonoBehaviour>(true)){m.enabled=false;Object.Destroy(m);}
 return root;}
internal NativeTankMount CreateTurret(SphereCarController car,float yawCorrection)
{if(!TurretPrefab||!car.effects||!car.effects.accessoryHolder)return null;
 var mount=new NativeTankMount{root=Object.Instantiate(TurretPrefab,car.effects.accessoryHolder)};mount.root.name="Tank Card Native Accessory";
 mount.root.transform.localPosition=Vector3.zero;mount.root.transform.localRotation=Quaternion.identity;
 var skin=mount.root.GetComponent<Player.CarSkin>();
 // Without a CarSkin that has a roof accessory the instance is destroyed and no mount is returned.
 if(!skin||!skin.roofAccessory){Object.Destroy(mount.root);return null;}skin.Add(car.effects,car.effects.accessoryHolder.gameObject.layer);
 // Neither the native skin accessory nor the preview accessory may keep its old display
 // rotation. Our pivot supplies the real combat-aim rotation instead.
 foreach(var easedRotation in mount.root.GetComponentsInChildren<EasedRotation>(true)){ easedRotation.enabled=false;Object.Destroy(easedRotation);}
 // The roof accessory may sit outside mount.root after skin.Add, so it is searched separately.
 foreach(var easedRotation in skin.roofAccessory.GetComponentsInChildren<EasedRotation>(true)){ easedRotation.enabled=false;Object.Destroy(easedRotation);}
  // The accessory's own paint materials are replaced with the car's live paint.
  foreach(Renderer r in skin.parts)
  {Material[] materials=r.sharedMaterials;
   // Slots whose material name contains "CarPaint" take the car's current paint; the array is
   // assigned back because sharedMaterials hands out a copy.
   for(int i=0;i<materials.Length;i++)if(materials[i]&&materials[i].name.Contains("CarPaint"))materials[i]=car.effects.currentCarPaintMaterial;
   r.sharedMaterials=materials;}
 // Hide the parts of the car's current skin, leaving only the turret. Their previous active
 // state is restored when this mount is removed.
 var currentSkin=AccessTools.Field(typeof(CarEffects),"_currentSkin").GetValue(car.effects) as CarSkin;
 // Only the first recorded active state per GameObject is kept, so Remove restores what the car
 // had before any hiding.
 if(currentSkin)foreach(Renderer r in currentSkin.parts)if(r&&!mount.hidden.ContainsKey(r.gameObject)){mount.hidden[r.gameObject]=r.gameObject.activeSelf;r.gameObject.SetActive(false);}
 var accessory=skin.roofAccessory.transform;
 // Real yaw is applied to an isolated pivot. The source accessory is its only child, so a prefab's
 // own offset or facing remains intact without repeated mutable correction state.
 mount.pivot=new GameObject("Tank Card Camera Aim Pivot").transform;mount.pivot.SetParent(accessory.parent,false);mount.pivot.localPosition=accessory.localPosition;
 mount.pivot.localRotation=Quaternion.identity;accessory.SetParent(mount.pivot,false);accessory.localPosition=Vector3.zero;
  // Uses the accessory's own mesh if it has one, otherwise the child mesh with the largest bounds.
  var meshFilter=accessory.GetComponent<MeshFilter>();if(!meshFilter||!meshFilter.sharedMesh)meshFilter=accessory.GetComponentsInChildren<MeshFilter>(true).Where(m=>m&&m.sharedMesh).OrderByDescending(m=>m.sharedMesh.bounds.size.sqrMagnitude).FirstOrDefault();
  // Default forward is the 45-degree XZ diagonal (0.7071 on x and z), kept when no mesh is found.
  AimGeometry.Point authored=new AimGeometry.Point(.7071068f,0f,.7071068f);Vector3 local=new Vector3(authored.x,0,authored.z);
  if(meshFilter&&meshFilter.sharedMesh){Bounds bounds=meshFilter.sharedMesh.bounds;
   AimGeometry.Point boundingDiagonal=new AimGeometry.Point(.7071068f,0,.7071068f);local=new Vector3(boundingDiagonal.x,0,boundingDiagonal.z);
   AimGeometry.Point roadMouth=AimGeometry.BoundsDirection(bounds.center.x,bounds.center.z);Vector3 horizontal=new Vector3(roadMouth.x,0,roadMouth.z);
   // Fallback muzzle sits on the diagonal at the larger horizontal extent: extents (2,1,1) give
   // center plus (1.414,0,1.414).
   Vector3 muzzlePoint=bounds.center+local*Mathf.Max(bounds.extents.x,bounds.extents.z);string method="asset diagonal fallback";
   if(meshFilter.sharedMesh.isReadable)
   {var vertices=meshFilter.sharedMesh.vertices.Select(v=>new AimGeometry.Point(v.x,v.y,v.z)).ToArray();AimGeometry.Point vertexMouth,vertexPoint;
    if(AimGeometry.VertexDirection(vertices,out vertexMouth,out vertexPoint))
    {var horizontalPoint=new Vector3(vertexMouth.x,0,vertexMouth.z);AimGeometry.Point barrel;
     // The barrel-axis fit replaces the diagonal only when it succeeds, and method records which
     // estimate was used.
     if(AimGeometry.BarrelAxis(vertices,vertexMouth,out barrel)){local=new Vector3(barrel.x,0,barrel.z);method="barrel axis fit";}
     horizontal=horizontalPoint;muzzlePoint=new Vector3(vertexPoint.x,vertexPoint.y,vertexPoint.z);}}
  // The final forward is halfway between the mouth direction and the axis estimate, then converted
  // from mesh space into pivot space.
  Vector3 combined=Vector3.Slerp(horizontal.normalized,local.normalized,.5f).normalized;method+=" / halfway calibration";
  local=mount.pivot.InverseTransformDirection(meshFilter.transform.TransformDirection(combined)).normalized;
  mount.muzzle=meshFilter.transform;mount.muzzlePoint=muzzlePoint;
  plugin.Note("Native turret aim estimate: mesh="+meshFilter.name+" method="+method+" bounds="+bounds+" localForward="+local);}
 // baseOffset undoes the look rotation of the estimated forward, so Aim turns the mesh's forward
 // onto the requested direction; SetYaw then adds the yaw correction.
 mount.baseOffset=Quaternion.Inverse(Quaternion.LookRotation(local,Vector3.up));mount.SetYaw(yawCorrection);return mount;}
 /// <summary>
 /// Only the host deletes networked mines, but every peer empties its lists, queues and cues.
 /// </summary>
 internal void Clear(){if(plugin.IsHost)foreach(Obstacle m in Enumerable.Concat(spawned,retired))
 if(m&&m.NetworkObject&&m.NetworkObject.IsSpawned)ObstacleManager.Delete(m);spawned.Clear();retired.Clear();originalOwners.Clear();hits.Clear();blasts.Clear();cues.Clear();}
internal void RetireForScoring()
{if(plugin.IsHost)foreach(Obstacle m in spawned)if(m&&!IsPermanent(m)){m.Destroy();retired.Add(m);}
 spawned.RemoveAll(m=>!m||!IsPermanent(m));hits.Clear();blasts.Clear();cues.Clear();}
internal void FinishReset()
{if(plugin.IsHost)foreach(Obstacle m in retired)if(m){originalOwners.Remove(m.NetworkObjectId);if(m.NetworkObject.IsSpawned)ObstacleManager.Delete(m);}
 retired.Clear();}
internal void RemoveOwner(ulong client)
{if(!plugin.IsHost)return;
 foreach(List<Obstacle> group in new[]{spawned,retired})
 {for(int i=group.Count-1;i>=0;i--){ulong owner;if(!group[i]||originalOwners.TryGetValue(group[i].NetworkObjectId,out owner)&&owner==client)
  {if(group[i]){originalOwners.Remove(group[i].NetworkObjectId);if(group[i].NetworkObject.IsSpawned)ObstacleManager.Delete(group[i]);}group.RemoveAt(i);}}}}
/// <summary>
/// disposed is set first so a load that completes later neither assigns the prefab nor releases the
/// handle twice.
/// </summary>
public void Dispose(){disposed=true;Clear();if(held){Addressables.Release(turretHandle);held=false;}}}
internal sealed class NativeTankMount{internal GameObject root;internal Transform pivot;internal Transform muzzle;internal Vector3 muzzlePoint;
internal Quaternion offset,baseOffset;internal readonly Dictionary<GameObject,bool> hidden=new Dictionary<GameObject,bool>();
/// <summary>
/// yaw is in degrees about world up, applied on top of baseOffset.
/// </summary>
internal void SetYaw(float yaw){offset=Quaternion.AngleAxis(yaw,Vector3.up)*baseOffset;}
internal void Aim(Vector3 direction,Vector3 up){if(pivot)pivot.rotation=Quaternion.LookRotation(direction,up)*offset;}
internal void Remove()
{foreach(var renderer in hidden)if(renderer.Key)renderer.Key.SetActive(renderer.Value);
 hidden.Clear();if(root)Object.Destroy(root);if(pivot)Object.Destroy(pivot.gameObject);}}}
