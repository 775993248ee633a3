// Stand-in for the game's catalogs (RoR2): bodies, masters, survivors, skills, buffs, items, equipment and pickups, built from the loaded content packs.
using System.Collections.Generic;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    public static class BodyCatalog
    {
        static GameObject[] _prefabs = new GameObject[0];

        public static int bodyCount => _prefabs.Length;

        public static IEnumerable<GameObject> allBodyPrefabs => _prefabs;

        public static void SetBodyPrefabs(GameObject[] prefabs) => _prefabs = prefabs;

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            for (int i = 0; i < _prefabs.Length; i++)
            {
                if (_prefabs[i] && _prefabs[i].name == bodyName) return (BodyIndex)i;
            }
            return BodyIndex.None;
        }

        public static GameObject GetBodyPrefab(BodyIndex bodyIndex)
        {
            int i = (int)bodyIndex;
            return i >= 0 && i < _prefabs.Length ? _prefabs[i] : null;
        }

        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));

        public static string GetBodyName(BodyIndex bodyIndex) => GetBodyPrefab(bodyIndex)?.name;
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

        public static IEnumerable<SurvivorDef> allSurvivorDefs => _defs;

        public static void SetSurvivorDefs(SurvivorDef[] defs)
        {
            _defs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].survivorIndex = (SurvivorIndex)i;
        }

        public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex)
        {
            int i = (int)survivorIndex;
            return i >= 0 && i < _defs.Length ? _defs[i] : null;
        }

        public static SurvivorDef FindSurvivorDef(string cachedName)
        {
            foreach (var def in _defs)
            {
                if (def.cachedName == cachedName) return def;
            }
            return null;
        }

        public static SurvivorDef FindSurvivorDefFromBody(GameObject body)
        {
            foreach (var def in _defs)
            {
                if (def.bodyPrefab == body) return def;
            }
            return null;
        }
    }

    public static class SkillCatalog
    {
        static SkillDef[] _defs = new SkillDef[0];
        static SkillFamily[] _families = new SkillFamily[0];

        public static IEnumerable<SkillDef> allSkillDefs => _defs;

        public static IEnumerable<SkillFamily> allSkillFamilies => _families;

        public static void SetSkillDefs(SkillDef[] defs, SkillFamily[] families)
        {
            _defs = defs;
            _families = families;
        }

        public static SkillDef FindSkillDef(string name)
        {
            foreach (var def in _defs)
            {
                if (def && ((UnityEngine.Object)def).name == name) return def;
            }
            return null;
        }
    }

    public static class BuffCatalog
    {
        static BuffDef[] _defs = new BuffDef[0];

        public static int buffCount => _defs.Length;

        public static void SetBuffDefs(BuffDef[] defs)
        {
            _defs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i;
        }

        public static BuffDef GetBuffDef(BuffIndex buffIndex)
        {
            int i = (int)buffIndex;
            return i >= 0 && i < _defs.Length ? _defs[i] : null;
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

        public static IEnumerable<ItemDef> allItemDefs => _defs;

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

    public static class EquipmentCatalog
    {
        static EquipmentDef[] _defs = new EquipmentDef[0];

        public static int equipmentCount => _defs.Length;

        public static void SetEquipmentDefs(EquipmentDef[] defs)
        {
            _defs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].equipmentIndex = (EquipmentIndex)i;
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex)
        {
            int i = (int)equipmentIndex;
            return i >= 0 && i < _defs.Length ? _defs[i] : null;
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

        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;

        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;

        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;

        public override bool Equals(object obj) => obj is PickupIndex other && other.value == value;

        public override int GetHashCode() => value;

        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? "None";
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public string nameToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    // Pickups are the items by index, then the equipment.
    public static class PickupCatalog
    {
        public static int pickupCount => ItemCatalog.itemCount + EquipmentCatalog.equipmentCount;

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) =>
            ItemCatalog.GetItemDef(itemIndex) ? new PickupIndex((int)itemIndex) : PickupIndex.none;

        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) =>
            EquipmentCatalog.GetEquipmentDef(equipmentIndex) ? new PickupIndex(ItemCatalog.itemCount + (int)equipmentIndex) : PickupIndex.none;

        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            int i = pickupIndex.value;
            if (i < 0) return null;
            var item = ItemCatalog.GetItemDef((ItemIndex)i);
            if (item)
            {
                return new PickupDef { pickupIndex = pickupIndex, internalName = "ItemIndex." + item.name, nameToken = item.nameToken, itemIndex = item.itemIndex };
            }
            var equipment = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)(i - ItemCatalog.itemCount));
            return equipment
                ? new PickupDef { pickupIndex = pickupIndex, internalName = "EquipmentIndex." + equipment.name, nameToken = equipment.nameToken, equipmentIndex = equipment.equipmentIndex }
                : null;
        }
    }
}
