/*
 * Tilts the picture of each local player camera during a race and undoes the tilt after the frame.
 * It also frees materials tied to an object's lifetime. WorkshopVertigo hooks both the scriptable
 * pipeline and the built-in camera callbacks. Before a camera renders, it saves the view matrix
 * and rotates it by the rules' vertigo angle. After rendering, it puts the saved state back.
 * Cameras whose owning local player is suppressed by ModifierImmunity are left alone.
 */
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

 public sealed class WorkshopVertigo:MonoBehaviour
 {
  /// <summary>
  /// Holds each camera rotated this frame. An entry exists only between Before and After, so a
  /// present key also blocks a second rotation when both render hooks fire for one camera.
  /// </summary>
  private readonly Dictionary<Camera,OriginalView> originals=new Dictionary<Camera,OriginalView>();
  private struct OriginalView{internal Matrix4x4 matrix;internal bool automatic;}
  static readonly Matrix4x4 UpsideDown=Matrix4x4.Scale(new Vector3(-1,-1,1));
  /// <summary>
  /// Unity view matrices look down negative Z, so a view equal to this times the transform's
  /// world-to-local matrix is the one Unity computes itself.
  /// </summary>
  static readonly Matrix4x4 CameraZ=Matrix4x4.Scale(new Vector3(1,1,-1));

  private void OnEnable(){UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering+=Begin;UnityEngine.Rendering.RenderPipelineManager.endCameraRendering+=End;Camera.onPreRender+=Before;Camera.onPostRender+=After;}
  private void OnDisable(){UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering-=Begin;UnityEngine.Rendering.RenderPipelineManager.endCameraRendering-=End;Camera.onPreRender-=Before;Camera.onPostRender-=After;RestoreAll();}
  private void Begin(UnityEngine.Rendering.ScriptableRenderContext context,Camera camera){Before(camera);}
  private void End(UnityEngine.Rendering.ScriptableRenderContext context,Camera camera){After(camera);}
  static bool Enabled(){var w=WorkshopPlugin.Instance;return w&&w.Rules.active&&w.Rules.vertigo&&w.Racing;}
  static bool PlayerView(Camera camera){if(!camera||!Game.GameManager.instance)return false;var m=CameraUtils.CameraManager.instance;return m&&(camera==m.playerCamera1||camera==m.playerCamera2||camera==m.playerCamera3||camera==m.playerCamera4);}
  static bool ProtectedCamera(Camera camera)
  {
   var m=CameraUtils.CameraManager.instance;if(!m||!Game.GameManager.instance||!camera)return false;
   // Maps the four player cameras to local indices 0 to 3. Any other camera gives -1 and is never
   // protected.
   int index=camera==m.playerCamera1?0:camera==m.playerCamera2?1:camera==m.playerCamera3?2:camera==m.playerCamera4?3:-1;
   if(index<0)return false;
   var player=Game.GameManager.Players.FirstOrDefault(x=>x&&x.IsOwner&&x.LocalIndex==index);
   return ModifierImmunity.IsSuppressed(player);
  }
  static bool Similar(Matrix4x4 a,Matrix4x4 b){for(int i=0;i<16;i++)if(Mathf.Abs(a[i]-b[i])>0.0001f)return false;return true;}
  private void Before(Camera camera)
  {
   if(!Enabled()||!PlayerView(camera)||ProtectedCamera(camera)||originals.ContainsKey(camera))return;
   var matrix=camera.worldToCameraMatrix;
   // automatic records whether the view was Unity's own, so After can return control with
   // ResetWorldToCameraMatrix instead of pinning a fixed matrix.
   originals.Add(camera,new OriginalView{matrix=matrix,automatic=Similar(matrix,CameraZ*camera.transform.worldToLocalMatrix)});
   // Rotating about the view Z axis spins the picture around the screen centre; for example, an
   // angle of 180 turns it upside down.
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
  /// Restores and clears any entry that is still present at Update because it had no matching
  /// After.
  /// </summary>
  private void Update(){if(originals.Count>0)RestoreAll();}
 }
 /// <summary>
 /// Destroys every listed material when this object is destroyed, skipping ones already gone.
 /// </summary>
 public sealed class WorkshopMaterials:MonoBehaviour{internal readonly List<Material> owned=new List<Material>();private void OnDestroy(){foreach(var m in owned)if(m)Destroy(m);}}
}
