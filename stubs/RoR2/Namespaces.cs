// Stand-in for odds and ends of the game: in RoR2.Artifacts and RoR2.CharacterAI, the team
// inventory that the monsters share under the artifact that gives them items (none while the
// artifact is off), the artifact that makes the dead drop items (off in the example's run, so a
// death drops nothing), the Enigma artifact's start of a player body (the artifact is never on
// here) and the AI of a monster's master (it keeps to the nearest enemy); in RoR2.Items, the void
// items' infection of their pure counterparts (no item has a void counterpart here); and the
// EnsureComponent extension.
using System.Linq;

namespace RoR2.Artifacts
{
    public static class MonsterTeamGainsItemsArtifactManager
    {
        public static Inventory monsterTeamInventory;
    }

    public static class SacrificeArtifactManager
    {
        public static void OnServerCharacterDeath(DamageReport damageReport) => On.RoR2.Artifacts.SacrificeArtifactManager.onServerCharacterDeath.Chain<On.RoR2.Artifacts.SacrificeArtifactManager.orig_OnServerCharacterDeath>(report => { }, (hook, next) => report => hook(next, report))(damageReport);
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
    // Keeps its master's body on an enemy, the nearest living body of another team that a target
    // search finds, until that one dies or its attention runs out; moves the body as its first
    // skill driver says; and sets its body's inputs each fixed step. Its own choice of inputs is
    // not rebuilt here, so only the hooks of UpdateBodyInputs set any.
    public class BaseAI : UnityEngine.MonoBehaviour
    {
        public class Target
        {
            public UnityEngine.GameObject gameObject;
            public HurtBox bestHurtBox;

            public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;

            public void Reset()
            {
                gameObject = null;
                bestHurtBox = null;
            }
        }

        // Properties, so that a copy of a master gets targets of its own rather than its prefab's.
        public Target currentEnemy { get; } = new Target();
        public Target customTarget { get; } = new Target();
        public float enemyAttention;
        public float enemyAttentionDuration = 5f;
        public AISkillDriver[] skillDrivers = new AISkillDriver[0];

        public CharacterMaster master => GetComponent<CharacterMaster>();

        public CharacterBody body => master.GetBody();

        public InputBankTest bodyInputBank => body ? body.GetComponent<InputBankTest>() : null;

        public void SetCustomTargetGameObject(UnityEngine.GameObject newTarget) => customTarget.gameObject = newTarget;

        private void FixedUpdate() => ManagedFixedUpdate(UnityEngine.Time.fixedDeltaTime);

        public void ManagedFixedUpdate(float deltaTime) => On.RoR2.CharacterAI.BaseAI.managedFixedUpdate.Chain<On.RoR2.CharacterAI.BaseAI.orig_ManagedFixedUpdate>((self, d) => self.Think(d), (hook, next) => (self, d) => hook(next, self, d))(this, deltaTime);

        private void Think(float deltaTime)
        {
            UpdateTarget(deltaTime);
            Chase(deltaTime);
            UpdateBodyInputs();
        }

        private void UpdateTarget(float deltaTime)
        {
            CharacterBody self = body;
            enemyAttention -= deltaTime;
            CharacterBody enemy = currentEnemy.characterBody;
            if (!self || (enemy && enemy.healthComponent.alive && enemyAttention > 0f))
            {
                return;
            }
            var search = new BullseyeSearch { teamMaskFilter = TeamMask.GetEnemyTeams(self.teamComponent.teamIndex), searchOrigin = self.corePosition };
            search.RefreshCandidates();
            search.FilterOutGameObject(self.gameObject);
            HurtBox found = search.GetResults().FirstOrDefault();
            currentEnemy.gameObject = found ? found.healthComponent.gameObject : null;
            currentEnemy.bestHurtBox = found;
            enemyAttention = enemyAttentionDuration;
        }

        // A driver that chases moves the body straight at its target on the ground, sprinting if
        // it says so.
        private void Chase(float deltaTime)
        {
            CharacterBody self = body;
            AISkillDriver driver = skillDrivers.Length > 0 ? skillDrivers[0] : null;
            UnityEngine.GameObject moveTarget = driver == null ? null : driver.moveTargetType == AISkillDriver.TargetType.Custom ? customTarget.gameObject : currentEnemy.gameObject;
            if (!self || !self.healthComponent.alive || driver == null || driver.movementType != AISkillDriver.MovementType.ChaseMoveTarget || !moveTarget)
            {
                return;
            }
            float speed = self.moveSpeed * (driver.shouldSprint ? self.sprintingSpeedMultiplier : 1f);
            UnityEngine.Vector3 goal = moveTarget.transform.position;
            goal.y = self.transform.position.y;
            self.transform.position = UnityEngine.Vector3.MoveTowards(self.transform.position, goal, speed * deltaTime);
        }

        public void UpdateBodyInputs() => On.RoR2.CharacterAI.BaseAI.updateBodyInputs.Chain<On.RoR2.CharacterAI.BaseAI.orig_UpdateBodyInputs>(self => { }, (hook, next) => self => hook(next, self))(this);
    }

    public class AISkillDriver : UnityEngine.MonoBehaviour
    {
        public enum TargetType
        {
            CurrentEnemy,
            Custom
        }

        public enum MovementType
        {
            Stop,
            ChaseMoveTarget
        }

        public enum AimType
        {
            None,
            AtMoveTarget
        }

        public string customName;
        public SkillSlot skillSlot;
        public TargetType moveTargetType;
        public MovementType movementType;
        public AimType aimType;
        public bool shouldSprint;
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
