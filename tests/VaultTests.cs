/*
 * Tests a chest that accepts a single item kind, set by the first item put into it. Stacks that
 * don't fit in its visible rows move to a backing store, and an upgrade piece placed close enough
 * raises its capacity. The HaulingTests helpers build pieces, hand items to the local player and
 * advance simulated time, and the vault's settling happens during that time. The last test calls
 * the VaultRules arithmetic directly, without any world objects.
 */
using System.Linq;
using Fenvelor.Vault;
using UnityEngine;
using Xunit;

namespace Fenvelor.Tests
{
    /// <summary>
    /// The shared collection stops xunit from running these tests in parallel with the others in
    /// it, since each one moves the single local player.
    /// </summary>
    [Collection("plugin")]
    public sealed class VaultTests
    {
        [Fact]
        public void FirstItemFixesTheKindSlotsSpillToBacklogAndUpgradeRaisesCapacity()
        {
            Vector3 at = new Vector3(5600, 0, 0);
            Player player = Player.m_localPlayer;
            player.transform.position = at + new Vector3(2, 0, 0);
            VaultChest vault = HaulingTests.Build("Fenvelor_Vault", at).GetComponent<VaultChest>();
            Inventory grid = vault.Chest.GetInventory(), own = player.GetInventory();
            HaulingTests.RunSeconds(2);

            Assert.True(grid.MoveItemToThis(own, HaulingTests.Give("Wood", 4)));
            Assert.Equal("Wood", vault.Item);
            HaulingTests.Give("Wood", 2);
            // The player's stack (2 + 4) goes onto the one the vault holds.
            Assert.True(grid.MoveItemToThis(own, HaulingTests.Give("Wood", 4)));
            // The first move leaves 4 in the vault and the merged stack adds 6, giving 10, with
            // none left on the player.
            Assert.Equal((10, 0), (grid.CountItems("Wood"), own.CountItems("Wood")));
            Assert.False(grid.MoveItemToThis(own, HaulingTests.Give("Stone", 10)));
            Assert.Equal("This Deephold holds only Wood", player.m_messages.Last().Value);
            // Clearing a vault that still holds items leaves its item kind in place.
            vault.RequestClear();
            Assert.Equal("Wood", vault.Item);

            // 26 stacks of 50 add 1300 wood, so with the 10 already stored the vault should end
            // with 1310.
            for (int i = 0; i < 26; i++) HaulingTests.Give("Wood", 50);
            // The grid fills, the settle moves full stacks to the backlog, and the next "stack all" puts the rest in.
            for (int i = 0; i < 3; i++)
            {
                grid.StackAll(own);
                HaulingTests.RunSeconds(3);
            }
            Assert.Equal(0, own.CountItems("Wood"));
            Assert.Equal(1310, vault.Total);
            // Slot index y * 8 + x below 24 means only the first three rows of the 8-wide grid are
            // used. The failure message lists each slot and the store so a bad layout can be read
            // from the test output.
            Assert.True(vault.Stored > 0 && grid.GetAllItems().All(s => s.m_gridPos.y * 8 + s.m_gridPos.x < 24), string.Join(",", grid.GetAllItems().Select(s => s.m_gridPos + ":" + s.m_stack)) + " stored=" + vault.Stored);

            Assert.Equal(75, vault.CapacityStacks);
            // An upgrade 9 units away is refused and one 3 units away is accepted. The capacity
            // rises only after the next few seconds of settling.
            Assert.Null(HaulingTests.Build("Fenvelor_VaultUpgrade1", at + new Vector3(0, 0, 9)));
            Assert.NotNull(HaulingTests.Build("Fenvelor_VaultUpgrade1", at + new Vector3(0, 0, 3)));
            HaulingTests.RunSeconds(6);
            Assert.Equal(200, vault.CapacityStacks);
        }
    
