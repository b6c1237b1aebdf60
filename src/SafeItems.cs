/*
 * Builds the list of item indices that random item grants may draw from: visible items in the
 * first three tiers, limited to those available in the current run when one exists. It leaves out
 * items tagged OnKillEffect and every name in the comma-separated UnsafeItems setting. Each call
 * reads the setting again, so config changes apply on the next call.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace RandomEvents
{
    public static class SafeItems
    {
        static readonly ItemTier[] Tiers = {
            ItemTier.Tier1,
            ItemTier.Tier2,
            ItemTier.Tier3
        };
        
        public static List<ItemIndex> Get()
        {
            // Case-insensitive.
            HashSet<string> unsafeItems = new HashSet<string>(
                ModConfig.UnsafeItems.Value.Split(',')
                    .Select((name) => name.Trim())
                    .Where((name) => name.Length > 0),
                System.StringComparer.OrdinalIgnoreCase);

            // Outside a run, Run.instance is null and the availability check is skipped. Config
            // names are compared with itemDef.name, so "A, ,b" excludes items named A and B and
            // drops the blank entry.
            return ItemCatalog.allItemDefs
                .Where((itemDef) => itemDef != null
                    && !itemDef.hidden
                    && Tiers.Contains(itemDef.tier)
                    && (Run.instance == null || Run.instance.availableItems.Contains(itemDef.itemIndex))
                    && !itemDef.ContainsTag(ItemTag.OnKillEffect)
                    && !unsafeItems.Contains(itemDef.name))
                .Select((itemDef) => itemDef.itemIndex)
                .ToList();
        }
    }
}
