/*
 * Builds an InLobbyConfig entry from a BepInEx ConfigFile, removes each section's "SectionEnabled"
 * fields, and then registers the entry with ModConfigCatalog. enabled reports whether the
 * InLobbyConfig plugin is loaded, looking it up once and caching the answer.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using InLobbyConfig;
using InLobbyConfig.Fields;
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;

namespace RandomEvents
{
    /// <summary>
    /// Allows users with InLobbyConfig to modify the ConfigFile in-game.
    /// </summary>
    public static class ModCompatibilityInLobbyConfig
    {
        /// <summary>
        /// Stays null until enabled is first read, then holds the cached lookup result.
        /// </summary>
        private static bool? _enabled;
        public static bool enabled
        {
            get
            {
                if (_enabled == null)
                {
                    _enabled = Chainloader.PluginInfos.ContainsKey("com.KingEnderBrine.InLobbyConfig");
                }
                return (bool)_enabled;
            }
        }

        /// <summary>
        /// NoInlining keeps this body, which refers to InLobbyConfig types, from being merged into
        /// a caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void CreateFromBepInExConfigFile(ConfigFile config, string displayName)
        {
            var inLobbyConfigEntry = ConfigFieldUtilities.CreateFromBepInExConfigFile(config, displayName);

            //remove the "SectionEnabled" fields from each section
            foreach (var section in inLobbyConfigEntry.SectionFields)
            {
                // Matches are collected first and removed afterwards, because removing from
                // section.Value while it is being enumerated would break the enumeration.
                List<IConfigField> sectionEnabled = new List<IConfigField>();
                foreach (IConfigField configField in section.Value)
                {
                    // The comparison ignores case, so a field named "sectionenabled" is removed
                    // too.
                    if (configField.DisplayName.Equals("SectionEnabled", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sectionEnabled.Add(configField);
                    }
                }
                foreach (IConfigField configField in sectionEnabled)
                {
                    (section.Value as List<IConfigField>).Remove(configField);
                }
            }

            // Registration comes after the pruning, so the registered entry no longer has the
            // removed fields.
            ModConfigCatalog.Add(inLobbyConfigEntry);
        }
    }
}
