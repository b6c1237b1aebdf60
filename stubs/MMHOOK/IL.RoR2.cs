// Stand-in for MMHOOK's IL.RoR2 hooks: for each game method the mod patches, the event that
// subscribes a manipulator. There is no game IL here, so the manipulators are kept and none runs.
using MonoMod.Cil;

namespace IL.RoR2
{
    public static class HealthComponent
    {
        internal static readonly On.HookList<ILContext.Manipulator> takeDamageProcess = new On.HookList<ILContext.Manipulator>();
        public static event ILContext.Manipulator TakeDamageProcess { add => takeDamageProcess.Add(value); remove => takeDamageProcess.Remove(value); }
    }

    public static class CharacterBody
    {
        internal static readonly On.HookList<ILContext.Manipulator> updateAllTemporaryVisualEffects = new On.HookList<ILContext.Manipulator>();
        public static event ILContext.Manipulator UpdateAllTemporaryVisualEffects { add => updateAllTemporaryVisualEffects.Add(value); remove => updateAllTemporaryVisualEffects.Remove(value); }
    }
}
