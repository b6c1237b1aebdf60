// Stand-in for Unity's Addressables: every key loads at once, as a blank placeholder asset made
// from the path (a prefab named after the file, with the parts the game's prefab of that name has
// where the plug-in reaches for them, or an empty asset of the asked type), and the same key always
// gives the same asset. A body's or master's path gives the game's own prefab.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<(object, Type), object> assets = new Dictionary<(object, Type), object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            if (!assets.TryGetValue((key, typeof(T)), out object asset))
            {
                string name = Path.GetFileNameWithoutExtension(key.ToString());
                Object placeholder = typeof(T) == typeof(GameObject) ? RoR2.GamePrefabs.Find(name) : null;
                if (!placeholder)
                {
                    placeholder = typeof(T) == typeof(GameObject) ? GameObject.CreatePrefab(name) : (Object)ScriptableObject.CreateInstance(typeof(T));
                    placeholder.name = name;
                    if (placeholder is GameObject prefab)
                    {
                        RoR2.GamePrefabs.Fill(prefab);
                    }
                }
                assets[(key, typeof(T))] = asset = placeholder;
            }
            return new AsyncOperationHandle<T>((T)asset);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        public AsyncOperationHandle(T result)
        {
            Result = result;
        }

        public T Result { get; }

        // A default handle, one no load started, is not valid.
        public bool IsValid() => Result != null;

        public T WaitForCompletion() => Result;
    }
}
