/*
 * Supplies TextMeshPro font assets and blurred icon-halo textures for storage labels. Each is
 * cached in a static dictionary keyed by Unity instance ID. A font lookup first looks for a loaded
 * static-atlas asset whose name matches the choice. If none is found, it builds a dynamic SDF
 * asset from the source font; at most eight are built, and failures are remembered. Icon halos are
 * rendered from sprite alpha through a render texture and blurred by StorageLabelEffectMath.Halo.
 * They are handed out as reference-counted leases and evicted least-recently-used at 64 entries.
 * Both caches hold DontSave objects that only their Dispose methods destroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.TextCore.LowLevel;
namespace DynamicStorageMaterials;
static class StorageLabelFontAssets{
 /// <summary>
 /// The failed set stops CreateFontAsset from being retried for a source font that already failed
 /// once.
 /// </summary>
 static readonly Dictionary<int,TMP_FontAsset?>fonts=new();static readonly HashSet<int>failed=new();
 // Font choice: 0=Averia Serif, 1=Norse, 2=Averia Sans.
 internal static TMP_FontAsset? For(Font? source,int choice=0,string? text=null){string token=choice==2?"averiasans":choice==1?"norse":"averiaserif";var existing=Resources.FindObjectsOfTypeAll<TMP_FontAsset>().Where(f=>f&&f.atlasPopulationMode==AtlasPopulationMode.Static&&f.atlasTexture&&f.material&&!f.name.StartsWith("DSM_",StringComparison.Ordinal)&&f.name.IndexOf(token,StringComparison.OrdinalIgnoreCase)>=0&&(string.IsNullOrEmpty(text)||f.HasCharacters(text))).OrderBy(f=>f.name.IndexOf("bold",StringComparison.OrdinalIgnoreCase)>=0?1:0).ThenBy(f=>f.name,StringComparer.Ordinal).FirstOrDefault();if(existing)return existing;var font=Owned(source);if(font&&!string.IsNullOrEmpty(text))font.TryAddCharacters(text,out _);return font;}
 /// <summary>
 /// Calling this can build and cache an asset, or add characters to a dynamic atlas, as a side
 /// effect of For.
 /// </summary>
 internal static bool Available(Font? source,int choice,string? text=null)=>For(source,choice,text)!=null;
 /// <summary>
 /// Entries that were destroyed still count toward the cap of eight, so a full cache returns null.
 /// The DSM_ name prefix keeps these generated assets out of For's search for existing static
 /// assets.
 /// </summary>
 static TMP_FontAsset? Owned(Font? source){if(!source)return null;int id=source.GetInstanceID();if(fonts.TryGetValue(id,out var f)&&f)return f;if(failed.Contains(id))return null;if(fonts.Count>=8)return null;try{f=TMP_FontAsset.CreateFontAsset(source,64,12,GlyphRenderMode.SDFAA,2048,2048,AtlasPopulationMode.Dynamic,false);}catch(Exception){f=null;}if(!f){failed.Add(id);if(MaterialLogging.DebugEnabled)Debug.LogWarning("Materials label SDF font unavailable: "+source!.name+". Using readable text fallback; text halo unavailable for this font.");return null;}f!.name="DSM_LabelSDF_"+source!.name;f.hideFlags=HideFlags.DontSave;if(f.material)f.material.hideFlags=f.hideFlags;foreach(var t in f.atlasTextures)if(t)t.hideFlags=f.hideFlags;fonts[id]=f;return f;}
 /// <summary>
 /// Clearing the failed set too lets fonts that failed earlier be tried again after disposal.
 /// </summary>
 internal static void Dispose(){foreach(var f in fonts.Values)if(f){foreach(var t in f.atlasTextures)if(t)UnityEngine.Object.Destroy(t);if(f.material)UnityEngine.Object.Destroy(f.material);UnityEngine.Object.Destroy(f);}fonts.Clear();failed.Clear();}
}
// Bounded alpha-mask halo cached by sprite identity.
static class StorageLabelIconHalo{
 /// <summary>
 /// Users counts the callers holding this lease, and Dispose never drops it below zero. LastUse
 /// orders eviction. Disposing a lease never destroys its texture.
 /// </summary>
 internal sealed class Lease:IDisposable{internal Texture2D Texture=null!;internal int Users;internal float LastUse;public void Dispose(){Users=Mathf.Max(0,Users-1);LastUse=Time.unscaledTime;}}
 static readonly Dictionary<int,Lease>cache=new();
 /// <summary>
 /// On a cache hit the user count goes up. At 64 entries it evicts the idle lease with the oldest
 /// LastUse; if every lease is in use it returns null rather than grow. Each non-null lease should
 /// be disposed once.
 /// </summary>
 internal static Lease? Acquire(Sprite? sprite){if(!sprite||!sprite!.texture)return null;int id=sprite.GetInstanceID();if(cache.TryGetValue(id,out var l)&&l.Texture){l.Users++;l.LastUse=Time.unscaledTime;return l;}if(cache.Count>=64){var evict=cache.Where(p=>p.Value.Users==0).OrderBy(p=>p.Value.LastUse).FirstOrDefault();if(evict.Value==null)return null;if(evict.Value.Texture)UnityEngine.Object.Destroy(evict.Value.Texture);cache.Remove(evict.Key);}var h=Create(sprite!);if(!h)return null;l=new Lease{Texture=h,Users=1,LastUse=Time.unscaledTime};cache[id]=l;return l;}
 /// <summary>
 /// The sprite's outer UV rectangle is blitted into a 96×96 linear target and read back. Its alpha
 /// is centred in a 128×128 mask with a 16-pixel border, so the blur (up to 8 pixels of reach) is
 /// not clipped. The active render texture is restored and the temporaries are freed even when an
 /// exception occurs.
 /// </summary>
 static Texture2D? Create(Sprite sprite){var old=RenderTexture.active;RenderTexture? target=null;Texture2D? read=null;Texture2D? mask=null;try{var uv=DataUtility.GetOuterUV(sprite);target=RenderTexture.GetTemporary(96,96,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Linear);Graphics.Blit(sprite.texture,target,new Vector2(uv.z-uv.x,uv.w-uv.y),new Vector2(uv.x,uv.y));RenderTexture.active=target;read=new Texture2D(96,96,TextureFormat.RGBA32,false,true);read.ReadPixels(new Rect(0,0,96,96),0,0);read.Apply();var px=read.GetPixels32();var src=new byte[128*128];for(int y=0;y<96;y++)for(int x=0;x<96;x++)src[(y+16)*128+x+16]=px[y*96+x].a;var halo=StorageLabelEffectMath.Halo(src,128);var colors=new Color32[halo.Length];for(int i=0;i<colors.Length;i++)colors[i]=new Color32(255,255,255,halo[i]);mask=new Texture2D(128,128,TextureFormat.RGBA32,false,true){name="DSM_LabelIconHaloMask",hideFlags=HideFlags.DontSave,wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear};mask.SetPixels32(colors);mask.Apply(false,true);return mask;}catch(Exception){if(mask)UnityEngine.Object.Destroy(mask);return null;}finally{RenderTexture.active=old;if(target)RenderTexture.ReleaseTemporary(target);if(read)UnityEngine.Object.Destroy(read);}}
 /// <summary>
 /// Destroys textures regardless of Users, so leases still held afterwards point at destroyed
 /// textures.
 /// </summary>
 internal static void Dispose(){foreach(var l in cache.Values)if(l.Texture)UnityEngine.Object.Destroy(l.Texture);cache.Clear();}
}
