using MonoMod.Cil;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RandomEvents
{
    /// <summary>
    /// Lets events swap items between inventories.
    /// </summary>
    public class ItemSwap
    {
        /// <summary>
        /// Built once on first use from ItemCatalog, so the catalog must be fully loaded before the
        /// first IsSwappable call.
        /// </summary>
        private static HashSet<ItemIndex> kept;

        /// <summary>
        /// Returns true if the item is swappable.
        /// </summary>
        public static bool IsSwappable(ItemIndex itemIndex)
        {
            ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
            return itemDef != null && !itemDef.hidden && !GetKeptItems().Contains(itemIndex);
        }

        private static HashSet<ItemIndex> GetKeptItems()
        {
            if (kept != null)
            {
                return kept;
            }

            //the "Consumed" items and their unconsumed counterparts are kept
            kept = new HashSet<ItemIndex>();
            foreach (ItemDef itemDef in ItemCatalog.allItemDefs)
            {
                if (itemDef.name.EndsWith("Consumed"))
                {
                    kept.Add(itemDef.itemIndex);

                    // Example: a "XConsumed" item also keeps "X", if an item with that name
                    // exists.
                    ItemIndex unconsumedItemIndex = ItemCatalog.FindItemIndex(itemDef.name.Substring(0, itemDef.name.Length - "Consumed".Length));
                    if (unconsumedItemIndex != ItemIndex.None)
                    {
                        kept.Add(unconsumedItemIndex);
                    }
                }
                //and the memory pages
                if (itemDef.name.StartsWith("Page"))
                {
                    kept.Add(itemDef.itemIndex);
                }
            }

            //and these specific items
            foreach (ItemDef itemDef in new ItemDef[] {
                DLC2Content.Items.ExtraStatsOnLevelUp,
                DLC1Content.Items.LunarSun,
                DLC3Content.Items.ExtraEquipment,
                RoR2Content.Items.EquipmentMagazine,
                RoR2Content.Items.BeetleGland,
                RoR2Content.Items.RoboBallBuddy
            })
            {
                if (itemDef != null)
                {
                    kept.Add(itemDef.itemIndex);
                }
            }

            return kept;
        }

        /// <summary>
        /// Returns an item stack array for the inventory, but with items that aren't swappable not counted.
        /// </summary>
        public static int[] GetItems(Inventory inventory)
        {
            // Only permanent stacks are read, so items already channeled to a character are never
            // lent on again.
            int[] stacks = new int[ItemCatalog.itemCount];
            inventory.WriteAllPermanentItemStacks(stacks);
            for (int i = 0; i < stacks.Length; i++)
            {
                if (!IsSwappable((ItemIndex)i))
                {
                    stacks[i] = 0;
                }
            }
            return stacks;
        }

        //temporary items which swap inventories with another character
        private readonly Dictionary<CharacterMaster, int[]> differences = new Dictionary<CharacterMaster, int[]>();

        /// <summary>
        /// Swaps items between each holder and the corresponding owner.
        /// That is, "holder i" takes items of "owner i", for each i.
        /// </summary>
        public void Lend(IList<CharacterMaster> holders, IList<CharacterMaster> owners)
        {
            Return();
            // All inventories are read before any lending, so a character that is both holder and
            // owner still passes on its own items. For example, two players can trade this way.
            // Distinct keeps ToDictionary from throwing on repeated masters.
            var itemsMap = holders.Concat(owners).Distinct().ToDictionary(master => master, master => GetItems(master.inventory));

            // Holders and owners pair by index; owners needs at least as many entries as holders.
            for (int i = 0; i < holders.Count; i++)
            {
                Lend(holders[i], itemsMap[holders[i]], itemsMap[owners[i]]);
            }
        }

        /// <summary>
        /// Gives the holder a temporary copy of the given items.
        /// </summary>
        public void Lend(CharacterMaster holder, int[] items)
        {
            // A holder that already has a loan keeps it; Return() must run first to change it.
            if (differences.ContainsKey(holder))
            {
                return;
            }

            Lend(holder, GetItems(holder.inventory), items);
        }

        private void Lend(CharacterMaster holder, int[] own, int[] items)
        {
            int[] difference = new int[own.Length];
            for (int i = 0; i < own.Length; i++)
            {
                // Example: owner has 3, holder has 1, so 2 are lent. If the owner has 0 and the
                // holder 4, -4 channeled stacks cancel the holder's own.
                difference[i] = items[i] - own[i];
                if (difference[i] != 0)
                {
                    //lend (or revoke) the items required for ownership equal to that of the "owner"
                    holder.inventory.GiveItemChanneled((ItemIndex)i, difference[i]);
                }
            }
            // Recorded so Return can apply exactly the opposite amounts.
            differences[holder] = difference;
        }

        /// <summary>
        /// Takes back items lent to the holders. Done automatically if Lend(..) is called again.
        /// </summary>
        public void Return()
        {
            foreach ((CharacterMaster holder, int[] swapped) in differences)
            {
                // Destroyed holders are skipped, but Clear still drops their entries.
                if (holder == null || holder.inventory == null)
                {
                    continue;
                }

                for (int i = 0; i < swapped.Length; i++)
                {
                    if (swapped[i] != 0)
                    {
                        holder.inventory.GiveItemChanneled((ItemIndex)i, -swapped[i]);
                    }
                }
            }
            differences.Clear();
        }
    }
}
