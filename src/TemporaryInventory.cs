using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RandomEvents
{
    // Items one event lends a body: they go into the body's inventory as channeled stacks (so that
    // handing items in does not count them), the counts given are kept, and all of them are taken
    // back when the component is destroyed.
    public class TemporaryInventory : MonoBehaviour
    {
        public readonly Dictionary<ItemIndex, int> temporaryItems = new Dictionary<ItemIndex, int>();

        // Kept from the start, so the items still go back when the body dies before this
        // component: a player's master keeps its inventory.
        private Inventory inventory;

        // The inventory of that object among the given ones, or null.
        public static TemporaryInventory Find(GameObject owner, List<TemporaryInventory> list)
        {
            return list.Find(inventory => inventory != null && inventory.gameObject == owner);
        }

        public void GiveTemporaryItem(ItemIndex item, int count = 1)
        {
            if (inventory == null || count <= 0)
            {
                return;
            }
            inventory.GiveItemChanneled(item, count);
            temporaryItems[item] = temporaryItems.GetValueOrDefault(item) + count;
        }

        // Takes back no more than this component gave.
        public void RemoveTemporaryItem(ItemIndex item, int count)
        {
            count = Mathf.Min(count, temporaryItems.GetValueOrDefault(item));
            if (inventory == null || count <= 0)
            {
                return;
            }
            inventory.RemoveItemChanneled(item, count);
            if (temporaryItems[item] == count)
            {
                temporaryItems.Remove(item);
            }
            else
            {
                temporaryItems[item] -= count;
            }
        }

        private void Awake()
        {
            inventory = TryGetComponent(out CharacterBody body) ? body.inventory : null;
        }

        private void OnDestroy()
        {
            foreach (KeyValuePair<ItemIndex, int> item in new List<KeyValuePair<ItemIndex, int>>(temporaryItems))
            {
                RemoveTemporaryItem(item.Key, item.Value);
            }
        }
    }
}
