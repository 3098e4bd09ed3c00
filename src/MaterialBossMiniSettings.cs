/*
 * Holds per-item mini-pile tuning for Boss Rewards as BepInEx config entries, one set per boss
 * item. Capture reads the current values, checked by Safe, into a MaterialBossMiniTuning, which
 * then places each copy relative to the member's pivot pose. Unbound ids fall back to the built-in
 * defaults, and Revision rises on each setting change.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
namespace DynamicStorageMaterials {
internal sealed class MaterialBossMiniTuning {
    internal float X,Y,Z,LayoutScale=1,Width=1,Depth=1,Heading,Pitch,Yaw,Roll,Variation,Reverse,ModelScale=1;
    internal AppearanceSnapshot Model{get{return new AppearanceSnapshot{ModelPitch=Pitch,ModelYaw=Yaw,ModelRoll=Roll,ModelScaleVariation=Variation,ModelReverseChance=Reverse};}}
    /// <summary>
    /// NaN or infinite values take the fallback; anything else is clamped into [min,max].
    /// </summary>
    internal static float Safe(float value,float min,float max,float fallback){return float.IsNaN(value)||float.IsInfinity(value)?fallback:Math.Max(min,Math.Min(max,value));}
    internal void Position(MaterialCuratedPose pose,MaterialCuratedPose pivot,out float x,out float y,out float z){
        // The offset from the pivot is scaled, turned by Heading degrees about Y, then added to X
        // and Z, while Y is just added. Example: Heading 90, scales 1, pose 1 m along +X from the
        // pivot: c=0, s=1, so x=X and z=Z-1.
        var r=Heading*Math.PI/180;var c=Math.Cos(r);var s=Math.Sin(r);
        float lx=(pose.X-pivot.X)*LayoutScale*Width,lz=(pose.Z-pivot.Z)*LayoutScale*Depth;
        x=X+(float)(c*lx+s*lz);y=pose.Y+Y;z=Z+(float)(c*lz-s*lx);
    }
}
internal static class MaterialBossMiniSettings {
    /// <summary>
    /// Reset by Bind and raised by each SettingChanged handler, so readers can compare it to notice
    /// tuning edits.
    /// </summary>
    internal static uint Revision {get;private set;}
    static readonly Dictionary<string,Settings> Entries=new Dictionary<string,Settings>(StringComparer.Ordinal);
    internal static void Bind(ConfigFile config){Entries.Clear();Revision=0;foreach(var id in MaterialExpansionCatalog.BossItems)Entries.Add(id,new Settings(config,id));}
    /// <summary>
    /// An id with no entry uses MaterialBossMiniDefaults, which throws for ids outside its table.
    /// </summary>
    internal static MaterialBossMiniTuning Capture(string id){Settings value;return Entries.TryGetValue(id,out value)?value.Capture():MaterialBossMiniDefaults.Capture(id);}
    sealed class Settings{
        /// <summary>
        /// Names, Min, Max and the defaults array are parallel by index; entries 8 to 12 have no
        /// per-item default and start at 0.
        /// </summary>
        static readonly string[] Names={"Position X","Position Y","Position Z","Layout Scale","Layout Width","Layout Depth","Group Heading","Model Scale","Model Pitch","Model Yaw","Model Roll","Model Scale Variation %","Model 180 Degree Reverse Chance %"};
        static readonly float[] Min={-5,-2,-5,.1f,.1f,.1f,-180,.1f,-180,-180,-180,0,0};
        static readonly float[] Max={5,2,5,4,4,4,180,4,180,180,180,50,100};
        readonly float[] defaults; readonly ConfigEntry<float>[] values=new ConfigEntry<float>[Names.Length];
        internal Settings(ConfigFile config,string id){
            var defaultTuning=MaterialBossMiniDefaults.Capture(id);
            defaults=new[]{defaultTuning.X,defaultTuning.Y,defaultTuning.Z,defaultTuning.LayoutScale,defaultTuning.Width,defaultTuning.Depth,defaultTuning.Heading,defaultTuning.ModelScale,0f,0f,0f,0f,0f};
            string section="Boss mini-pile tuning - "+MaterialItemNames.Fallback(id);
            // Description text follows the index range: 0-2 position, 3-5 spacing, 6 heading, the
            // rest model tuning. Order=100-i lists the rows in array order.
            for(int i=0;i<values.Length;i++){string placement=i<3?"Position of this mini-pile within Boss Rewards, in local metres. Y=0 keeps every copy grounded; a positive Y deliberately raises this group.":i<6?"Spacing inside this mini-pile, around its primary model; other mini-piles retain their positions.":i==6?"Rotate this mini-pile's arrangement and models together around its primary model.":"Tune this mini-pile's native models independently. Model Scale=1 retains the accepted primary size and smaller decorative copies.";values[i]=config.Bind(section,Names[i],defaults[i],new ConfigDescription("Prefab ID: "+id+". "+placement+" Client-local recipe applied to Boss Rewards in all styles. Reset restores this row's curated default. Preview switches are in Pile tuning - Boss Rewards; Live configuration tuning is required only to reveal absent items. No inventory or saved-piece changes.",new AcceptableValueRange<float>(Min[i],Max[i]),new ConfigurationManagerAttributes{Order=100-i,IsAdvanced=false}));values[i].SettingChanged+=(sender,args)=>Revision++;}
        }
        internal MaterialBossMiniTuning Capture(){
            float[] v=new float[values.Length];
            // Each value is checked again with Safe, falling back to this item's default on NaN or
            // infinity.
            for(int i=0;i<v.Length;i++)v[i]=MaterialBossMiniTuning.Safe(values[i].Value,Min[i],Max[i],defaults[i]);
            return new MaterialBossMiniTuning{X=v[0],Y=v[1],Z=v[2],LayoutScale=v[3],Width=v[4],Depth=v[5],Heading=v[6],ModelScale=v[7],Pitch=v[8],Yaw=v[9],Roll=v[10],Variation=v[11],Reverse=v[12]};
        }
    }
}
}
