/*
 * Makes the foreign fruit fully heal its user and add a timed Growth component that grants stacks
 * of damage, health, size and speed items and buffs. Each use adds its own Growth, numbered by how
 * many the body then carries, so uses stack, and each layer doubles the damage stacks of the one
 * before. Growth heals again shortly after it starts, counts down 15 seconds, then removes its
 * items and buffs when destroyed.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    public class ExperimentalForeignFruit : ExperimentalEquipment
    {
        public override EquipmentDef EquipmentDef => RoR2Content.Equipment.Fruit;
        public override bool CanFight => false;
        public override string PopupDescription => "Fully heals you and makes you much stronger and bigger for a while. Eat more to stack it!";
        const float Duration = 15f;
        public override bool Fire(EquipmentSlot slot)
        {
            var body = slot.characterBody;
            // Without health or inventory the use fails, with no heal and no Growth.
            if (body.healthComponent == null || body.inventory == null)
                return false;
            var data = new EffectData { origin = body.transform.position };
            data.SetNetworkedObjectReference(body.gameObject);
            EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/FruitHealEffect"), data, true);
            body.healthComponent.HealFraction(1, default);
            var component = body.gameObject.AddComponent<Growth>();
            component.timeLeft = Duration;
            // Counted after AddComponent, so a lone Growth gets 1; if earlier ones have expired,
            // numbering restarts lower.
            component.nth = body.GetComponents<Growth>().Length;

            return true;
        }
        public class Growth : MonoBehaviour
        {
            public float timeLeft;
            CharacterBody body;
            Inventory inventory;
            const int DamageStacks = 10, FirstHealthStacks = 10, HealthStacks = 20, SpeedStacks = 2, ArmorStacks = 2, RegenStacks = 1, SizeStacks = 50, Harpoons = 1;
            const float HealDelay = 0.2f;
            int damageStacks, healthStacks;
            public int nth;
            /// <summary>
            /// The second full heal runs after Start has given BoostHp, so it fills the raised
            /// maximum health.
            /// </summary>
            float healTimer = HealDelay;
            void Start()
            {
                body = GetComponent<CharacterBody>();
                // Damage stacks double per layer: nth 1 gives 10, 2 gives 20, 3 gives 40; the
                // shift is capped at 20, so the largest grant is 10 × 2^20.
                damageStacks = DamageStacks << Mathf.Min(nth - 1, 20);
                // Only the first layer gets 10 health stacks; later layers get 20.
                healthStacks = nth == 1 ? FirstHealthStacks : HealthStacks;
                inventory = body.inventory;
                inventory.GiveItemChanneled(RoR2Content.Items.BoostDamage.itemIndex, damageStacks);
                inventory.GiveItemChanneled(RoR2Content.Items.BoostHp.itemIndex, healthStacks);
                inventory.GiveItemChanneled(DLC4Content.Items.BoostCharacterScale.itemIndex, SizeStacks);
                inventory.GiveItemChanneled(DLC1Content.Items.MoveSpeedOnKill.itemIndex, Harpoons);
                AddBuff(DLC1Content.Buffs.KillMoveSpeed, SpeedStacks);
                AddBuff(DLC4Content.Buffs.MinorArmorBuff, ArmorStacks);
                AddBuff(DLC3Content.Buffs.HealNovaRegen, RegenStacks);
            }
            void FixedUpdate()
            {
                if (!NetworkServer.active)
                    return;
                if (healTimer > 0f)
                {
                    healTimer -= Time.fixedDeltaTime;
                    if (healTimer <= 0f && body != null && body.healthComponent != null && body.healthComponent.alive)
                        body.healthComponent.HealFraction(1, default);
                }
                timeLeft -= Time.fixedDeltaTime;
                // Destroying only this component triggers OnDestroy, which takes back this layer's
                // grants.
                if (timeLeft <= 0)
                    Destroy(this);
            }
            void AddBuff(BuffDef buffDef, int count)
            {
                for (int i = 0; i < count; i++)
                    body.AddBuff(buffDef);
            }
            void RemoveBuff(BuffDef buffDef, int count)
            {
                // Stops early once the body no longer has the buff, even if fewer stacks remain
                // than were added.
                for (int i = 0; i < count && body.HasBuff(buffDef); i++)
                    body.RemoveBuff(buffDef);
            }
            void OnDestroy()
            {
                // Items come off through the cached inventory even if the body is gone; buffs need
                // the body.
                if (inventory != null)
                {
                    inventory.RemoveItemChanneled(RoR2Content.Items.BoostDamage.itemIndex, damageStacks);
                    inventory.RemoveItemChanneled(RoR2Content.Items.BoostHp.itemIndex, healthStacks);
                    inventory.RemoveItemChanneled(DLC4Content.Items.BoostCharacterScale.itemIndex, SizeStacks);
                    inventory.RemoveItemChanneled(DLC1Content.Items.MoveSpeedOnKill.itemIndex, Harpoons);
                }
                if (body == null)
                    return;
                RemoveBuff(DLC1Content.Buffs.KillMoveSpeed, SpeedStacks);
                RemoveBuff(DLC4Content.Buffs.MinorArmorBuff, ArmorStacks);
                RemoveBuff(DLC3Content.Buffs.HealNovaRegen, RegenStacks);
            }
        }
    }
}
