/*
 * Tests that Chamber's starting Deadeye survives each game path that can steal, remove, disable,
 * transform, spend, offer or restack items, while another survivor loses its Deadeye through the
 * same calls. It also covers the canRemove lock that guards the item, which must come back after
 * nesting and after a throw, and the rule that each master gets the starter once. A module
 * initializer adds a second red item, Behemoth, through its own content pack. This gives every
 * path another red item to compare against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Items;
using UnityEngine;
using Xunit;

namespace ChamberMod.Tests
{
    [Collection("world")]
    public sealed class DeadeyeTests
    {
        private readonly World world;
        public DeadeyeTests(World world) { this.world = world; }

        /// <summary>
        /// Both items are looked up by name on each access, so a renamed ItemDef is missed by later
        /// lookups.
        /// </summary>
        static ItemIndex Deadeye => ItemCatalog.FindItemIndex("Deadeye");
        static ItemIndex Behemoth => ItemCatalog.FindItemIndex("Behemoth");

        /// <summary>
        /// Gives the difference between the wanted and the current permanent count, which is
        /// negative when lowering: holding 1 and asking for 0 gives -1.
        /// </summary>
        static void Set(Inventory inv, ItemIndex item, int count) => inv.GiveItemPermanent(item, count - inv.GetItemCountPermanent(item));

        [Fact]
        public void ChamberKeepsItsDeadeyeWhileOthersLoseTheirs()
        {
            Assert.Equal(1, world.Player.inventory.GetItemCount(Deadeye));
            Assert.True(world.Logged("gave the starting Deadeye", "Info"));
            // The commando is spawned far from the player; one frame lets its master set up, and
            // it must start with no Deadeye.
            CharacterBody commando = GameHost.SpawnMonster("CommandoBody", new Vector3(-150f, 0f, -150f));
            EngineLoop.RunFrames(1);
            Assert.Equal(0, commando.master.inventory.GetItemCount(Deadeye));
            try
            {
                // The same checks run for Chamber, which keeps its Deadeye, and for the commando,
                // which does not.
                TakeEverything(world.Body, keeps: true);
                TakeEverything(commando, keeps: false);
            }
            finally
            {
                // Behemoth and the Interactor added by TakeEverything are removed from the player,
                // so later tests see only the starting Deadeye.
                Set(world.Player.inventory, Behemoth, 0);
                UnityEngine.Object.Destroy(world.Body.GetComponent<Interactor>());
                UnityEngine.Object.Destroy(commando.master.gameObject);
                UnityEngine.Object.Destroy(commando.gameObject);
            }
            Assert.Equal(1, world.Player.inventory.GetItemCountPermanent(Deadeye));
        }

        // Each host call that may take an item, on a body with one Deadeye and one Behemoth (also red).
        static void TakeEverything(CharacterBody body, bool keeps)
        {
            Inventory inv = body.master.inventory;
            // The number of Deadeye the body should still count after each take: 1 for Chamber, 0
            // for anyone else.
            int kept = keeps ? 1 : 0;
            var host = new GameObject("DeadeyeHost");
            var activator = body.gameObject.AddComponent<Interactor>();
            // Each path starts from one Deadeye and one Behemoth.
            void Reset() { Set(inv, Deadeye, 1); Set(inv, Behemoth, 1); }

            Reset();
            // Stealing up to 5 returns how many were taken: 0 Deadeye from Chamber, 1 from others,
            // and 1 Behemoth in both cases.
            Assert.Equal(1 - kept, new ItemStealController.StolenInventoryInfo(inv, null).StealItem(Deadeye, 5));
            Assert.Equal(1, new ItemStealController.StolenInventoryInfo(inv, null).StealItem(Behemoth, 5));
            Assert.Equal(kept, inv.GetItemCount(Deadeye));

            Reset();
            // A negative permanent give removes the Behemoth for both bodies, but Chamber's
            // Deadeye still counts 1.
            inv.GiveItemPermanent(Deadeye, -1);
            inv.GiveItemPermanent(Behemoth, -1);
            Assert.Equal((kept, 0), (inv.GetItemCount(Deadeye), inv.GetItemCount(Behemoth)));

            Reset();
            var roam = host.AddComponent<RoamingItemDisableBehavior>();
            roam.body = body;
            // The roaming disabler may pick Deadeye only when the body is not Chamber; Behemoth
            // can always be picked.
            Assert.Equal((!keeps, true), (roam.CanDisableItem(Deadeye), roam.CanDisableItem(Behemoth)));

            var sun = host.AddComponent<LunarSunBehavior>();
            sun.body = body;
            // Two calls give the transform a chance at both red items; afterwards only Chamber's
            // Deadeye is left.
            sun.TransformItem();
            sun.TransformItem();
            Assert.Equal((kept, 0), (inv.GetItemCount(Deadeye), inv.GetItemCount(Behemoth)));

            Reset();
            CostTypeDef red = CostTypeCatalog.GetCostTypeDef(CostTypeIndex.RedItem);
            // A cost of two red items: Chamber holds only Behemoth as payable, so it cannot afford
            // it. Others pay with both, so Chamber gives 1 item and others give 2.
            Assert.Equal(!keeps, red.IsAffordable(2, activator));
            Assert.Equal(2 - kept, red.PayCost(2, activator, host, new Xoroshiro128Plus(1), ItemIndex.None).itemsTaken.Count);
            Assert.Equal((kept, 0), (inv.GetItemCount(Deadeye), inv.GetItemCount(Behemoth)));

            Reset();
            // The expected options are the red items in index order, without Deadeye for Chamber;
            // the three picker kinds must each offer exactly these.
            var offered = new[] { Deadeye, Behemoth }.Where(i => !keeps || i != Deadeye).OrderBy(i => i).Select(i => PickupCatalog.FindPickupIndex(i));
            foreach (PickupPickerController picker in new PickupPickerController[] {
                host.AddComponent<PickupPickerController>(), host.AddComponent<CraftingController>(), host.AddComponent<AcolyteUnlockPickerController>() })
                Assert.Equal(offered, picker.GetGeneratedOptionsFromInteractor(activator).Select(o => o.pickupIndex));

            // a restack gathers the red stacks into one of them; Chamber's Deadeye stays out of it
            inv.ShrineRestackInventory(new Xoroshiro128Plus(2));
            // A restack keeps the total of 2. The smaller count is 1 for Chamber, one of each, and
            // 0 for others, a single stack of 2.
            Assert.Equal(2, inv.GetItemCount(Deadeye) + inv.GetItemCount(Behemoth));
            Assert.Equal(keeps ? 1 : 0, Math.Min(inv.GetItemCount(Deadeye), inv.GetItemCount(Behemoth)));

            // a disabled stack stops counting at the recount, except Chamber's Deadeye
            Reset();
            inv.DisableItem(Deadeye);
            Assert.Equal(kept, inv.GetItemCount(Deadeye));
            // After the guarded call, the item's canRemove flag is true again.
            Assert.True(ItemCatalog.GetItemDef(Deadeye).canRemove);
            // Only the host is destroyed here; the Interactor on the body is removed by the
            // caller.
            UnityEngine.Object.Destroy(host);
        }

        [Fact]
        public void TheLockRestoresCanRemoveOnceAndAfterAThrow()
        {
            Inventory inv = world.Player.inventory;
            ItemDef def = ItemCatalog.GetItemDef(Deadeye);
            var seen = new List<bool>();
            // The thrower fails inside the restack's inventory-changed callback, which proves the
            // lock is undone when the guarded call throws.
            Action thrower = () => throw new InvalidOperationException("host failed");
            // The nested handler records canRemove before and after an inner stack update made
            // while the outer restack is still running.
            Action nested = () => { seen.Add(def.canRemove); inv.UpdateEffectiveItemStacks(Deadeye); seen.Add(def.canRemove); };

            inv.onInventoryChanged += thrower;
            try { Assert.Throws<InvalidOperationException>(() => inv.ShrineRestackInventory(new Xoroshiro128Plus(3))); }
            finally { inv.onInventoryChanged -= thrower; }
            Assert.True(def.canRemove);

            // the inner lock inside the outer one leaves canRemove false until the outer one ends
            inv.onInventoryChanged += nested;
            try { inv.ShrineRestackInventory(new Xoroshiro128Plus(3)); }
            finally { inv.onInventoryChanged -= nested; }
            // Both readings are false: the inner lock ends without freeing the flag while the
            // outer one holds it.
            Assert.Equal(new[] { false, false }, seen);
            Assert.True(def.canRemove);
            Assert.Equal(1, inv.GetItemCount(Deadeye));
        }

        [Fact]
        public void StarterIsGivenOncePerMasterAndAMissingItemOnlyWarns()
        {
            ItemDef def = ItemCatalog.GetItemDef(Deadeye);
            CharacterBody first;
            // Renaming the ItemDef makes the by-name lookup fail for this first body, so the
            // starter is skipped with a warning; the name is put back even if the spawn throws.
            def.name = "DeadeyeUnloaded";
            try
            {
                first = GameHost.SpawnMonster("ChamberBody", new Vector3(150f, 0f, 150f));
                EngineLoop.RunFrames(1);
            }
            finally { def.name = "Deadeye"; }
            CharacterMaster master = first.master;
            Assert.True(world.Logged("item 'Deadeye' is not in the catalog", "Warning"));
            Assert.Equal(0, master.inventory.GetItemCount(Deadeye));

            // the next body of that master gets it, and no later one
            CharacterBody second = master.SpawnBody(new Vector3(150f, 1f, 140f), Quaternion.identity);
            EngineLoop.RunFrames(1);
            CharacterBody third = master.SpawnBody(new Vector3(150f, 1f, 130f), Quaternion.identity);
            EngineLoop.RunFrames(1);
            Assert.Equal(1, master.inventory.GetItemCountPermanent(Deadeye));
            foreach (var o in new UnityEngine.Object[] { first.gameObject, second.gameObject, third.gameObject, master.gameObject })
                UnityEngine.Object.Destroy(o);
            // One frame lets the destroys take effect before the next test.
            EngineLoop.RunFrames(1);
        }
    }

    // One more red item, added by its own content pack before the game loads, as another plugin would.
    static class BehemothContent
    {
        /// <summary>
        /// The initializer runs when the test assembly loads, before the game collects its content
        /// packs, so Behemoth is in the item catalog like any plugin's item.
        /// </summary>
        [ModuleInitializer]
        internal static void Add() => ContentManager.collectContentPackProviders
            += add => add(new ChamberExample.ItemContent("tests.behemoth", "Behemoth", null));
    }
}
