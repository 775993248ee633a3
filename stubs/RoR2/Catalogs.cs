// Stand-in for the game's catalogs (RoR2): bodies, masters, survivors, buffs, items and pickups, built from the loaded content packs.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class BodyCatalog
    {
        static GameObject[] _prefabs = new GameObject[0];

        public static int bodyCount => _prefabs.Length;

        public static void SetBodyPrefabs(GameObject[] prefabs) => _prefabs = prefabs;

        public static GameObject FindBodyPrefab(string bodyName)
        {
            foreach (var prefab in _prefabs)
            {
                if (prefab && prefab.name == bodyName) return prefab;
            }
            return null;
        }
    }

    public static class MasterCatalog
    {
        static GameObject[] _prefabs = new GameObject[0];

        public static IEnumerable<GameObject> allMasters => _prefabs;

        public static void SetMasterPrefabs(GameObject[] prefabs) => _prefabs = prefabs;

        public static GameObject FindMasterPrefab(string masterName)
        {
            foreach (var prefab in _prefabs)
            {
                if (prefab && prefab.name == masterName) return prefab;
            }
            return null;
        }
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] _defs = new SurvivorDef[0];

        public static int survivorCount => _defs.Length;

        public static void SetSurvivorDefs(SurvivorDef[] defs) => _defs = defs;

        public static SurvivorDef FindSurvivorDef(string cachedName)
        {
            foreach (var def in _defs)
            {
                if (def.cachedName == cachedName) return def;
            }
            return null;
        }
    }

    public static class BuffCatalog
    {
        static BuffDef[] _defs = new BuffDef[0];

        public static void SetBuffDefs(BuffDef[] defs)
        {
            _defs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i;
        }

        public static BuffIndex FindBuffIndex(string buffName)
        {
            for (int i = 0; i < _defs.Length; i++)
            {
                if (_defs[i] && _defs[i].name == buffName) return (BuffIndex)i;
            }
            return BuffIndex.None;
        }
    }

    public static class ItemCatalog
    {
        static ItemDef[] _defs = new ItemDef[0];

        public static int itemCount => _defs.Length;

        public static void SetItemDefs(ItemDef[] defs)
        {
            _defs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].itemIndex = (ItemIndex)i;
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex)
        {
            int i = (int)itemIndex;
            return i >= 0 && i < _defs.Length ? _defs[i] : null;
        }

        public static ItemIndex FindItemIndex(string itemName)
        {
            for (int i = 0; i < _defs.Length; i++)
            {
                if (_defs[i] && _defs[i].name == itemName) return (ItemIndex)i;
            }
            return ItemIndex.None;
        }
    }

    public struct PickupIndex
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value < 0 ? -1 : value;
        }

        public override bool Equals(object obj) => obj is PickupIndex other && other.value == value;

        public override int GetHashCode() => value;

        public override string ToString()
        {
            ItemDef item = ItemCatalog.GetItemDef((ItemIndex)value);
            return item ? "ItemIndex." + item.name : "None";
        }
    }

    // Pickups are the items by index.
    public static class PickupCatalog
    {
        /// <summary>
        /// Here a pickup index is just the item index; the game numbers pickups in its own catalog,
        /// which also holds equipment and other pickups, so there the two indices need not match.
        /// </summary>
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) =>
            ItemCatalog.GetItemDef(itemIndex) ? new PickupIndex((int)itemIndex) : PickupIndex.none;
    }
}
