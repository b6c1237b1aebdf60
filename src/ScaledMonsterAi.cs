/*
 * Patches BaseAI.GameObjectPassesSkillDriverFilters at the IL level so that the body radii it
 * reads are multiplied by the body's invCurrentScale. Hook must be called once to install the
 * patch. After that, every filter check passes each patched radius through ToNormalSize.
 */
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace RandomEvents
{
    public static class ScaledMonsterAi
    {
        // BaseAI's skill driver filters use body radii. For scaled monsters, they are brought
        // back to their normal size, so they keep the AI of their normal size.
        public static void Hook()
        {
            IL.RoR2.CharacterAI.BaseAI.GameObjectPassesSkillDriverFilters += BaseAI_GameObjectPassesSkillDriverFilters;
        }
        
        private static void BaseAI_GameObjectPassesSkillDriverFilters(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            
            // Only the first two radius reads are patched. If the second is missing, the first
            // stays patched and the error is still logged.
            for (int i = 0; i < 2; i++)
            {
                if (!cursor.TryGotoNext(
                    MoveType.After,
                    (Instruction instruction) => instruction.MatchCallvirt<CharacterBody>("get_radius")))
                {
                    Log.LogError("Could not find the radii in BaseAI.GameObjectPassesSkillDriverFilters to fix the AI of scaled monsters.");
                    return;
                }
                
                // After the call, the radius is on the stack. Argument 0 is passed as the BaseAI,
                // so the delegate takes (radius, ai) and pushes the corrected float back.
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<System.Func<float, BaseAI, float>>(ToNormalSize);
            }
        }
        
        private static float ToNormalSize(float radius, BaseAI ai)
        {
            if (!ModConfig.Enabled.Value || ai == null || ai.body == null)
            {
                return radius;
            }
            
            // With invCurrentScale 0.5, a radius of 4 becomes 2. While the mod is disabled, radii
            // pass through unchanged.
            return radius * ai.body.invCurrentScale;
        }
    }
}
