/*
 * Generates a shared procedural straw texture and builds the straw surface mesh for each cap.
 * MaterialStrawPattern paints 560 randomised stems into 256×256 albedo and height arrays using a
 * fixed seed, then derives a normal map from the heights. Build seeds the options' variation from
 * the parent piece's network identity and style. It uploads the shared pattern as two new textures
 * owned by the cap, removes emission, metallic and similar shader features from the material, and
 * rebuilds the mesh. FillMesh emits a ringed disc for the "Barrel" style and a square grid
 * otherwise, both spanning -1 to 1 in x and z.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

#nullable enable
namespace DynamicStorageMaterials;

internal sealed class MaterialStrawPattern
{
    internal const int Size = 256;
    internal readonly Color[] Albedo = new Color[Size * Size];
    internal readonly Color[] Normal = new Color[Size * Size];
    internal readonly float[] Height = new float[Size * Size];

    internal MaterialStrawPattern()
    {
        for (var i = 0; i < Albedo.Length; ++i)
            Albedo[i] = new Color(.270f, .190f, .100f, 1f);
        // The fixed seed makes every creation paint the identical pattern.
        var random = new System.Random(0x11ECB);
        for (var stem = 0; stem < 560; ++stem)
        {
            var x = (float)random.NextDouble() * Size;
            var y = (float)random.NextDouble() * Size;
            var angle = (float)random.NextDouble() * Mathf.PI * 2f;
            var cos = Mathf.Cos(angle);
            var sin = Mathf.Sin(angle);
            // Stems are 18 to 72 pixels long, 0.65 to 1.9 pixels wide, with brightness from 0.6 to
            // 1.
            var length = 18f + (float)random.NextDouble() * 54f;
            var width = .65f + (float)random.NextDouble() * 1.25f;
            var shade = .6f + (float)random.NextDouble() * .4f;
            for (var u = -2; u <= length + 2f; ++u)
            {
                for (var side = -3; side <= 3; ++side)
                {
                    // Stem ends taper over three pixels: u = -2 gives 0 and u = 1 gives 1.
                    var along = Mathf.Clamp01(Mathf.Min((u + 2) / 3f, (length + 2f - u) / 3f));
                    // Strength falls off linearly from the centre line; offsets of width or more
                    // are skipped.
                    var across = Mathf.Clamp01(1f - Mathf.Abs(side) / width) * along;
                    if (across <= 0f) continue;
                    var px = (int)System.Math.Round(x + cos * u - sin * side);
                    // Both coordinates wrap, so a stem crossing an edge continues on the opposite
                    // side and the texture tiles seamlessly.
                    var pixel = Wrap((int)System.Math.Round(y + sin * u + cos * side)) * Size + Wrap(px);
                    var value = shade * (.62f + .38f * across);
                    var color = new Color(value, value * .84f, value * .53f, 1f);
                    // Blending toward a darkened copy of the existing pixel shades areas where
                    // stems overlap. Alpha is reset because the lerp also affects it.
                    Albedo[pixel] = Color.Lerp(Albedo[pixel] * .65f, color, across); Albedo[pixel].a = 1f;
                    // Height is overwritten, not maximised, so later stems lie on top of earlier
                    // ones.
                    Height[pixel] = .15f + .7f * across;
                }
            }
        }
        for (var y = 0; y < Size; ++y)
        {
            for (var x = 0; x < Size; ++x)
            {
                // Central differences with wrapping keep the normals seamless across the texture
                // edges, and the 1.8 factor steepens the slopes.
                var dx = (Height[y * Size + Wrap(x + 1)] - Height[y * Size + Wrap(x - 1)]) * 1.8f;
                var dy = (Height[Wrap(y + 1) * Size + x] -
                          Height[Wrap(y - 1) * Size + x]) * 1.8f;
                var normal = new Vector3(-dx, -dy, 1f).normalized;
                // Maps normal components from the -1..1 range into 0..1 for colour storage.
                Normal[y * Size + x] = new Color(normal.x * .5f + .5f, normal.y * .5f + .5f,
                    normal.z * .5f + .5f, 1f);
            }
        }
    }

    /// <summary>
    /// Adding Size before the second modulo makes negative inputs wrap too; Wrap(-1) returns 255.
    /// </summary>
    private static int Wrap(int value) => (value % Size + Size) % Size;
}

internal static class MaterialStrawPacking
{
    /// <summary>
    /// Created lazily on the first Build and reused for every cap afterwards.
    /// </summary>
    private static MaterialStrawPattern? pattern;

    /// <summary>
    /// Hashes with 32-bit FNV-1a. It walks up from the given transform to the first object with a
    /// valid ZDO whose uid is set and mixes in the user id halves and the id. It then mixes in the
    /// style's characters. If no such ZDO is found, the seed depends only on the style.
    /// </summary>
    internal static int Seed(Transform piece, string style)
    {
        var hash = 2166136261u;
        for (var current = piece; current; current = current.parent)
        {
            var view = current.GetComponent<ZNetView>();
            var zdo = view && view.IsValid() ? view.GetZDO() : null;
            if (zdo is null || zdo.m_uid.IsNone()) continue;
            var user = (ulong)zdo.m_uid.UserID;
            hash = (hash ^ (uint)user) * 16777619u;
            hash = (hash ^ (uint)(user >> 32)) * 16777619u;
            hash = (hash ^ zdo.m_uid.ID) * 16777619u;
            break;
        }
        foreach (var character in style ?? "") hash = (hash ^ character) * 16777619u;
        return (int)hash;
    }

    internal static void Build(GameObject cap, string style, Mesh mesh, Material material,
        MaterialStrawOptions options)
    {
        // The seed starts at the cap's parent, not the cap itself.
        options.SetVariation(Seed(cap.transform.parent, style));
        pattern ??= new MaterialStrawPattern();
        // Each Build adds a new resource component and new textures. These are destroyed together
        // with the cap.
        var resources = cap.AddComponent<MaterialStrawResources>();
        var colour = Texture(pattern.Albedo, false, "DSM_StrawColour");
        var normal = Texture(pattern.Normal, true, "DSM_StrawNormal");
        resources.Owned.Add(colour);
        resources.Owned.Add(normal);
        material.mainTexture = colour;
        // "_TriplanarMap" is skipped in this texture clear and is instead set to 0 as a float
        // below.
        foreach (var name in new[] { "_MetallicTex", "_MetallicGlossMap", "_EmissionMap", "_NoiseTex", "_TriplanarMap" })
            if (material.HasProperty(name) && name != "_TriplanarMap") material.SetTexture(name, null);
        foreach (var keyword in new[] { "_EMISSION", "_METALLICGLOSSMAP", "_TRIPLANAR_ON", "_TRIPLANAR" })
            material.DisableKeyword(keyword);
        foreach (var name in new[]
                 {
                     "_Metallic", "_Glossiness", "_MetallicAlphaGloss", "_ValueNoise", "_ValueNoiseVertex",
                     "_AddRain", "_AddSnow", "_TriplanarMap", "_TwoSidedNormals"
                 })
            if (material.HasProperty(name)) material.SetFloat(name, 0f);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
        if (material.HasProperty("_Color")) material.SetColor("_Color", options.Tint());
        if (material.HasProperty("_BumpMap"))
        {
            material.SetTexture("_BumpMap", normal);
            material.EnableKeyword("_NORMALMAP");
        }
        if (material.HasProperty("_BumpScale"))
            material.SetFloat("_BumpScale", Mathf.Clamp(options.Bump, 0f, 3f));
        // The cap's local scale drives the UV density, so larger caps repeat the texture more
        // often.
        FillMesh(mesh, style, options, cap.transform.localScale);
    }

    /// <summary>
    /// The normal map is created linear so its encoded vectors are not colour-converted.
    /// Apply(true, true) builds the mipmaps and then releases the CPU-side pixel copy.
    /// </summary>
    private static Texture2D Texture(Color[] pixels, bool linear, string name)
    {
        var texture = new Texture2D(MaterialStrawPattern.Size, MaterialStrawPattern.Size,
            TextureFormat.RGBA32, true, linear);
        texture.name = name;
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 2;
        texture.SetPixels(pixels);
        texture.Apply(true, true);
        return texture;
    }

    internal static void FillMesh(Mesh mesh, string style, MaterialStrawOptions options, Vector3 physicalScale)
    {
        var circle = style == "Barrel";
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var triangles = new List<int>();

        // Each vertex adds its position and UV together, keeping both lists index-aligned.
        void Add(float x, float z)
        {
            vertices.Add(new Vector3(x, options.Height(x, z, circle), z));
            uv.Add(options.TextureUV(x, z, physicalScale));
        }

        if (circle)
        {
            // Vertex 0 is the centre. Ring r, step s sits at index 1 + (r − 1) × 64 + s, for 1025
            // vertices in all.
            Add(0f, 0f);
            for (var ring = 1; ring <= 16; ++ring)
            {
                for (var step = 0; step < 64; ++step)
                {
                    var angle = step * Mathf.PI * 2f / 64f;
                    Add(Mathf.Cos(angle) * ring / 16f, Mathf.Sin(angle) * ring / 16f);
                }
            }
            for (var step = 0; step < 64; ++step)
                triangles.AddRange(new[] { 0, 1 + (step + 1) % 64, 1 + step });
            for (var ring = 1; ring < 16; ++ring)
            {
                for (var step = 0; step < 64; ++step)
                {
                    // For example, ring 1 at step 63 gives inner 64, innerNext 1, outer 128 and
                    // outerNext 65, closing the loop.
                    var inner = 1 + (ring - 1) * 64 + step;
                    var innerNext = 1 + (ring - 1) * 64 + (step + 1) % 64;
                    var outer = inner + 64;
                    var outerNext = innerNext + 64;
                    triangles.AddRange(new[] { inner, innerNext, outer, innerNext, outerNext, outer });
                }
            }
        }
        else
        {
            // The square grid has 25 × 25 = 625 vertices, stored row by row at index row × 25 +
            // column.
            for (var row = 0; row <= 24; ++row)
                for (var column = 0; column <= 24; ++column)
                    Add(-1f + 2f * column / 24f, -1f + 2f * row / 24f);
            for (var row = 0; row < 24; ++row)
            {
                for (var column = 0; column < 24; ++column)
                {
                    var corner = row * 25 + column;
                    var right = corner + 1;
                    var above = corner + 24 + 1;
                    var aboveRight = above + 1;
                    triangles.AddRange(new[] { corner, above, right, right, above, aboveRight });
                }
            }
        }
        mesh.Clear();
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(triangles, 0);
        // Every vertex gets a white vertex colour.
        mesh.colors = vertices.Select(_ => Color.white).ToArray();
        // Normals are recomputed after the heights are applied, and tangents are needed for the
        // bump map.
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
    }
}
