/*
 * Places copies of a strap model as stages under a holder, and adjusts the shared pile layout for
 * strap coils. Build sends Barrel to a centre plus two rings of 19, Pile to MaterialNeatPyramid,
 * and any other style to an 18-slot grid. Each stage is a root node holding an anchor into which
 * the captured MaterialFabricTemplate is built. For piles, TuckPileColumn turns Leatherstraps in
 * negative-x pyramid columns about CoilPivot, and TryPileFloor measures the floor in that same
 * pose.
 */
using System.Collections.Generic;
using UnityEngine;
using Object=UnityEngine.Object;

namespace DynamicStorageMaterials;

/// <summary>Separated coils rotated inwards; vanilla touching stacks keep their settled pair poses.</summary>
internal static class MaterialLeatherStrapsLayout
{
    internal const string Layout="Inward strap rolls";
    /// <summary>
    /// Coil centre in the model's own space. It is multiplied by the anchor's scale before use, and
    /// it replaces the bounds centre only for the Leatherstraps model.
    /// </summary>
    internal static readonly Vector3 CoilPivot=new(-0.006f,0.215464f,0.008764f);
    internal static bool OutwardColumn(int index) => MaterialNeatPyramid.Slot(index).x<0f;

    /// <summary>
    /// Other items and inward columns are measured untouched. The finally block restores child 0
    /// even if measuring throws, so the shared copy keeps its pose for later slots.
    /// </summary>
    internal static bool TryPileFloor(string id,Transform stage,int index,Transform space,out float floor)
    {
        if(id!="Leatherstraps"||!OutwardColumn(index)) return MaterialGrounding.TryFloor(stage,space,out floor);
        // Measure the pose that will actually spawn, then restore the shared measuring copy.
        Transform content=stage.GetChild(0); Quaternion rotation=content.localRotation; Vector3 position=content.localPosition;
        try
        {
            TuckPileColumn(id,stage,index);
            return MaterialGrounding.TryFloor(stage,space,out floor);
        }
        finally { content.localRotation=rotation; content.localPosition=position; }
    }

    /// <summary>
    /// Rotates child 0 about the coil pivot rather than its origin. The pivot's position in the
    /// stage is taken before the turn, and the position is then solved so the pivot lands on the
    /// same spot. The angle is clamped to 0..360, and the default of 180 flips the coil. The stage
    /// must have a child.
    /// </summary>
    internal static void TuckPileColumn(string id,Transform stage,int index,float angle=180)
    {
        if(id!="Leatherstraps"||!OutwardColumn(index)) return;
        Transform target=stage.GetChild(0);
        Vector3 scaledPivot=Vector3.Scale(CoilPivot,target.localScale);
        Vector3 pivot=target.localPosition+target.localRotation*scaledPivot;
        target.localRotation *= Quaternion.Euler(0f,Mathf.Clamp(angle,0f,360f),0f);
        target.localPosition=pivot-target.localRotation*scaledPivot;
    }

