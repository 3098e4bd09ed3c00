/*
 * Builds chain bundle stages by reshaping the native Chain mesh. Pose splits the mesh into its
 * links with Links, then moves each link rigidly along a style-specific curve from Path. Build
 * makes one shared mesh from this and places count copies at Slot positions. If no usable mesh
 * results, it falls back to MaterialNeatPyramid rows. The shared mesh is owned by a
 * MaterialChainMeshLifetime on the holder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace DynamicStorageMaterials
{
    internal static class MaterialChainBundles
    {
        /// <summary>
        /// PileCount matches Slot's pile layout: three tiers of nine slots.
        /// </summary>
        internal const string Layout = "Chain bundles"; internal const int PileCount = 27;

        internal static bool Build(GameObject model, Transform holder, AppearanceSnapshot tuning,
            string style, out List<Transform> stages, out string diagnostic)
        {
            stages = new List<Transform>(); diagnostic = "";
            // Uses the first renderer whose MeshFilter has a mesh; inactive children are included.
            MeshRenderer source = model.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r =>
                r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh);
            Mesh central = null;
            if (model.name == "Chain" && source)
            {
                Mesh native = source.GetComponent<MeshFilter>().sharedMesh;
                if (native.isReadable)
                {
                    // A failure while reshaping is recorded in diagnostic and handled like an
                    // unreadable mesh.
                    try
                    {
                        // Maps the renderer's mesh into the model's local space, so link positions
                        // are measured in model coordinates.
                        Matrix4x4 relative = model.transform.worldToLocalMatrix * source.transform.localToWorldMatrix;
                        central = Pose(native, relative, style);
                    }
                    catch (Exception exception) { diagnostic = "Chain link capture unavailable: " + exception.Message; }
                }
            }
            // Reached for non-Chain models, missing or unreadable meshes, exceptions, or when Pose
            // rejects the mesh by returning null.
            if (!central)
            {
                bool built = MaterialNeatPyramid.Build(model, holder, tuning, out stages,
                    out string fallback, true, false);
                diagnostic = "Chain bundles require the native Chain link mesh; using parallel model rows. " + fallback;
                return built;
            }
            // Every bundle shares this one generated mesh, so it is destroyed once, together with
            // the holder.
            holder.gameObject.AddComponent<MaterialChainMeshLifetime>().Mesh = central;

            // Crate makes 15 bundles (5 × 3 rows), Barrel 7 (centre plus six), and any other style
            // 27.
            int count = style == "Crate" ? 5 * 3 : style == "Barrel" ? 1 + 2 * 3 : PileCount;
            for (int i = 0; i < count; i++)
            {
                GameObject bundle = Node("DSM_ChainBundle_" + (i + 1).ToString("00"), holder);
                bundle.transform.localPosition = Slot(style, i, central.bounds.size);
                GameObject links = Node("DSM_ChainLinks", bundle.transform);
                // Pile yaw ranges from -69° to 69°, e.g. i=1 gives 2° and i=2 gives 142%139-69 =
                // -66°. Barrel gives the centre 15° and the others 0°, 60°, … 300°.
                float yaw = style == "Pile" ? i * 71 % 139 - 69 : style == "Barrel" ? (i == 0 ? 15 : (i - 1) * 60) : 0f;
                Quaternion rotation = Quaternion.Euler(0f, yaw, 0f) * ModelTuning.Rotation(tuning, "Chain", i, tuning.ModelReverseChance);
                float scale = ModelTuning.Size("Chain", i, count, tuning.ModelScaleVariation);
                links.transform.localRotation = rotation; links.transform.localScale = Vector3.one * scale;
                float localFloor = float.PositiveInfinity;
                // Scale is applied before rotation, matching the transform, so the lowest vertex
                // is found exactly and lifted to y=0.
                foreach (Vector3 vertex in central.vertices) localFloor = Mathf.Min(localFloor, (rotation * (vertex * scale)).y);
                links.transform.localPosition = Vector3.up * -localFloor;
                links.AddComponent<MeshFilter>().sharedMesh = central;
                MeshRenderer renderer = links.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = source.sharedMaterials.ToArray();
                renderer.shadowCastingMode = ShadowCastingMode.On; renderer.receiveShadows = true;
                stages.Add(bundle.transform);
            }
            return true;
        }

        /// <summary>
        /// Crate has five columns at 0, ±1, ±2 times 1.06 of the width, with rows every 0.65 of the
        /// height; i=7 gives column +1 and row 1. Barrel has a centre plus six at radius 0.21 with
        /// small height steps. Pile has tiers of nine: a centre, four slots at radius 0.2, then
        /// four offset by 0.48 rad at radius 0.14 raised by 0.7 of the height. Each tier turns 0.36
        /// rad and shrinks its radius by 10%.
        /// </summary>
        internal static Vector3 Slot(string style, int i, Vector3 size)
        {
            if (style == "Crate") return new Vector3((new[] { 0, -1, 1, -2, 2 })[i % 5] * size.x * 1.06f, (i / 5) * size.y * 0.65f, 0f);
            if (style == "Barrel")
            {
                if (i == 0) return Vector3.zero; float angle = (i - 1) * Mathf.PI / 3f;
                return new Vector3(Mathf.Cos(angle) * .21f, (i % 3) * .015f, Mathf.Sin(angle) * .21f);
            }
            int tier = i / 9, ring = i % 9; float height = tier * size.y * .7f;
            if (ring == 0) return Vector3.up * height;
            float bundleAngle = (ring - 1) * Mathf.PI * .5f + (ring >= 5 ? .48f : 0f) + tier * .36f;
            float radius = (ring >= 5 ? .14f : .2f) * (1f - tier * .1f);
            return new Vector3(Mathf.Cos(bundleAngle) * radius, height + (ring >= 5 ? size.y * .7f : 0f), Mathf.Sin(bundleAngle) * radius);
        }

        /// <summary>
        /// Returns null unless the mesh splits into exactly ten links spread over more than 0.01 in
        /// height. Each link's position along the chain comes from its centre height, and the link
        /// is moved to the matching point on the path, turned so its up axis follows the path
        /// tangent.
        /// </summary>
        internal static Mesh Pose(Mesh native, Matrix4x4 relative, string style)
        {
            Vector3[] vertices = native.vertices.Select(v => relative.MultiplyPoint3x4(v)).ToArray();
            List<int[]> raw = Links(vertices, native.triangles); if (raw.Count != 10) return null;
            Vector3[] centres = raw.Select(indices => Centre(vertices, indices)).ToArray();
            float length = centres[9].y - centres[0].y; if (length <= .01f) return null;
            // Normals use the inverse-transpose so they stay perpendicular under non-uniform
            // scale. Tangents use the plain matrix and keep their w sign.
            Matrix4x4 normalMatrix = relative.inverse.transpose;
            Vector3[] normals = native.normals.ToArray(); Vector4[] tangents = native.tangents.ToArray();
            for (int l = 0; l < raw.Count; l++)
            {
                float fraction = (centres[l].y - centres[0].y) / length;
                Path(style, fraction, length, out Vector3 target, out Vector3 tangent);
                Quaternion rotation = Quaternion.FromToRotation(Vector3.up, tangent);
                foreach (int i in raw[l])
                {
                    vertices[i] = target + rotation * (vertices[i] - centres[l]);
                    // Normals and tangents are rewritten only when their arrays match the vertex
                    // count; otherwise they are recalculated after the copy.
                    if (normals.Length == vertices.Length) normals[i] = (rotation * normalMatrix.MultiplyVector(normals[i])).normalized;
                    if (tangents.Length == vertices.Length)
                    {
                        Vector4 tangent4 = tangents[i]; Vector3 edge = rotation * relative.MultiplyVector(new Vector3(tangent4.x, tangent4.y, tangent4.z));
                        edge = edge.normalized; tangents[i] = new Vector4(edge.x, edge.y, edge.z, tangent4.w);
                    }
                }
            }
            // Works on a copy, so the native mesh is left as it was.
            Mesh mesh = UnityEngine.Object.Instantiate(native); mesh.name = "DSM_ChainBundles_" + style; mesh.vertices = vertices;
            if (normals.Length == vertices.Length) mesh.normals = normals; else mesh.RecalculateNormals();
            if (tangents.Length == vertices.Length) mesh.tangents = tangents; else mesh.RecalculateTangents();
            mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Crate is a straight line along z centred on the origin. Barrel is a U shape: 22%
        /// straight, a half circle of radius 0.56·length/π, then 22% straight, with y flipped at
        /// the end. For length 1 at the midpoint, the arc angle is π/2 and the position is (0,
        /// 0.178, 0). Other styles follow an arc of span radians whose radius keeps the arc length
        /// equal to the chain length.
        /// </summary>
        internal static void Path(string style, float fraction, float length, out Vector3 position, out Vector3 tangent)
        {
            if (style == "Crate") { position = new Vector3(0, 0, (fraction - .5f) * length); tangent = Vector3.forward; return; }
            if (style == "Barrel")
            {
                const float curveLength = .22f; float radius = length * (1f - 2f * curveLength) / Mathf.PI; float distance = fraction * length;
                if (distance < length * curveLength) { position = new Vector3(-radius, length * curveLength - distance, 0f); tangent = -Vector3.up; }
                else if (distance <= length * (1f - curveLength)) { float arc = (distance - length * curveLength) / radius; position = new Vector3(-radius * Mathf.Cos(arc), -radius * Mathf.Sin(arc), 0f); tangent = new Vector3(Mathf.Sin(arc), -Mathf.Cos(arc), 0f); }
                else { position = new Vector3(radius, distance - length * (1f - curveLength), 0f); tangent = Vector3.up; }
                position.y = -position.y; tangent.y = -tangent.y; return;
            }
            const float span = 4.021239f; float angle = (fraction - .5f) * span; float curve = length / span;
            position = new Vector3(Mathf.Cos(angle) * curve, 0f, Mathf.Sin(angle) * curve);
            tangent = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        }

        /// <summary>
        /// Union-find over vertices. Vertices whose positions match after rounding to 1e-5 are
        /// merged, so split seams join, and each triangle joins its corners. Groups are returned
        /// ordered by centre height.
        /// </summary>
        internal static List<int[]> Links(Vector3[] vertices, int[] triangles)
        {
            int[] parents = Enumerable.Range(0, vertices.Length).ToArray();
            var dictionary = new Dictionary<string, int>();
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 v = vertices[i];
                string key = Mathf.RoundToInt(v.x * 100000f) + ":" + Mathf.RoundToInt(v.y * 100000f) + ":" + Mathf.RoundToInt(v.z * 100000f);
                int existing;
                if (dictionary.TryGetValue(key, out existing)) Join(parents, i, existing); else dictionary.Add(key, i);
            }
            for (int i = 0; i < triangles.Length; i += 3)
            {
                Join(parents, triangles[i], triangles[i + 1]);
                Join(parents, triangles[i], triangles[i + 2]);
            }
            return Enumerable.Range(0, vertices.Length).GroupBy(i => Root(parents, i)).Select(g => g.ToArray())
                .OrderBy(indices => Centre(vertices, indices).y).ToList();
        }
        private static Vector3 Centre(Vector3[] vertices, int[] indices)
        {
            Bounds bounds = new Bounds(vertices[indices[0]], Vector3.zero);
            foreach (int i in indices) bounds.Encapsulate(vertices[i]); return bounds.center;
        }
        /// <summary>
        /// Path halving shortens chains while it looks up the root.
        /// </summary>
        private static int Root(int[] p, int i) { while (p[i] != i) { p[i] = p[p[i]]; i = p[i]; } return i; }
        private static void Join(int[] p, int a, int b) { p[Root(p, a)] = Root(p, b); }
        private static GameObject Node(string name, Transform parent)
        {
            GameObject node = new GameObject(name) { layer = parent.gameObject.layer }; node.transform.SetParent(parent, false); return node;
        }
    }
    /// <summary>
    /// Destroys the assigned mesh when its GameObject is destroyed; a null mesh is skipped.
    /// </summary>
    internal sealed class MaterialChainMeshLifetime : MonoBehaviour
    {
        internal Mesh Mesh;
        private void OnDestroy() { if (Mesh) UnityEngine.Object.Destroy(Mesh); }
    }
}
