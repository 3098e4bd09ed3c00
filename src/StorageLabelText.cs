/*
 * Renders a storage label's text in world space. When StorageLabelFontAssets supplies a font
 * asset, it uses a TextMeshPro child with its own copy of the font's SDF material; otherwise it
 * hands everything to a StorageLabelBitmapText component. Initialize must run first, since it
 * decides which of the two paths is used. Text changes only mark the label dirty, and LateUpdate
 * or RebuildIfNeeded then re-measures it, publishing NaturalWidth, LayoutWidth and LayoutHeight
 * for the code that lays the label out.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DynamicStorageMaterials;
sealed class StorageLabelText:MonoBehaviour{
 /// <summary>
 /// A contentWidth above zero overrides the measured width, and dirty means the mesh and layout
 /// sizes are stale.
 /// </summary>
 TextMeshPro label; StorageLabelBitmapText fallback;Material material;Color colour=Color.white;string value="";float width,height,minimumWidth=.45f,strength,haloStrength;bool dirty,hdr,halo,outline;int requestedSize;float contentWidth;
 internal float NaturalWidth{get;private set;}
 /// <summary>
 /// Changes smaller than .0001 are ignored so repeated layout passes don't trigger rebuilds; any
 /// other change rebuilds at once, so LayoutWidth and LayoutHeight are current on return.
 /// </summary>
 internal void SetContentWidth(float value){if(Mathf.Abs(contentWidth-value)<.0001f)return;contentWidth=value;if(fallback)fallback.SetContentWidth(value);dirty=true;RebuildIfNeeded();}
 internal float LayoutWidth{get;private set;}
 internal float LayoutHeight{get;private set;}
 internal bool Sdf{get{return label!=null;}}
 internal string Text{get{return value;}set{if(this.value==value)return;this.value=value;if(fallback)fallback.Text=value;dirty=true;}}
 internal Color Colour{set{colour=value;if(label)label.color=colour;if(fallback)fallback.Colour=colour;ApplyEffects();}}
 internal void Initialize(Font face,int size,FontStyle style,int alignment,float w,float h,string text,int fontChoice=0,float minWidth=.45f){
  minimumWidth=minWidth;width=w;height=h;value=text;requestedSize=size;
  var font=StorageLabelFontAssets.For(face,fontChoice,text);
  if(!font){
   fallback=gameObject.AddComponent<StorageLabelBitmapText>();
   fallback.Initialize(face,size,style,alignment,w,h,text,minWidth);
   fallback.Colour=colour;
   RebuildIfNeeded();
   return;
  }
  // The child is set up while inactive and is only activated once its font, style and owned
  // material are in place.
  var child=new GameObject("DSM_LabelTMP",typeof(RectTransform));
  child.SetActive(false);
  child.layer=gameObject.layer;
  child.transform.SetParent(transform,false);
  label=child.AddComponent<TextMeshPro>();
  label.font=font;label.fontSize=size;
  // Maps Unity's FontStyle onto TextMeshPro flags, and BoldAndItalic sets both.
  label.fontStyle=(style==FontStyle.Bold||style==FontStyle.BoldAndItalic?FontStyles.Bold:0)|(style==FontStyle.Italic||style==FontStyle.BoldAndItalic?FontStyles.Italic:0);
  label.richText=false;label.textWrappingMode=TextWrappingModes.NoWrap;
  label.overflowMode=TextOverflowModes.Overflow;label.isOrthographic=false;label.extraPadding=true;
  // Alignment 0 is left, 2 is right, and any other value centres.
  label.alignment=alignment==2?TextAlignmentOptions.Right:alignment==0?TextAlignmentOptions.Left:TextAlignmentOptions.Center;
  label.rectTransform.sizeDelta=new Vector2(240,160);label.color=colour;
   // A private material copy lets effect settings differ per label without changing the font's
   // shared material, and OnDestroy frees it.
   material=new Material(font.material);material.name="DSM_LabelOwnedSDF";material.hideFlags=HideFlags.DontSave;
  label.fontSharedMaterial=material;
  var render=child.GetComponent<MeshRenderer>();
  render.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;render.receiveShadows=false;
  child.SetActive(true);
  dirty=true;Rebuild();
 }
 internal void SetEffects(bool unlit,bool boost,bool softHalo,bool edge,float brightness,float haloAmount){
  // The bitmap fallback only takes the brightness boost, and the unlit, halo, outline and halo
  // strength settings are neither applied nor stored.
  if(fallback){fallback.SetGlow(boost,brightness);return;}
  if(!material)return;
  // Unlit or halo labels use the plain distance-field shader and others use the lit Surface
  // variant; if the shader isn't found, the current one stays.
  var shader=Shader.Find(unlit||softHalo?"TextMeshPro/Distance Field":"TextMeshPro/Distance Field (Surface)");
  if(shader)material.shader=shader;
  material.SetFloat("_ZTestMode",(float)UnityEngine.Rendering.CompareFunction.LessEqual);
  hdr=boost;halo=softHalo;outline=edge;strength=brightness;haloStrength=haloAmount;
  if(halo)material.EnableKeyword("GLOW_ON");else material.DisableKeyword("GLOW_ON");
  if(halo)material.EnableKeyword("UNDERLAY_ON");else material.DisableKeyword("UNDERLAY_ON");
  material.DisableKeyword("UNDERLAY_INNER");
  ApplyEffects();
  label.UpdateMeshPadding();dirty=true;
 }
 void ApplyEffects(){
  if(!material)return;
  // Face brightness is capped at 1.5, while the underlay and glow colours use the uncapped value.
  // A halo strength of 35 gives an amount of .35, so underlay dilate is .05+.15×.35≈.10 and glow
  // outer is .15+.25×.35≈.24.
  float glow=StorageLabelEffectMath.Brightness(hdr,strength),clamped=Mathf.Min(glow,1.5f);
  SetColour("_FaceColor",new Color(clamped,clamped,clamped,1));SetColour("_OutlineColor",Color.black);
  SetFloat("_OutlineWidth",outline?.025f:0);SetFloat("_OutlineSoftness",0);
  float amount=StorageViewerState.Clamp(haloStrength,0,100)/100f;
  // With the halo off, the underlay alpha is zero, so it stays invisible.
  SetFloat("_FaceDilate",0);SetColour("_UnderlayColor",new Color(colour.r*glow,colour.g*glow,colour.b*glow,halo?colour.a*Mathf.Lerp(.55f,1,amount):0));
  SetFloat("_UnderlayOffsetX",0);SetFloat("_UnderlayOffsetY",0);
  SetFloat("_UnderlayDilate",Mathf.Lerp(.05f,.2f,amount));SetFloat("_UnderlaySoftness",Mathf.Lerp(.2f,.5f,amount));
  SetColour("_GlowColor",new Color(colour.r*glow,colour.g*glow,colour.b*glow,halo?colour.a:0));
  SetFloat("_GlowOffset",0);SetFloat("_GlowInner",.05f);
  SetFloat("_GlowOuter",Mathf.Lerp(.15f,.4f,amount));SetFloat("_GlowPower",Mathf.Lerp(.2f,.5f,amount));
 }
 /// <summary>
 /// The HasProperty guards let the same settings go to either shader, skipping any property it
 /// lacks.
 /// </summary>
 void SetFloat(string property,float value){if(material.HasProperty(property))material.SetFloat(property,value);}
 void SetColour(string property,Color value){if(material.HasProperty(property))material.SetColor(property,value);}
 void LateUpdate(){if(dirty)Rebuild();}
 /// <summary>
 /// With a fallback this always rebuilds, leaving the dirty check to the bitmap component.
 /// </summary>
 internal void RebuildIfNeeded(){if(dirty||fallback)Rebuild();}
 void Rebuild(){
  if(fallback){
    fallback.RebuildIfNeeded();
    NaturalWidth=fallback.NaturalWidth;
    LayoutWidth=fallback.LayoutWidth;
    LayoutHeight=fallback.LayoutHeight;
    dirty=false;
    return;
  }
  if(!label)return;
  label.transform.localScale=Vector3.one;
  label.transform.localPosition=Vector3.zero;
  label.enableAutoSizing=false;
  label.textWrappingMode=TextWrappingModes.NoWrap;
  label.rectTransform.sizeDelta=new Vector2(10000,10000);
  // Measuring a capital H at size 24 gives the scale that makes size-24 text fill height, and the
  // requested size is then drawn relative to that.
  label.fontSize=24;label.text="H";
  label.ForceMeshUpdate(true,true);
  float fit=StorageLabelLayout.UnitScale(label.textBounds.size.y,height);
  label.fontSize=requestedSize;label.text=value;
  label.ForceMeshUpdate(true,true);
  // The natural width comes from the unwrapped single line, converted into world units by fit.
  NaturalWidth=StorageLabelLayout.ContentWidth(label.textBounds.size.x*fit,width,minimumWidth);
  LayoutWidth=contentWidth>0?contentWidth:NaturalWidth;
  label.textWrappingMode=TextWrappingModes.Normal;
  // Wrapping is switched on at LayoutWidth converted back into unscaled units, so text wider than
  // the layout width breaks onto more lines.
  label.rectTransform.sizeDelta=new Vector2(LayoutWidth/fit,10000);
  label.ForceMeshUpdate(true,true);
  // The height is at least the nominal line height for the requested size: height 1.2 at size 24
  // gives 1.2, and at size 36 gives 1.8.
  var bounds=label.textBounds;LayoutHeight=Mathf.Max(height*requestedSize/24f,bounds.size.y*fit);
  label.transform.localScale=Vector3.one*fit;
  // Offsetting by the scaled bounds centre centres the text vertically on the object.
  label.transform.localPosition=new Vector3(0,-bounds.center.y*fit,0);
  dirty=false;
 }
 void OnDestroy(){if(material)Destroy(material);}
}
