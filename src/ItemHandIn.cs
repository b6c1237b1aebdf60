/*
 * Rewrites the IL of several item hand-in and cleanse methods so that each call to
 * Inventory.GetItemCountEffective(ItemIndex) in them goes through GetOwnItemCount instead. That
 * count leaves out channeled stacks while the mod is enabled.
 */
using MonoMod.Cil;
using RoR2;
using System;

namespace RandomEvents
{
    /// <summary>
    /// Makes it so handing in items doesn't count the temporary stacks of it from events.
    /// </summary>
    public static class ItemHandIn
    {
        public static void Hook()
        {
            IL.RoR2.DrifterHoardController.InsertItem += CountOwnItems;
            IL.RoR2.CharacterAI.DroneAssemblyStation.OfferItem += CountOwnItems;
            IL.RoR2.CharacterAI.LemurianEggController.OfferItem += CountOwnItems;
            IL.RoR2.ShrineCleanseBehavior.InventoryIsCleansable += CountOwnItems;
            IL.RoR2.ShrineCleanseBehavior.CleanseInventoryServer += CountOwnItems;
        }
        
        private static void CountOwnItems(ILContext il)
        {
            var getItemCountEffective = typeof(Inventory).GetMethod(nameof(Inventory.GetItemCountEffective), new Type[] { typeof(ItemIndex) });
            ILCursor c = new ILCursor(il);
            int replacedCount = 0;
            // Loops so that every matching call in the method is replaced, not only the first;
            // each search starts after the delegate just emitted.
            while (c.TryGotoNext(x => x.MatchCallOrCallvirt(getItemCountEffective)))
            {
                c.Remove();
                // The inventory and index pushed for the removed call stay on the stack, so the
                // delegate consumes them and leaves an int in its place.
                c.EmitDelegate<Func<Inventory, ItemIndex, int>>(GetOwnItemCount);
                replacedCount++;
            }
            if (replacedCount == 0)
            {
                Log.LogError("ItemHandIn: no item count found in " + il.Method.FullName);
            }
        }

        private static int GetOwnItemCount(Inventory inventory, ItemIndex itemIndex)
        {
            int count = inventory.GetItemCountEffective(itemIndex);
            //only if events are enabled; temporary items shouldn't count
            if (ModConfig.Enabled.Value)
            {
                // Example: 5 effective and 3 channeled gives 2. A negative channeled count is
                // clamped to 0 so it never adds stacks, and the final clamp turns 1 effective with
                // 3 channeled into 0.
                count -= Math.Max(0, inventory.GetItemCountChanneled(itemIndex));
            }
            return Math.Max(0, count);
        }
    }
}
