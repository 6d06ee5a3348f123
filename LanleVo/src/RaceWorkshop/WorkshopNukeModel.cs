/*
 * Loads a custom nuke prefab from an asset bundle stored beside the plugin and parents copies of
 * it under the transforms that ask for one. TryAttach attaches at once when the prefab already
 * exists; otherwise it queues the parent and starts the loading coroutine a single time. Load
 * finds the bundle and asset loaders by reflection, waits on each async request, and logs and
 * stops at the first failure. On success it attaches the model to every queued parent and removes
 * that parent's other children.
 */
using System; using System.Collections; using System.IO; using System.Reflection; using System.Linq; using System.Collections.Generic;
using UnityEngine;

namespace LanleVo.RaceWorkshop {
internal static class WorkshopNukeModel {
 static GameObject prefab; static bool started; static readonly List<Transform> pending=new(); const BindingFlags Flags=BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static;
 /// <summary>
 /// A false result means nothing is attached yet. started stays set even if loading fails, so Load
 /// runs at most once.
 /// </summary>
 internal static bool TryAttach(Transform parent,WorkshopPlugin plugin){ if(prefab)return Attach(parent,plugin); pending.Add(parent); if(!started){started=true;plugin.StartCoroutine(Load(plugin));} return false; }
 /// <summary>
 /// Each failure writes a note and ends the coroutine without clearing pending. After a successful
 /// attach, every other child of that parent is destroyed, so only the loaded model remains.
 /// </summary>
 static IEnumerator Load(WorkshopPlugin plugin){ string bundle=Path.Combine(Path.GetDirectoryName(plugin.Info.Location),"lanlevo_nuke"); if(!File.Exists(bundle)){plugin.Note("Custom Nuke bundle missing: "+bundle);yield break;} var bundleType=typeof(AssetBundle); var loader=bundleType.GetMethods(Flags).FirstOrDefault(m=>m.Name=="LoadFromFileAsync"&&m.IsStatic&&m.GetParameters().Length>=1&&m.GetParameters()[0].ParameterType==typeof(string)); if(loader==null){plugin.Note("Custom Nuke: AssetBundle.LoadFromFileAsync unavailable");yield break;} object request; try{request=loader.Invoke(null,Arguments(loader,bundle));}catch(Exception exception){plugin.Note("Custom Nuke bundle load failed: "+exception);yield break;} var asyncBundle=request as AsyncOperation; if(asyncBundle==null){plugin.Note("Custom Nuke: bundle request is not an AsyncOperation");yield break;} yield return asyncBundle; AssetBundle bundleObject; try{bundleObject=request.GetType().GetProperty("assetBundle",Flags)?.GetValue(request,null) as AssetBundle;}catch(Exception exception){plugin.Note("Custom Nuke bundle result failed: "+exception);yield break;} if(!bundleObject){plugin.Note("Custom Nuke: Unity returned a null AssetBundle");yield break;} var assetLoader=bundleType.GetMethods(Flags).FirstOrDefault(m=>m.Name=="LoadAssetAsync"&&!m.IsGenericMethod&&m.GetParameters().Length==2&&m.GetParameters()[0].ParameterType==typeof(string)&&m.GetParameters()[1].ParameterType==typeof(Type)); if(assetLoader==null){plugin.Note("Custom Nuke: AssetBundle.LoadAssetAsync(string, Type) unavailable");yield break;} object assetRequest; try{assetRequest=assetLoader.Invoke(bundleObject,new object[]{"assets/prefabs/nukemodel.prefab",typeof(GameObject)});}catch(Exception exception){plugin.Note("Custom Nuke prefab request failed: "+exception);yield break;} var asyncAsset=assetRequest as AsyncOperation; if(asyncAsset==null){plugin.Note("Custom Nuke: prefab request is not an AsyncOperation");yield break;} yield return asyncAsset; try{prefab=assetRequest.GetType().GetProperty("asset",Flags)?.GetValue(assetRequest,null) as GameObject;}catch(Exception exception){plugin.Note("Custom Nuke prefab result failed: "+exception);yield break;} if(!prefab){plugin.Note("Custom Nuke: prefab assets/prefabs/nukemodel.prefab not found in bundle");yield break;} plugin.Note("Custom Nuke prefab loaded successfully"); foreach(var transform in pending.ToArray()) if(transform&&Attach(transform,plugin))foreach(Transform child in transform) if(child&&child.name!="Custom NukeModel")UnityEngine.Object.Destroy(child.gameObject); pending.Clear(); }
 /// <summary>
 /// The first argument is the path. Each later one takes its declared default, or the type's zero
 /// value, or null: an overload (string, uint) without defaults yields [path, 0].
 /// </summary>
 static object[] Arguments(MethodInfo method,string first){ var parameters=method.GetParameters(); var result=new object[parameters.Length]; result[0]=first; for(int index=1;index<result.Length;index++)result[index]=parameters[index].HasDefaultValue?parameters[index].DefaultValue:(parameters[index].ParameterType.IsValueType?Activator.CreateInstance(parameters[index].ParameterType):null); return result; }
 /// <summary>
 /// Instantiates the prefab under parent in local coordinates. It then disables colliders, physics
 /// and scripts in every child, including inactive ones, so the model is purely visual. Any
 /// exception is logged and gives false.
 /// </summary>
 static bool Attach(Transform parent,WorkshopPlugin plugin){ try{var model=UnityEngine.Object.Instantiate(prefab,parent,false);model.name="Custom NukeModel";model.transform.localPosition=Vector3.zero;foreach(var collider in model.GetComponentsInChildren<Collider>(true))collider.enabled=false;foreach(var body in model.GetComponentsInChildren<Rigidbody>(true)){body.isKinematic=true;body.detectCollisions=false;}foreach(var behaviour in model.GetComponentsInChildren<MonoBehaviour>(true))behaviour.enabled=false;return true;}catch(Exception exception){plugin.Note("Custom Nuke prefab attach failed: "+exception);return false;}}
}
}
