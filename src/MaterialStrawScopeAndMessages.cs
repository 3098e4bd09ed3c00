/*
 * Holds several display and rule helpers for material storage. MaterialDeepStrawPacking generates
 * a seeded surface mesh covered in small arched straw strips, and MaterialDisplayRollMesh reshapes
 * a readable tube mesh into a straight cylinder and destroys the meshes it was given to own.
 * MaterialDisplayScope and MaterialExpansionCatalog decide which ids belong to which groups, which
 * groups can be chosen and which display layout each group uses. MaterialDropMessages picks the
 * text shown when an item drop is refused. MaterialEffectsPreference keeps a client setting and
 * pushes each change to every registered effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Piece = global::Piece;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace DynamicStorageMaterials;
internal static class MaterialDeepStrawPacking
{
    /// <summary>
    /// Created on first use and then shared by every later build.
    /// </summary>
    private static MaterialStrawPattern pattern;
    internal static void Build(Mesh mesh, string style, MaterialStrawOptions options, Vector3 scale, int seed)
    {
        if (pattern == null) pattern = new MaterialStrawPattern();
        // Only the "Barrel" style gets a round surface. Every other style gets a square one.
        bool circle = style == "Barrel";
        List<Vector3> vertices = new(); List<Vector2> uv = new(); List<Color> colors = new(); List<int> triangles = new();
        Func<float,float,float> height = (x, z) => {
            Vector2 value = options.TextureUV(x,z,scale); int px = Wrap(Mathf.FloorToInt(value.x * MaterialStrawPattern.Size)), py = Wrap(Mathf.FloorToInt(value.y * MaterialStrawPattern.Size));
            // The surface height is the options height plus relief taken from the wrapped pattern
            // texel. With Relief 0.02 the amplitude is 0.008 + 0.01 = 0.018, and Relief is capped
            // at 0.04.
            return options.Height(x,z,circle) + (0.008f + Mathf.Clamp(options.Relief,0,0.04f) * 0.5f) * pattern.Height[py * MaterialStrawPattern.Size + px];
        };
        Action<float,float> add = (x,z) => { vertices.Add(new Vector3(x, height(x,z), z)); uv.Add(options.TextureUV(x,z,scale)); colors.Add(Color.white); };
        if (circle)
        {
            add(0,0);
            // One centre vertex plus 48 rings of 128 vertices each gives 6145 vertices. Ring r,
            // segment s sits at index 1+(r-1)*128+s, which the triangle loops below rely on.
            for (int ring=1;ring<=48;ring++) for (int segment=0;segment<128;segment++) { float angle=segment*Mathf.PI*2/128; add(Mathf.Cos(angle)*ring/48,Mathf.Sin(angle)*ring/48); }
            // A fan joins the centre to the first ring, and the modulo closes the last segment
            // back to segment 0.
            for (int segment=0;segment<128;segment++) triangles.AddRange(new[]{0,1+(segment+1)%128,1+segment});
            for (int ring=1;ring<48;ring++) for (int segment=0;segment<128;segment++)
            {
                int a=1+(ring-1)*128+segment, b=1+(ring-1)*128+(segment+1)%128, c=a+128, d=b+128;
                triangles.AddRange(new[]{a,b,c,b,d,c});
            }
        }
        else
        {
            // A 97 by 97 grid spans -1 to 1 on both axes and is stored row by row, so c and d are
            // the vertices one row up from a and b.
            for (int z=0;z<=96;z++) for (int x=0;x<=96;x++) add(-1+2f*x/96,-1+2f*z/96);
            for (int z=0;z<96;z++) for (int x=0;x<96;x++)
            {
                int a=z*97+x, b=a+1, c=a+96+1, d=c+1;
                triangles.AddRange(new[]{a,c,b,b,c,d});
            }
        }
        // Seeding from the caller's value makes the same seed produce the same straw layout.
        System.Random random = new(seed ^ 0x1951D3);
        Func<float> unit = () => (float)random.NextDouble();
        // For example, TextureScale 1 gives 295 straws, while 0 gives 260, which is raised to 280.
        // The cap is 540, reached at a TextureScale of about 8.
        int straw_count = Mathf.Clamp((int)(260 + options.TextureScale*35), 280, 540); int placed = 0;
        float local_scale = Mathf.Clamp(options.TextureScale,0.5f,8); float width_x=Mathf.Max(0.001f,scale.x), width_z=Mathf.Max(0.001f,scale.z);
        // Rejected positions do not count toward placed, and 12 tries per straw bound the loop, so
        // fewer straws can appear near a tight edge.
        for (int attempt=0;attempt<straw_count*12 && placed<straw_count;attempt++)
        {
            float x = unit()*2-1, z = unit()*2-1, theta = unit()*Mathf.PI*2;
            float length = (0.12f + unit()*0.14f) * 2.5f / local_scale, width = 0.003f + unit()*0.003f;
            // Dividing by scale.x and scale.z keeps straws in their intended proportions when the
            // unit-square mesh is stretched unevenly.
            Vector3 length_direction = new Vector3(Mathf.Cos(theta)/width_x,0,Mathf.Sin(theta)/width_z) * length * 0.5f, width_direction = new Vector3(-Mathf.Sin(theta)/width_x,0,Mathf.Cos(theta)/width_z) * width * 0.5f;
            Vector3 middle = new(x,0,z);
            bool inside = true;
            foreach (int sx in new[]{-1,1}) foreach (int sz in new[]{-1,1})
            {
                Vector3 corner = middle + length_direction * sx + width_direction * sz;
                // All four corners must stay within 0.98 of the edge (a radius for the circle, a
                // half-extent for the square), so no straw hangs over the border.
                if (circle && corner.x*corner.x + corner.z*corner.z > 0.98f*0.98f || !circle && Mathf.Max(Mathf.Abs(corner.x),Mathf.Abs(corner.z)) > 0.98f) inside = false;
            }
            if (!inside) continue;
            placed++;
            float visible_bend = 0.008f + Mathf.Clamp(options.Relief,0,0.04f) * (0.65f + unit()*0.65f);
            float bristle = 0.0025f + unit()*0.0045f; int texel = 0;
            // Tries up to 20 random texels for one higher than 0.55. If none is found, the last
            // pick is kept.
            for (int attempt_tuft=0;attempt_tuft<20;attempt_tuft++) { texel=random.Next(pattern.Height.Length); if (pattern.Height[texel] > 0.55f) break; }
            Vector2 tuft_uv = new((texel%MaterialStrawPattern.Size+.5f)/MaterialStrawPattern.Size,(texel/MaterialStrawPattern.Size+.5f)/MaterialStrawPattern.Size);
            Color tint = Color.white * (0.75f + unit()*0.25f); tint.a=1;
            int first = vertices.Count;
            // Three cross-sections run along the straw, each with a left, right and raised ridge
            // vertex. The middle one is lifted by the full bend and the ends by 15 percent, which
            // arches the straw.
            for (int row=-1;row<=1;row++)
            {
                Vector3 p = middle + length_direction*row;
                float base_height = height(p.x,p.z) + visible_bend * (row == 0 ? 1 : .15f);
                Vector3 left = p - width_direction, right = p + width_direction;
                vertices.Add(new Vector3(left.x, base_height, left.z)); vertices.Add(new Vector3(right.x, base_height, right.z)); vertices.Add(new Vector3(p.x, base_height+bristle, p.z));
                // The UVs differ by tiny offsets around one texel centre, so the whole straw
                // samples almost a single colour from the pattern.
                uv.Add(tuft_uv+new Vector2(-.0005f,row*.0005f)); uv.Add(tuft_uv+new Vector2(.0005f,row*.0005f)); uv.Add(tuft_uv+new Vector2(0,row*.0005f));
                colors.Add(tint); colors.Add(tint); colors.Add(tint);
            }
            for (int segment=0;segment<2;segment++)
            {
                int root = first+segment*3, top = root+3;
                // Each of the two segments gets two sloped faces: left edge to ridge, and ridge to
                // right edge.
                triangles.AddRange(new[]{root,root+2,top,top,root+2,top+2,root+2,root+1,top+2,top+2,root+1,top+1});
            }
            // These two triangles close the first and last cross-sections.
            triangles.AddRange(new[]{first,first+2,first+1,first+6,first+7,first+8});
        }
        // In total there are at most 6145 surface vertices plus 540 straws of 9 vertices each.
        // Normals are recalculated here because none are set above.
        mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0,uv); mesh.SetTriangles(triangles,0); mesh.colors=colors.ToArray(); mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds(); mesh.name="DSM_DeepStrawPacking_"+style;
    }
    /// <summary>
    /// This modulo is always non-negative, so a negative texel coordinate such as -1 wraps to
    /// Size-1.
    /// </summary>
    private static int Wrap(int value)=>((value%MaterialStrawPattern.Size)+MaterialStrawPattern.Size)%MaterialStrawPattern.Size;
}
internal sealed class MaterialDisplayRollMesh : MonoBehaviour
{
    private readonly List<Mesh> owned = new();
    internal void Own(Mesh mesh) => owned.Add(mesh);
    /// <summary>
    /// Destroys each owned mesh that still exists and empties the list, so a second call does
    /// nothing. OnDestroy calls it, so owned meshes go away with the component.
    /// </summary>
    internal void Release() { foreach (Mesh mesh in owned) if (mesh) UnityEngine.Object.Destroy(mesh); owned.Clear(); }
    private void OnDestroy() => Release();
    internal static Mesh Jute(Mesh source, Matrix4x4 relative)
    {
        // The vertices of a non-readable mesh cannot be read, so no copy is made.
        if (!source.isReadable) return null;
        Mesh mesh = UnityEngine.Object.Instantiate(source); mesh.name="DSM_StraightJuteTube"; Vector3[] vertices=mesh.vertices;
        Bounds bounds=new(relative.MultiplyPoint3x4(vertices[0]),Vector3.zero);
        for(int index=0;index<vertices.Length;index++){vertices[index]=relative.MultiplyPoint3x4(vertices[index]);bounds.Encapsulate(vertices[index]);}
        // The tube radius is half of the larger cross extent of the whole transformed mesh.
        float radius=Mathf.Max(bounds.size.x,bounds.size.y)*.5f; List<Vector3> centres=new(); List<Vector3> extents=new();
        // Cross-sections are sampled only away from the 6 percent end zones, and one section is
        // kept per band of 2.5 percent of the length. Sections thinner than 0.05 on either axis
        // are dropped.
        for(int section=0;section<vertices.Length;section++){ float z=vertices[section].z; if(z<bounds.min.z+.06f*bounds.size.z||z>bounds.max.z-.06f*bounds.size.z)continue;
            bool duplicate=false; foreach(Vector3 kept in centres)if(Mathf.Abs(kept.z-z)<.025f*bounds.size.z)duplicate=true;
            if(duplicate)continue; Bounds section_bounds=new(vertices[section],Vector3.zero);
            foreach(Vector3 vertex in vertices)if(Mathf.Abs(vertex.z-z)<.025f*bounds.size.z)section_bounds.Encapsulate(vertex);
            if(section_bounds.size.x>=.05f&&section_bounds.size.y>=.05f){ centres.Add(new Vector3(section_bounds.center.x,section_bounds.center.y,z)); extents.Add(section_bounds.extents);}
        }
        // With no usable section the copy is destroyed, and the method returns null as it does for
        // non-readable input.
        if(centres.Count==0){Destroy(mesh);return null;}
        for(int vertex=0;vertex<vertices.Length;vertex++){
            int best=0; for(int section=1;section<centres.Count;section++) if(Mathf.Abs(centres[section].z-vertices[vertex].z)<Mathf.Abs(centres[best].z-vertices[vertex].z)) best=section;
            float x=(vertices[vertex].x-centres[best].x)/Mathf.Max(.001f,extents[best].x), y=(vertices[vertex].y-centres[best].y)/Mathf.Max(.001f,extents[best].y);
            float radialDistance=Mathf.Sqrt(x*x+y*y); bool betweenCaps=vertices[vertex].z>=bounds.min.z+.06f*bounds.size.z&&vertices[vertex].z<=bounds.max.z-.06f*bounds.size.z;
            // Between the end zones each vertex moves onto the full radius in the same direction
            // from its nearest section's centre. In the end zones the radius shrinks with the
            // vertex's distance and z snaps to the nearest end, which flattens the ends into caps.
            // For example, with z from 0 to 1, a vertex at z 0.03 goes to z -0.5.
            float cross=betweenCaps?radius:radius*Mathf.Min(1,radialDistance); float z=betweenCaps?vertices[vertex].z-bounds.center.z:vertices[vertex].z<bounds.center.z?-bounds.extents.z:bounds.extents.z;
            vertices[vertex]=new Vector3(radialDistance>.0001f?x/radialDistance*cross:0,radialDistance>.0001f?y/radialDistance*cross:0,z);
        }
        mesh.vertices=vertices;mesh.RecalculateBounds();mesh.RecalculateNormals();mesh.RecalculateTangents();return mesh;
    }
}
internal static class MaterialDisplayScope
{
    /// <summary>
    /// "Boss Summoning" and "Coins" are no longer offered as their own sections.
    /// </summary>
    internal static bool RetiredSection(string group)=>
        group==MaterialExpansionCatalog.Summoning || group=="Coins";
    /// <summary>
    /// Treasure items other than dedicated gems are held back from display and deposit.
    /// </summary>
    internal static bool DeferredItem(string id)=>
        MaterialTreasureRules.Contains(id) && !MaterialTreasureRules.DedicatedGem(id);
    internal static bool Selectable(string group)=>!RetiredSection(group)&&!DeferredItem(group);
    internal static string Canonical(string group)=>group=="Boss Summoning"?"Boss Rewards":group;
    /// <summary>
    /// A "Coins" assignment refuses all deposits, and held-back items are refused under any
    /// assignment.
    /// </summary>
    internal static bool BlocksDeposit(string id,string assignment)=>
        assignment=="Coins" || DeferredItem(id);
    internal static bool VendorVisible(string id)=>id!="PowderedDragonEgg";
}
internal static class MaterialDropMessages
{
    internal static string Describe(MaterialBarrelStorage destination,MaterialBarrelStorage source,
        ItemDrop.ItemData incoming,ItemDrop.ItemData occupied,bool destinationRejected,
        bool differentPrefab,bool sourceRejected)
    {
        // Checks run in priority order: destination refusal, then mismatched prefabs, then source
        // refusal. Any exception, or none of the three flags being set, falls back to the generic
        // message.
        try {
            if(destinationRejected)return ForStorage(destination,incoming);
            if(differentPrefab)return "Different items with the same name cannot be merged here. Nothing was moved.";
            if(sourceRejected)return ForStorage(source,occupied);
        }catch{}
        return "This storage cannot accept that item. Nothing was moved.";
    }
    private static string ForStorage(MaterialBarrelStorage storage,ItemDrop.ItemData item)
    {
        // Uses Unity's bool conversion, so a destroyed storage also gets the generic message.
        if(!(bool)storage)return "This storage cannot accept that item. Nothing was moved.";
        MaterialBarrelAppearance display=storage.GetComponent<MaterialBarrelAppearance>();
        string style=(bool)display?display.Read().Style:"storage",assignment=storage.Assignment;
        // A loaded, healthy storage that has extra items names its displayed material, since the
        // lock message below would be incomplete for it.
        if(storage.CompletedObservation&&storage.Warning.Length==0&&storage.ExtraItems.Length>0)
            return "This "+style.ToLowerInvariant()+" displays "+MaterialTrialCatalog.Name(assignment)+
                ". That item is not allowed here. Nothing was moved.";
        bool mismatch=assignment.Length>0&&MaterialAdmissionPolicy.Group(MaterialBarrelStorage.ExactId(item))!=assignment;
        string material=assignment.Length>0 ? MaterialTrialCatalog.Name(assignment) : "";
        return Format(style,material,storage.CompletedObservation,storage.SavedDataBlocked,
            storage.Warning.Length>0,mismatch);
    }
    internal static string Format(string style,string material,bool observed,bool blocked,
        bool recovery,bool lockMismatch)
    {
        // Only the three known styles get their own noun. For example,
        // Format("Crate","Stone",true,false,false,true) returns "This crate is locked to Stone.
        // Nothing was moved."
        string noun=style=="Pile"?"pile":style=="Barrel"?"barrel":style=="Crate"?"crate":"storage";
        string opening="This "+noun;
        // Order matters here: blocked saved data comes before loading, loading before a lock
        // mismatch, and a mismatch before recovery.
        if(blocked)return opening+" has protected saved items. Restore missing item support before adding items. Nothing was moved.";
        if(!observed)return opening+" is waiting for its saved inventory to load. Nothing was moved.";
        if(lockMismatch&&!string.IsNullOrEmpty(material))return opening+" is locked to "+material+". Nothing was moved.";
        if(recovery)return opening+" cannot accept that item while its contents need recovery. Nothing was moved.";
        return opening+" cannot accept that item with the current material support. Nothing was moved.";
    }
}
internal static class MaterialEffectsPreference
{
    private static readonly HashSet<MaterialItemEffectLifetime> instances=new();
    private static ConfigEntry<bool> enabled;
    /// <summary>
    /// Before Bind, Enabled reads true and setting it has no effect.
    /// </summary>
    internal static bool Enabled { get=>enabled==null||enabled.Value; set{if(enabled!=null)enabled.Value=value;} }
    internal static bool Shared=>true;
    internal static void Bind(ConfigFile config)
    {
        enabled=config.Bind("Performance","Enable model effects",true,"Client-local: enable Materials display particles, item lights, flicker and model motion. Does not change stored items, recipes, sign lettering or native material colours.");
        // The retired entry stays bound but is hidden from the configuration manager through
        // Browsable=false.
        config.Bind("Performance","One effect per storage",true,new ConfigDescription("Retired comparison setting. Effects now always use one centered set per storage.",null,new ConfigurationManagerAttributes{Browsable=false}));
        // Walks a copy of the registered set so that effects which register or forget themselves
        // inside ApplyEffects do not change the set while it is being walked, and destroyed
        // effects are skipped.
        enabled.SettingChanged+=(_,_)=>{foreach(MaterialItemEffectLifetime item in new List<MaterialItemEffectLifetime>(instances)) if(item)item.ApplyEffects(Enabled);};
    }
    /// <summary>
    /// A new effect gets the current setting applied at once.
    /// </summary>
    internal static void Register(MaterialItemEffectLifetime effect){instances.Add(effect);effect.ApplyEffects(Enabled);}
    internal static void Forget(MaterialItemEffectLifetime effect)=>instances.Remove(effect);
}
internal static class MaterialExpansionCatalog
{
    internal const string Seeds="Seeds",Summoning="Boss Summoning",Rewards="Boss Rewards",Vendor="Vendor Items";
    internal const string Branches="Frozen branch pile",Logs="Ordered log stack",Bones="Ordered bone stack",
        Coins="Coin layers",Skulls="Skull cluster",Heap="Resource heap",
        SeedLayout="Mixed seed stack",SummonLayout="Mixed summoning stack",
        RewardLayout="Mixed reward stack";
    internal static readonly string[] Resources="Wood FineWood RoundLog YggdrasilWood Blackwood ElderBark Frostwood Stone Coal BlackMarble Grausten Charredskull BoneFragments Coins BarkaBranch AskBladder Bilebag BjornPaw UndeadBjornRibcage CharredBone Bloodbag".Split(' ');
    internal static readonly string[] Wood="Wood FineWood RoundLog YggdrasilWood Blackwood ElderBark Frostwood BarkaBranch".Split(' ');
    internal static readonly string[] LogItems=Wood.Where(id=>id!="BarkaBranch").ToArray();
    internal static readonly string[] SeedItems="Acorn BeechSeeds BirchSeeds FirCone PineCone FirConeFrost VineGreenSeeds CarrotSeeds TurnipSeeds OnionSeeds KaleSeeds OatSeeds PoteitrSeeds VineberrySeeds AncientSeed".Split(' ');
    internal static readonly string[] SummonItems="WitheredBone DragonEgg GoblinTotem".Split(' ');
    internal static readonly string[] RewardItems="HardAntler DragonTear YagluthDrop QueenDrop FaderDrop FrozenKingDrop CrownJewel".Split(' ');
    internal static readonly string[] ComponentAdditions="DvergrNeedle SharpeningStone ShieldCore".Split(' ');
    /// <summary>
    /// Boss reward members include the summoning items, which matches Group sending summoning ids
    /// to Boss Rewards.
    /// </summary>
    internal static readonly string[] BossItems=RewardItems.Concat(SummonItems).ToArray();
    internal static readonly string[] VendorItems="BarrelRings BlobVial CandleWick Thunderstone YmirRemains ScytheHandle BarberKit FireworksRocket_White SpiceForests SpiceOceans SpiceMountains SpicePlains SpiceMistlands SpiceAshlands SpiceDeepNorth PowderedDragonEgg FreshSeaweed PungentPebbles FragrantBundle CuredSquirrelHamstring".Split(' ');
    /// <summary>
    /// Combines every list, including the treasure items, and drops ordinal duplicates.
    /// </summary>
    internal static readonly string[] All=Resources.Concat(SeedItems).Concat(SummonItems).Concat(RewardItems)
        .Concat(ComponentAdditions).Concat(VendorItems).Concat(MaterialTreasureRules.Items).Distinct(StringComparer.Ordinal).ToArray();
    /// <summary>
    /// The selectable groups are each resource except Coins plus Seeds, Boss Rewards and Vendor
    /// Items. Boss Summoning is not included.
    /// </summary>
    internal static readonly string[] Groups=Resources.Where(id=>id!="Coins").Concat(new[]{Seeds,Rewards,Vendor}).ToArray();
    internal static string[] Members(string group)=>
        group==Seeds?SeedItems : group==Summoning?SummonItems : group==Rewards?BossItems :
        group==Vendor?VendorItems : group=="Coins"?MaterialTreasureRules.Items : null;
    internal static string Group(string id)
    {
        // Vendor items are checked first, so they win over any other list that also holds them.
        // Ids that are in no list map to themselves; for example "DragonEgg" gives "Boss Rewards"
        // and "Wood" gives "Wood".
        if(Array.IndexOf(VendorItems,id)>=0)return Vendor;
        if(MaterialTreasureRules.Contains(id)&&!MaterialTreasureRules.DedicatedGem(id))return "Coins";
        if(Array.IndexOf(SeedItems,id)>=0)return Seeds;
        if(Array.IndexOf(SummonItems,id)>=0)return Rewards;
        if(Array.IndexOf(RewardItems,id)>=0)return Rewards;
        return id;
    }
    internal static string Layout(string group)
    {
        // BarkaBranch is checked before the Wood list because Wood also contains it.
        if(group=="BarkaBranch")return Branches;
        if(Array.IndexOf(Wood,group)>=0)return Logs;
        if(group=="BoneFragments"||group=="CharredBone")return Bones;
        if(group=="Coins")return Coins;
        if(group=="Charredskull")return Skulls;
        if(group==Seeds)return SeedLayout;
        if(group==Summoning)return SummonLayout;
        if(group==Rewards)return RewardLayout;
        // Stone, Coal and Grausten use their own id as the layout name, and BlackMarble gets a
        // spaced name. OwnLayout returns false for all of these.
        if(group=="Stone"||group=="Coal"||group=="Grausten")return group;
        if(group=="BlackMarble")return "Black Marble";
        return Heap;
    }
    internal static bool NewGroup(string group)=>Array.IndexOf(Groups,group)>=0;
    internal static bool OwnLayout(string layout)=>
        layout==Branches||layout==Logs||layout==Bones||layout==Coins||layout==Skulls||layout==Heap||
        layout==SeedLayout||layout==SummonLayout||layout==RewardLayout;
}
