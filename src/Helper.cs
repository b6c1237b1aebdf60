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

        // A boss is alive: callers check the teleporter's charge apart from this.
        public static bool IsBossFight()
        {
            return CharacterBody.readOnlyInstancesList.Any(body => body && body.isBoss && body.healthComponent.alive);
        }

        // Commando's damage at the level of the strongest living player, or 0 when there is no
        // player or no Commando.
        public static float CommandoDamageAtPlayerLevel()
        {
            GameObject prefab = BodyCatalog.FindBodyPrefab("CommandoBody");
            List<CharacterBody> players = GetLivingPlayerBodies();
            if (!prefab || players.Count == 0)
            {
                return 0f;
            }
            CharacterBody commando = prefab.GetComponent<CharacterBody>();
            return commando.baseDamage + commando.levelDamage * (players.Max(body => body.level) - 1f);
        }

        // Each growth item adds a hundredth of the body's size and each shrink item takes one
        // away, so 0 or less means the items shrank the body to nothing.
        public static float ItemScale(Inventory inventory)
        {
            return 1f + (inventory.GetItemCountEffective(DLC4Content.Items.BoostCharacterScale) - inventory.GetItemCountEffective(DLC4Content.Items.ReduceCharacterScale)) / 100f;
        }
    }
}
