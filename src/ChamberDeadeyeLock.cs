using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using UnityEngine;

namespace ChamberMod
{
    // Keeps Deadeye on Chamber. While a call that may transform, spend or count Chamber's Deadeye runs,
    // Deadeye's canRemove is held false; roaming disables, steals and negative grants of Chamber's
    // Deadeye are refused outright. Every prefix that refuses reports it.
    internal static class ChamberDeadeyeLock
    {
        static ManualLogSource _log;
        static ItemDef _deadeye;
        static bool _looked;
        // nested calls share one lock; canRemove comes back when the outermost one ends
        static int _depth;
        static bool _wasRemovable;

        /// <summary>
        /// The catalog is searched once, and only after it has items; a lookup that finds no
        /// Deadeye stays null for the rest of the session.
        /// </summary>
        static ItemDef Deadeye
        {
            get
            {
                if (!_looked && ItemCatalog.itemCount > 0)
                {
                    _looked = true;
                    _deadeye = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("Deadeye"));
                }
                return _deadeye;
            }
        }

        internal static void Apply(ManualLogSource log)
        {
            _log = log;
            var harmony = new Harmony("jdoe.chamber.deadeyelock");
            // the prefix locks before canRemove is read and the finalizer puts it back however the call
            // ends, so the lock is for the call and nothing outside it
            Wrap(harmony, AccessTools.Method(typeof(LunarSunBehavior), "TransformItem"), nameof(LockForBehavior), log);
            // Both the cost check and the payment take the lock, so an item cost never counts or
            // spends Chamber's Deadeye.
            Wrap(harmony, AccessTools.Method(typeof(CostTypeDef), nameof(CostTypeDef.IsAffordable), new[] { typeof(int), typeof(Interactor) }), nameof(LockForActivator), log);
            Wrap(harmony, AccessTools.Method(typeof(CostTypeDef), nameof(CostTypeDef.PayCost), new[] { typeof(int), typeof(Interactor), typeof(GameObject), typeof(Xoroshiro128Plus), typeof(ItemIndex) }), nameof(LockForActivator), log);
            // DeclaredMethod binds each host's own method, not an inherited one, so each host is
            // patched on its own.
            foreach (var host in new[] { typeof(PickupPickerController), typeof(CraftingController), typeof(AcolyteUnlockPickerController) })
            {
                Wrap(harmony, AccessTools.DeclaredMethod(host, "GetGeneratedOptionsFromInteractor"), nameof(LockForActivator), log);
            }
            Wrap(harmony, AccessTools.Method(typeof(Inventory), nameof(Inventory.ShrineRestackInventory)), nameof(LockForInventory), log);
            // only a recount of Deadeye in Chamber's inventory takes the lock
            Wrap(harmony, AccessTools.Method(typeof(Inventory), "UpdateEffectiveItemStacks", new[] { typeof(ItemIndex) }), nameof(LockForItemCount), log);
            // a roaming item disable never picks Chamber's Deadeye
            WrapUnlocked(harmony, AccessTools.Method(typeof(RoamingItemDisableBehavior), "CanDisableItem"), nameof(RefuseRoam), log);
            // a steal never takes Chamber's Deadeye
            var stolenInventoryInfo = AccessTools.Inner(typeof(ItemStealController), "StolenInventoryInfo");
            // The steal method lives on a nested type, so a missing nested type logs a warning
            // instead of throwing.
            WrapUnlocked(harmony, stolenInventoryInfo != null ? AccessTools.Method(stolenInventoryInfo, "StealItem") : null, nameof(RefuseSteal), log);
            // and no negative grant removes it
            WrapUnlocked(harmony, AccessTools.Method(typeof(Inventory), nameof(Inventory.GiveItemPermanent), new[] { typeof(ItemIndex), typeof(int) }), nameof(GuardRemoval), log);
        }

        static bool IsChamber(CharacterBody body)
        {
            // Identification is by the body's name token only.
            return body && body.baseNameToken == "CHAMBER_BODY_NAME";
        }

        static bool IsChamber(Inventory inventory)
        {
            var master = inventory ? inventory.GetComponent<CharacterMaster>() : null;
            if (!master) return false;
            var body = master.GetBody();
            // between a death and the respawn the master still holds the inventory with no body
            return body ? IsChamber(body) : master.bodyPrefab && IsChamber(master.bodyPrefab.GetComponent<CharacterBody>());
        }

