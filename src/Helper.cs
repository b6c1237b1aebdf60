using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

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

        // The shrink items to add so that the item scale comes down to the target (none when it
        // is there already).
        public static int ShrinkStacks(Inventory inventory, float targetScale)
        {
            return Math.Max(0, Mathf.RoundToInt((ItemScale(inventory) - targetScale) * 100f));
        }

        // Only an object with a network identity reaches the clients when the server spawns it.
        public static bool CanSpawnOnClients(GameObject prefab)
        {
            return prefab.GetComponent<NetworkIdentity>() != null;
        }

        // A master with the given body and its AI off, or null when the prefab makes no master.
        // beforeSpawn runs before the body appears, so that what it gives is there from the start;
        // without exactPosition the body stands on the ground below the position.
        public static CharacterMaster SpawnWithoutAI(GameObject masterPrefab, GameObject bodyPrefab, Vector3 position, Quaternion rotation, TeamIndex team, Action<CharacterMaster> beforeSpawn, bool exactPosition)
        {
            GameObject masterObject = Object.Instantiate(masterPrefab);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            if (master == null)
            {
                Object.Destroy(masterObject);
                return null;
            }
            foreach (BaseAI ai in master.GetComponents<BaseAI>())
            {
                ai.enabled = false;
            }
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = team;
            beforeSpawn?.Invoke(master);
            if (!exactPosition && Physics.Raycast(position + Vector3.up, Vector3.down, out RaycastHit hit, float.PositiveInfinity, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                position = hit.point;
            }
            master.SpawnBody(position, rotation);
            NetworkServer.Spawn(master.gameObject);
            return master;
        }
    }
}
