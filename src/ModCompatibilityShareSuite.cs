/*
 * Reports whether ShareSuite is loaded, looking it up once and caching the answer in _enabled. It
 * also lets callers attach an extra pickup validity check to ShareSuite's ItemSharingHooks.
 */
using BepInEx.Bootstrap;
using RoR2;
using ShareSuite;
using System;
using System.Runtime.CompilerServices;

namespace RandomEvents
{
    /// <summary>
    /// Allows users with ShareSuite to know what items are from events.
    /// </summary>
    public static class ModCompatibilityShareSuite
    {
        private static bool? _enabled;
        public static bool enabled
        {
            get
            {
                if (_enabled == null)
                {
                    _enabled = Chainloader.PluginInfos.ContainsKey("com.funkfrog_sipondo.sharesuite");
                }
                return (bool)_enabled;
            }
        }

        /// <summary>
        /// NoInlining keeps this body, which refers to ShareSuite types, from being merged into a
        /// caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void AddPickupEventHandler(Func<GenericPickupController, CharacterBody, bool> f)
        {
            // Adds f to the multicast handler. Passing the same f twice subscribes it twice.
            ItemSharingHooks.AdditionalPickupValidityChecks += f;
        }
    }
}