        // returns whether this call took the lock, so the finalizer releases it
        static bool Lock(bool chamber)
        {
            var deadeye = chamber ? Deadeye : null;
            if (!deadeye) return false;
            // Only the outermost lock saves canRemove and clears it; inner calls only raise the
            // depth, so the saved value is never overwritten with false.
            if (_depth++ == 0)
            {
                _wasRemovable = deadeye.canRemove;
                deadeye.canRemove = false;
            }
            return true;
        }

        static void LockForBehavior(LunarSunBehavior __instance, out bool __state)
        {
            __state = Lock(__instance && IsChamber(__instance.body));
        }

        static void LockForActivator(Interactor activator, out bool __state)
        {
            __state = Lock(activator && IsChamber(activator.GetComponent<CharacterBody>()));
        }

        static void LockForInventory(Inventory __instance, out bool __state)
        {
            __state = Lock(IsChamber(__instance));
        }

        static void LockForItemCount(Inventory __instance, ItemIndex itemIndex, out bool __state)
        {
            // The inventory check is skipped for other items because it is short-circuited.
            __state = IsDeadeye(itemIndex) && Lock(IsChamber(__instance));
        }

        static bool IsDeadeye(ItemIndex itemIndex)
        {
            return Deadeye && itemIndex == Deadeye.itemIndex;
        }

        // false from a prefix means the original never runs
        static bool RefuseRoam(RoamingItemDisableBehavior __instance, ItemIndex itemIndex, ref bool __result)
        {
            if (IsDeadeye(itemIndex) && __instance && IsChamber(__instance.body))
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Releases only when this call's prefix took the lock. Returning the exception unchanged
        /// lets the original error propagate.
        /// </summary>
        static Exception Unlock(bool __state, Exception __exception)
        {
            // as a finalizer this puts canRemove back also when the original throws
            if (__state && --_depth == 0 && Deadeye) Deadeye.canRemove = _wasRemovable;
            return __exception;
        }

        /// <summary>
        /// Three underscores give the prefix the private field victimInventory of the patched
        /// instance.
        /// </summary>
        static bool RefuseSteal(ItemIndex itemIndex, Inventory ___victimInventory, ref int __result)
        {
            if (Deadeye && itemIndex == Deadeye.itemIndex && IsChamber(___victimInventory))
            {
                _log?.LogInfo("[Chamber] kept Chamber's Deadeye: a steal was refused");
                // Zero is the stolen count reported to the caller, so nothing is taken.
                __result = 0;
                return false;
            }
            return true;
        }

        static bool GuardRemoval(Inventory __instance, ItemIndex itemIndex, int countToAdd)
        {
            // Positive and zero grants, other items and other inventories pass through; only a
            // negative count of Chamber's Deadeye is blocked.
            if (countToAdd >= 0 || !Deadeye || itemIndex != Deadeye.itemIndex || !IsChamber(__instance))
            {
                return true;
            }
            _log?.LogInfo($"[Chamber] kept Chamber's Deadeye: a removal of {-countToAdd} was refused");
            return false;
        }

        // prefixes that decide on their own and take no lock, so they need no finalizer
        static void WrapUnlocked(Harmony harmony, MethodBase method, string prefix, ManualLogSource log) => Wrap(harmony, method, prefix, log, unlockAfter: false);

        static void Wrap(Harmony harmony, MethodBase method, string prefix, ManualLogSource log, bool unlockAfter = true)
        {
            try
            {
                // A missing method reaches the same warning as a failed patch, so one absent
                // target never stops the others.
                if (method == null) throw new MissingMethodException("not found");
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(ChamberDeadeyeLock), prefix),
                    finalizer: unlockAfter ? new HarmonyMethod(typeof(ChamberDeadeyeLock), nameof(Unlock)) : null);
            }
            catch (Exception e)
            {
                log.LogWarning($"[Chamber] Deadeye lock: {method?.DeclaringType?.Name}.{method?.Name} ({prefix}) not patched: {e.Message}");
            }
        }
    }
}
