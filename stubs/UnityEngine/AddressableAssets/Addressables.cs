// Stand-in for Unity's Addressables: every key loads at once, as a blank placeholder asset made
// from the path (a prefab named after the file, given the parts that the game's stand-in adds to
// prefabs of that name, or an empty asset of the asked type), and the same key always gives the
// same asset. A name the game's stand-in already has an asset for (a body's or master's prefab, a
// spawn card) gives that asset. An AssetReference holds such a key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<(object, Type), object> assets = new Dictionary<(object, Type), object>();

        internal static readonly List<Action<GameObject>> prefabBuilders = new List<Action<GameObject>>();

        // The assets the game's stand-in already has, by name and type; null where it has none.
        internal static readonly List<Func<string, Type, Object>> assetFinders = new List<Func<string, Type, Object>>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            if (!assets.TryGetValue((key, typeof(T)), out object asset))
            {
                string name = Path.GetFileNameWithoutExtension(key.ToString());
                Object loaded = assetFinders.Select(find => find(name, typeof(T))).FirstOrDefault(known => known);
                if (!loaded)
                {
                    loaded = typeof(T) == typeof(GameObject) ? GameObject.CreatePrefab(name) : (Object)ScriptableObject.CreateInstance(typeof(T));
                    loaded.name = name;
                    if (loaded is GameObject prefab)
                    {
                        prefabBuilders.ForEach(build => build(prefab));
                    }
                }
                assets[(key, typeof(T))] = asset = loaded;
            }
            return new AsyncOperationHandle<T>((T)asset);
        }
    }

    // A key to an asset that is loaded when asked for.
    public class AssetReference
    {
        public AssetReference(string guid)
        {
            RuntimeKey = guid;
        }

        public object RuntimeKey { get; }

        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(RuntimeKey as string);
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

        public bool IsDone => true;

        public T WaitForCompletion() => Result;

        // A handle that was never loaded holds nothing.
        public bool IsValid() => Result != null;
    }
}
