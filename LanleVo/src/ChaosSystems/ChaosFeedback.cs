/*
 * Shows short on-screen notices one at a time during a race or at round over, with an optional
 * generated confirmation tone. Notify, NotifyAll and NotifyLatest all go through Enqueue. The
 * first call creates the shared static instance on the plugin's game object and builds its overlay
 * UI. Each queued message lasts eight seconds and each shown notice stays up for four. Update
 * moves through the queue and empties it whenever the game leaves those two states.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanleVo.ChaosSystems {
 public sealed class ChaosFeedback:MonoBehaviour {
  sealed class Message{internal string key;internal string text;internal float expires;internal bool sound;}
  static ChaosFeedback instance;
  Canvas canvas;GameObject panel;TMP_Text title,label;AudioSource source;AudioClip clip;
  readonly List<Message> pending=new List<Message>();float until;
  /// <summary>
  /// Only the owner of the plugin found for this id gets the notice; ids that resolve to nothing
  /// are ignored.
  /// </summary>
  public static void Notify(int id,string text){var p=ChaosPlugin.Find(id);if(p&&p.IsOwner)NotifyAll(text);}
  public static void NotifyAll(string text){Enqueue(null,text,true);}
  /// <summary>
  /// Keyed and silent: a new notice replaces any still-queued notice with the same key, so repeated
  /// updates keep only the latest text.
  /// </summary>
  internal static void NotifyLatest(string key,string text){Enqueue(key,text,false);}
  static void Enqueue(string key,string text,bool sound){if(string.IsNullOrEmpty(text)||!ChaosPlugin.Instance)return;
   if(!instance){instance=ChaosPlugin.Instance.gameObject.AddComponent<ChaosFeedback>();instance.Build();}
   // Expired entries are purged, then any queued entry with the same non-null key; null-key
   // notices never replace each other. The notice already on screen has left the list, so it stays
   // up until its time runs out.
   instance.pending.RemoveAll(m=>Time.unscaledTime>=m.expires||(key!=null&&m.key==key));
   // Caps the queue at six by dropping the oldest waiting entry.
   if(instance.pending.Count>=6)instance.pending.RemoveAt(0);
   // Expiry uses unscaled time. With four seconds per notice, a burst of three queued at once onto
   // an idle panel shows only two, because the third comes due exactly at its expiry and is
   // purged.
   instance.pending.Add(new Message{key=key,text=text,expires=Time.unscaledTime+8f,sound=sound});
   // Shows the notice at once when nothing is displayed or the current notice's four seconds are
   // up; otherwise it waits for Update.
   if(!instance.panel.activeSelf||Time.unscaledTime>=instance.until)instance.Next();}
  /// <summary>
  /// Drops every waiting notice and hides the panel; the instance and its tone are kept for reuse.
  /// </summary>
  internal static void Clear(){if(instance){instance.pending.Clear();if(instance.panel)instance.panel.SetActive(false);}}
  void Build(){
   var root=new GameObject("Chaos activation feedback",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler));
   root.transform.SetParent(transform,false);
   canvas=root.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=121;
   // Scales against 1920×1080 and weights width and height equally, so the panel keeps its
   // proportions at other resolutions.
   var scaler=root.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);scaler.matchWidthOrHeight=0.5f;
   panel=ChaosAnnouncement.CreateCompact(root.transform,out title,out label);
   // A spatial blend of zero makes the tone play at the same level wherever the camera is.
   source=root.AddComponent<AudioSource>();source.playOnAwake=false;source.spatialBlend=0;source.volume=0.18f;
   try{
    // 0.24 s of mono samples at 22050 Hz is 5292 samples.
    var samples=new float[(int)(22050*0.24)];
    // 660 Hz for the first 0.1 s, then 880 Hz. The envelope ramps up over the first 15 ms and down
    // over the last 50 ms, with a peak of 0.4; at t=0.0075 s the envelope is 0.5.
    for(int i=0;i<samples.Length;i++){double t=(double)i/22050,f=t<0.1?660:880,env=System.Math.Min(1,t/0.015)*System.Math.Min(1,(0.24-t)/0.05);samples[i]=(float)(System.Math.Sin(2*System.Math.PI*f*t)*env*0.4);}
    const System.Reflection.BindingFlags flags=System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Instance|
     System.Reflection.BindingFlags.NonPublic;
    // The clip is built through non-public AudioClip members found by reflection; if any of them
    // is absent the tone is dropped.
    var construct=typeof(AudioClip).GetMethod("Construct_Internal",flags);
    var create=typeof(AudioClip).GetMethod("CreateUserSound",flags);
    var setData=typeof(AudioClip).GetMethod("SetData",flags,null,
     new[]{typeof(AudioClip),typeof(float[]),typeof(int),typeof(int)},null);
    if(construct==null||create==null||setData==null)
     throw new System.InvalidOperationException("Chaos audio bootstrap is missing; restart after installing the included patcher.");
    clip=(AudioClip)construct.Invoke(null,null);
    // Name, length in samples, one channel and the same 22050 Hz rate used to generate the
    // samples.
    create.Invoke(clip,new object[]{"Chaos gate confirmation",samples.Length,1,22050,false});
    if(!(bool)setData.Invoke(null,new object[]{clip,samples,samples.Length,0}))
     throw new System.InvalidOperationException("Could not upload confirmation audio.");
   }catch(System.Exception ex){if(clip)Destroy(clip);clip=null;ChaosPlugin.Instance.Note("Gate feedback sound unavailable: "+ex.Message);}
   // Starts hidden until Next shows it. If tone setup failed, clip is null, and Next checks that
   // before playing.
   panel.SetActive(false);}
  /// <summary>
  /// Expired entries are dropped before the next one is picked, so stale notices are skipped
  /// instead of shown late.
  /// </summary>
  void Next(){pending.RemoveAll(m=>Time.unscaledTime>=m.expires);
   // Because until then stays in the past, Update calls this every frame while the queue is empty.
   if(pending.Count==0){panel.SetActive(false);return;}
   var current=pending[0];pending.RemoveAt(0);
   // Text before the first newline becomes the title and the rest becomes the body; text without a
   // newline gets an empty body.
   var text=current.text;int break_=text.IndexOf('\n');
   title.text=break_<0?text:text.Substring(0,break_);
   label.text=break_<0?"":text.Substring(break_+1);
   // The body height is the wrapped height at width 724 plus 6, at least 28, or 0 when there is no
   // body. The panel is 760 wide and 56 taller than the body, so a title-only notice measures 760
   // by 56.
   float labelHeight=string.IsNullOrEmpty(label.text)?0:
    Mathf.Max(28,label.GetPreferredValues(label.text,724,0).y+6);
   label.rectTransform.sizeDelta=new Vector2(724,labelHeight);
   ((RectTransform)panel.transform).sizeDelta=new Vector2(760,labelHeight+56);
   until=Time.unscaledTime+4;panel.SetActive(true);
   // Only notices queued with sound play the tone, and only if the clip was built.
   if(current.sound&&clip){source.clip=clip;source.Play();}
  }
  /// <summary>
  /// Notices show only in RoundOver or Racing; in any other state the queue is cleared and the
  /// panel hidden.
  /// </summary>
  void Update(){if(!panel)return;var g=Game.GameManager.instance;
   // A missing manager or missing network variables count as not being in a run.
   bool inRun=g&&g.networkVariables!=null&&(g.networkVariables.state.Value==Game.GameManager.GameState.RoundOver||
    g.networkVariables.state.Value==Game.GameManager.GameState.Racing);
   if(!ChaosPlugin.Instance||!inRun){pending.Clear();panel.SetActive(false);return;}
   if(Time.unscaledTime>=until)Next();}
  /// <summary>
  /// Tears down the UI and the generated clip. The static slot is cleared only if it still points
  /// here, so a later Enqueue builds a fresh instance.
  /// </summary>
  void OnDestroy(){if(canvas)Destroy(canvas.gameObject);if(clip)Destroy(clip);if(instance==this)instance=null;}
 }
}
