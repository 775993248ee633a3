// Stand-in for Addressables (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement.AsyncOperations): assets the host registers by key, loaded by key.
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        public TObject Result { get; internal set; }

        public TObject WaitForCompletion() => Result;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<string, Object> s_assets = new Dictionary<string, Object>();

        /// <summary>
        /// Register has no counterpart in Addressables; it is the only way assets enter this stub,
        /// and a repeated key replaces the earlier asset.
        /// </summary>
        public static void Register(string key, Object asset) => s_assets[key] = asset;

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            if (key != null && s_assets.TryGetValue(key.ToString(), out Object asset) && asset && asset is TObject result)
                return new AsyncOperationHandle<TObject> { Result = result };
            Debug.LogError("InvalidKeyException: No Location found for Key=" + key + ", Type=" + typeof(TObject).Name);
            return new AsyncOperationHandle<TObject>();
        }
    }

    public class AssetReference
    {
        public string AssetGUID { get; set; }

        public AssetReference(string guid)
        {
            AssetGUID = guid ?? "";
        }
    }

    public class AssetReferenceGameObject : AssetReference
    {
        public AssetReferenceGameObject(string guid) : base(guid)
        {
        }
    }
}
