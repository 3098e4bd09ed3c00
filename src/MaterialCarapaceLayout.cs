/*
 * Lays out several copies of a captured shell model under a holder and can then drop each copy
 * onto a surface mesh. Build captures the template, measures an unrotated copy to space the
 * stages, and gives each stage an anchor whose rotation, scale and offset put the rotated bounds'
 * bottom centre at the stage origin. BoundsFor measures either the template geometry or, for
 * "Carapace", the fixed Supports points. Seat runs after Build on the returned stages, casting
 * support points onto the surface through TrySurface and moving each stage vertically so its
 * points rest on the surface.
 */
using System.Collections.Generic;
using UnityEngine;
namespace DynamicStorageMaterials
{
    internal static class MaterialCarapaceLayout
    {
        /// <summary>
        /// Returns false with only a diagnostic if the template cannot be captured; otherwise
        /// returns true with one stage Transform per shell, in creation order.
        /// </summary>
        internal static bool Build(GameObject model, Transform holder, AppearanceSnapshot tuning, string style, out List<Transform> stages, out string diagnostic)
        {
            stages = new List<Transform>(); diagnostic = ""; MaterialFabricTemplate template = MaterialFabricTemplate.Capture(model);
            if (template == null) { diagnostic = "Native shell model unavailable; stored items remain accessible."; return false; }
            // Barrel gives one centre shell plus six around it; every other style makes nine. The
            // -27° X tilt is applied after the base flat rotation, which is the fixed Flat for
            // "Carapace" and the template's own rotation for other models.
            int count = style == "Barrel" ? 7 : 9; Quaternion flat = Quaternion.Euler(-27f, 0, 0) * (model.name == "Carapace" ? Flat : template.FlatRotation);
            // Measured once, with the index-0 tuning rotation, so every shell is spaced by the
            // same footprint whatever its own random rotation and size.
            Bounds flatBounds = BoundsFor(template, ModelTuning.Rotation(tuning, model.name, 0, 0) * flat, model.name);
            // gx/gz are a 3×3 grid ordered centre, sides, then corners. ring orders the six 60°
            // barrel slots as 0°, 180°, 60°, 240°, 120°, 300°, so consecutive shells land on
            // opposite sides.
            int[] gx = {0,-1,1,0,0,-1,1,-1,1}, gz = {0,0,0,-1,1,-1,-1,1,1}; int[] ring = {0,3,1,4,2,5};
            // Barrel shells after the first sit on a ring whose radius is 0.86 of the larger
            // horizontal extent, e.g. extents 0.8×0.6 give 0.688, and i=2 (ring 3, 180°) lands
            // near (-0.688, 0, 0). Crate uses the grid at 0.88 of each extent. Any other style
            // leaves every shell at the origin.
            for (int i = 0; i < count; i++) { Vector3 packedPosition = Vector3.zero; float orbit = 0f; if (style == "Barrel" && i > 0) { float angle = ring[i - 1] * 60f * Mathf.Deg2Rad; float orbitRadius = Mathf.Max(flatBounds.size.x, flatBounds.size.z) * 0.86f; packedPosition = new Vector3(Mathf.Cos(angle) * orbitRadius, 0f, Mathf.Sin(angle) * orbitRadius); orbit = ring[i - 1] * 60f; } else if (style == "Crate") packedPosition = new Vector3(gx[i] * flatBounds.size.x * 0.88f, 0f, gz[i] * flatBounds.size.z * 0.88f);
                GameObject stage = new GameObject("DSM_RestingShell_" + (i + 1)) { layer = holder.gameObject.layer }; stage.transform.SetParent(holder, false); stage.transform.localPosition = packedPosition;
                GameObject anchor = new GameObject("DSM_RestingShellAnchor") { layer = holder.gameObject.layer }; anchor.transform.SetParent(stage.transform, false);
                // Applied right to left: the flat pose first, then the per-index tuning rotation,
                // then the orbit yaw, so barrel shells turn with their ring slot.
                Quaternion rotation = Quaternion.Euler(0, orbit, 0) * ModelTuning.Rotation(tuning, model.name, i, tuning.ModelReverseChance) * flat;
                float scale = ModelTuning.Size(model.name, i, count, tuning.ModelScaleVariation);
                Bounds bounds = BoundsFor(template, rotation, model.name);
                // Offsets the anchor by the scaled rotated bounds so the shell is centred in x/z
                // and its lowest point sits at y=0. For example, centre (0.1, _, -0.05), min.y
                // -0.2 and scale 1.5 give (-0.15, 0.3, 0.075).
                anchor.transform.localRotation = rotation; anchor.transform.localScale = Vector3.one * scale; anchor.transform.localPosition = new Vector3(-bounds.center.x * scale, -bounds.min.y * scale, -bounds.center.z * scale);
                template.Build(anchor.transform); stages.Add(stage.transform);
            }
            return true;
        }

