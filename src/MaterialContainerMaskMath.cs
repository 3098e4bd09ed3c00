namespace DynamicStorageMaterials;

using System.Collections.Generic;
using System.Linq;
using UnityEngine;


/// <summary>
/// Keeps a material's mask within a container's interior, taken as an
/// ellipse or a rectangle spanning 46% of the body's size on each side of
/// its centre.
/// </summary>
static class MaterialContainerMaskMath
{
    static float Cross(Vector3 a, Vector3 b)
        => a.x * b.z - a.z * b.x;

    /// <summary>
    /// Each model's distance from the body's centre, in interior units, as a
    /// fraction of the reach of the convex hull of all model centres along
    /// the same direction. 0 for a model at the centre or when the hull does
    /// not span an area.
    /// </summary>
    internal static float[] Ranks(Bounds[] models, Bounds body)
    {
        // Offsets are divided per axis by the interior half-size, so an ellipse interior becomes
        // the unit circle; the 0.001 floor stops division by zero on a flat body.
        float hx = Mathf.Max(0.001f, body.size.x * 0.46f), hz = Mathf.Max(0.001f, body.size.z * 0.46f);
        var o = models.Select(m => new Vector3((m.center.x - body.center.x) / hx, 0f, (m.center.z - body.center.z) / hz)).ToArray();
        // Sorting then removing duplicates gives the chain a clean ordered point set; repeated
        // centres would make zero-length edges.
        var pts = o.OrderBy(p => p.x).ThenBy(p => p.z).Distinct().ToArray();
        // Monotone chain, carried around the whole ring.
        var hull = new List<Vector3>();
        foreach (var p in pts)
        {
            // A cross of zero or less drops the point, so collinear points never stay on the hull.
            while (hull.Count >= 2 && Cross(hull[hull.Count - 1] - hull[hull.Count - 2], p - hull[hull.Count - 1]) <= 0f)
                hull.RemoveAt(hull.Count - 1);
            hull.Add(p);
        }
        var lower = hull.Count;
        for (var i = pts.Length - 2; i >= 0; i--)
        {
            var p = pts[i];
            while (hull.Count > lower && Cross(hull[hull.Count - 1] - hull[hull.Count - 2], p - hull[hull.Count - 1]) <= 0f)
                hull.RemoveAt(hull.Count - 1);
            hull.Add(p);
        }
        // The last point repeats the first, closing the ring, and is dropped.
        if (hull.Count > 1)
            hull.RemoveAt(hull.Count - 1);
        var rank = new float[o.Length];
        // With fewer than two distinct hull points every rank stays 0.
        if (hull.Count < 2)
            return rank;
        for (var k = 0; k < o.Length; k++)
        {
            var length = Mathf.Sqrt(o[k].sqrMagnitude);
            // A model at the body centre has no direction and keeps rank 0.
            if (length < 1e-6f)
                continue;
            var direction = o[k] * (1f / length);
            var reach = 0f;
            for (var e = 0; e < hull.Count; e++)
            {
                // Where the ray along the direction crosses this edge.
                var start = hull[e];
                var edge = hull[(e + 1) % hull.Count] - start;
                var sweep = Cross(direction, edge);
                // An edge parallel to the ray only counts if it lies on the ray's line, taking its
                // start's projection as reach.
                if (Mathf.Abs(sweep) < 1e-6f)
                {
                    if (Mathf.Abs(Cross(start, direction)) < 1e-6f)
                        reach = Mathf.Max(reach, start.x * direction.x + start.z * direction.z);
                    continue;
                }
                var along = Cross(start, direction) / sweep;
                var across = Cross(start, edge) / sweep;
                // along must fall within the edge, with a small tolerance at its ends, and across
                // must point forward along the ray.
                if (along < -1e-5f || along > 1f + 1e-5f || across < 0f)
                    continue;
                reach = Mathf.Max(reach, across);
            }
            // A model on the hull gets rank 1; one halfway out along its direction gets 0.5.
            rank[k] = reach > 1e-6f ? Mathf.Clamp01(length / reach) : 0f;
        }
        return rank;
    }
    /// <summary>
    /// The placement of a mask at a given rank. The mask is scaled uniformly
    /// to fit the interior, and its centre is moved along its own direction
    /// to the rank's fraction of the distance at which it touches the rim.
    /// Both are blended with the identity by the strength.
    /// </summary>
    internal static void Shape(Bounds model, Bounds body, float rank, float strength, bool circle, out float scale, out Vector3 shift)
    {
        strength = Mathf.Clamp01(strength);
        scale = 1f;
        shift = Vector3.zero;
        if (strength == 0f)
            return;
        var rx = Mathf.Max(0.001f, body.size.x * 0.46f);
        var rz = Mathf.Max(0.001f, body.size.z * 0.46f);
        var u = model.extents.x / rx;
        var v = model.extents.z / rz;
        // The circle case shrinks until the scaled extents' corner reaches the unit circle; e.g.
        // u=v=1 gives 1/√2. The rectangle case fits each axis separately. Neither ever enlarges.
        var shrink = circle ? 1f / Mathf.Max(1f, Mathf.Sqrt(u * u + v * v)) : Mathf.Min(new[] { 1f, 1f / Mathf.Max(1e-6f, u), 1f / Mathf.Max(1e-6f, v) });
        u *= shrink;
        v *= shrink;
        scale = Mathf.Lerp(1f, shrink, strength);
        var o = new Vector3((model.center.x - body.center.x) / rx, 0f, (model.center.z - body.center.z) / rz);
        var d = Mathf.Sqrt(o.x * o.x + o.z * o.z);
        // The square case steps along a direction normalised by its largest axis, so the largest
        // component is 1.
        var chord = Mathf.Max(Mathf.Abs(o.x), Mathf.Abs(o.z));
        float dx = 0f, dz = 0f;
        rank = Mathf.Clamp01(rank);
        if (d > 1e-6f && rank > 0f)
        {
            if (circle)
            {
                var a = o.x / d;
                var b = o.z / d;
                // Closed form: the largest distance along the direction at
                // which the scaled footprint still fits the unit disc.
                var bb = 2f * (Mathf.Abs(a) * u + Mathf.Abs(b) * v);
                var cc = u * u + v * v - 1f;
                // Solves t² + bb·t + cc = 0 for its larger root; if the footprint is already too
                // big the root is clamped to 0.
                var t = Mathf.Max(0f, (-bb + Mathf.Sqrt(Mathf.Max(0f, bb * bb - 4f * cc))) * 0.5f);
                dx = a * t * rank;
                dz = b * t * rank;
            }
            else
            {
                var a = o.x / chord;
                var b = o.z / chord;
                // The room left on each axis divided by the step on that axis; a zero component
                // puts no limit on its axis.
                var slack = Mathf.Min(Mathf.Abs(a) < 1e-6f ? float.MaxValue : Mathf.Max(0f, 1f - u) / Mathf.Abs(a), Mathf.Abs(b) < 1e-6f ? float.MaxValue : Mathf.Max(0f, 1f - v) / Mathf.Abs(b));
                dx = a * slack * rank;
                dz = b * slack * rank;
            }
        }
        // The shift moves from the current offset to the target and is converted back to world
        // units.
        shift = new Vector3((dx - o.x) * rx * strength, 0f, (dz - o.z) * rz * strength);
    }
    /// <summary>
    /// The placement of a full fill mask for one container. The mask is
    /// scaled uniformly until it fits the interior; a mask that already fits
    /// is moved toward the centre only as far as needed to stay inside, and
    /// the resulting offset is then pulled 15% further in. Both are blended
    /// with the identity by the strength.
    /// </summary>
    internal static void Fit(Bounds model, Bounds body, float strength, bool circle, out float scale, out Vector3 shift)
    {
        strength = Mathf.Clamp01(strength);
        scale = 1f;
        shift = Vector3.zero;
        if (strength == 0f)
            return;
        var srx = Mathf.Max(0.001f, body.size.x * 0.46f);
        var srz = Mathf.Max(0.001f, body.size.z * 0.46f);
        var x = model.extents.x;
        var z = model.extents.z;
        // Unlike Shape, these extents stay in world units and are divided by the half-sizes in
        // each formula.
        var fit = circle ? 1f / Mathf.Max(1f, Mathf.Sqrt(x * x / (srx * srx) + z * z / (srz * srz))) : Mathf.Min(new[] { 1f, srx / Mathf.Max(0.001f, x), srz / Mathf.Max(0.001f, z) });
        scale = Mathf.Lerp(1f, fit, strength);
        x *= fit;
        z *= fit;
        var cx = model.center.x - body.center.x;
        var cz = model.center.z - body.center.z;
        float dx, dz;
        if (circle)
        {
            float px = Mathf.Abs(cx), pz = Mathf.Abs(cz);
            var na = px * px / (srx * srx) + pz * pz / (srz * srz);
            var b = 2f * (px * x / (srx * srx) + pz * z / (srz * srz));
            var cc = x * x / (srx * srx) + z * z / (srz * srz) - 1f;
            var r = b + Mathf.Sqrt(Mathf.Max(0f, b * b - 4f * na * cc));
            // A mask that had to shrink goes to the centre; one at the centre stays put; otherwise
            // s is the largest fraction of its offset that keeps it inside the ellipse.
            var s = fit < 1f ? 0f : na < 1e-7f ? 1f : r <= 0f ? 0f : Mathf.Clamp01(-2f * cc / r);
            dx = cx * s;
            dz = cz * s;
        }
        else
        {
            // The rectangle case clamps each axis so the extent stays within the half-size; an
            // oversized mask is pinned to the centre.
            dx = Mathf.Clamp(cx, -Mathf.Max(0f, srx - x), Mathf.Max(0f, srx - x));
            dz = Mathf.Clamp(cz, -Mathf.Max(0f, srz - z), Mathf.Max(0f, srz - z));
        }
        // The 15% pull toward the centre is applied even when the mask already fit, e.g. an offset
        // of 0.2 becomes 0.17.
        dx *= 0.85f;
        dz *= 0.85f;
        shift = new Vector3((dx - cx) * strength, 0f, (dz - cz) * strength);
    }
}
