// Stand-in for the game's content definitions (RoR2): survivors, items, equipment, unlockables and viewables nodes.
using UnityEngine;

namespace RoR2
{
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
    }

    public enum ItemIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        /// <summary>
        /// The game's enum also has Lunar and Boss between Tier3 and NoTier, so NoTier's numeric
        /// value in this stub differs from the game's.
        /// </summary>
        Tier1,
        Tier2,
        Tier3,
        NoTier
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; set; } = ItemIndex.None;
        public string nameToken;
        public ItemTier tier = ItemTier.NoTier;
        public bool canRemove = true;
    }

    public class EquipmentDef : ScriptableObject
    {
        public string nameToken;
    }

    public class UnlockableDef : ScriptableObject
    {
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
