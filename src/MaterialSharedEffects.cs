/*
 * Drives one shared particle effect for a barrel or placed storage appearance, sized to the
 * visible pile. Record attaches this component to the appearance root and registers each displayed
 * mesh once. LateUpdate runs at most every 0.25 s of unscaled time: it measures the visible meshes
 * in the root's local space, takes the first visible model as the representative, and builds or
 * repositions a single anchor whose particle budget comes from MaterialSharedEffectBudget.
 * ClearRecords prunes stale records, and RefreshAll uses the static instance set to clear every
 * effect and ask each appearance to refresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace DynamicStorageMaterials{internal static class MaterialSharedEffectBudget{
 internal static bool Compact(string id){return id=="Wisp" || id=="FaderEmber" || id=="Eitr";}
 internal static float ItemScale(string id,float displayedScale){return StorageViewerState.Clamp(displayedScale,.01f,id=="Wisp"?.45f:.75f);}
 /// <summary>
 /// Splits 96 particles, or 32 for compact ids, across the systems by integer division, never above
 /// the authored maximum nor below 1, and zero systems counts as one. Example: a compact id with 5
 /// systems and authored 200 gets min(200, 32/5=6) = 6.
 /// </summary>
 internal static int PerSystem(string id,int systems,int authored){return Math.Max(1,Math.Min(Math.Max(1,authored),(Compact(id)?32:96)/Math.Max(1,systems)));}
 internal static int PerSystem(int systems,int authored){return Math.Max(1,Math.Min(Math.Max(1,authored),96/Math.Max(1,systems)));}
 /// <summary>
 /// Divides visible width by native width and clamps the result to 1–1.6, treating native widths
 /// under 0.1 as 0.1. For example, visible 2 and native 1 give 2, which is clamped to 1.6.
 /// </summary>
 internal static float Scale(float visibleWidth,float nativeWidth){return StorageViewerState.Clamp(visibleWidth/Math.Max(.1f,nativeWidth),1f,1.6f);}
}
internal sealed class MaterialSharedEffects:MonoBehaviour{
 sealed class Model{internal string Id;internal GameObject Native;internal MeshFilter Source,Displayed;}
 readonly List<Model>models=new List<Model>();
 static readonly HashSet<MaterialSharedEffects>instances=new HashSet<MaterialSharedEffects>();
 Transform displayRoot;MeshFilter[]boundsFilters;GameObject anchor;MaterialItemEffectLifetime effect;string current;float next;
 internal static void Record(Transform stage,string id,GameObject native,MeshFilter source,MeshFilter displayed){
  // A barrel appearance wins over a placed appearance, and a stage under neither is not tracked.
  var barrel=stage.GetComponentInParent<MaterialBarrelAppearance>();var placed=barrel?null:stage.GetComponentInParent<PlacedAppearance>();Transform root=barrel?barrel.transform:placed?placed.transform:null;if(!root)return;
  var shared=root.GetComponent<MaterialSharedEffects>();if(!shared)shared=root.gameObject.AddComponent<MaterialSharedEffects>();
  foreach(var model in shared.models)if(model.Displayed==displayed)return;
  // Resetting boundsFilters makes LateUpdate rescan the display root's mesh filters.
  for(Transform p=stage;p&&p!=root;p=p.parent)if(p.name=="DSM_MaterialDisplay"){shared.displayRoot=p;shared.boundsFilters=null;break;}
  shared.models.Add(new Model{Id=id,Native=native,Source=source,Displayed=displayed});shared.next=0f;
 }
 void Awake(){instances.Add(this);}
 /// <summary>
 /// Iterates over a copy because refreshing may add or destroy components and so change the static
 /// set.
 /// </summary>
 internal static void RefreshAll(){foreach(var shared in new List<MaterialSharedEffects>(instances)) if(shared){shared.ClearEffect();var barrel=shared.GetComponent<MaterialBarrelAppearance>();var placed=shared.GetComponent<PlacedAppearance>();if(barrel)barrel.RefreshEffects();else if(placed)placed.RefreshEffects();}}
 /// <summary>
 /// Drops records whose displayed mesh is destroyed or lies under root. The effect, the filter
 /// cache and the throttle are reset only if something was removed.
 /// </summary>
 internal static void ClearRecords(Transform root){var shared=root?root.GetComponentInParent<MaterialSharedEffects>():null;if(!shared)return;if(shared.models.RemoveAll(m=>!m.Displayed||m.Displayed.transform.IsChildOf(root))>0){shared.ClearEffect();shared.boundsFilters=null;shared.next=0f;}}
 void LateUpdate(){
  if(!MaterialEffectsPreference.Shared||!MaterialEffectsPreference.Enabled){if(anchor&&anchor.activeSelf)anchor.SetActive(false);return;}
  if(Time.unscaledTime<next)return;next=Time.unscaledTime+.25f;
  Bounds bounds=new Bounds();bool has=false;Model representative=null;
  // All eight corners of each renderer's local bounds are moved into this component's space, so
  // the box stays correct under rotation. The first model that passes the visibility checks
  // becomes the representative.
  foreach(var m in models)if(m.Displayed&&m.Displayed.sharedMesh&&m.Displayed.gameObject.activeInHierarchy){var renderer=m.Displayed.GetComponent<MeshRenderer>();if(!renderer||!renderer.enabled||renderer.forceRenderingOff)continue;var rendererBounds=renderer.localBounds;var local=transform.worldToLocalMatrix*m.Displayed.transform.localToWorldMatrix;for(int i=0;i<8;i++){var point=local.MultiplyPoint3x4(new Vector3((i&1)==0?rendererBounds.min.x:rendererBounds.max.x,(i&2)==0?rendererBounds.min.y:rendererBounds.max.y,(i&4)==0?rendererBounds.min.z:rendererBounds.max.z));if(!has){bounds=new Bounds(point,Vector3.zero);has=true;}else bounds.Encapsulate(point);}if(representative==null)representative=m;}
  // With a display root, its filters' bounds replace the model bounds entirely because has is
  // reset, but the representative still comes from the models.
  if(displayRoot){if(boundsFilters==null)boundsFilters=displayRoot.GetComponentsInChildren<MeshFilter>(true);has=false;foreach(var f in boundsFilters)if(f&&f.sharedMesh&&f.gameObject.activeInHierarchy){var renderer=f.GetComponent<MeshRenderer>();if(!renderer||!renderer.enabled||renderer.forceRenderingOff)continue;var b=renderer.localBounds;var local=transform.worldToLocalMatrix*f.transform.localToWorldMatrix;for(int i=0;i<8;i++){var point=local.MultiplyPoint3x4(new Vector3((i&1)==0?b.min.x:b.max.x,(i&2)==0?b.min.y:b.max.y,(i&4)==0?b.min.z:b.max.z));if(!has){bounds=new Bounds(point,Vector3.zero);has=true;}else bounds.Encapsulate(point);}}}
  if(!has || representative==null){if(anchor)anchor.SetActive(false);return;}
  // The anchor is rebuilt only when it is missing or the representative id changes, so the caps
  // below apply once per anchor.
  if(!anchor || current!=representative.Id){
   ClearEffect();current=representative.Id;
   // Kept inactive until the end of LateUpdate so the particle systems are capped before they
   // play.
   anchor=new GameObject("DSM_SharedPileEffect");anchor.SetActive(false);anchor.layer=representative.Displayed.gameObject.layer;anchor.transform.SetParent(transform,false);
   var f=anchor.AddComponent<MeshFilter>();f.sharedMesh=representative.Source.sharedMesh;
   MaterialItemEffects.AttachToMesh(representative.Id,representative.Native,representative.Source,f,true,true);
   effect=anchor.GetComponentInChildren<MaterialItemEffectLifetime>(true);
   // Caps maxParticles per system, cuts time emission to 75%, turns off distance emission and
   // clamps every burst count to the new cap. Particle size is limited to 0.035 for compact ids or
   // 0.15 otherwise.
   if(effect){var systemCount=effect.Systems.Length;foreach(var s in effect.Systems)if(s){var main=s.main;main.maxParticles=MaterialSharedEffectBudget.PerSystem(representative.Id,systemCount,main.maxParticles);var emission=s.emission;emission.rateOverTimeMultiplier*=.75f;emission.rateOverDistanceMultiplier=0f;int count=emission.burstCount;var bursts=new ParticleSystem.Burst[count];emission.GetBursts(bursts);for(int i=0;i<count;i++){bursts[i].minCount=(short)Mathf.Min(bursts[i].minCount,main.maxParticles);bursts[i].maxCount=(short)Mathf.Min(bursts[i].maxCount,main.maxParticles);}emission.SetBursts(bursts);var particleRenderer=s.GetComponent<ParticleSystemRenderer>();if(particleRenderer)particleRenderer.maxParticleSize=Mathf.Min(particleRenderer.maxParticleSize,MaterialSharedEffectBudget.Compact(representative.Id)?.035f:.15f);}}
  }
  if(MaterialSharedEffectBudget.Compact(representative.Id))foreach(var l in anchor.GetComponentsInChildren<Light>(true)){l.range=Mathf.Min(l.range,1.25f);l.intensity=Mathf.Min(l.intensity,1f);}
  float scale=MaterialSharedEffectBudget.Scale(Mathf.Max(bounds.size.x,bounds.size.z),Mathf.Max(representative.Source.sharedMesh.bounds.size.x,representative.Source.sharedMesh.bounds.size.z));
  // Compact ids ignore pile width and follow the displayed mesh's largest absolute scale axis
  // relative to this component, clamped by ItemScale.
  if(MaterialSharedEffectBudget.Compact(representative.Id)){var displayedLocal=transform.worldToLocalMatrix*representative.Displayed.transform.localToWorldMatrix;var displayedScale=displayedLocal.lossyScale;scale=MaterialSharedEffectBudget.ItemScale(representative.Id,Mathf.Max(Mathf.Abs(displayedScale.x),Mathf.Abs(displayedScale.y),Mathf.Abs(displayedScale.z)));}
  anchor.transform.localRotation=Quaternion.identity;anchor.transform.localScale=Vector3.one*scale;
  // Source of a renderer is mesh-centred in the displayed local frame; restore the actual observed visual bounds centre.
  anchor.transform.localPosition=bounds.center-representative.Source.sharedMesh.bounds.center*scale;anchor.SetActive(true);
 }
 /// <summary>
 /// Deactivating first hides the anchor at once, since Destroy completes only later in the frame.
 /// </summary>
 void ClearEffect(){if(anchor){anchor.SetActive(false);UnityEngine.Object.Destroy(anchor);}anchor=null;effect=null;current=null;}
 void OnDisable(){if(anchor)anchor.SetActive(false);}
 void OnDestroy(){instances.Remove(this);ClearEffect();models.Clear();}
}
}
