using UnityEngine;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// Shifts a position horizontally so that a rendered center lands on its origin;
    /// the Y position is left unchanged.
    /// </summary>
    internal static class MaterialVisualAlignment
    {
        /// <summary>
        /// For example, position (1, 2, 3) with center (0.5, 9, -1) gives (0.5, 2, 4).
        /// </summary>
        internal static Vector3 CenterXZ(Vector3 position, Vector3 renderedCenter)
        {
            return position - new Vector3(renderedCenter.x, 0f, renderedCenter.z);
        }
    }
}
