// Stand-in for the game's wards: a buff ward, and the banner a body with Warbanners plants as it
// levels up.
using UnityEngine;

namespace RoR2
{
    // A ward that gives its buff to its team around it; the giving is not rebuilt.
    public class BuffWard : MonoBehaviour
    {
        public BuffDef buffDef;
    }
}

namespace RoR2.Items
{
    // A body with Warbanners plants one where it levels up.
    public static class WardOnLevelManager
    {
        public static void OnCharacterLevelUp(CharacterBody characterBody) => On.RoR2.Items.WardOnLevelManager.onCharacterLevelUp.Chain<On.RoR2.Items.WardOnLevelManager.orig_OnCharacterLevelUp>(body =>
        {
            if (body.inventory && body.inventory.GetItemCountEffective(RoR2Content.Items.WardOnLevel) > 0)
            {
                var banner = new GameObject("WarbannerWard");
                banner.transform.position = body.transform.position;
                banner.AddComponent<BuffWard>().buffDef = RoR2Content.Buffs.Warbanner;
                banner.AddComponent<TeamFilter>().teamIndex = body.teamComponent.teamIndex;
            }
        }, (hook, next) => body => hook(next, body))(characterBody);
    }
}
