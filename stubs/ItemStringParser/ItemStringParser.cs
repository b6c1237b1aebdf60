// Stand-in for the ItemStringParser mod: reads an item string such as
// "LunarDagger & 10xCritGlasses" (entries joined by '&', each an item's name with an optional
// "<count>x" before it) into the pickups it names and their counts. An entry that names no item is
// logged and left out.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using RoR2;

namespace ItemStringParser
{
    public static class ItemStringParser
    {
        public static void ParseItemString(string itemString, Dictionary<PickupIndex, int> pickups, ManualLogSource log)
        {
            foreach (string entry in itemString.Split('&'))
            {
                Match match = Regex.Match(entry.Trim(), @"^(?:(\d+)x)?(\w+)$");
                ItemIndex itemIndex = match.Success ? ItemCatalog.FindItemIndex(match.Groups[2].Value) : ItemIndex.None;
                if (itemIndex == ItemIndex.None)
                {
                    log.LogWarning($"No item is named in \"{entry.Trim()}\".");
                    continue;
                }
                PickupIndex pickupIndex = PickupCatalog.FindPickupIndex(itemIndex);
                pickups.TryGetValue(pickupIndex, out int count);
                pickups[pickupIndex] = count + (match.Groups[1].Success ? int.Parse(match.Groups[1].Value) : 1);
            }
        }
    }
}
