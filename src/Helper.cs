using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace RandomEvents
{
    // Game queries that many events share.
    public static class Helper
    {
        // A new list on each call, so callers may keep or change it.
        public static List<CharacterBody> GetLivingPlayerBodies()
        {
            return PlayerCharacterMasterController.instances
                .Select(player => player.master ? player.master.GetBody() : null)
                .Where(body => body && body.healthComponent && body.healthComponent.alive)
                .ToList();
        }

        // Players and what they own, down a chain of minions, whatever team a round put them on.
        public static bool IsPlayersSide(CharacterBody body)
        {
            if (body.teamComponent.teamIndex == TeamIndex.Player)
            {
                return true;
            }
            CharacterMaster master = body.master;
            // The chain stops after 10 owners, so an ownership loop can't hang it.
            for (int depth = 0; master && depth < 10; depth++)
            {
                if (master.playerCharacterMasterController)
                {
                    return true;
                }
                master = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            }
            return false;
        }

        // A living boss is about.
        public static bool IsBossFight()
        {
            return CharacterBody.readOnlyInstancesList.Any(body => body && body.isBoss && body.healthComponent.alive);
        }

        // A holdout zone that isn't the teleporter's is charging: a Void Fields cell.
        public static bool TryGetVoidFieldsCell(out HoldoutZoneController cell)
        {
            cell = Object.FindObjectsOfType<HoldoutZoneController>().FirstOrDefault(zone => zone.enabled && zone.charge < 1f && !zone.GetComponent<TeleporterInteraction>());
            return cell != null;
        }

        // Each growth item adds a hundredth of the body's size and each shrink item takes one
        // away, so 0 or less means the items shrank the body to nothing.
        public static float ItemScale(Inventory inventory)
        {
            return 1f + (inventory.GetItemCountEffective(DLC4Content.Items.BoostCharacterScale) - inventory.GetItemCountEffective(DLC4Content.Items.ReduceCharacterScale)) / 100f;
        }
    }
}