    internal static bool Build(GameObject model,Transform holder,AppearanceSnapshot tuning,string style,
        out List<Transform> stages,out string diagnostic)
    {
        if(style=="Barrel") return BuildBarrel(model,holder,tuning,out stages,out diagnostic);
        MaterialFabricTemplate? template=MaterialFabricTemplate.Capture(model);
        stages=new(); diagnostic="";
        if(template==null) { diagnostic="Native strap model unavailable; stored items remain accessible."; return false; }
        // Pile uses the shared pyramid layout.
        if(style=="Pile") return MaterialNeatPyramid.Build(model,holder,tuning,out stages,out diagnostic,false,false);
        Quaternion tilt=ModelTuning.Rotation(tuning,model.name,0,0f)*Quaternion.Euler(0f,180f,0f);
        Bounds geometry=template.MeasureGeometry(tilt);
        // Example: size 0.2 by 0.1 by 0.1 gives max(0.23, 0.18) = 0.23 across and 0.075 up, with
        // floors of 0.030 and 0.025.
        float across=Mathf.Max(0.030f,Mathf.Max(geometry.size.x*1.15f,geometry.size.z*1.8f));
        Vector3 spacing=new(across,Mathf.Max(0.025f,geometry.size.y*0.75f),across);
        int[] laneOrder={0,-1,1};
        for(int i=0;i<18;i++)
        {
            int lane=laneOrder[i%3]; GameObject root=Node($"DSM_InwardStrapSlot_{i+1:00}",holder);
            // i%3 picks the x lane from the centre-first order, (i%9)/3 picks the z lane, and i/9
            // picks the layer, giving 3 by 3 cells two layers high. For example, i=5 lands at x
            // lane 1, z lane -1, layer 0.
            root.transform.localPosition=Vector3.Scale(new(lane,i/9,laneOrder[(i%9)/3]),spacing);
            GameObject target=Node("DSM_InwardStrapModelAnchor",root.transform);
            Quaternion rotation=ModelTuning.Rotation(tuning,model.name,i,tuning.ModelReverseChance)*Quaternion.Euler(0f,lane>0?0f:180f,0f);
            float scale=ModelTuning.Size(model.name,i,18,tuning.ModelScaleVariation);
            target.transform.localRotation=rotation; target.transform.localScale=Vector3.one*scale;
            // Offsets the anchor so the rotated, scaled pivot sits on the slot origin, which keeps
            // each coil centred whatever its tilt.
            target.transform.localPosition=-(rotation*((model.name=="Leatherstraps"?CoilPivot:template.Bounds.center)*scale));
            template.Build(target.transform); stages.Add(root.transform);
        }
        return true;
    }

    private static bool BuildBarrel(GameObject model,Transform holder,AppearanceSnapshot tuning,
        out List<Transform> stages,out string diagnostic)
    {
        stages=new(); diagnostic="";
        MaterialFabricTemplate? template=MaterialFabricTemplate.Capture(model);
        if(template==null) { diagnostic="Native strap model unavailable; stored items remain accessible."; return false; }
        Bounds geometry=template.MeasureGeometry(ModelTuning.Rotation(tuning,model.name,0,0f));
        float radius=Mathf.Max(0.030f,Mathf.Max(geometry.size.x,geometry.size.z)*0.74f);
        int[] innerRing={0,3,1,4,2,5};
        // The inner ring visits 0, 180, 60, 240, 120 and 300 degrees. The outer ring, at twice the
        // radius, visits 0, 120 and 240 first, then fills the 30-degree steps between.
        int[] outerRing={0,4,8,2,6,10,1,5,9,3,7,11};
        for(int logical=0;logical<19;logical++)
        {
            bool outward=logical>=7;
            float angle=logical==0?0f:outward?outerRing[logical-7]*30f:innerRing[logical-1]*60f;
            float distance=logical==0?0f:radius*(outward?2f:1f);
            float radians=angle*Mathf.Deg2Rad;
            GameObject ring=Node($"DSM_StrapRing_{logical+1}",holder);
            ring.transform.localPosition=new(Mathf.Cos(radians)*distance,0f,Mathf.Sin(radians)*distance);
            GameObject target=Node("DSM_StrapRingAnchor",ring.transform);
            // A yaw of 180 minus the ring angle turns each coil with its position, and tuning is
            // applied in that turned frame.
            Quaternion rotation=Quaternion.Euler(0f,180f-angle,0f)*ModelTuning.Rotation(tuning,model.name,logical,tuning.ModelReverseChance);
            float scale=ModelTuning.Size(model.name,logical,19,tuning.ModelScaleVariation);
            Bounds oriented=template.MeasureGeometry(rotation);
            target.transform.localRotation=rotation; target.transform.localScale=Vector3.one*scale;
            Vector3 pivot=model.name=="Leatherstraps"?CoilPivot:template.Bounds.center;
            Vector3 rotatedPivot=rotation*(pivot*scale);
            // Per-slot oriented bounds put the scaled model's lowest point at y 0, while x and z
            // centre the pivot.
            target.transform.localPosition=new(-rotatedPivot.x,-oriented.min.y*scale,-rotatedPivot.z);
            template.Build(target.transform); stages.Add(ring.transform);
        }
        return true;
    }

    private static GameObject Node(string name,Transform parent)
    { GameObject node=new(name){layer=parent.gameObject.layer}; node.transform.SetParent(parent,false); return node; }
}
