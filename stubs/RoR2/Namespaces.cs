// Stand-in for odds and ends of the game: in RoR2.Artifacts and RoR2.CharacterAI, the team
// inventory that the monsters share under the artifact that gives them items (none while the
// artifact is off), the artifact that makes the dead drop items (off in the example's run, so a
// death drops nothing) and the AI of a master with the enemy it is after; and the EnsureComponent
// extension.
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
}

namespace RoR2.CharacterAI
{
    public class BaseAI : UnityEngine.MonoBehaviour
    {
        public Target currentEnemy = new Target();
        public float enemyAttention;

        public class Target
        {
            public CharacterBody characterBody;

            public void Reset() => characterBody = null;
        }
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
