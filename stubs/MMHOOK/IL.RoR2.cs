// Stand-in for MMHOOK's IL.RoR2 hooks: for each game method whose IL the mod rewrites, the event
// that subscribes a manipulator. There is no game IL here, so the manipulators are kept, all in
// one list, and none is run.
using MonoMod.Cil;

namespace IL
{
    internal static class Manipulators
    {
        /// <summary>
        /// Every event adds to and removes from this one list, so nothing records which game method
        /// a manipulator was given for. MMHOOK instead applies each manipulator to its own method's
        /// IL when it is added.
        /// </summary>
        internal static readonly On.HookList<ILContext.Manipulator> kept = new On.HookList<ILContext.Manipulator>();
    }
}

namespace IL.RoR2
{
    public static class CharacterBody
    {
        public static event ILContext.Manipulator UpdateAllTemporaryVisualEffects { add => Manipulators.kept.Add(value); remove => Manipulators.kept.Remove(value); }
    }

    public static class HealthComponent
    {
        public static event ILContext.Manipulator TakeDamageProcess { add => Manipulators.kept.Add(value); remove => Manipulators.kept.Remove(value); }
    }

    public static class CharacterMaster
    {
        public static event ILContext.Manipulator OnInventoryChanged { add => Manipulators.kept.Add(value); remove => Manipulators.kept.Remove(value); }
    }

    public static class DrifterHoardController
    {
        public static event ILContext.Manipulator InsertItem { add => Manipulators.kept.Add(value); remove => Manipulators.kept.Remove(value); }
    }

    public static class ShrineCleanseBehavior
    {
        public static event ILContext.Manipulator InventoryIsCleansable { add => Manipulators.kept.Add(value); remove => Manipulators.kept.Remove(value); }
        public static event ILContext.Manipulator CleanseInventoryServer { add => Manipulators.kept.Add(value); remove => Manipulators.kept.Remove(value); }
    }
}

namespace IL.RoR2.CharacterAI
{
    public static class BaseAI
    {
        public static event ILContext.Manipulator GameObjectPassesSkillDriverFilters { add => Manipulators.kept.Add(value); remove => Manipulators.kept.Remove(value); }

        public static class Target
        {
            public static event ILContext.Manipulator GetBullseyePosition { add => Manipulators.kept.Add(value); remove => Manipulators.kept.Remove(value); }
        }
    }

    public static class DroneAssemblyStation
    {
        public static event ILContext.Manipulator OfferItem { add => Manipulators.kept.Add(value); remove => Manipulators.kept.Remove(value); }
    }

    public static class LemurianEggController
    {
        public static event ILContext.Manipulator OfferItem { add => Manipulators.kept.Add(value); remove => Manipulators.kept.Remove(value); }
    }
}
