/*
 * Replaces the collision of the Material Storage placement ghost with one box. The box's floor
 * comes from the reference barrel body, or from the model's own bounds when there is no appearance
 * component. When asked, its extent covers every visible mesh; otherwise it uses the open-barrel
 * model. Every other collider on the ghost is disabled, and a reused child box is sized to these
 * bounds.
 */
using UnityEngine;
namespace DynamicStorageMaterials {
internal static class MaterialPlacementPreview {
    internal static void Prepare(GameObject ghost, bool visibleBounds = false) {
        if (ghost == null || ghost.name != "DSM_MaterialBarrel") return;
        Transform model = ghost.transform.Find("DSM_OpenBarrel"); if (!model) return;
        Bounds localBounds;
        MeshFilter[] filters = ghost.GetComponentsInChildren<MeshFilter>(true);
        // All bounds are expressed in the ghost's local space, so the box can be placed directly
        // under the ghost.
        if (!MaterialBarrelAppearance.TryBoundsIn(model, ghost.transform, out localBounds)) return;
        MaterialBarrelAppearance visual = ghost.GetComponent<MaterialBarrelAppearance>();
        float ground = visual == null ? localBounds.min.y : visual.ReferenceBodyBounds("Barrel").min.y;
        if (visibleBounds) {
            // The first visible mesh corner replaces the model bounds rather than adding to them;
            // ground is already fixed.
            bool seeded=false;
            foreach (MeshFilter filter in filters) {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null || !renderer.enabled || !filter.gameObject.activeInHierarchy) continue;
                Matrix4x4 toGhost = ghost.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix; Bounds mesh = filter.sharedMesh.bounds;
                // The three low bits of i choose the sign on each axis, so i = 5 (binary 101) is
                // the corner (+x, -y, +z).
                for (int i = 0; i < 8; i++) { Vector3 point = toGhost.MultiplyPoint3x4(mesh.center + Vector3.Scale(mesh.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))); if (!seeded) { localBounds = new Bounds(point, Vector3.zero); seeded=true; } else localBounds.Encapsulate(point); }
            }
        }
        // The box is at least 0.02 tall: with ground 0 and max.y -0.1, top is 0.02, the height is
        // 0.02 and the center y is 0.01.
        float top = Mathf.Max(ground + .02f, localBounds.max.y);
        localBounds = new Bounds(new Vector3(localBounds.center.x, (ground + top) * .5f, localBounds.center.z), new Vector3(localBounds.size.x, top - ground, localBounds.size.z));
        Transform contact = ghost.transform.Find("DSM_PlacementContact");
        // Made once and reused by later calls, on the ghost's layer so it collides like the ghost.
        if (!contact) { GameObject contactObject = new GameObject("DSM_PlacementContact") { layer = ghost.layer }; contactObject.transform.SetParent(ghost.transform, false); contact = contactObject.transform; contactObject.AddComponent<BoxCollider>(); }
        foreach (Collider collider in ghost.GetComponentsInChildren<Collider>(true)) if (collider.transform != contact) collider.enabled = false;
        // The box stays centered on the ghost horizontally, taking only the height center and the
        // size from the bounds.
        BoxCollider box = contact.GetComponent<BoxCollider>(); box.center = new Vector3(0f, localBounds.center.y, 0f); box.size = localBounds.size; box.isTrigger = false; box.enabled = true;
    }
}
}