        /// <summary>
        /// Non-Carapace models are measured from the template geometry. For Carapace, the bounds
        /// start as a zero-size box at the first rotated support point and grow to enclose the
        /// rest.
        /// </summary>
        private static Bounds BoundsFor(MaterialFabricTemplate template, Quaternion rotation, string id)
        { if (id != "Carapace") return template.MeasureGeometry(rotation); Bounds supportBounds = new Bounds(rotation * Supports[0], Vector3.zero); for (int i = 1; i < Supports.Length; i++) supportBounds.Encapsulate(rotation * Supports[i]); return supportBounds; }

        /// <summary>
        /// Fixed point set used by BoundsFor for Carapace in place of mesh geometry.
        /// </summary>
        internal static readonly Vector3[] Supports = {
new Vector3(-0.392687f, 0.161090f, 0.311526f), new Vector3(-0.383703f, 0.046383f, 0.086912f), new Vector3(-0.366690f, -0.092960f, -0.086438f), new Vector3(-0.342112f, -0.001776f, -0.006046f), new Vector3(-0.330381f, 0.347257f, 0.261503f), new Vector3(-0.321588f, 0.159069f, 0.243929f), new Vector3(-0.314231f, 0.065131f, 0.059982f), new Vector3(-0.300298f, -0.048983f, -0.081981f), new Vector3(-0.298485f, 0.169940f, -0.017077f), new Vector3(-0.290536f, 0.134280f, -0.084288f), new Vector3(-0.282413f, -0.020785f, -0.242600f), new Vector3(-0.280170f, 0.025691f, -0.016145f), new Vector3(-0.270563f, 0.311529f, 0.202963f), new Vector3(-0.259078f, -0.012528f, -0.159345f), new Vector3(-0.234751f, -0.007683f, -0.259632f), new Vector3(-0.221738f, 0.002640f, -0.187313f), new Vector3(-0.196025f, 0.014684f, -0.150305f), new Vector3(-0.192247f, 0.020854f, -0.223817f), new Vector3(-0.161541f, 0.230080f, -0.049393f), new Vector3(-0.157282f, 0.373134f, 0.195798f), new Vector3(-0.152898f, 0.014818f, -0.288882f), new Vector3(-0.150491f, 0.129741f, -0.132641f), new Vector3(-0.128805f, 0.332720f, 0.149154f), new Vector3(-0.124321f, 0.036175f, -0.252282f), new Vector3(-0.005858f, 0.065131f, 0.059982f), new Vector3(0.000000f, -0.005418f, -0.435171f), new Vector3(0.000000f, 0.022709f, -0.367574f), new Vector3(0.000000f, 0.140177f, -0.186235f), new Vector3(0.000000f, 0.264217f, -0.079138f), new Vector3(-0.000000f, 0.348838f, 0.097589f), new Vector3(-0.000000f, 0.392814f, 0.132833f), new Vector3(0.125215f, 0.039281f, -0.247772f), new Vector3(0.128805f, 0.332720f, 0.149154f), new Vector3(0.150491f, 0.129741f, -0.132641f), new Vector3(0.152898f, 0.014818f, -0.288882f), new Vector3(0.157282f, 0.373134f, 0.195798f), new Vector3(0.161541f, 0.230080f, -0.049393f), new Vector3(0.192247f, 0.020854f, -0.223817f), new Vector3(0.196025f, 0.014684f, -0.150305f), new Vector3(0.234751f, -0.007683f, -0.259632f), new Vector3(0.239363f, -0.015217f, -0.169867f), new Vector3(0.253628f, -0.004091f, -0.147180f), new Vector3(0.270563f, 0.311529f, 0.202963f), new Vector3(0.280170f, 0.025691f, -0.016145f), new Vector3(0.282413f, -0.020785f, -0.242600f), new Vector3(0.290536f, 0.134280f, -0.084288f), new Vector3(0.298485f, 0.169940f, -0.017077f), new Vector3(0.300298f, -0.048983f, -0.081981f), new Vector3(0.314231f, 0.065131f, 0.059982f), new Vector3(0.321588f, 0.159069f, 0.243929f), new Vector3(0.330381f, 0.347257f, 0.261503f), new Vector3(0.342112f, -0.001776f, -0.006046f), new Vector3(0.366690f, -0.092960f, -0.086438f), new Vector3(0.383703f, 0.046383f, 0.086912f), new Vector3(0.392687f, 0.161090f, 0.311526f)
        };
        /// <summary>
        /// Point set Seat uses when the shell's first mesh cannot be read.
        /// </summary>
        private static readonly Vector3[] MeshSupports = {
new Vector3(-0.392687f, 0.161090f, 0.311526f), new Vector3(-0.383703f, 0.046383f, 0.086912f), new Vector3(-0.366690f, -0.092960f, -0.086438f), new Vector3(-0.342112f, -0.001776f, -0.006046f), new Vector3(-0.330381f, 0.347257f, 0.261503f), new Vector3(-0.321588f, 0.159069f, 0.243929f), new Vector3(-0.314231f, 0.065131f, 0.059982f), new Vector3(-0.300298f, -0.048983f, -0.081981f), new Vector3(-0.298485f, 0.169940f, -0.017077f), new Vector3(-0.290536f, 0.134280f, -0.084288f), new Vector3(-0.282413f, -0.020785f, -0.242600f), new Vector3(-0.280170f, 0.025691f, -0.016145f), new Vector3(-0.270563f, 0.311529f, 0.202963f), new Vector3(-0.259078f, -0.012528f, -0.159345f), new Vector3(-0.234751f, -0.007683f, -0.259632f), new Vector3(-0.221738f, 0.002640f, -0.187313f), new Vector3(-0.196025f, 0.014684f, -0.150305f), new Vector3(-0.192247f, 0.020854f, -0.223817f), new Vector3(-0.161541f, 0.230080f, -0.049393f), new Vector3(-0.157282f, 0.373134f, 0.195798f), new Vector3(-0.152898f, 0.014818f, -0.288882f), new Vector3(-0.150491f, 0.129741f, -0.132641f), new Vector3(-0.128805f, 0.332720f, 0.149154f), new Vector3(-0.124321f, 0.036175f, -0.252282f), new Vector3(-0.005858f, 0.065131f, 0.059982f), new Vector3(0.000000f, -0.005418f, -0.435171f), new Vector3(0.000000f, 0.022709f, -0.367574f), new Vector3(0.000000f, 0.140177f, -0.186235f), new Vector3(0.000000f, 0.264217f, -0.079138f), new Vector3(0.000000f, 0.348838f, 0.097589f), new Vector3(0.000000f, 0.392814f, 0.132833f), new Vector3(0.125215f, 0.039281f, -0.247772f), new Vector3(0.128805f, 0.332720f, 0.149154f), new Vector3(0.150491f, 0.129741f, -0.132641f), new Vector3(0.152898f, 0.014818f, -0.288882f), new Vector3(0.157282f, 0.373134f, 0.195798f), new Vector3(0.161541f, 0.230080f, -0.049393f), new Vector3(0.192247f, 0.020854f, -0.223817f), new Vector3(0.196025f, 0.014684f, -0.150305f), new Vector3(0.234751f, -0.007683f, -0.259632f), new Vector3(0.239363f, -0.015217f, -0.169867f), new Vector3(0.253628f, -0.004091f, -0.147180f), new Vector3(0.270563f, 0.311529f, 0.202963f), new Vector3(0.280170f, 0.025691f, -0.016145f), new Vector3(0.282413f, -0.020785f, -0.242600f), new Vector3(0.290536f, 0.134280f, -0.084288f), new Vector3(0.298485f, 0.169940f, -0.017077f), new Vector3(0.300298f, -0.048983f, -0.081981f), new Vector3(0.314231f, 0.065131f, 0.059982f), new Vector3(0.321588f, 0.159069f, 0.243929f), new Vector3(0.330381f, 0.347257f, 0.261503f), new Vector3(0.342112f, -0.001776f, -0.006046f), new Vector3(0.366690f, -0.092960f, -0.086438f), new Vector3(0.383703f, 0.046383f, 0.086912f), new Vector3(0.392687f, 0.161090f, 0.311526f)
        };
        /// <summary>
        /// Rotation that turns the given direction onto world up.
        /// </summary>
        internal static readonly Quaternion Flat = Quaternion.FromToRotation(new Vector3(0.0016679504f, 0.8391692f, -0.5438678f), Vector3.up);

