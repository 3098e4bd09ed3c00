// Stand-in for Jotunn: PrefabManager (prefab lookup, cloned prefabs kept under an inactive holder, prefab registration event).
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        private static PrefabManager instance;
        public static PrefabManager Instance => instance ??= new PrefabManager();

        /// <summary>Raised when the game's prefabs exist (the host calls FirePrefabsRegistered).</summary>
        public static event Action OnPrefabsRegistered;

        /// <summary>Registers the added prefabs with the current ZNetScene, then raises OnPrefabsRegistered.</summary>
        public static void FirePrefabsRegistered()
        {
            foreach (GameObject prefab in Instance.prefabs.Values) AddToScene(prefab);
            OnPrefabsRegistered?.Invoke();
        }

        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private static GameObject holder;

        /// <summary>Inactive parent of the cloned prefabs, so that their components do not wake.</summary>
        internal static GameObject PrefabContainer
        {
            get
            {
                if (!holder)
                {
                    holder = new GameObject("Prefabs");
                    holder.SetActive(false);
                    Object.DontDestroyOnLoad(holder);
                }
                return holder;
            }
        }

        /// <summary>A copy of baseObject named name, kept inactive under the prefab holder.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (string.IsNullOrEmpty(name) || !baseObject) return null;
            GameObject clone = Object.Instantiate(baseObject, PrefabContainer.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Keeps the prefab findable by name and registers it with the current ZNetScene.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (!prefab) return;
            prefabs[prefab.name] = prefab;
            AddToScene(prefab);
        }

        /// <summary>Added prefabs first, then the game's ZNetScene and ObjectDB, then any loaded GameObject of that name.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (prefabs.TryGetValue(name, out GameObject added) && added) return added;
            GameObject scenePrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (scenePrefab) return scenePrefab;
            if (ObjectDB.instance)
            {
                GameObject item = ObjectDB.instance.GetItemPrefab(name);
                if (item) return item;
            }
            return Cache.GetPrefab<GameObject>(name);
        }

        private static void AddToScene(GameObject prefab)
        {
            ZNetScene scene = ZNetScene.instance;
            if (prefab && scene && !scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }

        /// <summary>Finds loaded objects of any kind by name, inactive ones and prefabs included.</summary>
        public static partial class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object => Utils.LoadedObjects.Find<T>(name);
        }
    }
}
