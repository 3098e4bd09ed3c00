/*
 * Copies the particle systems, lights and flicker motion of native item prefabs onto the matching
 * mesh copies inside a display hierarchy (the stage). Attach and AttachSingle look up the prefab
 * through ObjectDB and take its first MeshFilter that has a mesh. They then find the stage filters
 * that render that same Mesh asset and hand each one to AttachToMesh. AttachToMesh builds an
 * inactive container under the displayed mesh and adds a MaterialItemEffectLifetime that records
 * what was built and is registered with MaterialEffectsPreference. FinishMotion later gives
 * lifetimes that have native motion a moving mesh copy and hides the static renderer; ApplyEffects
 * toggles the container, moving copy and hidden renderer together, and Clear or OnDestroy undo it
 * all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicStorageMaterials
{
    // Effects are native Valheim particle systems parented to the shared mesh instance.
    // They travel through descendant vault hierarchies and disappear with the generated mesh.
    internal static class MaterialItemEffects
    {
        /// <summary>
        /// Ordinal comparison against a single id; every other id, including null, gives false.
        /// </summary>
        internal static bool AvoidLiveCalibration(string modelId) =>
            modelId == "OrbThunderBlood";

        /// <summary>
        /// Handles only the first enabled displayed copy, always asks for a light, ignores the
        /// shared preference and records nothing with MaterialSharedEffects. It also never runs
        /// FinishMotion, so a native-motion lifetime built here keeps no moving mesh until
        /// FinishMotion is called for the stage.
        /// </summary>
        internal static bool AttachSingle(string modelId, Transform stage)
        {
            if (!SupportedEffects.Contains(modelId) || !ObjectDB.instance || !stage)
            {
                return false;
            }

            var native = ObjectDB.instance.GetItemPrefab(modelId);
            if (!native)
            {
                return false;
            }

            // The first filter with a mesh, inactive ones included, sets the Mesh identity that
            // displayed copies are matched by, so only stage meshes that reuse this exact asset
            // can receive effects.
            var sourceMesh = native.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(f => f.sharedMesh);
            if (!sourceMesh)
            {
                return false;
            }

            // A copy whose renderer is disabled is not a candidate here, which also excludes a
            // mesh already hidden by FinishMotion.
            var displayedMesh = stage.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f =>
                f.sharedMesh == sourceMesh.sharedMesh &&
                f.GetComponent<MeshRenderer>() is MeshRenderer renderer && renderer.enabled);
            if (!displayedMesh)
            {
                return false;
            }

            return AttachToMesh(modelId, native, sourceMesh, displayedMesh,
                illuminate: true, shared: false);
        }

        /// <summary>
        /// Handles every displayed copy of the prefab mesh and reports true if at least one was
        /// recorded in shared mode or got an effect container.
        /// </summary>
        internal static bool Attach(string modelId, Transform stage, bool illuminate,
            bool deferMotion = false)
        {
            if (string.IsNullOrEmpty(modelId))
            {
                return false;
            }

            if (!SupportedEffects.Contains(modelId) || !ObjectDB.instance || !stage)
            {
                return false;
            }

            var native = ObjectDB.instance.GetItemPrefab(modelId);
            if (!native)
            {
                return false;
            }

            var sourceMesh = native.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(f => f.sharedMesh);
            if (!sourceMesh)
            {
                return false;
            }

            var attached = false;
            // Materialised with ToArray before the loop, so containers and moving meshes added
            // during the loop are not enumerated.
            var targets = stage.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh == sourceMesh.sharedMesh)
                .ToArray();
            foreach (var displayedMesh in targets)
            {
                // Moving copies made by FinishMotion share the same Mesh asset, so without this
                // marker check they would be picked up and given a second set of effects.
                if (displayedMesh.GetComponent<MaterialItemMotionMesh>() ||
                    !(displayedMesh.GetComponent<MeshRenderer>() is MeshRenderer renderer))
                {
                    continue;
                }

                // A disabled renderer is accepted only when a lifetime already owns it, which is
                // the state FinishMotion leaves behind. The mesh is then still recorded, and
                // AttachToMesh returns true early without rebuilding.
                if (!renderer.enabled &&
                    !displayedMesh.GetComponentsInChildren<MaterialItemEffectLifetime>(true).Any(
                        e => e.Filter == displayedMesh))
                {
                    continue;
                }

                // Recording happens for every accepted copy, before the shared-mode branch decides
                // whether a per-mesh container is built.
                MaterialSharedEffects.Record(stage, modelId, native, sourceMesh, displayedMesh);
                // In shared mode no container is made here; the copy counts as attached once it
                // has been recorded.
                if (MaterialEffectsPreference.Shared)
                {
                    attached = true;
                    continue;
                }

                // Only the first successful attachment may add a light. For example, with three
                // matching copies and illuminate true, the first gets particles and a glow and the
                // other two get particles only.
                if (AttachToMesh(modelId, native, sourceMesh, displayedMesh,
                    illuminate && !attached, false))
                {
                    attached = true;
                }
            }

            // Callers that pass true must call FinishMotion(stage) themselves, otherwise lifetimes
            // with native motion stay without a moving mesh.
            if (!deferMotion)
            {
                FinishMotion(stage);
            }

            return attached;
        }

        /// <summary>
        /// Returns true when a lifetime exists for the displayed mesh afterwards, whether just
        /// built or found already present. It returns false when nothing could be copied or the
        /// copy threw.
        /// </summary>
        internal static bool AttachToMesh(string modelId, GameObject native, MeshFilter sourceMesh,
            MeshFilter displayedMesh, bool illuminate, bool shared = false)
        {
            // Each displayed mesh owns at most one lifetime, so a repeated call counts as success
            // without duplicating particles.
            if (displayedMesh.transform.GetComponentsInChildren<MaterialItemEffectLifetime>(true)
                .Any(e => e.Filter == displayedMesh))
            {
                return true;
            }

            ObjectFlicker nativeMotion = null;
            // Only these two models have their ObjectFlicker looked for, and only in per-mesh
            // mode. The walk goes from the source mesh up to, but not including, the prefab root,
            // and keeps the first enabled flicker whose chain is active within the prefab.
            if (!shared && (modelId == "FrostCore" || modelId == "OozeMork"))
            {
                for (var node = sourceMesh.transform;
                     node && node != native.transform;
                     node = node.parent)
                {
                    if (node.GetComponent<ObjectFlicker>() is ObjectFlicker candidate &&
                        candidate.enabled && ActiveBelowRoot(node, native.transform))
                    {
                        nativeMotion = candidate;
                        break;
                    }
                }
            }

            // The container starts inactive, so the lifetime's OnEnable does not play
            // half-configured systems. Matching the layer keeps camera culling masks treating it
            // like the mesh it decorates.
            var container = new GameObject("DSM_ItemParticles_" + modelId);
            container.SetActive(false);
            container.layer = displayedMesh.gameObject.layer;
            container.transform.SetParent(displayedMesh.transform, false);

            try
            {
                var systems = new List<ParticleSystem>();
                var glowAttached = false;
                foreach (var source in native.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (modelId == "OrbThunderBlood" && source.name == "Splats")
                    {
                        continue;
                    }
                    // The prefab root's own system is skipped, and so are systems switched off
                    // somewhere in their own chain within the prefab.
                    if (source.transform == native.transform ||
                        !ActiveBelowRoot(source.transform, native.transform))
                    {
                        continue;
                    }

                    var clone = new GameObject(source.name) { layer = container.layer };
                    clone.transform.SetParent(container.transform, false);
                    // Pose and scale are expressed relative to the source mesh. Because the
                    // container sits at identity under the displayed mesh, the clone lands at the
                    // same spot on the copy. For example, a system with world scale 2 on a mesh
                    // with world scale 0.5 gets local scale 4.
                    clone.transform.localPosition =
                        sourceMesh.transform.InverseTransformPoint(source.transform.position);
                    clone.transform.localRotation =
                        Quaternion.Inverse(sourceMesh.transform.rotation) *
                        source.transform.rotation;
                    var worldScale = source.transform.lossyScale;
                    var sourceScale = sourceMesh.transform.lossyScale;
                    clone.transform.localScale = new Vector3(
                        worldScale.x / sourceScale.x,
                        worldScale.y / sourceScale.y,
                        worldScale.z / sourceScale.z);

                    var copy = clone.AddComponent<ParticleSystem>();
                    // The system is stopped and cleared before configuring, because Unity refuses
                    // some main-module changes, such as duration, on a playing system.
                    copy.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    CopyValues(source.main, copy.main);
                    CopyValues(source.emission, copy.emission);
                    CopyValues(source.shape, copy.shape);
                    CopyValues(source.colorOverLifetime, copy.colorOverLifetime);
                    CopyValues(source.colorBySpeed, copy.colorBySpeed);
                    CopyValues(source.rotationOverLifetime, copy.rotationOverLifetime);
                    CopyValues(source.velocityOverLifetime, copy.velocityOverLifetime);
                    CopyValues(source.sizeOverLifetime, copy.sizeOverLifetime);
                    CopyValues(source.limitVelocityOverLifetime,
                        copy.limitVelocityOverLifetime);
                    CopyValues(source.noise, copy.noise);
                    CopyValues(source.textureSheetAnimation, copy.textureSheetAnimation);
                    CopyCustomData(source.customData, copy.customData);
                    // Trails are copied for this one model only. They are switched to local space
                    // so they follow the display instead of the world.
                    if (modelId == "OrbThunderBlood")
                    {
                        CopyValues(source.trails, copy.trails);
                        var trailModule = copy.trails;
                        trailModule.worldSpace = false;
                    }

                    // The burst array is not a property CopyValues can copy, so bursts are
                    // transferred explicitly after the emission settings.
                    var bursts = new ParticleSystem.Burst[source.emission.burstCount];
                    source.emission.GetBursts(bursts);
                    var copyEmission = copy.emission;
                    copyEmission.SetBursts(bursts);

                    // These overrides come after the copy. No stop action and no play-on-awake
                    // leave playback to the lifetime. Local simulation with hierarchy scaling lets
                    // the particles follow and scale with the display parent.
                    var main = copy.main;
                    main.stopAction = ParticleSystemStopAction.None;
                    main.playOnAwake = false;
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;

                    // Collision, trigger and sub-emitter modules are turned off. Sub-emitters
                    // would point at systems inside the native prefab, not at these clones.
                    var collision = copy.collision;
                    collision.enabled = false;
                    var trigger = copy.trigger;
                    trigger.enabled = false;
                    var subEmitters = copy.subEmitters;
                    subEmitters.enabled = false;
                    // Lights are attached as DSM-owned children below. A copied native
                    // particle-light module would add unbounded synthetic point lights.
                    var lights = copy.lights;
                    lights.enabled = false;

                    var sourceRenderer = source.GetComponent<ParticleSystemRenderer>();
                    var copyRenderer = copy.GetComponent<ParticleSystemRenderer>();
                    // Materials, meshes and vertex stream lists are reference data that CopyValues
                    // skips, so they are assigned through their own APIs here.
                    if (sourceRenderer && copyRenderer)
                    {
                        CopyValues(sourceRenderer, copyRenderer);
                        copyRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
                        if (sourceRenderer.renderMode == ParticleSystemRenderMode.Mesh)
                        {
                            copyRenderer.mesh = sourceRenderer.mesh;
                        }
                        if (modelId == "OrbThunderBlood")
                        {
                            copyRenderer.trailMaterial = sourceRenderer.trailMaterial;
                            var trailStreams = new List<ParticleSystemVertexStream>();
                            sourceRenderer.GetActiveTrailVertexStreams(trailStreams);
                            copyRenderer.SetActiveTrailVertexStreams(trailStreams);
                        }
                        copyRenderer.enabled = sourceRenderer.enabled;
                        copyRenderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
                        copyRenderer.receiveShadows = sourceRenderer.receiveShadows;

                        var streams = new List<ParticleSystemVertexStream>();
                        sourceRenderer.GetActiveVertexStreams(streams);
                        copyRenderer.SetActiveVertexStreams(streams);
                    }

                    systems.Add(copy);
                }

                // Only one light is copied: the first enabled light whose chain is active within
                // the prefab. It is copied without shadows, and its LightFlicker tuning is copied
                // too when that flicker is enabled.
                if (illuminate && LightEffects.Contains(modelId))
                {
                    var light = native.GetComponentsInChildren<Light>(true).FirstOrDefault(l =>
                        l.enabled && ActiveBelowRoot(l.transform, native.transform));
                    if (light)
                    {
                        var lightObject = new GameObject("DSM_ItemGlow_" + modelId);
                        lightObject.layer = container.layer;
                        lightObject.transform.SetParent(container.transform, false);
                        lightObject.transform.localPosition =
                            sourceMesh.transform.InverseTransformPoint(light.transform.position);
                        var copy = lightObject.AddComponent<Light>();
                        glowAttached = true;
                        copy.type = light.type;
                        copy.color = light.color;
                        copy.intensity = light.intensity;
                        copy.range = light.range;
                        copy.cullingMask = light.cullingMask;
                        copy.shadows = LightShadows.None;
                        if (light.GetComponent<LightFlicker>() is LightFlicker
                                nativeFlicker && nativeFlicker.enabled)
                        {
                            var copyFlicker = lightObject.AddComponent<LightFlicker>();
                            copyFlicker.m_flickerIntensity =
                                nativeFlicker.m_flickerIntensity;
                            copyFlicker.m_flickerSpeed =
                                nativeFlicker.m_flickerSpeed;
                            copyFlicker.m_movement = nativeFlicker.m_movement;
                            copyFlicker.m_fadeInDuration =
                                nativeFlicker.m_fadeInDuration;
                            copyFlicker.m_fadeDuration =
                                nativeFlicker.m_fadeDuration;
                            copyFlicker.m_flashingLightsSetting =
                                nativeFlicker.m_flashingLightsSetting;
                            copyFlicker.m_accessibilityBrightnessMultiplier =
                                nativeFlicker.m_accessibilityBrightnessMultiplier;
                            copyFlicker.m_ttl = 0f;
                        }
                    }
                }

                // BlackCore gets its generated glow regardless of illuminate and of LightEffects.
                if (modelId == "BlackCore")
                {
                    AttachBlackCoreGlow(container.transform, displayedMesh, sourceMesh);
                    glowAttached = true;
                }

                // With no particles, no glow and no native motion there is nothing to show. A
                // flicker alone still keeps the container so FinishMotion can build the moving
                // mesh from it.
                if (systems.Count == 0 && !glowAttached && !nativeMotion)
                {
                    UnityEngine.Object.Destroy(container);
                    return false;
                }

                // The lifetime is added last, so a failure above never leaves a registered
                // lifetime pointing at a partly built container.
                var lifetime = container.AddComponent<MaterialItemEffectLifetime>();
                lifetime.Systems = systems.ToArray();
                lifetime.Filter = displayedMesh;
                lifetime.NativeMotion = nativeMotion;
                lifetime.SourceMesh = sourceMesh;
                MaterialEffectsPreference.Register(lifetime);
                return true;
            }
            catch (Exception ex)
            {
                // Destroy only takes effect at the end of the frame, so the container is
                // deactivated first to stop anything from rendering until then.
                container.SetActive(false);
                UnityEngine.Object.Destroy(container);
                Jotunn.Logger.LogError(
                    $"Item particle display skipped ({modelId}): {ex.Message}");
                return false;
            }
        }

        // Shared parent-chain compensation is applied to these anchors separately so
        // native motion can live on a child and moving-child mode can update it cheaply.
        internal static void TransformAnchors(MeshFilter filter, Matrix4x4 display)
        {
            // Only lifetimes owned by this filter are re-based. The display matrix is
            // premultiplied onto each container's current local pose, so applying it twice would
            // compound.
            foreach (var lifetime in
                     filter.GetComponentsInChildren<MaterialItemEffectLifetime>(true))
            {
                if (lifetime.Filter != filter)
                {
                    continue;
                }
                var node = lifetime.transform;
                SetMatrix(node, display * Matrix4x4.TRS(
                    node.localPosition, node.localRotation, node.localScale));
            }
        }

        /// <summary>
        /// Splits a matrix back into position, rotation and scale. Any shear in the matrix is lost
        /// in the split.
        /// </summary>
        private static void SetMatrix(Transform node, Matrix4x4 matrix)
        {
            node.localPosition = matrix.MultiplyPoint3x4(Vector3.zero);
            node.localRotation = matrix.rotation;
            node.localScale = matrix.lossyScale;
        }

        /// <summary>
        /// Lifetimes that lack native motion, already have a motion root, have lost their filter or
        /// whose renderer is disabled are skipped, so calling this again on the same stage adds
        /// nothing.
        /// </summary>
        internal static void FinishMotion(Transform stage)
        {
            foreach (var lifetime in stage.GetComponentsInChildren<MaterialItemEffectLifetime>(true))
            {
                if (!lifetime.NativeMotion || lifetime.MotionRoot || !lifetime.Filter)
                {
                    continue;
                }
                if (!(lifetime.Filter.GetComponent<MeshRenderer>() is MeshRenderer renderer) ||
                    !renderer.enabled)
                {
                    continue;
                }

                var parent = new GameObject("DSM_ItemMotion");
                parent.SetActive(false);
                parent.layer = lifetime.Filter.gameObject.layer;
                parent.transform.SetParent(lifetime.Filter.transform, false);
                lifetime.MotionRoot = parent;
                // Maps the native flicker node into the displayed filter's space. The container
                // pose comes first, then world to source-mesh local space, then the flicker node's
                // local to world space, so the parent sits where the flicker node sits on the
                // prefab.
                var fullLocal = Matrix4x4.TRS(lifetime.transform.localPosition,
                    lifetime.transform.localRotation, lifetime.transform.localScale) *
                    lifetime.SourceMesh.transform.worldToLocalMatrix *
                    lifetime.NativeMotion.transform.localToWorldMatrix;
                SetMatrix(parent.transform, fullLocal);

                var moving = new GameObject("DSM_MovingItemMesh") { layer = parent.layer };
                moving.transform.SetParent(parent.transform, false);
                // The inverse cancels the parent's offset, so at rest the moving copy overlaps the
                // original mesh exactly and only the flicker's motion displaces it.
                SetMatrix(moving.transform, fullLocal.inverse);
                moving.AddComponent<MeshFilter>().sharedMesh = lifetime.Filter.sharedMesh;
                // This marker lets Attach skip the copy and keeps a link to the filter it
                // imitates.
                moving.AddComponent<MaterialItemMotionMesh>().PhysicalSource =
                    lifetime.Filter;
                var copyRenderer = moving.AddComponent<MeshRenderer>();
                copyRenderer.sharedMaterials = renderer.sharedMaterials;
                copyRenderer.shadowCastingMode = renderer.shadowCastingMode;
                copyRenderer.receiveShadows = renderer.receiveShadows;
                // The static renderer's bounds are copied so the moving copy is culled the same
                // way.
                copyRenderer.localBounds = renderer.localBounds;

                var nativeFlicker = lifetime.NativeMotion;
                // Only the tuning fields are copied onto a fresh ObjectFlicker on the parent, so
                // the parent moves and the moving mesh moves with it.
                var flicker = parent.AddComponent<ObjectFlicker>();
                flicker.SpeedMultiplier = nativeFlicker.SpeedMultiplier;
                flicker.m_movementSpeed = nativeFlicker.m_movementSpeed;
                flicker.m_movementRange = nativeFlicker.m_movementRange;
                flicker.m_moveSpeedDelta = nativeFlicker.m_moveSpeedDelta;
                flicker.m_rotationSpeed = nativeFlicker.m_rotationSpeed;
                flicker.m_SetConstantRotationSpeed = nativeFlicker.m_SetConstantRotationSpeed;
                flicker.m_DirectionChangeSpeed = nativeFlicker.m_DirectionChangeSpeed;
                flicker.m_scaleSpeed = nativeFlicker.m_scaleSpeed;
                flicker.m_scaleRange = nativeFlicker.m_scaleRange;
                flicker.m_uniformX = nativeFlicker.m_uniformX;

                // The static renderer and the moving copy always show opposite states.
                // RestoreMotion uses this field to turn the renderer back on.
                lifetime.HiddenRenderer = renderer;
                renderer.enabled = !MaterialEffectsPreference.Enabled;
                parent.SetActive(MaterialEffectsPreference.Enabled);
            }
        }

        /// <summary>
        /// The glow colour comes from the first material with an emission colour, scaled so its
        /// brightest channel becomes 1. For example, emission (2, 0.5, 0) has peak 2 and gives (1,
        /// 0.25, 0). When no such material exists or the peak is zero, the fixed fallback colour
        /// stays.
        /// </summary>
        internal static Light AttachBlackCoreGlow(Transform parent, MeshFilter displayed,
            MeshFilter source)
        {
            var color = new Color(1f, 0f, 0.39435f, 1f);
            if (source.GetComponent<MeshRenderer>() is MeshRenderer renderer &&
                renderer.sharedMaterials.FirstOrDefault(m =>
                        m && m.HasProperty("_EmissionColor")) is Material material)
            {
                var emission = material.GetColor("_EmissionColor");
                float peak = Mathf.Max(emission.r, Mathf.Max(emission.g, emission.b));
                if (peak > 0f)
                {
                    color = emission / peak;
                    color.a = 1f;
                }
            }

            var lightObject = new GameObject("DSM_ItemGlow_BlackCore")
            {
                layer = parent.gameObject.layer
            };
            lightObject.transform.SetParent(parent, false);
            // The light is placed at the mesh's bounds centre, in the parent's local space.
            lightObject.transform.localPosition = displayed.sharedMesh.bounds.center;
            var point = lightObject.AddComponent<Light>();
            point.type = LightType.Point;
            point.color = color;
            point.intensity = 0.64f;
            point.range = 0.6f;
            point.shadows = LightShadows.None;
            return point;
        }

        internal static void Clear(Transform root)
        {
            // Shared records are cleared first, then every lifetime under the root is torn down.
            MaterialSharedEffects.ClearRecords(root);
            foreach (var lifetime in root.GetComponentsInChildren<MaterialItemEffectLifetime>(true))
            {
                // Motion is restored right away, so the hidden renderer reappears this frame
                // instead of waiting for the deferred OnDestroy.
                lifetime.RestoreMotion();
                // Deactivating runs OnDisable now, which clears the particles before the deferred
                // destroy.
                lifetime.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(lifetime.gameObject);
            }
        }

        // Ignore inactive ancestors outside the effect's own native subtree.
        private static bool ActiveBelowRoot(Transform node, Transform root)
        {
            // Only activeSelf flags from the node up to, but not including, the root are checked.
            // A node equal to the root, or one outside the root's subtree once the walk runs out
            // of parents, counts as active.
            for (var transform = node; transform && transform != root; transform = transform.parent)
            {
                if (!transform.gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Custom data is copied for the two streams. When the module is disabled only the flag is
        /// copied; otherwise the mode is always set, and vector components or the colour are copied
        /// to match it.
        /// </summary>
        private static void CopyCustomData(ParticleSystem.CustomDataModule source,
            ParticleSystem.CustomDataModule target)
        {
            target.enabled = source.enabled;
            if (!source.enabled)
            {
                return;
            }
            foreach (var stream in new[]
                { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
            {
                var mode = source.GetMode(stream);
                target.SetMode(stream, mode);
                if (mode == ParticleSystemCustomDataMode.Vector)
                {
                    int count = source.GetVectorComponentCount(stream);
                    target.SetVectorComponentCount(stream, count);
                    for (int i = 0; i < count; ++i)
                    {
                        target.SetVector(stream, i, source.GetVector(stream, i));
                    }
                }
                else if (mode == ParticleSystemCustomDataMode.Color)
                {
                    target.SetColor(stream, source.GetColor(stream));
                }
            }
        }

        /// <summary>
        /// Copies by reflection every public, non-indexed, read/write, value-typed instance
        /// property that is not obsolete, except bounds, localBounds and hideFlags. Particle
        /// modules are structs that forward to their system, so writing into the boxed destination
        /// still changes the target system.
        /// </summary>
        private static void CopyValues<T>(T source, T destination)
        {
            object sourceObject = source;
            object destinationObject = destination;
            foreach (var property in typeof(T).GetProperties(
                BindingFlags.Instance | BindingFlags.Public))
            {
                if (!property.CanRead || !property.CanWrite ||
                    property.GetIndexParameters().Length != 0 ||
                    property.GetGetMethod() == null || property.GetSetMethod() == null ||
                    !property.PropertyType.IsValueType ||
                    property.IsDefined(typeof(ObsoleteAttribute), true) ||
                    property.Name == "bounds" || property.Name == "localBounds" ||
                    property.Name == "hideFlags")
                {
                    continue;
                }
                property.SetValue(destinationObject,
                    property.GetValue(sourceObject, null), null);
            }
        }

        /// <summary>
        /// This gate holds 23 ids, compared ordinally. Ids outside it never get effects, and null
        /// is never a member.
        /// </summary>
        internal static readonly HashSet<string> SupportedEffects =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "DragonTear", "YagluthDrop", "QueenDrop", "FaderDrop",
                "FrozenKingDrop", "DragonEgg", "GoblinTotem", "SurtlingCore",
                "Crystal", "FreezeGland", "Eitr", "Wisp",
                "MechanicalSpring", "CharredCogwheel", "FrozenFuel", "MemorialCoal",
                "OozeMork", "FaderEmber", "OrbFrostFire", "OrbThunderBlood",
                "HatefulBlood", "FrostCore", "BlackCore"
            };

        /// <summary>
        /// These 18 ids may also copy a native light. MechanicalSpring, CharredCogwheel, OozeMork,
        /// FrostCore and BlackCore are supported but not listed here.
        /// </summary>
        internal static readonly HashSet<string> LightEffects =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "DragonTear", "YagluthDrop", "QueenDrop", "FaderDrop",
                "FrozenKingDrop", "DragonEgg", "GoblinTotem", "SurtlingCore",
                "Crystal", "FreezeGland", "Eitr", "Wisp",
                "FrozenFuel", "MemorialCoal", "FaderEmber", "OrbFrostFire",
                "OrbThunderBlood", "HatefulBlood"
            };
    }

    /// <summary>
    /// Marks a moving copy made by FinishMotion and points back to the stage filter it replaces
    /// visually.
    /// </summary>
    internal sealed class MaterialItemMotionMesh : MonoBehaviour
    {
        internal MeshFilter PhysicalSource;
    }

    /// <summary>
    /// Each lifetime is owned by one displayed filter (Filter). It remembers its particle clones,
    /// the source mesh and native flicker used to place motion, and the moving root and hidden
    /// renderer it must hand back.
    /// </summary>
    internal sealed class MaterialItemEffectLifetime : MonoBehaviour
    {
        internal ParticleSystem[] Systems = new ParticleSystem[0];
        internal MeshFilter Filter;
        internal MeshFilter SourceMesh;
        internal ObjectFlicker NativeMotion;
        internal MeshRenderer HiddenRenderer;
        internal GameObject MotionRoot;
        /// <summary>
        /// Safe to call repeatedly, because both references are cleared after they are undone.
        /// </summary>
        internal void RestoreMotion()
        {
            if (MotionRoot)
            {
                MotionRoot.SetActive(false);
                UnityEngine.Object.Destroy(MotionRoot);
                MotionRoot = null;
            }
            if (HiddenRenderer)
            {
                HiddenRenderer.enabled = true;
                HiddenRenderer = null;
            }
        }

        /// <summary>
        /// Toggles the effects and the moving copy together, with the static renderer always
        /// showing the opposite state.
        /// </summary>
        internal void ApplyEffects(bool enabled)
        {
            gameObject.SetActive(enabled);
            if (MotionRoot)
            {
                MotionRoot.SetActive(enabled);
            }
            if (HiddenRenderer)
            {
                HiddenRenderer.enabled = !enabled;
            }
        }

        /// <summary>
        /// Play(false) starts only each listed system and not its children; every clone is listed
        /// individually anyway.
        /// </summary>
        private void OnEnable()
        {
            foreach (var system in Systems)
            {
                if (system)
                {
                    system.Play(false);
                }
            }
        }

        /// <summary>
        /// Clearing on disable means particles never freeze in place while hidden and start fresh
        /// when shown again.
        /// </summary>
        private void OnDisable()
        {
            foreach (var system in Systems)
            {
                if (system)
                {
                    system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
        }

        /// <summary>
        /// The lifetime is unregistered from the preference first, then any hidden renderer is
        /// re-enabled and any moving root destroyed.
        /// </summary>
        private void OnDestroy()
        {
            MaterialEffectsPreference.Forget(this);
            RestoreMotion();
        }
    }
}
