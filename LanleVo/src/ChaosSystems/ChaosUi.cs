/*
 * Builds on-screen announcement panels from TextMeshPro labels and loads optional PNG artwork for
 * chaos cards. Create makes a rounded, non-clickable panel holding a bold title and a word-wrapped
 * body. CreateCompact reuses it with smaller fonts and tighter label placement. Load reads
 * artwork/<name>.png next to the plugin file and checks the size, signature, header and dimensions
 * before Unity decodes it. Any failure logs a warning through the callback and returns the
 * fallback texture.
 */
namespace LanleVo.ChaosSystems;

using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static class ChaosAnnouncement {
    internal static GameObject CreateCompact(Transform parent,out TMP_Text title,out TMP_Text body) {
        // The panel is anchored top-centre, 70 units down and 760 wide. It keeps Create's 210
        // height while the labels are moved and shrunk to fit.
        var root=Create(parent,"Effect notification",new Vector2(.5f,1),new Vector2(0,-70),760,out title,out body);
        title.fontSize=24;title.rectTransform.anchoredPosition=new Vector2(18,-8);title.rectTransform.sizeDelta=new Vector2(724,32);
        body.fontSize=20;body.rectTransform.anchoredPosition=new Vector2(18,-42);body.rectTransform.sizeDelta=new Vector2(724,56);
        return root;
    }
    internal static GameObject Create(Transform parent,string name,Vector2 anchor,Vector2 offset,float width,out TMP_Text title,out TMP_Text body) {
        var root=new GameObject(name,typeof(RectTransform),typeof(Image)); root.transform.SetParent(parent,false);
        // Using the anchor as the pivot measures the offset from that same edge of the parent.
        var rect=(RectTransform)root.transform;rect.anchorMin=rect.anchorMax=anchor;rect.pivot=anchor;rect.anchoredPosition=offset;rect.sizeDelta=new Vector2(width,210);
        // Neither the panel nor its labels take raycasts, so the announcement does not block
        // clicks on the UI beneath it.
        ChaosRoundedPanel.Add(root); root.GetComponent<Image>().raycastTarget=false;
        title=Label(root.transform,"Announcement title",new Vector2(24,-22),new Vector2(width-48,52),38);
        title.fontStyle=FontStyles.Bold;
        body=Label(root.transform,"Announcement instructions",new Vector2(24,-86),new Vector2(width-48,100),26);
        return root;
    }
    static TMP_Text Label(Transform parent,string name,Vector2 position,Vector2 size,int fontSize) {
        // Rich text is off, so any tags in the supplied text are shown literally.
        var go=new GameObject(name,typeof(RectTransform));go.transform.SetParent(parent,false);var text=go.AddComponent<TextMeshProUGUI>();text.font=TMP_Settings.defaultFontAsset;text.fontSize=fontSize;text.color=Color.white;text.richText=false;text.alignment=TextAlignmentOptions.Top;text.enableWordWrapping=true;text.raycastTarget=false;
        // With a top-left anchor and pivot, the position is an offset from the panel's top-left
        // corner, and negative y moves the label downward.
        var rect=text.rectTransform;rect.anchorMin=rect.anchorMax=new Vector2(0,1);rect.pivot=new Vector2(0,1);rect.anchoredPosition=position;rect.sizeDelta=size;return text;
    }
}

/// Missing/invalid files keep the game's default icon.
static class ChaosArtwork {
    /// <summary>
    /// The order must match card indices, since Load uses the index to pick the file name.
    /// </summary>
    internal static readonly string[] Files={"hot-potato","chaos-gate","magnetic-mayhem","momentum-theft","echo-traffic","tron-trails","linked-drivers","the-nuh-uh","roles","explosive-peas","tofu-driver"};
    internal static Texture2D Load(int index,string pluginLocation,Func<Texture2D> fallback,Action<string> warn) {
        Texture2D texture=null;
        string path=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pluginLocation),"artwork",Files[index]+".png");
        try {
            // A missing file falls back silently. Only a file that is present but invalid produces
            // a warning.
            if(!System.IO.File.Exists(path)) return fallback();
            var info=new System.IO.FileInfo(path);
            // 33 bytes is the smallest PNG holding a signature plus a complete 13-byte image
            // header chunk. 8388608 bytes is 8 MiB.
            if(info.Length<33||info.Length>8388608)throw new System.IO.InvalidDataException("PNG must be between 33 bytes and 8 MiB.");
            byte[] bytes=System.IO.File.ReadAllBytes(path);byte[] signature={137,80,78,71,13,10,26,10};
            for(int i=0;i<8;i++)if(bytes[i]!=signature[i])throw new System.IO.InvalidDataException("Not a PNG file.");
            // The first chunk must have a length field of 13 and the image header type before the
            // width and height are trusted.
            if(ReadUInt(bytes,8)!=13||bytes[12]!=73||bytes[13]!=72||bytes[14]!=68||bytes[15]!=82)throw new System.IO.InvalidDataException("Missing PNG image header.");
            // Width and height sit at bytes 16 and 20 as big-endian values, per the PNG layout.
            uint width=ReadUInt(bytes,16),height=ReadUInt(bytes,20);
            if(width==0||height==0||width>2048||height>2048)throw new System.IO.InvalidDataException("PNG dimensions must be 1–2048 pixels.");
            // The 2×2 size is a placeholder. LoadImage resizes the texture to the decoded image,
            // and passing true marks it non-readable.
            texture=new Texture2D(2,2,TextureFormat.RGBA32,false);
            if(!ImageConversion.LoadImage(texture,bytes,true))throw new System.IO.InvalidDataException("Unity could not decode PNG.");
            texture.name=Files[index]+" artwork";texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;
            return texture;
        } catch(Exception exception) {
            // Destroys a texture already created when decoding failed, so no unused texture
            // remains.
            if(texture) UnityEngine.Object.Destroy(texture);
            warn("Card artwork skipped: "+path+" ("+exception.Message+"). Using default icon.");
            return fallback();
        }
    }
    /// <summary>
    /// Reads four bytes as a big-endian unsigned integer, the byte order PNG uses.
    /// </summary>
    static uint ReadUInt(byte[] bytes,int offset)=>((uint)bytes[offset]<<24)|((uint)bytes[offset+1]<<16)|((uint)bytes[offset+2]<<8)|bytes[offset+3];
}
