/*
 * Holds the editable label settings with their defaults and derives values from them, such as
 * camera following, tilt, the displayed text, anchor choices and the preview fade.
 */
using System;namespace DynamicStorageMaterials;
sealed class StorageLabelUiDraft{
 internal bool Enabled,Italic,Underline,HDR,TextHalo,IconHalo;
 internal bool Bold=true,Icon=true,Count=true,EmitLight=true,Outline=true,DistanceFade=true,Fade=true;
 internal bool FacePlayer=true,Night=true,IconGlow=true;
 internal string Text,Colour="F0D594";
 internal int Size=24,Alignment=1,Anchor,Side,IconPlacement,FloatingAnchor,Font;
 internal float IconScale=1,CountScale=1,Scale=1,Height=1.2f,Far=4,Near=2,ForwardOffset,Offset,Tilt,LightStrength=20,HaloStrength=35;
 internal static readonly string[] Sides=new[]{"Front","Right","Back","Left"};
 internal bool CustomText;
 internal float PreviewDistance=7;
 internal StorageLabelUiDraft(string materialName){Text=materialName??"Material";}
 /// <summary>
 /// The copy is shallow, which is enough here because every instance field is a value type or an
 /// immutable string.
 /// </summary>
 internal StorageLabelUiDraft Copy(){return (StorageLabelUiDraft)MemberwiseClone();}
 /// <summary>
 /// Pile labels follow the camera whenever FacePlayer is on, and other styles do so only when
 /// FloatingAnchor isn't 1.
 /// </summary>
 internal bool FollowsCamera(string style){return FacePlayer && (IsPile(style) || FloatingAnchor!=1);}
 internal float EffectiveTilt(string style){return FollowsCamera(style)?0:Tilt;}
 internal string ResolvedText(string materialName){return CustomText?Text:(materialName??"Material");}
 internal static bool IsPile(string style){return string.Equals(style,"Pile",StringComparison.Ordinal);}
 /// <summary>
 /// Only the Crate style offers the fourth, raised back-rim anchor.
 /// </summary>
 internal static string[] Anchors(string style){
  return string.Equals(style,"Crate",StringComparison.Ordinal)
   ?new[]{"Front face","Left side","Right side","Back rim · raised"}
   :new[]{"Front face","Left side","Right side"};
 }
 /// <summary>
 /// Far is kept in 2..20 and Near in 1..Far-1, so Far 25 with Near 30 becomes Far 20 and Near 19.
 /// </summary>
 internal void ClampDistances(){Far=Math.Max(2,Math.Min(20,Far));Near=Math.Max(1,Math.Min(Far-1,Near));}
 internal float PreviewAlpha(string style){
  if(!Enabled)return 0;
  ClampDistances();
  // The alpha is computed at the fixed preview distance after the draft's own distances have been
  // clamped in place.
  return StorageLabelCodec.Alpha(this,PreviewDistance);
 }
 /// <summary>
 /// Null yields an empty string, and angle brackets are swapped for single guillemets.
 /// </summary>
 internal string PlainText{get{return(Text??"").Replace("<","‹").Replace(">","›");}}
}
