using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using System.Linq;
using UnityEngine.Networking;
using static RoR2.RoR2Content.Items;

namespace RandomEvents
{
    /// <summary>
    /// Makes it so the Heretic transformation is conditionally suppressed by AbstractEvent.SuppressesHereticTransformation.
    /// </summary>
    public static class HereticTransformation
    {
        /// <summary>
        /// These four items together cause the transformation; it is suppressed if any one of them
        /// is held only as channeled stacks.
        /// </summary>
        private static readonly ItemDef[] HeresyItems = new ItemDef[] {
            LunarPrimaryReplacement,
            LunarSecondaryReplacement,
            LunarUtilityReplacement,
            LunarSpecialReplacement
        };

        public static void Hook()
        {
            IL.RoR2.CharacterMaster.OnInventoryChanged += CharacterMaster_OnInventoryChanged;
        }

        private static void CharacterMaster_OnInventoryChanged(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            ILLabel suppressed = c.DefineLabel();
            //this blob of instructions is specific enough that they uniquely denote where the heretic transformation occurs
            if (!c.TryGotoNext(
                x => x.MatchLdstr("HereticBody"),
                x => x.MatchCall(typeof(BodyCatalog), nameof(BodyCatalog.FindBodyPrefab))
            ) )
            {
                Log.LogError("Could not find the Heretic transformation in CharacterMaster.OnInventoryChanged, so events can turn players into the Heretic.");
                return;
            }
            // The clone finds the end while c stays at the "HereticBody" load, so the check is
            // emitted before the transformation and the label after it.
            ILCursor forward = c.Clone();
            if (!forward.TryGotoNext(
                x => x.MatchLdarg(0),
                x => x.MatchCall<CharacterMaster>(nameof(CharacterMaster.UpdateMoneyBasedItems))
            ) )
            {
                Log.LogError("Could not find the end of the Heretic transformation in CharacterMaster.OnInventoryChanged, so events can turn players into the Heretic.");
                return;
            }
            // A taken branch skips from the body lookup up to this call, so UpdateMoneyBasedItems
            // still runs.
            forward.MarkLabel(suppressed);

            //run a delegate to check if we want to suppress the Heretic transformation, then skip it if so
            c.Emit(OpCodes.Ldarg_0);
            c.EmitDelegate<System.Func<CharacterMaster, bool>>(IsSuppressed);
            c.Emit(OpCodes.Brtrue, suppressed);
        }

        private static bool IsSuppressed(CharacterMaster master)
        {
            // Only the server decides; on clients or with the mod disabled the transformation
            // always goes ahead.
            if (!ModConfig.Enabled.Value || !NetworkServer.active)
            {
                return false;
            }

            //check current events for any which suppress it
            if (RandomEvents.instance.m_activeEvents.Any(ev => ev.SuppressesHereticTransformation))
            {
                return true;
            }

            //suppress the transformation if any of the required items is only held temporarily
            Inventory inventory = master.inventory;
            // Example: 0 permanent, 0 temp and 2 channeled suppresses it; 1 permanent plus 2
            // channeled does not.
            return inventory != null && HeresyItems.Any(itemDef => inventory.GetItemCountChanneled(itemDef) > 0 && inventory.GetItemCountPermanent(itemDef) + inventory.GetItemCountTemp(itemDef.itemIndex) <= 0);
        }
    }
}
