/*
 * Holds the plug-in's four settings as static entries filled by Bind. They stay null until
 * RandomEvents.Awake calls Bind with its config file.
 */
using BepInEx.Configuration;

namespace RandomEvents
{
    // The plug-in's own entries, in the config file's Main section.
    public static class ModConfig
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> TimeBetweenEvents;
        public static ConfigEntry<float> EventDuration;
        public static ConfigEntry<string> UnsafeItems;

        public static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("Main", "Enabled", true, "Whether random events start during a run, and whether running ones act.");
            // Both times are run seconds counted from each start; with the defaults, 60 and 90,
            // events overlap, and at most two run at once.
            TimeBetweenEvents = config.Bind("Main", "Time Between Events", 60f, "Seconds from the start of one event to the start of the next.");
            EventDuration = config.Bind("Main", "Event Duration", 90f, "Seconds an event runs before it stops.");
            UnsafeItems = config.Bind("Main", "Unsafe Items", "", "Items that ItemRush never drops, thieves never steal and UmbraAmbush's hunters never get, as a comma-separated list of item names.");
        }
    }
}
