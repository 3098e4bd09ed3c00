/*
 * Installs Harmony prefixes on Container.Awake and on every method of Container named Interact,
 * once per process, since the static installed flag caches the outcome. The Awake prefix resizes
 * any container that carries a ForgeStorageCapacity component to that component's migration
 * envelope before the game's own Awake runs. The Interact prefix forwards each interaction to the
 * same component. ProtectionAvailable records whether installation succeeded. Any failed
 * installation still marks the patches as installed, so later calls return false instead of
 * retrying.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UnityEngine;

namespace DynamicStorageMaterials
{
    internal static class ForgeStorageCapacityPatches
    {
        private static bool installed;
        internal static bool ProtectionAvailable { get; private set; }
        internal static bool Install(Harmony harmony)
        {
            // Repeated calls return the cached result and never patch a method twice.
            if (installed) return ProtectionAvailable;
            // A null Harmony instance returns false without setting installed, so a later call
            // with a real instance can still install.
            if (harmony == null) return false;
            try
            {
                var awake = AccessTools.Method(typeof(Container), "Awake");
                var awakePrefix = AccessTools.Method(typeof(ForgeStorageCapacityPatches),
                    nameof(ContainerAwakePrefix));
                if (awake == null || awakePrefix == null)
                {
                    Jotunn.Logger.LogError("Materials capacity safety could not resolve Container.Awake. Capacity changes will fail closed.");
                    // Marking installed here makes the failure permanent for this process; callers
                    // see ProtectionAvailable false from now on.
                    installed = true;
                    ProtectionAvailable = false;
                    return false;
                }
                harmony.Patch(awake, prefix: new HarmonyMethod(awakePrefix));

                var interactPrefix = AccessTools.Method(typeof(ForgeStorageCapacityPatches),
                    nameof(ContainerInteractPrefix));
                // The count only feeds the debug log below.
                int overloads = 0;
                // If the Interact prefix cannot be resolved, no Interact method is patched, yet
                // installation still reports success because the Awake patch is in place.
                if (interactPrefix != null)
                {
                    foreach (var method in typeof(Container).GetMethods(
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic))
                    {
                        // Matching by name patches public and non-public overloads alike. The
                        // prefix takes only __instance, so it fits any parameter list.
                        if (method == null || method.Name != "Interact") continue;
                        harmony.Patch(method, prefix: new HarmonyMethod(interactPrefix));
                        overloads++;
                    }
                }

                installed = true;
                ProtectionAvailable = true;
                if (MaterialLogging.DebugEnabled)
                {
                    Jotunn.Logger.LogInfo("Materials capacity safety installed. Container load envelope is 10x10" +
                        "; final player-facing grids are hard-capped at 8 columns. " +
                        overloads + " Container.Interact overload(s) observed.");
                }
                return true;
            }
            catch (Exception exception)
            {
                installed = true;
                ProtectionAvailable = false;
                Jotunn.Logger.LogError("Materials capacity safety patch installation failed; " +
                    "capacity changes will fail closed: " + exception.Message);
                return false;
            }
        }

        // Materials-owned containers must have a deterministic 10x10 base.
        private static void ContainerAwakePrefix(Container __instance)
        {
            // Containers without a ForgeStorageCapacity component keep their own size. Because
            // this runs as a prefix, Awake already sees the envelope dimensions.
            if (!__instance || !__instance.GetComponent<ForgeStorageCapacity>()) return;
            __instance.m_width = ForgeStorageCapacity.MigrationEnvelopeWidth;
            __instance.m_height = ForgeStorageCapacity.MigrationEnvelopeHeight;
        }

        private static void ContainerInteractPrefix(Container __instance)
        {
            // Only containers that carry a ForgeStorageCapacity component are notified; others
            // pass through unchanged.
            if (!__instance) return;
            var capacity = __instance.GetComponent<ForgeStorageCapacity>();
            if (capacity) capacity.NotifyContainerInteraction();
        }
    }
}
