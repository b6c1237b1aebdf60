// Stand-in for the game's entity states: a state machine holds the state an object is in. Only
// the states the mod names are here; a gold gun state fires bullets that cost its owner money.
using RoR2;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state;
    }
}

namespace EntityStates
{
    public class EntityState
    {
    }
}

namespace EntityStates.GoldGat
{
    public class BaseGoldGatState : EntityState
    {
        public CharacterBody body;
        public CharacterMaster bodyMaster;
        public GameObject gunObject;
    }

    // Each bullet costs a coin and hits the enemy nearest the owner's aim.
    public class GoldGatFire : BaseGoldGatState
    {
        public float damageCoefficient = 1f;

        public void FireBullet() => On.EntityStates.GoldGat.GoldGatFire.fireBullet.Chain<On.EntityStates.GoldGat.GoldGatFire.orig_FireBullet>(Fire, (hook, next) => self => hook(next, self))(this);

        private static void Fire(GoldGatFire self)
        {
            if (!self.bodyMaster || self.bodyMaster.money == 0)
            {
                return;
            }
            self.bodyMaster.money--;
            self.body.equipmentSlot.UpdateTargets(EquipmentIndex.None, false);
            HurtBox target = self.body.equipmentSlot.currentTarget.hurtBox;
            if (target)
            {
                var damageInfo = new DamageInfo { attacker = self.body.gameObject, inflictor = self.gunObject, damage = self.body.damage * self.damageCoefficient, position = target.transform.position };
                target.healthComponent.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, target.healthComponent.gameObject);
            }
        }
    }
}

namespace EntityStates.SolusMine
{
    public class Detonate : EntityState
    {
        public static GameObject blastEffectPrefabPlayer = GameObject.CreatePrefab("SolusMineDetonation");
    }
}
