/*
 * Builds the Boss Rewards display under a barrel's appearance root. For each catalogued member it
 * captures a mesh from the item prefab, then creates up to Limit(group) staged copies, each
 * holding one posed and scaled model. Curated poses, appearance-state tuning and, for the loose
 * group, per-item mini-pile settings decide each copy's place, rotation and size. After all stages
 * exist, their positions are rescaled by the barrel's scale and layout factors, the lowest floor
 * is gathered, and support and copy-0 effects are attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace DynamicStorageMaterials {
internal static class MaterialBossDisplay {
    /// <summary>
    /// Returns true when at least one stage was built. The stages list and the local ids list stay
    /// parallel, warning keeps the last failure, and floor starts at +infinity so Mathf.Min can
    /// lower it.
    /// </summary>
    internal static bool Build(string group,MaterialBarrelAppearanceState state,Transform parent,MaterialBarrelAppearance owner,out List<Transform> stages,out string warning,out float floor){
        stages=new List<Transform>();warning="";floor=float.PositiveInfinity;
        var contents=Node("DSM_BossContents",parent);var members=MaterialExpansionCatalog.Members(group);var ids=new List<string>();
        var loose=group=="Boss Rewards";
        foreach(var id in members){
            // An id outside the validated trial set, or a missing ObjectDB, yields null; that
            // member is skipped and the others still build.
            var source=MaterialTrialCatalog.Validated.Contains(id)&&ObjectDB.instance?ObjectDB.instance.GetItemPrefab(id):null;
            if(!source){warning="One or more boss display models unavailable; stored items remain accessible.";continue;}
            GameObject flattened=null;
            // Prefabs drawn only by skinned meshes are copied render-only into a temporary
            // inactive object so Capture sees static geometry; the copy is destroyed straight
            // after capture.
            if(source.GetComponentsInChildren<MeshRenderer>(true).Length==0&&source.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length>0){
                flattened=new GameObject(id);flattened.SetActive(false);owner.CopyRenderOnly(source.transform,flattened.transform,true,contents.layer);source=flattened;}
            var asset=MaterialFabricTemplate.Capture(source);if(flattened)UnityEngine.Object.Destroy(flattened);
            if(asset==null){warning="One or more boss display meshes unavailable; stored items remain accessible.";continue;}
            // The flat rotation is used only for measuring, so the fit for these four items
            // reflects how they lie.
            var flat=id=="HardAntler"||id=="QueenDrop"||id=="FaderDrop"||id=="WitheredBone"?asset.FlatRotation:Quaternion.identity;
            var rewardCopy=Array.IndexOf(MaterialExpansionCatalog.RewardItems,id)>=0;
            var mini=loose?MaterialBossMiniSettings.Capture(id):null;
            var pivot=MaterialCuratedPileLayout.Get(group,id,0);
            // Example: a reward copy in Barrel style targets .30*.78=.234 m; if its largest
            // measured side is .5, fit is .468. The .001 floor keeps a degenerate mesh from
            // dividing by zero.
            var targetMeters=id=="DragonEgg"?.38f:rewardCopy?.30f:.29f;if(state.Style=="Barrel")targetMeters*=.78f;
            var measured=asset.Measure(flat);var fit=targetMeters/Mathf.Max(.001f,measured.size.x,measured.size.y,measured.size.z);
            // Limit is 3 for Boss Rewards and 0 otherwise, so other groups build no stages and
            // take the false return below.
            for(int i=0;i<MaterialBossDisplayRules.Limit(group);i++){
                var stage=Node(MaterialBossDisplayRules.Stage(id,i),contents.transform).transform;
                var pose=MaterialCuratedPileLayout.Get(group,id,i);
                var snapshot=ModelTuning.From(state);var rotation=ModelTuning.Rotation(snapshot,id,i,snapshot.ModelReverseChance)*new Quaternion(pose.QX,pose.QY,pose.QZ,pose.QW);
                // The loose group prepends its mini-pile model tuning and a Heading turn about Y
                // to the state tuning and curated pose rotation.
                if(loose)rotation=ModelTuning.Rotation(mini.Model,id,i,mini.Reverse)*Quaternion.Euler(0,mini.Heading,0)*rotation;
                float scale=fit*(loose&&rewardCopy?MaterialRewardPileLayout.CopySize(i):1)*(loose?mini.ModelScale:1)*ModelTuning.Size(id,i,MaterialBossDisplayRules.Limit(group),snapshot.ModelScaleVariation);
                stage.localPosition=new Vector3(pose.X,pose.Y,pose.Z);
                // Loose stages replace the curated position with mini-pile placement around the
                // member's copy-0 pose, and take an extra size variation computed over three
                // copies.
                if(loose){float x,y,z;mini.Position(pose,pivot,out x,out y,out z);stage.localPosition=new Vector3(x,y,z);scale*=ModelTuning.Size(id,i,3,mini.Variation);}
                var model=Node("DSM_BossModel",stage).transform;model.localRotation=rotation;
                // Offsetting by the rotated, scaled bounds centre puts the mesh centre on the
                // stage origin, so rotation and scale pivot about the model's middle.
                model.localScale=Vector3.one*scale;model.localPosition=-(rotation*(asset.Bounds.center*scale));asset.Build(model);
                stages.Add(stage);ids.Add(id);
            }
        }
        // With no stage, floor is reported as 0 rather than left infinite.
        if(stages.Count==0){floor=0;warning="Boss display models unavailable; stored items remain accessible.";return false;}
        if(state.Style!="Pile"&&MaterialContainerVisualOptions.Automatic(state.FitMode))
            MaterialPileDisplay.FitGenericRecipe(contents.transform,stages,parent,MaterialPileDisplay.Presets(group).First(),owner.ReferenceBodyBounds(state.Style),state.Style=="Barrel",.92f,false);
        // Positions are scaled per axis; the rendered centre, measured before and after, is then
        // moved back onto its scaled anchor, so models scale about their visible centre rather
        // than the stage origin.
        for(int i=0;i<stages.Count;i++){var item=stages[i];Bounds rendered;var hadCenter=MaterialBarrelAppearance.TryBoundsIn(item,item.parent,out rendered);
            var anchor=hadCenter?new Vector3(rendered.center.x*state.BarrelScale*state.LayoutWidth,rendered.center.y*state.BarrelScale*state.BarrelHeight,rendered.center.z*state.BarrelScale*state.LayoutDepth):Vector3.zero;
            var p=item.localPosition;item.localPosition=new Vector3(p.x*state.BarrelScale*state.LayoutWidth,p.y*state.BarrelScale*state.BarrelHeight,p.z*state.BarrelScale*state.LayoutDepth);item.localScale*=state.ModelScale;
            if(hadCenter&&MaterialBarrelAppearance.TryBoundsIn(item,item.parent,out rendered))item.localPosition+=anchor-rendered.center;
            // Boss Rewards uses the configured Y, scaled by height, as its floor instead of the
            // measured ground. The final loose check then sets that floor to 0 anyway.
            float ground;if(loose?MaterialRewardGrounding.TryFloor(ids[i],item,parent,out ground):MaterialGrounding.TryFloor(item,parent,out ground))floor=Mathf.Min(floor,loose?MaterialBossMiniSettings.Capture(ids[i]).Y*state.BarrelScale*state.BarrelHeight:ground);}
        MaterialCuratedPileSupport.Bind(contents.transform,group,stages,state.BarrelScale*state.BarrelHeight);
        // Effects go only on copy 0 of each member, found by the _0 suffix Stage gives it.
        for(int i=0;i<stages.Count;i++)if(stages[i].name.EndsWith("_0"))MaterialItemEffects.AttachSingle(ids[i],stages[i]);
        if(loose||float.IsPositiveInfinity(floor))floor=0;return true;
    }
    static GameObject Node(string name,Transform parent){var g=new GameObject(name){layer=parent.gameObject.layer};g.transform.SetParent(parent,false);return g;}
}
}
