/*
 * Recolours the blue-tinted materials and textures of a gate to orange. Apply walks every renderer
 * under the gate, including inactive ones, and clones each material slot. It shifts blue colour
 * properties and blue pixels of the _MainTex or _BaseMap texture to an orange hue and keeps a
 * clone only if it changed. New materials and textures are recorded in the supplied
 * ChaosMaterials, and Convert does the per-pixel work on a read-back copy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanleVo.ChaosSystems {
 static class ChaosGateAppearance {
  /// <summary>
  /// Blue means a blue channel above 0.12, more than 1.2 times red and at least 0.9 times green.
  /// (0.1,0.3,0.8) qualifies; (0.5,0.5,0.55) does not.
  /// </summary>
  static bool Blue(Color c){return c.b>0.12f&&c.b>c.r*1.2f&&c.b>=c.g*0.9f;}
  /// <summary>
  /// Keeps saturation, value and alpha but sets the hue to 0.075, so dark blues become dark
  /// oranges; colours that are not blue pass through unchanged.
  /// </summary>
  static Color Orange(Color c){if(!Blue(c))return c;float h,s,v;Color.RGBToHSV(c,out h,out s,out v);var o=Color.HSVToRGB(0.075f,s,v);o.a=c.a;return o;}
  internal static Renderer[] Apply(GameObject gate,ChaosMaterials owned){
   // converted caches the result for each source texture, so a texture shared by several materials
   // is converted only once per call.
   var converted=new Dictionary<Texture,Texture>();int materials=0;var recoloured=new List<Renderer>();
   foreach(var renderer in gate.GetComponentsInChildren<Renderer>(true)){var shared=renderer.sharedMaterials;
    for(int i=0;i<shared.Length;i++){var original=shared[i];if(!original)continue;
     // The copy takes every edit so the shared original is left alone; the copy is destroyed if
     // nothing changes.
     var material=new Material(original);bool changed=false;
     int properties=material.shader.GetPropertyCount();
     // Every colour property the shader declares is checked, not a fixed list of names.
     for(int p=0;p<properties;p++){if(material.shader.GetPropertyType(p)!=ShaderPropertyType.Color)continue;
      var name=material.shader.GetPropertyName(p);var colour=material.GetColor(name);
      if(!Blue(colour))continue;material.SetColor(name,Orange(colour));changed=true;}
     foreach(var name in new[]{"_MainTex","_BaseMap"}){if(!material.HasProperty(name))continue;var texture=material.GetTexture(name);if(!texture)continue;
      // Only textures that were actually replaced are recorded as owned; an unchanged result is
      // the source itself.
      Texture replacement;if(!converted.TryGetValue(texture,out replacement)){replacement=Convert(texture);converted[texture]=replacement;if(replacement!=texture)owned.textures.Add(replacement);}
      if(replacement!=texture){material.SetTexture(name,replacement);changed=true;}}
     // A renderer is added once per changed slot, so a renderer with several recoloured slots
     // appears more than once in the result.
     if(changed){shared[i]=material;owned.owned.Add(material);materials++;recoloured.Add(renderer);}else Object.Destroy(material);}
    // The array must be assigned back because the sharedMaterials getter returns a copy.
    renderer.sharedMaterials=shared;}
   if(ChaosPlugin.Instance)ChaosPlugin.Instance.Note("Chaos Gate: recoloured "+materials+" material slots; native checker geometry retained.");return recoloured.ToArray();}
  /// <summary>
  /// Only Texture2D sources are converted; any other texture is returned as it is.
  /// </summary>
  static Texture Convert(Texture source){if(!(source is Texture2D))return source;var previous=RenderTexture.active;RenderTexture temporary=null;Texture2D copy=null;
   // Blitting to a temporary render texture and reading it back allows textures that are not
   // CPU-readable to be copied.
   try{temporary=RenderTexture.GetTemporary(source.width,source.height,0,RenderTextureFormat.ARGB32);Graphics.Blit(source,temporary);RenderTexture.active=temporary;
    copy=new Texture2D(source.width,source.height,TextureFormat.RGBA32,false);copy.ReadPixels(new Rect(0,0,source.width,source.height),0,0);
    var pixels=copy.GetPixels();bool changed=false;for(int i=0;i<pixels.Length;i++){if(!Blue(pixels[i]))continue;pixels[i]=Orange(pixels[i]);changed=true;}
    if(!changed){Object.Destroy(copy);return source;}
    // Apply with makeNoLongerReadable set to true uploads the pixels and releases the CPU-side
    // copy.
    copy.name=source.name+" (Chaos orange)";copy.filterMode=source.filterMode;copy.wrapMode=source.wrapMode;copy.SetPixels(pixels);copy.Apply(false,true);return copy;
   }catch(System.Exception ex){if(copy)Object.Destroy(copy);if(ChaosPlugin.Instance)ChaosPlugin.Instance.Note("Chaos Gate colour map unavailable: "+ex.Message);return source;}
   finally{RenderTexture.active=previous;if(temporary)RenderTexture.ReleaseTemporary(temporary);}}
 }
}
