// Stand-in for the ShareSuite mod: a plug-in that gives every other player a copy of the item a
// player picks up, unless one of the validity checks that other mods add says no.
using System;
using System.Linq;
using BepInEx;
using RoR2;

namespace ShareSuite
{
    public static class ItemSharingHooks
    {
        public static Func<GenericPickupController, CharacterBody, bool> AdditionalPickupValidityChecks;
    }

    [BepInPlugin("com.funkfrog_sipondo.sharesuite", "ShareSuite", "1.0.0")]
    public class ShareSuitePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            On.RoR2.GenericPickupController.AttemptGrant += GenericPickupController_AttemptGrant;
        }

        // Every check is asked, before the grant, while the pickup is as it was offered.
        private static void GenericPickupController_AttemptGrant(On.RoR2.GenericPickupController.orig_AttemptGrant orig, GenericPickupController self, CharacterBody body)
        {
            bool shared = body && body.isPlayerControlled && (ItemSharingHooks.AdditionalPickupValidityChecks?.GetInvocationList()
                .All(check => ((Func<GenericPickupController, CharacterBody, bool>)check)(self, body)) ?? true);
            ItemIndex item = PickupCatalog.GetPickupDef(self.pickup.pickupIndex)?.itemIndex ?? ItemIndex.None;
            orig(self, body);
            if (!shared || !self.consumed || item == ItemIndex.None)
            {
                return;
            }
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.Where(player => player.master != body.master))
            {
                player.master.inventory.GiveItemPermanent(item);
            }
        }
    }
}
