/*
 * Builds one buildable storage piece by cloning the live vanilla barrel-chest prefab, hiding all
 * its renderers and adding a new barrel body mesh placed where the vanilla body sat. Register
 * returns before cloning unless both patch sets report protection available and the template,
 * mesh, material and required components are all present. FindBodyAnchor supplies the transform
 * whose local pose the new body copies. Once Jotunn accepts the piece, it goes to build-menu and
 * build-cost registration and an icon is queued.
 */
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using UnityEngine;

namespace DynamicStorageMaterials
{
    internal static class MaterialBarrelRegistration
    {
        internal static void Register()
        {
            if (!MaterialBarrelPatches.ProtectionAvailable ||
                !ForgeStorageCapacityPatches.ProtectionAvailable)
            {
                Jotunn.Logger.LogError("Material Barrel not registered: required admission/load/capacity safety hooks are unavailable.");
                return;
            }

            GameObject template = PrefabManager.Instance.GetPrefab("piece_chest_barrel");
            Mesh barrelBody     = PrefabManager.Cache.GetPrefab<Mesh>("barrel");
            Material barrelMat  = PrefabManager.Cache.GetPrefab<Material>("barrelplayer_mat");
            // Every component used below is checked here, so the later GetComponent calls can be
            // dereferenced without null checks; at least one collider, inactive children included,
            // must exist.
            if (template == null || barrelBody == null || barrelMat == null ||
                template.GetComponent<Container>() == null ||
                template.GetComponent<Piece>() == null ||
                template.GetComponent<ZNetView>() == null ||
                template.GetComponent<WearNTear>() == null ||
                template.GetComponentsInChildren<Collider>(true).Length == 0)
            {
                Jotunn.Logger.LogError("Material Barrel not registered: complete live barrel/mesh/material unavailable.");
                return;
            }

            GameObject barrel = PrefabManager.Instance.CreateClonedPrefab("DSM_MaterialBarrel", template);
            if (barrel == null) return;
            Transform bodyAnchor = FindBodyAnchor(barrel);
            // Inactive children are included, so no vanilla mesh stays visible; the body added
            // below is created after this loop and is not disabled.
            foreach (Renderer candidate in barrel.GetComponentsInChildren<Renderer>(true))
                candidate.enabled = false;

            GameObject body = new GameObject("DSM_OpenBarrel");
            // Parenting under the anchor's parent without keeping world pose lets the copied local
            // position, rotation and scale reproduce the anchor's exact placement.
            body.transform.SetParent(
                bodyAnchor != null && bodyAnchor.parent != null ? bodyAnchor.parent : barrel.transform, false);
            if (bodyAnchor != null)
            {
                body.transform.localPosition = bodyAnchor.localPosition;
                body.transform.localRotation = bodyAnchor.localRotation;
                body.transform.localScale = bodyAnchor.localScale;
                body.layer = bodyAnchor.gameObject.layer;
            }
            else if (MaterialLogging.DebugEnabled)
            {
                // With no anchor, the body keeps a default local pose at the clone's root.
                Jotunn.Logger.LogWarning("Material Barrel: vanilla body anchor missing; using the Ammo root fallback.");
            }
            // Reparenting to the root while keeping world pose preserves the placement taken from
            // the anchor.
            body.transform.SetParent(barrel.transform, true);
            body.AddComponent<MeshFilter>().sharedMesh = barrelBody;
            body.AddComponent<MeshRenderer>().sharedMaterial = barrelMat;

            barrel.GetComponent<Piece>().m_name = "Material Storage";
            barrel.GetComponent<Piece>().m_description = "Stores materials with Pile, Barrel or Crate displays. Components, Seeds, Boss Rewards and Vendor Items support their listed mixed groups. Use the configured Appearance Editor key to customize.";
            Container container = barrel.GetComponent<Container>();
            container.m_name = "Material Storage";
            // With auto-destroy off, the piece stays when its contents are emptied.
            container.m_autoDestroyEmpty = false;
            // 5 by 4 gives a 20-slot grid.
            container.m_width = 5;
            container.m_height = 4;
            barrel.AddComponent<ForgeStorageCapacity>().Setup(false);
            barrel.AddComponent<MaterialBarrelStorage>();
            // The appearance component receives the new body transform, not any vanilla renderer.
            barrel.AddComponent<MaterialBarrelAppearance>().Setup(body.transform);
            barrel.GetComponent<WearNTear>().m_autoCreateFragments = false;

            PieceConfig config = new PieceConfig
            {
                PieceTable = PieceTables.Hammer,
                Category   = "Dynamic Storage"
            };
            config.AddRequirement(new RequirementConfig("FineWood", 10));
            config.AddRequirement(new RequirementConfig("Bronze", 2));

            CustomPiece piece = new CustomPiece(barrel, config.PieceTable, false)
            {
                Category = config.Category,
                Usage    = config.Usage
            };
            // Requirements and category are written onto the prefab after the CustomPiece wraps
            // it, then references are fixed on the Piece.
            config.Apply(barrel);
            barrel.GetComponent<Piece>().FixReferences();

            // If Jotunn rejects the piece, menu, cost and icon registration are all skipped.
            if (!PieceManager.Instance.AddPiece(piece))
            {
                Jotunn.Logger.LogError("Jotunn rejected DSM_MaterialBarrel.");
                return;
            }
            MaterialBuildMenu.Register(barrel.GetComponent<Piece>());
            MaterialBuildCosts.Register(barrel.GetComponent<Piece>());
            DynamicStorageMaterialsPlugin.Current.QueueBarrelIcon(piece);
            if (MaterialLogging.DebugEnabled) Jotunn.Logger.LogInfo("Registered ONE Material Barrel; all thirteen legacy prefab identities and Hammer entries retained.");
        }

        /// <summary>
        /// Tries three searches in order: the exact child path, then any MeshRenderer named
        /// blackmetalchest ignoring case, then the first MeshRenderer using barrelplayer_mat whose
        /// name contains neither "top" nor "LOD" (so "barrel_LOD1" is skipped); returns null if all
        /// three fail.
        /// </summary>
        internal static Transform FindBodyAnchor(GameObject prefab)
        {
            Transform exact = prefab.transform.Find("New/blackmetalchest");
            if (exact != null) return exact;

            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.gameObject.name.Equals("blackmetalchest", StringComparison.OrdinalIgnoreCase))
                    return renderer.transform;

            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.sharedMaterial != null &&
                    renderer.sharedMaterial.name.Equals("barrelplayer_mat", StringComparison.OrdinalIgnoreCase) &&
                    renderer.name.IndexOf("top", StringComparison.OrdinalIgnoreCase) < 0 &&
                    renderer.name.IndexOf("LOD", StringComparison.OrdinalIgnoreCase) < 0)
                    return renderer.transform;

            return null;
        }
    }
}
