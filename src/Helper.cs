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

        // The mod's own world-hazard damage, which has no attacker: it ignores armor and block.
        public static readonly DamageTypeCombo HazardDamageType = DamageType.BypassArmor | DamageType.BypassBlock;

        // Players and the bodies on their team.
        public static bool IsPlayersSide(CharacterBody body)
        {
            return body.isPlayerControlled || body.teamComponent.teamIndex == TeamIndex.Player;
        }

        // A boss is alive.
        public static bool IsBossFight()
        {
            return CharacterBody.readOnlyInstancesList.Any(body => body && body.isBoss && body.healthComponent.alive);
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
    }
}
