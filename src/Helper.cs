using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Navigation;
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

        // A random ground node between min and max metres from the position, or null when the
        // scene has none there.
        public static Vector3? FindGroundPositionNear(Vector3 position, float min, float max)
        {
            NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.GetNodeGraph(MapNodeGroup.GraphType.Ground) : null;
            List<NodeGraph.NodeIndex> nodes = graph?.FindNodesInRangeWithFlagConditions(position, min, max, HullMask.Human, NodeFlags.None, NodeFlags.NoCharacterSpawn, false);
            if (nodes == null || nodes.Count == 0 || !graph.GetNodePosition(nodes[RoR2Application.rng.RangeInt(0, nodes.Count)], out Vector3 found))
            {
                return null;
            }
            return found;
        }

        // A monster-team monster from the card at the position, elite when an elite is given;
        // null when the card makes none.
        public static CharacterMaster SpawnMonster(SpawnCard card, Vector3 position, EliteDef elite = null)
        {
            CharacterMaster master = new MasterSummon
            {
                masterPrefab = card.prefab,
                position = position,
                rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true,
                preSpawnSetupCallback = summoned =>
                {
                    if (elite != null && elite.eliteEquipmentDef != null)
                    {
                        summoned.inventory.SetEquipmentIndex(elite.eliteEquipmentDef.equipmentIndex);
                    }
                }
            }.Perform();
            return master;
        }

        // Players and the bodies on their team.
        public static bool IsPlayersSide(CharacterBody body)
        {
            return body.isPlayerControlled || body.teamComponent.teamIndex == TeamIndex.Player;
        }

        // Each growth item adds a hundredth of the body's size and each shrink item takes one
        // away, so 0 or less means the items shrank the body to nothing.
        public static float ItemScale(Inventory inventory)
        {
            return 1f + (inventory.GetItemCountEffective(DLC4Content.Items.BoostCharacterScale) - inventory.GetItemCountEffective(DLC4Content.Items.ReduceCharacterScale)) / 100f;
        }
    }
}
