// Stand-in for Unity's Addressables (not the real package): keys map to the assets the game stand-in registers.
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        internal T result;
        public T WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        /// <summary>Stand-in only: the host (here the game stand-in) places an asset under its key.</summary>
        public static void Register(string key, Object asset) => assets[key] = asset;
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
            => new AsyncOperationHandle<T> { result = key is string k && assets.TryGetValue(k, out var asset) ? asset as T : null };
    }
}
