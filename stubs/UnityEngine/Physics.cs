// Stand-in for the Unity engine: colliders, Rigidbody, PhysicsMaterial and Physics queries worked out from enabled colliders' world bounds.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial class PhysicsMaterial : Object { }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
        // World box; empty when the collider is off, as in the engine.
        public Bounds bounds => enabled && gameObject.activeInHierarchy ? Bounds.Transformed(LocalBounds, transform.localToWorldMatrix) : default;
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public partial class Rigidbody : Component { }

    public static class Physics
    {
        public const int AllLayers = -1;
        /// <summary>
        /// Does nothing here, since queries read transforms live; Unity pushes pending Transform
        /// changes into its physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers != QueryTriggerInteraction.Ignore;
            return Object.ActiveOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (withTriggers || !c.isTrigger));
        }

        /// <summary>
        /// Hits are tested against each collider's world axis-aligned box, not its real shape as in
        /// Unity.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = OverlapSphere(position, radius, layerMask, queryTriggerInteraction);
            int n = System.Math.Min(found.Length, results.Length);
            System.Array.Copy(found, results, n);
            return n;
        }
    }
}
