// Stand-in for odds and ends of the game: in RoR2.Artifacts and RoR2.CharacterAI, the team
// inventory that the monsters share under the artifact that gives them items (none while the
// artifact is off) and the AI of a monster's master; and the EnsureComponent extension.
namespace RoR2.Artifacts
{
    public static class MonsterTeamGainsItemsArtifactManager
    {
        public static Inventory monsterTeamInventory;
    }
}

namespace RoR2.CharacterAI
{
    // The AI sets its body's inputs each fixed step; its own choices are not rebuilt here, so only
    // the hooks of UpdateBodyInputs set any.
    public class BaseAI : UnityEngine.MonoBehaviour
    {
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
