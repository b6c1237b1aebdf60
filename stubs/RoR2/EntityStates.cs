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

namespace EntityStates.GoldGat
{
    // The gold gun that the equipment switches on: while firing, its state machine (which the hits
    // name as their inflictor) fires a bullet every tenth of a second. It goes with its owner, or
    // when the owner no longer holds the gun.
    public class GoldGatGun : MonoBehaviour
    {
        public CharacterBody owner;
        public bool firing = true;

        private EntityStateMachine stateMachine;
        private float timer;

        private void Start()
        {
            stateMachine = gameObject.AddComponent<EntityStateMachine>();
            stateMachine.state = new GoldGatFire { body = owner, bodyMaster = owner ? owner.master : null, gunObject = gameObject };
        }

        private void FixedUpdate()
        {
            if (!owner || !owner.inventory || owner.inventory.currentEquipmentIndex != RoR2Content.Equipment.GoldGat.equipmentIndex)
            {
                Destroy(gameObject);
                return;
            }
            timer -= Time.fixedDeltaTime;
            if (firing && timer <= 0f)
            {
                timer = 0.1f;
                ((GoldGatFire)stateMachine.state).FireBullet();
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
