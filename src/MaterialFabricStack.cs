/*
 * Builds a stacked display of a fabric model. It captures a mesh template from the model and
 * measures it in its flat, laid-down rotation. It then creates one slot per
 * MaterialFabricStackMath.Count and places each slot using that helper's X and Layer values,
 * scaled to the measured size. Each slot gets a small seeded yaw and roll jitter, a possible
 * half-turn and a size from ModelTuning. The slot transforms are returned in creation order, and
 * nothing is built when no template can be captured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object=UnityEngine.Object;
namespace DynamicStorageMaterials;
internal static class MaterialFabricStack
{
    internal const string Layout="Fabric stack";
    internal static bool Build(GameObject model,Transform holder,MaterialBarrelAppearance owner,
        AppearanceSnapshot tuning,out List<Transform> stages,out string diagnostic)
    {
        stages=new List<Transform>();diagnostic="";
        MaterialFabricTemplate display=MaterialFabricTemplate.Capture(model);
        if(display==null)
        {
            diagnostic="Fabric display mesh unavailable; stored items remain accessible.";
            return false;
        }
        Quaternion flat=ModelTuning.Rotation(tuning,model.name,0,0)*display.FlatRotation;
        Bounds flatBounds=display.Measure(flat);
        // Spacing comes from the flat bounds with a floor. For example, a 0.4 wide and 0.1 high
        // fabric gives across 0.18 and layerHeight 0.072, while a 0.05 wide one is held at 0.03.
        float across=Mathf.Max(.03f,flatBounds.size.x*.45f);
        float layerHeight=Mathf.Max(.025f,flatBounds.size.y*.72f);
        for(int index=0;index<MaterialFabricStackMath.Count;index++)
        {
            GameObject slot=Node("DSM_FabricSlot_"+(index+1).ToString("00"),holder);
            slot.transform.localPosition=new Vector3(MaterialFabricStackMath.X(index)*across,
                MaterialFabricStackMath.Layer(index)*layerHeight,0);
            Transform anchor=Node("DSM_FabricModelAnchor",slot.transform).transform;
            float yaw=MaterialFabricStackMath.Signed(model.name,index,2)*4;
            // Unit is scaled by 100 so it can be compared with ModelReverseChance as a percentage.
            // Below that value the piece is turned by 180 degrees.
            if(MaterialFabricStackMath.Unit(model.name,index,4)*100f<tuning.ModelReverseChance)yaw+=180;
            float roll=MaterialFabricStackMath.Signed(model.name,index,3)*4;
            Quaternion combined=Quaternion.Euler(0,yaw,roll)*flat;
            float scale=ModelTuning.Size(model.name,index,MaterialFabricStackMath.Count,tuning.ModelScaleVariation);
            Vector3 pivot=display.Bounds.center*scale;
            // The anchor, pivot and offset nodes keep the scaled bounds centre on the slot origin
            // under any rotation. The visual's origin ends up at the anchor's origin, so the mesh
            // centre sits at pivot in anchor space, and the anchor's offset of -(combined*pivot)
            // moves that point back to zero.
            anchor.localRotation=combined;anchor.localPosition=-(combined*pivot);
            Transform pivotNode=Node("DSM_FabricCentrePivot",anchor).transform;
            pivotNode.localPosition=pivot;
            Transform visual=Node("DSM_FabricVisualOffset",pivotNode).transform;
            visual.localPosition=-pivot;visual.localScale=Vector3.one*scale;
            display.Build(visual);
            stages.Add(slot.transform);
        }
        return true;
    }
    private static GameObject Node(string name,Transform parent)
    {
        // The node takes its parent's layer, and SetParent with worldPositionStays false keeps its
        // local position at zero under the parent.
        GameObject node=new GameObject(name){layer=parent.gameObject.layer};
        node.transform.SetParent(parent,false);return node;
    }
}
