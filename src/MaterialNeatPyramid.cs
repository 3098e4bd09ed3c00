/*
 * Gives fixed slot positions for three stacked layouts and builds a display by placing one copy of
 * a captured model in each slot. The slot functions return unit coordinates: x and z place a slot
 * within its layer, and y is the layer number. Build multiplies these by a spacing measured from
 * the model's flat-rotated bounds. Each slot gets an anchor child that rotates, scales and
 * recentres the model so its bounds centre sits on the slot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageMaterials;

/// <summary>Exact neat-pyramid layout and fixed-slot display assembly.</summary>
internal static class MaterialNeatPyramid
{
    internal const string Layout = "Neat pyramid";
    /// <summary>
    /// 27 slots make three layers of nine, 18 make three layers of six, and 24 make six layers of
    /// four.
    /// </summary>
    internal const int Count = 27;
    internal const string RectangularLayout = "Neat pyramid 2 x 3";
    internal const int RectangularCount = 18;
    internal const string SquareLayout = "Neat pyramid 2 x 2";
    internal const int SquareCount = 24;

    internal static int SquareLayer(int i) => i / 4;

    /// <summary>2x2 layers of four slots stacked straight up.</summary>
    internal static Vector3 SquareSlot(int i) => new Vector3(
        (i % 4 == 0 || i % 4 == 2) ? -.5f : .5f,
        SquareLayer(i),
        (i % 4 == 0 || i % 4 == 3) ? -.5f : .5f);

    internal static int RectangularLayer(int i) => i / 6;

    /// <summary>2x3 layers of six slots stacked straight up.</summary>
    internal static Vector3 RectangularSlot(int i)
    {
        int local = i % 6;
        // Each pair of local slots shares a z row: 0 and 1 sit at z 0, 2 and 3 at z -1, and 4 and
        // 5 at z 1.
        float z = local >= 2 ? local >= 4 ? 1f : -1f : 0f;
        return new Vector3(
            local % 2 == 0 ? -.5f : .5f,
            RectangularLayer(i),
            z);
    }

    internal static int Layer(int i) => i / 9;

    /// <summary>3x3 layers: centre first, then the edges, then the corners.</summary>
    internal static Vector3 Slot(int i)
    {
        Vector3 coordinate;
        switch (i % 9)
        {
            case 0: coordinate = Vector3.zero; break;
            case 1: coordinate = new Vector3(-1f, 0f, 0f); break;
            case 2: coordinate = new Vector3(1f, 0f, 0f); break;
            case 3: coordinate = new Vector3(0f, 0f, -1f); break;
            case 4: coordinate = new Vector3(0f, 0f, 1f); break;
            case 5: coordinate = new Vector3(-1f, 0f, -1f); break;
            case 6: coordinate = new Vector3(1f, 0f, 1f); break;
            case 7: coordinate = new Vector3(-1f, 0f, 1f); break;
            default: coordinate = new Vector3(1f, 0f, -1f); break;
        }
        // Layer steps are whole units; Build turns them into spacing by scaling with the spacing
        // vector.
        return coordinate + Vector3.up * Layer(i);
    }

    internal static bool Build(GameObject model, Transform holder, AppearanceSnapshot tuning,
        out List<Transform> stages, out string diagnostic, bool rectangular = false,
        bool square = false)
    {
        stages = new List<Transform>(); diagnostic = "";
        var template = MaterialFabricTemplate.Capture(model);
        if (template == null)
        {
            diagnostic = "Neat pyramid display mesh unavailable; stored items remain accessible.";
            return false;
        }
        // Spacing is measured once, using slot 0's rotation with no reverse chance, so every slot
        // sits on the same grid whatever its own rotation.
        var flat = ModelTuning.Rotation(tuning, model.name, 0, 0f) * template.FlatRotation;
        Bounds flatBounds = template.MeasureGeometry(flat);
        // Slots are spaced slightly closer than the model's own extent.
        var spacing = new Vector3(
            Mathf.Max(.03f, flatBounds.size.x * .78f),
            Mathf.Max(.025f, flatBounds.size.y * .65f),
            Mathf.Max(.03f, flatBounds.size.z * .78f));
        int count = square ? SquareCount : rectangular ? RectangularCount : Count;
        for (int i = 0; i < count; i++)
        {
            var slot = Node("DSM_NeatPyramidSlot_" + (i + 1).ToString("00"), holder);
            // In the default layout, slot 10 is case 1 on layer 1, so (-1, 1, 0) becomes
            // (-spacing.x, spacing.y, 0).
            slot.transform.localPosition = Vector3.Scale(
                square ? SquareSlot(i) : rectangular ? RectangularSlot(i) : Slot(i), spacing);
            var anchor = Node("DSM_NeatPyramidModelAnchor", slot.transform);
            var local = ModelTuning.Rotation(tuning, model.name, i, tuning.ModelReverseChance) * template.FlatRotation;
            float size = ModelTuning.Size(model.name, i, count, tuning.ModelScaleVariation);
            anchor.transform.localRotation = local;
            // Offsets the anchor so the template's bounds centre, after rotation and scaling,
            // lands on the slot origin.
            anchor.transform.localPosition = -(local * (template.Bounds.center * size));
            anchor.transform.localScale = Vector3.one * size;
            template.Build(anchor.transform);
            stages.Add(slot.transform);
        }
        return true;
    }

    private static GameObject Node(string name, Transform parent)
    {
        // New nodes take the parent's layer and keep their local coordinates when parented.
        var node = new GameObject(name) { layer = parent.gameObject.layer };
        node.transform.SetParent(parent, false); return node;
    }
}