        [Fact]
        public void HaulwrightWaitsOnAnUnsetDeepholdThenFillsIt()
        {
            Vector3 at = new Vector3(5600, 0, 80);
            var (post, record) = HaulingTests.Summon(at);
            Container from = HaulingTests.Chest(at + new Vector3(4, 0, 3), ("Wood", 40));
            VaultChest vault = HaulingTests.Build("Fenvelor_Vault", at + new Vector3(-2, 0, 3)).GetComponent<VaultChest>();
            HaulingTests.RunSeconds(2);
            HaulingTests.SetRoute(record, from.gameObject, vault.gameObject);
            HaulingTests.RunSeconds(100);
            // A route into a vault with no item kind set leaves the hauler reporting the NoItem
            // hint, and the 40 wood stay in the source chest.
            Assert.Contains(VaultHint.NoItem, Fenvelor.Hauling.HaulerRecord.Read(record).Status);
            Assert.Equal(40, from.GetInventory().CountItems("Wood"));

            // One wood put in by hand sets the item kind, and the hauler then moves all 40, giving
            // 41.
            Assert.True(vault.Chest.GetInventory().MoveItemToThis(Player.m_localPlayer.GetInventory(), HaulingTests.Give("Wood", 1)));
            HaulingTests.RunSeconds(60);
            Assert.Equal(41, vault.Total);
            Assert.Equal(0, from.GetInventory().CountItems("Wood"));
        }

        [Fact]
        public void ClearForgetsTheItemOnlyOnceEmpty()
        {
            Vector3 at = new Vector3(5600, 0, 30);
            Player.m_localPlayer.transform.position = at + new Vector3(2, 0, 0);
            VaultChest vault = HaulingTests.Build("Fenvelor_Vault", at).GetComponent<VaultChest>();
            Inventory grid = vault.Chest.GetInventory(), own = Player.m_localPlayer.GetInventory();
            ItemDrop.ItemData stone = HaulingTests.Give("Stone", 5);
            Assert.True(grid.MoveItemToThis(own, stone));
            Assert.Equal("Stone", vault.Item);
            // Taking the only stack back out empties the vault, so the clear now resets the item
            // kind.
            Assert.True(own.MoveItemToThis(grid, grid.GetAllItems().Single()));
            vault.RequestClear();
            Assert.Equal("", vault.Item);
        }

        [Fact]
        public void LayoutRefillsTheTopRowThenSpillsTheBottomRowsUpToTheStoreLimit()
        {
            int[] slots = new int[VaultRules.Slots];
            slots[0] = 20; slots[8] = 50; slots[9] = 50; slots[16] = 30;
            // Top room 8 x 50 - 20 = 380 takes all 130 of the bottom rows, then 250 from the store.
            int[] next = VaultRules.Layout(slots, 300, 50, 1000, out long store);
            // Of the 300 in the store, 250 went up to the top row, which leaves 50.
            Assert.Equal(50, store);
            Assert.Equal(400, next.Take(8).Sum());
            Assert.Equal(0, next.Skip(8).Sum());
            // A full top row sends the bottom rows to the store, but only up to its limit.
            slots = Enumerable.Repeat(50, VaultRules.Slots).ToArray();
            next = VaultRules.Layout(slots, 0, 50, 120, out store);
            Assert.Equal(120, store);
            // The 16 full bottom slots hold 800, and 120 of that goes to the store.
            Assert.Equal(800 - 120, next.Skip(8).Sum());
            // An array whose length differs from VaultRules.Slots is rejected.
            Assert.Throws<System.ArgumentException>(() => VaultRules.Layout(new int[5], 0, 50, 0, out _));

            // 200 stacks less the 24 grid slots leaves 176 stacks, or 8800, for the store. At 10
            // stacks that difference is negative and the limit is 0.
            Assert.Equal(200 * 50 - 24 * 50, VaultRules.StoreLimit(200, 50));
            Assert.Equal(0, VaultRules.StoreLimit(10, 50));
            Assert.False(VaultRules.Accepts(true, 3750, VaultRules.Capacity(75, 50), 0, 0));
            Assert.True(VaultRules.Accepts(true, 3749, VaultRules.Capacity(75, 50), 0, VaultRules.StoreLimit(75, 50)));
            Assert.False(VaultRules.Accepts(false, 0, 100, 0, 0));
            Assert.False(VaultRules.Qualifies(1, 1, 0));
            Assert.False(VaultRules.Qualifies(50, 2, 0));
            Assert.False(VaultRules.Matches("Wood", 1, 1, 0, "Wood", 0));
            Assert.Equal(200, VaultRules.CapacityStacks(VaultRules.BestLevel(new[] { 1, 7 })));
        }
    }
}