        /// <summary>
        /// Only acts for "Carapace" with a surface whose mesh is readable; otherwise the stages
        /// keep their Build positions. All heights are compared in the frame of space, so the moves
        /// follow space's up axis.
        /// </summary>
        internal static void Seat(IEnumerable<Transform> stages, Transform space, GameObject surface, string model)
        {
            if (!surface || model != "Carapace") return; MeshFilter surfaceFilter = surface.GetComponent<MeshFilter>(); if (!surfaceFilter || !surfaceFilter.sharedMesh || !surfaceFilter.sharedMesh.isReadable) return;
            Vector3[] surfaceVertices = surfaceFilter.sharedMesh.vertices; int[] triangles = surfaceFilter.sharedMesh.triangles;
            foreach (Transform stage in stages)
            {
                // Only the first MeshFilter found under the stage supplies support points; stages
                // with none are left in place.
                MeshFilter[] visuals = stage.GetComponentsInChildren<MeshFilter>(true); if (visuals.Length == 0) continue;
                // Stays at negative infinity if no support point falls over the surface, which
                // leaves the stage unmoved.
                float offset = float.NegativeInfinity; Vector3[] supports = visuals[0].sharedMesh.isReadable ? visuals[0].sharedMesh.vertices : MeshSupports;
                foreach (Vector3 supportVertex in supports)
                {
                    Vector3 support = space.InverseTransformPoint(visuals[0].transform.TransformPoint(supportVertex));
                    // Moved into the surface mesh's local space so TrySurface can sample it by
                    // x/z.
                    Vector3 local = surface.transform.InverseTransformPoint(space.TransformPoint(support));
                    if (!TrySurface(surfaceVertices, triangles, local.x, local.z, out float height)) continue;
                    Vector3 surfacePoint = space.InverseTransformPoint(surface.transform.TransformPoint(new Vector3(local.x, height, local.z)));
                    // Keeping the largest gap lifts the stage just enough that no support point is
                    // below the surface. A negative result lowers the stage until the
                    // highest-needing point touches.
                    offset = Mathf.Max(offset, surfacePoint.y - support.y);
                }
                // The shift is added in space coordinates and then converted back to the parent's
                // local space, so it works when holder and space differ.
                if (!float.IsInfinity(offset) && !float.IsNaN(offset)) stage.localPosition = stage.parent.InverseTransformPoint(space.TransformPoint(space.InverseTransformPoint(stage.position) + Vector3.up * offset));
            }
        }

