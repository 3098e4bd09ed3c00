// Stand-in for Jotunn: extension methods on game objects (component copy, reference fixing).
using System;
using System.Reflection;
using UnityEngine;

namespace Jotunn
{
    public static partial class GameObjectExtension
    {
        /// <summary>Adds a component of duplicate's type and copies its public and [SerializeField] fields (shallow).</summary>
        public static T AddComponentCopy<T>(this GameObject gameObject, T duplicate) where T : Component
        {
            Component target = gameObject.AddComponent(duplicate.GetType());
            for (Type type = duplicate.GetType(); type != null && type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((field.IsPublic && !field.IsNotSerialized) || field.IsDefined(typeof(SerializeField), true))
                        field.SetValue(target, field.GetValue(duplicate));
            return target as T;
        }
    }

    public static partial class PrefabExtension
    {
        /// <summary>
        /// Replaces placeholder references with the game's real objects. This stand-in never makes
        /// placeholder objects, so every reference is already real and nothing changes.
        /// </summary>
        public static void FixReferences(this object objectToFix) { }
    }
}
