// Stand-in for the game's Inventory (RoR2): permanent item stacks on a master, disabled stacks and the effective count read by the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// This stub is a plain MonoBehaviour, so the stacks live only on this object; the game's
    /// Inventory is a NetworkBehaviour that syncs its stacks to clients.
    /// </summary>
    public class Inventory : MonoBehaviour
    {
        int[] _permanent = new int[0];
        int[] _disabled = new int[0];
        int[] _effective = new int[0];

        public event Action onInventoryChanged;

        bool Valid(ItemIndex itemIndex)
        {
            int n = ItemCatalog.itemCount;
            if (_permanent.Length < n)
            {
                Array.Resize(ref _permanent, n);
                Array.Resize(ref _disabled, n);
                Array.Resize(ref _effective, n);
            }
            return (int)itemIndex >= 0 && (int)itemIndex < n;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveItemPermanent(ItemIndex itemIndex, int countToAdd)
        {
            if (!Valid(itemIndex) || countToAdd == 0) return;
            int i = (int)itemIndex;
            _permanent[i] = Math.Max(0, _permanent[i] + countToAdd);
            _disabled[i] = Math.Min(_disabled[i], _permanent[i]);
            UpdateEffectiveItemStacks(itemIndex);
            onInventoryChanged?.Invoke();
        }

        public int GetItemCount(ItemIndex itemIndex) => Valid(itemIndex) ? _effective[(int)itemIndex] : 0;

        public int GetItemCount(ItemDef itemDef) => itemDef ? GetItemCount(itemDef.itemIndex) : 0;

        public int GetItemCountPermanent(ItemIndex itemIndex) => Valid(itemIndex) ? _permanent[(int)itemIndex] : 0;

        // A disabled stack stops counting until the item is recounted as not removable.
        public void DisableItem(ItemIndex itemIndex)
        {
            if (!Valid(itemIndex) || _disabled[(int)itemIndex] >= _permanent[(int)itemIndex]) return;
            _disabled[(int)itemIndex]++;
            UpdateEffectiveItemStacks(itemIndex);
            onInventoryChanged?.Invoke();
        }

        // The effective count is the permanent stacks less the disabled ones; an item that cannot
        // be removed is never counted as disabled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateEffectiveItemStacks(ItemIndex itemIndex)
        {
            if (!Valid(itemIndex)) return;
            int i = (int)itemIndex;
            var def = ItemCatalog.GetItemDef(itemIndex);
            _effective[i] = _permanent[i] - (def.canRemove ? _disabled[i] : 0);
        }

        // Each tier's removable stacks are gathered into one item of that tier picked at random.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShrineRestackInventory(Xoroshiro128Plus rng)
        {
            Valid(ItemIndex.None);
            var byTier = new Dictionary<ItemTier, List<ItemIndex>>();
            for (int i = 0; i < _permanent.Length; i++)
            {
                var def = ItemCatalog.GetItemDef((ItemIndex)i);
                if (_permanent[i] <= 0 || !def.canRemove || def.tier == ItemTier.NoTier) continue;
                if (!byTier.TryGetValue(def.tier, out var list)) byTier[def.tier] = list = new List<ItemIndex>();
                list.Add((ItemIndex)i);
            }
            foreach (var list in byTier.Values)
            {
                int total = 0;
                foreach (var index in list)
                {
                    total += _permanent[(int)index];
                    _permanent[(int)index] = 0;
                    _disabled[(int)index] = 0;
                }
                _permanent[(int)rng.NextElementUniform(list)] = total;
                foreach (var index in list) UpdateEffectiveItemStacks(index);
            }
            onInventoryChanged?.Invoke();
        }

        internal List<ItemIndex> RemovableItems(Func<ItemDef, bool> filter = null)
        {
            var result = new List<ItemIndex>();
            for (int i = 0; i < ItemCatalog.itemCount; i++)
            {
                var def = ItemCatalog.GetItemDef((ItemIndex)i);
                if (def.canRemove && GetItemCount((ItemIndex)i) > 0 && (filter == null || filter(def))) result.Add((ItemIndex)i);
            }
            return result;
        }

        internal static Inventory Of(CharacterBody body) => body && body.master ? body.master.inventory : null;

        internal static Inventory Of(Interactor activator) => activator ? Of(activator.GetComponent<CharacterBody>()) : null;
    }

    // xoroshiro128+ random numbers, seeded through splitmix64.
    public class Xoroshiro128Plus
    {
        ulong _s0, _s1;

        public Xoroshiro128Plus(ulong seed)
        {
            _s0 = SplitMix(ref seed);
            _s1 = SplitMix(ref seed);
        }

        static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong nextUlong
        {
            get
            {
                ulong s0 = _s0, s1 = _s1, result = s0 + s1;
                s1 ^= s0;
                _s0 = ((s0 << 24) | (s0 >> 40)) ^ s1 ^ (s1 << 16);
                _s1 = (s1 << 37) | (s1 >> 27);
                return result;
            }
        }

        public int RangeInt(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));

        public T NextElementUniform<T>(List<T> list) => list[RangeInt(0, list.Count)];
    }
}
