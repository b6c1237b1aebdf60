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

        // The mod's own world-hazard damage, which has no attacker: it ignores armor and block.
        public static readonly DamageTypeCombo HazardDamageType = DamageType.BypassArmor | DamageType.BypassBlock;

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

        // A Void Fields cell is a holdout zone of the arena's mission, while it charges.
        public static bool TryGetVoidFieldsCell(out HoldoutZoneController cell)
        {
            cell = ArenaMissionController.instance ? ArenaMissionController.instance.GetComponent<HoldoutZoneController>() : null;
            return cell && cell.enabled;
        }

        // A spot on the ground between min and max metres from the position, or null when the
        // floor below the spot tried is out of reach.
        public static Vector3? FindGroundPositionNear(Vector3 position, float min, float max)
        {
            Vector3 offset = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward * Random.Range(min, max);
            return Physics.Raycast(position + offset + Vector3.up * 10f, Vector3.down, out RaycastHit hit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : null;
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
