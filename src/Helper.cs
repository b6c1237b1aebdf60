using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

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

        // A boss of a boss fight is alive.
        public static bool IsBossFight()
        {
            return CharacterMaster.readOnlyInstancesList.Any(master => master.isBoss && master.GetBody() && master.GetBody().healthComponent.alive);
        }

        // Players, and the minions and allies of a player, whatever team they are on now.
        public static bool IsPlayersSide(CharacterBody body)
        {
            CharacterMaster owner = body.master;
            while (owner && owner.minionOwnership.ownerMaster)
            {
                owner = owner.minionOwnership.ownerMaster;
            }
            return body.teamComponent.teamIndex == TeamIndex.Player || (owner && owner.playerCharacterMasterController);
        }

        // Only a prefab that the clients know can be spawned on the server and reach them.
        public static bool CanSpawnOnClients(GameObject prefab)
        {
            return prefab.GetComponent<NetworkIdentity>() != null;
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

        // The shrink items to add so that the items' size comes down to the target, none when it
        // is already there or below.
        public static int ShrinkStacks(Inventory inventory, float targetScale)
        {
            return Mathf.Max(0, Mathf.RoundToInt((ItemScale(inventory) - targetScale) * 100f));
        }
    }
}
