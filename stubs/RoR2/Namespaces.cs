// Stand-in for odds and ends of the game: in RoR2.Artifacts and RoR2.CharacterAI, the team
// inventory that the monsters share under the artifact that gives them items (none while the
// artifact is off), the artifact that makes the dead drop items (off in the example's run, so a
// death drops nothing), the Enigma artifact's start of a player body (the artifact is never on
// here) and the AI of a master with the enemy it is after; in RoR2.Items, the void items'
// infection of their pure counterparts (no item has a void counterpart here); and the
// EnsureComponent extension.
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
    // The AI sets its body's inputs each fixed step; its own choices are not rebuilt here, so only
    // the hooks of UpdateBodyInputs set any.
    public class BaseAI : UnityEngine.MonoBehaviour
    {
        public Target currentEnemy = new Target();
        public float enemyAttention;

        public class Target
        {
            public CharacterBody characterBody;

            public void Reset() => characterBody = null;
        }

        public CharacterBody body => GetComponent<CharacterMaster>().GetBody();

        public InputBankTest bodyInputBank => body ? body.GetComponent<InputBankTest>() : null;

        private void FixedUpdate() => UpdateBodyInputs();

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
