// Stand-in for Jotunn: Jotunn.Utils, lookup of loaded objects by name (used by the managers).
using System.Linq;
using UnityEngine;

namespace Jotunn.Utils
{
    public static partial class LoadedObjects
    {
        /// <summary>The first live object of type T named name, inactive objects and prefabs included.</summary>
        public static T Find<T>(string name) where T : Object =>
            string.IsNullOrEmpty(name) ? null : Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o && o.name == name);
    }
}
