/*
 * Turns optional PNG files into Unity textures, or produces a generated square icon. Load rejects
 * files before Unity decodes them by checking size, the PNG signature, the first chunk header and
 * the declared dimensions. On any failure it destroys the partly built texture, reports through
 * warn and returns whatever fallback produces.
 */
using System;
using System.IO;
using UnityEngine;
namespace CyvoLio.ExtendedCore;
/// <summary>Loads optional 1–2048 pixel PNG thumbnails. Unity validates decoding before use.</summary>
public static class CoreArtwork
{
    /// <summary>
    /// The 33-byte minimum is the 8-byte signature plus one 13-byte header chunk with its length,
    /// type and CRC fields. This guarantees that reads up to offset 23 stay inside the array. Width
    /// and height are read big-endian from offsets 16 and 20, so a 4096-pixel-wide file is refused
    /// before decoding. The 2x2 texture is resized by LoadImage, and passing true makes it
    /// non-readable afterwards. A missing file returns the fallback without a warning.
    /// </summary>
    public static Texture2D Load(string path, Func<Texture2D> fallback, Action<string> warn)
    { Texture2D texture=null;try{if(!File.Exists(path))return fallback();const int MaxPngSize=8*1024*1024;FileInfo info=new(path);if(info.Length<33||info.Length>MaxPngSize)throw new InvalidDataException("PNG must be between 33 bytes and 8 MiB.");byte[] bytes=File.ReadAllBytes(path);byte[] signature={137,80,78,71,13,10,26,10};for(int i=0;i<signature.Length;i++)if(bytes[i]!=signature[i])throw new InvalidDataException("Not a PNG file.");if(ReadUInt(bytes,8)!=13||bytes[12]!=73||bytes[13]!=72||bytes[14]!=68||bytes[15]!=82)throw new InvalidDataException("Missing PNG image header.");uint w=ReadUInt(bytes,16),h=ReadUInt(bytes,20);if(w==0||h==0||w>2048||h>2048)throw new InvalidDataException("PNG dimensions must be 1–2048 pixels.");texture=new(2,2,TextureFormat.RGBA32,false);if(!ImageConversion.LoadImage(texture,bytes,true))throw new InvalidDataException("Unity could not decode PNG.");texture.name=Path.GetFileNameWithoutExtension(path)+" artwork";texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;return texture;}
        catch(Exception error){if(texture)UnityEngine.Object.Destroy(texture);warn("Card artwork skipped: "+path+" ("+error.Message+"). Using default icon.");return fallback();}
    }
    /// <summary>
    /// Produces a 64x64 texture whose inner square, pixels 10 through 53 on each axis, is the given
    /// colour, inside a 10-pixel dark border.
    /// </summary>
    public static Texture2D DefaultIcon(Color color)
    {Texture2D texture=new(64,64,TextureFormat.RGBA32,false);for(int y=0;y<64;y++)for(int x=0;x<64;x++)texture.SetPixel(x,y,x>9&&x<54&&y>9&&y<54?color:new(.04f,.05f,.08f,1));texture.Apply();return texture;}
    /// <summary>
    /// Combines four bytes most-significant first, so bytes 0,0,0,13 give 13.
    /// </summary>
    static uint ReadUInt(byte[] bytes,int offset)=>((uint)bytes[offset]<<24)|((uint)bytes[offset+1]<<16)|((uint)bytes[offset+2]<<8)|bytes[offset+3];
}
