// Stand-in for odds and ends of the game: in RoR2.Artifacts and RoR2.CharacterAI, the team
// inventory that the monsters share under the artifact that gives them items (none while the
// artifact is off), the Enigma artifact's start of a player body (the artifact is never on here)
// and the AI of a monster's master (it keeps to the nearest enemy); in RoR2.Items, the void items'
// infection of their pure counterparts (no item has a void counterpart here); and the
// EnsureComponent extension.
using System.Linq;

namespace RoR2.Artifacts
{
    public static class MonsterTeamGainsItemsArtifactManager
    {
        public static Inventory monsterTeamInventory;
    }

    public static class EnigmaArtifactManager
    {
        public static void OnPlayerCharacterBodyStartServer(CharacterBody characterBody) => On.RoR2.Artifacts.EnigmaArtifactManager.onPlayerCharacterBodyStartServer.Chain<On.RoR2.Artifacts.EnigmaArtifactManager.orig_OnPlayerCharacterBodyStartServer>(body => { }, (hook, next) => body => hook(next, body))(characterBody);
    }
}

namespace RoR2.Items
{
    public static class ContagiousItemManager
    {
        public static ItemIndex GetTransformedItemIndex(ItemIndex itemIndex) => ItemIndex.None;

        // Turns up to limit stacks of the item into its void counterpart; true if any turned.
        public static bool StepInventoryInfection(Inventory inventory, ItemIndex originalItem, int limit, bool isForced) => On.RoR2.Items.ContagiousItemManager.stepInventoryInfection.Chain<On.RoR2.Items.ContagiousItemManager.orig_StepInventoryInfection>((inv, item, max, forced) => GetTransformedItemIndex(item) != ItemIndex.None, (hook, next) => (inv, item, max, forced) => hook(next, inv, item, max, forced))(inventory, originalItem, limit, isForced);
    }
}

namespace RoR2.CharacterAI
{
    // Keeps its master's body on an enemy, the nearest living body of another team, until that
    // one dies or its attention runs out; and sets its body's inputs each fixed step. Its own
    // choice of inputs is not rebuilt here, so only the hooks of UpdateBodyInputs set any.
    public class BaseAI : UnityEngine.MonoBehaviour
    {
        public class Target
        {
            public UnityEngine.GameObject gameObject;
            public HurtBox bestHurtBox;
        }

        public Target currentEnemy = new Target();
        public float enemyAttention;
        public float enemyAttentionDuration = 5f;

        public CharacterBody body => GetComponent<CharacterMaster>().GetBody();

        public InputBankTest bodyInputBank => body ? body.GetComponent<InputBankTest>() : null;

        private void FixedUpdate()
        {
            UpdateTarget();
            UpdateBodyInputs();
        }

        private void UpdateTarget()
        {
            CharacterBody self = body;
            enemyAttention -= UnityEngine.Time.fixedDeltaTime;
            CharacterBody enemy = currentEnemy.gameObject ? currentEnemy.gameObject.GetComponent<CharacterBody>() : null;
            if (!self || (enemy && enemy.healthComponent.alive && enemyAttention > 0f))
            {
                return;
            }
            enemy = CharacterBody.readOnlyInstancesList
                .Where(other => other && other.healthComponent.alive && other.teamComponent.teamIndex != self.teamComponent.teamIndex && other.teamComponent.teamIndex != TeamIndex.Neutral)
                .OrderBy(other => UnityEngine.Vector3.Distance(other.corePosition, self.corePosition))
                .FirstOrDefault();
            currentEnemy.gameObject = enemy ? enemy.gameObject : null;
            currentEnemy.bestHurtBox = enemy ? enemy.mainHurtBox : null;
            enemyAttention = enemyAttentionDuration;
        }

        public void UpdateBodyInputs() => On.RoR2.CharacterAI.BaseAI.updateBodyInputs.Chain<On.RoR2.CharacterAI.BaseAI.orig_UpdateBodyInputs>(self => { }, (hook, next) => self => hook(next, self))(this);
    }
}

namespace RoR2
{
    public static class GameObjectExtensions
    {
        // The component of that type on the object, added first if it has none.
        public static T EnsureComponent<T>(this UnityEngine.GameObject gameObject) where T : UnityEngine.Component => gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
    }
}
