// Stand-in for the game's item display rules (RoR2): ItemDisplayRuleSet with keyAssetRuleGroups, DisplayRuleGroup, ItemDisplayRule.
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum ItemDisplayRuleType
    {
        ParentedPrefab,
        LimbMask
    }

    [Serializable]
    public struct ItemDisplayRule
    {
        /// <summary>
        /// There is no limbMask field here, unlike the game's rule, so LimbMask rules mask nothing.
        /// </summary>
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public AssetReferenceGameObject followerPrefabAddress;
        public string childName;
        public Vector3 localPos;
        public Vector3 localAngles;
        public Vector3 localScale;
    }

    [Serializable]
    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable]
        public struct KeyAssetRuleGroup
        {
            public UnityEngine.Object keyAsset;
            public DisplayRuleGroup displayRuleGroup;
        }

        public KeyAssetRuleGroup[] keyAssetRuleGroups = Array.Empty<KeyAssetRuleGroup>();
    }
}
