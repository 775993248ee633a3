// Stand-in for the game's content definitions (RoR2): survivors, items, equipment, effects, unlockables and viewables nodes.
using UnityEngine;

namespace RoR2
{
    public enum SurvivorIndex
    {
        None = -1
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public SurvivorIndex survivorIndex { get; set; } = SurvivorIndex.None;
    }

    public enum ItemIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; set; } = ItemIndex.None;
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        public ItemTier tier = ItemTier.NoTier;
        public bool hidden;
        public bool canRemove = true;
        public Sprite pickupIconSprite;
    }

    public enum EquipmentIndex
    {
        None = -1
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; set; } = EquipmentIndex.None;
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
    }

    public class EffectDef
    {
        public GameObject prefab;

        public EffectDef()
        {
        }

        public EffectDef(GameObject prefab)
        {
            this.prefab = prefab;
        }

        public string prefabName => prefab ? prefab.name : null;

        public override string ToString() => prefabName;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
        public string nameToken;
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }
}
