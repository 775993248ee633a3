// Stand-in for the game's item interactions (RoR2, RoR2.Items): interactor, item costs, pickup pickers, roaming item disables, item steals and the lunar transformation.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// The body is empty in this stub, so only the component's presence and its GameObject matter;
    /// the game's Interactor also finds and performs interactions.
    /// </summary>
    public class Interactor : MonoBehaviour
    {
    }

    public enum CostTypeIndex
    {
        None = -1,
        WhiteItem,
        GreenItem,
        RedItem
    }

    public class CostTypeDef
    {
        public ItemTier itemTier = ItemTier.NoTier;

        public class PayCostResults
        {
            public List<ItemIndex> itemsTaken = new List<ItemIndex>();
        }

        // An item cost counts and takes only removable items of its tier.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAffordable(int cost, Interactor activator)
        {
            var inventory = Inventory.Of(activator);
            if (!inventory) return false;
            int count = 0;
            foreach (var index in inventory.RemovableItems(def => def.tier == itemTier)) count += inventory.GetItemCount(index);
            return count >= cost;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PayCostResults PayCost(int cost, Interactor activator, GameObject purchasedObject, Xoroshiro128Plus rng, ItemIndex avoidedItemIndex)
        {
            var results = new PayCostResults();
            var inventory = Inventory.Of(activator);
            while (inventory && results.itemsTaken.Count < cost)
            {
                var candidates = inventory.RemovableItems(def => def.tier == itemTier);
                if (candidates.Count > 1) candidates.Remove(avoidedItemIndex);
                if (candidates.Count == 0) break;
                var taken = rng.NextElementUniform(candidates);
                inventory.GiveItemPermanent(taken, -1);
                results.itemsTaken.Add(taken);
            }
            return results;
        }
    }

    public static class CostTypeCatalog
    {
        static readonly ItemTier[] Tiers = { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3 };
        static CostTypeDef[] _defs;

        /// <summary>
        /// Only the three item tiers have defs in this stub, indexed from 0, and any other index
        /// gives null; the game's catalog also holds money, health, lunar coin and other costs.
        /// </summary>
        public static CostTypeDef GetCostTypeDef(CostTypeIndex costTypeIndex)
        {
            if (_defs == null)
            {
                _defs = new CostTypeDef[Tiers.Length];
                for (int i = 0; i < Tiers.Length; i++) _defs[i] = new CostTypeDef { itemTier = Tiers[i] };
            }
            int n = (int)costTypeIndex;
            return n >= 0 && n < _defs.Length ? _defs[n] : null;
        }
    }

    // A picker offers the activator's removable items, one option each.
    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public PickupIndex pickupIndex;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Option[] GetGeneratedOptionsFromInteractor(Interactor activator) => OptionsOf(activator);

        protected static Option[] OptionsOf(Interactor activator)
        {
            var inventory = Inventory.Of(activator);
            var result = new List<Option>();
            if (inventory)
            {
                foreach (var index in inventory.RemovableItems())
                {
                    result.Add(new Option { pickupIndex = PickupCatalog.FindPickupIndex(index) });
                }
            }
            return result.ToArray();
        }
    }

    public class CraftingController : PickupPickerController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Option[] GetGeneratedOptionsFromInteractor(Interactor activator) => OptionsOf(activator);
    }

    public class AcolyteUnlockPickerController : PickupPickerController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Option[] GetGeneratedOptionsFromInteractor(Interactor activator) => OptionsOf(activator);
    }

    public class RoamingItemDisableBehavior : MonoBehaviour
    {
        public CharacterBody body;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanDisableItem(ItemIndex itemIndex)
        {
            var def = ItemCatalog.GetItemDef(itemIndex);
            var inventory = Inventory.Of(body);
            return def && def.canRemove && inventory && inventory.GetItemCount(itemIndex) > 0;
        }
    }

    public class ItemStealController : MonoBehaviour
    {
        public class StolenInventoryInfo
        {
            private Inventory victimInventory;
            public Inventory thiefInventory;

            public StolenInventoryInfo(Inventory victimInventory, Inventory thiefInventory)
            {
                this.victimInventory = victimInventory;
                this.thiefInventory = thiefInventory;
            }

            // Moves up to maxStackToSteal of a removable item from the victim to the thief.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public int StealItem(ItemIndex itemIndex, int maxStackToSteal)
            {
                var def = ItemCatalog.GetItemDef(itemIndex);
                if (!def || !def.canRemove || !victimInventory) return 0;
                int count = Math.Min(maxStackToSteal, victimInventory.GetItemCountPermanent(itemIndex));
                if (count <= 0) return 0;
                victimInventory.GiveItemPermanent(itemIndex, -count);
                if (thiefInventory) thiefInventory.GiveItemPermanent(itemIndex, count);
                return count;
            }
        }
    }
}

namespace RoR2.Items
{
    // The lunar transformation: one removable item of the body's becomes one "LunarSun".
    public class LunarSunBehavior : MonoBehaviour
    {
        public CharacterBody body;
        /// <summary>
        /// The seed is a fixed 0 here, so every new behavior draws the same sequence, and no timer
        /// calls TransformItem; the game's behavior transforms items on its own over time.
        /// </summary>
        public Xoroshiro128Plus rng = new Xoroshiro128Plus(0UL);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TransformItem()
        {
            var inventory = Inventory.Of(body);
            if (!inventory) return;
            var sun = ItemCatalog.FindItemIndex("LunarSun");
            var candidates = inventory.RemovableItems(def => def.itemIndex != sun);
            if (candidates.Count == 0) return;
            inventory.GiveItemPermanent(rng.NextElementUniform(candidates), -1);
            if (sun != ItemIndex.None) inventory.GiveItemPermanent(sun, 1);
        }
    }
}
