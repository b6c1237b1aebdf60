// Stand-in for MMHOOK's IL.RoR2 hooks: there is no game IL to rewrite, so each event only keeps
// the manipulators subscribed to it and runs none of them.
using System.Collections.Generic;
using MonoMod.Cil;

namespace IL.RoR2.CharacterAI
{
    public static class BaseAI
    {
        public static class Target
        {
            internal static readonly List<ILContext.Manipulator> getBullseyePosition = new List<ILContext.Manipulator>();
            public static event ILContext.Manipulator GetBullseyePosition { add => getBullseyePosition.Add(value); remove => getBullseyePosition.Remove(value); }
        }
    }
}