        /// <summary>
        /// Finds the highest surface height at (x, z) by testing each triangle projected onto the
        /// XZ plane. It returns false, with height at negative infinity, when no triangle covers
        /// the point.
        /// </summary>
        internal static bool TrySurface(Vector3[] vertices, int[] triangles, float x, float z, out float height)
        {
            height = float.NegativeInfinity;
            for (int index = 0; index < triangles.Length; index += 3)
            {
                // A cheap rejection against the triangle's XZ box, widened by pad so points on
                // shared edges are not lost.
                Vector3 a = vertices[triangles[index]], b = vertices[triangles[index + 1]], c = vertices[triangles[index + 2]]; const float pad = 1e-5f; if (x < Mathf.Min(a.x, Mathf.Min(b.x, c.x)) - pad || x > Mathf.Max(a.x, Mathf.Max(b.x, c.x)) + pad || z < Mathf.Min(a.z, Mathf.Min(b.z, c.z)) - pad || z > Mathf.Max(a.z, Mathf.Max(b.z, c.z)) + pad) continue;
                // A near-zero divisor means the triangle is edge-on in XZ and cannot be sampled.
                // Otherwise it uses barycentric weights. For a=(0,0,0), b=(1,1,0), c=(0,2,1) at
                // (0.25, 0.25), the divisor is 1 and the weights are 0.5/0.25/0.25, giving a
                // height of 0.75.
                float divisor = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z); if (Mathf.Abs(divisor) < 1e-7f) continue; float wa = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / divisor; float wb = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / divisor; float wc = 1f - wa - wb; if (wa >= -pad && wb >= -pad && wc >= -pad) height = Mathf.Max(height, wa * a.y + wb * b.y + wc * c.y);
            }
            return !float.IsInfinity(height);
        }
    }
}
