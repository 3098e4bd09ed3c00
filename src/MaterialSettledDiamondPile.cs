/*
 * Builds a fixed display of diamond models on a holder by placing copies of one captured model
 * mesh at the stored Poses. Build captures the model through MaterialFabricTemplate and scales
 * every pose position by the captured height divided by ReferenceHeight. For each pose it creates
 * a slot object with a child anchor that carries the rotation, the size variation and a centring
 * offset, then builds the template mesh under it. The slot transforms are returned in pose order
 * as stages, and ApprovedTuning and Preset supply this layout's default settings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageMaterials;

internal static class MaterialSettledDiamondPile
{
  internal const string Layout = "Settled diamond pile";
  /// <summary>
  /// Build indexes Poses from 0 to Count-1, so Count must not exceed the 30 entries in Poses.
  /// </summary>
  internal const int Count = 30;
  /// <summary>
  /// A template exactly this tall leaves pose positions unchanged. One twice as tall doubles the
  /// spacing between models.
  /// </summary>
  internal const float ReferenceHeight = 0.31512198f;

  /// <summary>
  /// Sets only the layout width and depth. Every other member keeps its default.
  /// </summary>
  internal static AppearanceSnapshot ApprovedTuning() => new AppearanceSnapshot
  {
    LayoutWidth = 0.83f, LayoutDepth = 0.70f
  };

  internal static PileAppearancePreset Preset()
    => new PileAppearancePreset(Layout, Layout, "Black Core", "Model Default", "As Material", 1f, 1f, 1f, -0.18f, "Match Storage Capacity");

  internal static bool Build(GameObject model, Transform holder, AppearanceSnapshot tuning, out List<Transform> stages, out string diagnostic)
  {
    stages = new List<Transform>(); diagnostic = "";
    var template = MaterialFabricTemplate.Capture(model);
    // When capture fails, no objects are created, stages stays empty and the diagnostic explains
    // that items remain accessible.
    if (template == null) { diagnostic = "Settled diamond display mesh unavailable; stored items remain accessible."; return false; }
    // Max keeps a zero-height mesh from collapsing every pose: height 0.63 gives a scale of about
    // 2.0, and height 0 gives about 0.0032.
    float scale = Mathf.Max(0.001f, template.Bounds.size.y) / ReferenceHeight;
    for (int i = 0; i < Count; i++)
    {
      // Names run from DSM_SettledDiamondSlot_01 to _30, using a 1-based, two-digit index.
      var slot = new GameObject("DSM_SettledDiamondSlot_" + (i + 1).ToString("00"));
      // Copying the holder's layer keeps the new objects on the same rendering and physics layer.
      slot.layer = holder.gameObject.layer;
      slot.transform.SetParent(holder, false);
      slot.transform.localPosition = Poses[i].Position * scale;
      var anchor = new GameObject("DSM_SettledDiamondModelAnchor");
      anchor.layer = holder.gameObject.layer;
      anchor.transform.SetParent(slot.transform, false);
      // The variation multiplies on the left, so it is applied after the pose rotation and in the
      // slot's axes.
      Quaternion variation = ModelTuning.Rotation(tuning, model.name, i, tuning.ModelReverseChance);
      Quaternion rotation = variation * Poses[i].Rotation;
      float itemScale = ModelTuning.Size(model.name, i, Count, tuning.ModelScaleVariation);
      anchor.transform.localRotation = rotation;
      // Moves the anchor so the mesh's bounds centre lands on the slot origin. With centre (0,
      // 0.1, 0), scale 1 and no rotation, the anchor sits at (0, -0.1, 0).
      anchor.transform.localPosition = -(rotation * (template.Bounds.center * itemScale));
      anchor.transform.localScale = Vector3.one * itemScale;
      template.Build(anchor.transform);
      // stages receives the slot, not the anchor, so callers see the pose position without the
      // centring offset.
      stages.Add(slot.transform);
    }
    return true;
  }

  /// <summary>
  /// Position is in unscaled units that Build multiplies by the height scale, and Rotation is the
  /// base orientation before variation.
  /// </summary>
  internal struct Pose
  {
    internal Vector3 Position;
    internal Quaternion Rotation;
    internal Pose(Vector3 position, Quaternion rotation) { Position = position; Rotation = rotation; }
  }

  /// <summary>
  /// Read in order by Build: entry i becomes slot i+1.
  /// </summary>
  internal static readonly Pose[] Poses =
  {
    new Pose(new Vector3(-0.051279195f, 0.09230762f, 0.15054958f), new Quaternion(-0.7285811f, -0.6630519f, 0.1270632f, 0.115701f)),
    new Pose(new Vector3(0.13623723f, 0.09108944f, -0.09768233f), new Quaternion(-0.40942174f, 0.27229613f, 0.7250318f, -0.48224217f)),
    new Pose(new Vector3(-0.1673662f, 0.092587195f, -0.036023032f), new Quaternion(-0.596895f, 0.6774953f, 0.28412917f, -0.32247034f)),
    new Pose(new Vector3(-0.0138077615f, 0.091430336f, -0.30701604f), new Quaternion(-0.7822723f, -0.1896617f, -0.28512377f, 0.5203681f)),
    new Pose(new Vector3(0.17522867f, 0.09144323f, 0.28350583f), new Quaternion(-0.8296213f, -0.046591498f, -0.070080124f, 0.5519479f)),
    new Pose(new Vector3(0.33341157f, 0.12562667f, 0.051408727f), new Quaternion(0.5581554f, -0.71251714f, -0.42517462f, -0.0029010714f)),
    new Pose(new Vector3(-0.22292075f, 0.091225214f, -0.26648867f), new Quaternion(0.44510603f, -0.29852146f, 0.7010536f, -0.470414f)),
    new Pose(new Vector3(-0.36575273f, 0.091068566f, -0.020981492f), new Quaternion(-0.015759414f, 0.70705795f, -0.70680535f, -0.015712863f)),
    new Pose(new Vector3(0.25783524f, 0.09144773f, -0.26535034f), new Quaternion(0.6293784f, 0.36260423f, -0.54506224f, 0.41869813f)),
    new Pose(new Vector3(-0.16741437f, 0.09306317f, 0.39844346f), new Quaternion(-0.610844f, 0.012269942f, 0.0112018315f, 0.7915766f)),
    new Pose(new Vector3(0.044431128f, 0.09107924f, 0.5162649f), new Quaternion(-0.55950505f, -0.4323649f, -0.43234354f, 0.55954784f)),
    new Pose(new Vector3(0.26110244f, 0.09104513f, -0.47214532f), new Quaternion(-0.5039041f, -0.75971013f, -0.22715282f, -0.34252408f)),
    new Pose(new Vector3(-0.3594224f, 0.09130046f, 0.40767476f), new Quaternion(0.2880157f, -0.42682105f, -0.47925252f, 0.7107656f)),
    new Pose(new Vector3(-0.18964265f, 0.11725393f, -0.5190237f), new Quaternion(0.77631074f, 0.44121435f, 0.38718128f, -0.22970022f)),
    new Pose(new Vector3(-0.5242568f, 0.09144917f, -0.196459f), new Quaternion(-0.7148011f, 0.2840182f, -0.42693657f, -0.47551894f)),
    new Pose(new Vector3(0.5444066f, 0.09104619f, 0.16800757f), new Quaternion(0.79865664f, -0.5297186f, 0.23797536f, -0.15784001f)),
    new Pose(new Vector3(-0.5910183f, 0.09144521f, 0.2054117f), new Quaternion(0.55184805f, -0.07129098f, 0.04738275f, 0.8295398f)),
    new Pose(new Vector3(0.0975374f, 0.09144913f, 0.7257258f), new Quaternion(0.72852147f, 0.2681457f, -0.403078f, 0.48464677f)),
    new Pose(new Vector3(-0.028432963f, 0.091694556f, -0.7529186f), new Quaternion(-0.32618105f, 0.5149049f, -0.76147085f, -0.22054711f)),
    new Pose(new Vector3(-0.099469736f, 0.0914467f, 0.7798129f), new Quaternion(-0.28214127f, 0.7164956f, -0.4766298f, -0.4240925f)),
    new Pose(new Vector3(-0.5473424f, 0.091449134f, -0.6632887f), new Quaternion(0.2519332f, 0.74148315f, 0.49326771f, -0.37870756f)),
    new Pose(new Vector3(0.0692052f, 0.18668069f, -0.53763413f), new Quaternion(-0.8771651f, -0.08363385f, 0.15148221f, -0.4479285f)),
    new Pose(new Vector3(-0.37492508f, 0.20960473f, 0.2520135f), new Quaternion(-0.02938059f, -0.78397423f, -0.595857f, 0.17168444f)),
    new Pose(new Vector3(0.14867102f, 0.21292207f, 0.05778273f), new Quaternion(-0.174945f, 0.609628f, -0.5794475f, 0.51184815f)),
    new Pose(new Vector3(-0.051759254f, 0.2302047f, -0.10395968f), new Quaternion(0.5853582f, 0.7114519f, -0.0347209f, 0.38728085f)),
    new Pose(new Vector3(-0.16768837f, 0.23445988f, -0.37601873f), new Quaternion(-0.6706368f, -0.5467098f, -0.24099135f, 0.43963388f)),
    new Pose(new Vector3(-0.2031574f, 0.23508334f, 0.19756871f), new Quaternion(-0.05174537f, 0.6118382f, -0.77870464f, 0.12882337f)),
    new Pose(new Vector3(0.020275565f, 0.26747647f, 0.29299602f), new Quaternion(0.53875685f, 0.7918258f, -0.107914165f, -0.26665995f)),
    new Pose(new Vector3(-0.32436273f, 0.27215382f, -0.066683315f), new Quaternion(-0.44173974f, 0.29675218f, -0.40648028f, -0.74268293f)),
    new Pose(new Vector3(-0.07468926f, 0.32837585f, 0.05037342f), new Quaternion(-0.72391534f, -0.52153087f, -0.3103919f, 0.32803813f))
  };
}
