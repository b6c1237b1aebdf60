// Stand-in for odds and ends of the game: in RoR2.Artifacts and RoR2.CharacterAI, the team
// inventory that the monsters share under the artifact that gives them items (none while the
// artifact is off), the Enigma artifact's start of a player body (the artifact is never on here)
// and the AI of a master; in RoR2.Items, the void items' infection of their pure
// counterparts (no item has a void counterpart here); and the EnsureComponent extension.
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
    // A master's AI: it keeps an enemy, found by a search of the other teams when it has none or
    // loses it, and moves the body as its first skill driver says; then it sets its body's inputs,
    // which only the hooks of UpdateBodyInputs do here.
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

        public AISkillDriver[] skillDrivers = new AISkillDriver[0];
        public float enemyAttentionDuration = 5f;
        public float enemyAttention;

        public Target currentEnemy { get; } = new Target();
        public Target customTarget { get; } = new Target();
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;

        public InputBankTest bodyInputBank => body ? body.GetComponent<InputBankTest>() : null;

        public void SetCustomTargetGameObject(UnityEngine.GameObject newTarget) => customTarget.gameObject = newTarget;

        private void FixedUpdate() => ManagedFixedUpdate(UnityEngine.Time.fixedDeltaTime);

        public void ManagedFixedUpdate(float deltaTime) => On.RoR2.CharacterAI.BaseAI.managedFixedUpdate.Chain<On.RoR2.CharacterAI.BaseAI.orig_ManagedFixedUpdate>(Think, (hook, next) => (self, d) => hook(next, self, d))(this, deltaTime);

        private static void Think(BaseAI self, float deltaTime)
        {
            CharacterBody body = self.body;
            if (!body || !body.healthComponent.alive)
            {
                return;
            }
            self.enemyAttention -= deltaTime;
            CharacterBody enemy = self.currentEnemy.characterBody;
            if (!enemy || !enemy.healthComponent.alive)
            {
                var search = new BullseyeSearch { teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex), searchOrigin = body.corePosition };
                search.RefreshCandidates();
                search.FilterOutGameObject(body.gameObject);
                HurtBox found = System.Linq.Enumerable.FirstOrDefault(search.GetResults());
                self.currentEnemy.gameObject = found ? found.healthComponent.gameObject : null;
                self.currentEnemy.bestHurtBox = found;
            }
            AISkillDriver driver = self.skillDrivers.Length > 0 ? self.skillDrivers[0] : null;
            UnityEngine.GameObject moveTarget = driver == null ? null : driver.moveTargetType == AISkillDriver.TargetType.Custom ? self.customTarget.gameObject : self.currentEnemy.gameObject;
            if (driver != null && driver.movementType == AISkillDriver.MovementType.ChaseMoveTarget && moveTarget)
            {
                float speed = body.moveSpeed * (driver.shouldSprint ? body.sprintingSpeedMultiplier : 1f);
                UnityEngine.Vector3 goal = moveTarget.transform.position;
                goal.y = body.transform.position.y;
                body.transform.position = UnityEngine.Vector3.MoveTowards(body.transform.position, goal, speed * deltaTime);
            }
            self.UpdateBodyInputs();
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
