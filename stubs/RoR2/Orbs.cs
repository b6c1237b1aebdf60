// Stand-in for the game's orbs (RoR2.Orbs): an orb travels from its origin to its target hurt
// box and acts when it arrives; drawing it is the renderer's job. OrbManager moves them; a
// lightning orb hurts its target and jumps on to the nearest enemy it has not hit while it has
// bounces left; a lightning strike hurts its target; an item transfer orb calls back on arrival;
// the vine orb the mod sends carries no debuffs, so it changes nothing here.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.Orbs
{
    public class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration = 0.1f;
        internal float age;

        public virtual void OnArrival()
        {
        }
    }

    public class ItemTransferOrb : Orb
    {
        public ItemIndex itemIndex;
        public System.Action<ItemTransferOrb> onArrival;

        public override void OnArrival() => onArrival?.Invoke(this);
    }

    public class VineOrb : Orb
    {
        public List<SplitDebuffInformation> splitDebuffInformation;

        public class SplitDebuffInformation
        {
        }
    }

    public abstract class DamageOrb : Orb
    {
        public GameObject attacker;
        public float damageValue;
        public bool isCrit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

        protected DamageInfo Hit()
        {
            if (!target || !target.healthComponent || !target.healthComponent.alive)
            {
                return null;
            }
            var damageInfo = new DamageInfo { attacker = attacker, damage = damageValue, crit = isCrit, position = target.transform.position, procCoefficient = procCoefficient, procChainMask = procChainMask, damageColorIndex = damageColorIndex, damageType = damageType };
            target.healthComponent.TakeDamage(damageInfo);
            GlobalEventManager.instance.OnHitEnemy(damageInfo, target.healthComponent.gameObject);
            return damageInfo;
        }

        public override void OnArrival() => Hit();
    }

    public class LightningOrb : DamageOrb
    {
        public enum LightningType
        {
            Ukulele
        }

        public int bouncesRemaining;
        public TeamIndex teamIndex;
        public List<HealthComponent> bouncedObjects;
        public LightningType lightningType;
        public float range = 20f;

        // The nearest living enemy hurt box within range that was not hit yet.
        public HurtBox PickNextTarget(Vector3 position)
        {
            CharacterBody next = CharacterBody.readOnlyInstancesList
                .Where(body => body && body.mainHurtBox && body.healthComponent.alive && body.teamComponent.teamIndex != teamIndex && body.teamComponent.teamIndex != TeamIndex.Neutral)
                .Where(body => (bouncedObjects == null || !bouncedObjects.Contains(body.healthComponent)) && (body.corePosition - position).magnitude <= range)
                .OrderBy(body => (body.corePosition - position).sqrMagnitude)
                .FirstOrDefault();
            return next ? next.mainHurtBox : null;
        }

        public override void OnArrival()
        {
            if (Hit() == null || bouncesRemaining <= 0)
            {
                return;
            }
            bouncedObjects?.Add(target.healthComponent);
            HurtBox next = PickNextTarget(target.transform.position);
            if (next)
            {
                var bounce = (LightningOrb)MemberwiseClone();
                bounce.origin = target.transform.position;
                bounce.target = next;
                bounce.bouncesRemaining--;
                bounce.age = 0f;
                OrbManager.instance.AddOrb(bounce);
            }
        }
    }

    public class SimpleLightningStrikeOrb : DamageOrb
    {
    }

    public class OrbManager : MonoBehaviour
    {
        private static OrbManager current;
        private readonly List<Orb> orbs = new List<Orb>();

        public static OrbManager instance => current ? current : current = new GameObject("OrbManager").AddComponent<OrbManager>();

        public void AddOrb(Orb orb) => orbs.Add(orb);

        private void FixedUpdate()
        {
            foreach (Orb orb in orbs.ToList())
            {
                orb.age += Time.fixedDeltaTime;
                if (orb.age >= orb.duration)
                {
                    orbs.Remove(orb);
                    orb.OnArrival();
                }
            }
        }
    }
}
