using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    // The royal capacitor. Instead of a lightning strike, the targeted monster swells for a couple of
    // seconds, sparking as it does, then bursts, hurting everything around it.
    public class ExperimentalRoyalCapacitor : ExperimentalEquipment
    {
        private const float InflateTime = 2f;
        // Triple the size, by a temporary boost added to whatever it already has.
        private const float InflateFactor = 3f;
        private static AsyncOperationHandle<GameObject> Breach;
        private static AsyncOperationHandle<GameObject> Burst;
        private static AsyncOperationHandle<GameObject> Tick;
        private static AsyncOperationHandle<GameObject> Strike;

        public override EquipmentDef EquipmentDef => RoR2Content.Equipment.Lightning;

        public override bool IsAvailable => DLC4Content.DLC4 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC4Content.DLC4);

        public override string PopupDescription => "Inflates the targeted monster until it explodes. Bosses too.";

        public override void Preload()
        {
            Breach = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Scorchling/VFXScorchlingBreachExplosion.prefab");
            Burst = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Scorchling/VFXScorchlingDeathExplosion.prefab");
            Tick = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");
            Strike = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Items/IncreasePrimaryDamage/IncreasePrimaryDamageImpact.prefab");
        }

        // The targeted monster gets an inflation component. Fails when nothing valid is targeted or the
        // target is already inflating.
        public override bool Fire(EquipmentSlot slot)
        {
            // Refreshes targeting before the current target is read.
            slot.UpdateTargets(EquipmentDef.equipmentIndex, true);
            HurtBox target = slot.currentTarget.hurtBox;
            CharacterBody body = target != null && target.healthComponent != null ? target.healthComponent.body : null;
            // Rejecting a body that is already inflating keeps two boosts from stacking on it.
            if (body == null || body.inventory == null || !body.healthComponent.alive || body.GetComponent<Inflation>() != null)
            {
                return false;
            }
            slot.subcooldownTimer = 0.2f;
            // Forget the target at once, so holding the key can take a different one on the next press.
            slot.InvalidateCurrentTarget();
            // The attacker can be gone by the time of the burst; Explode checks it before use.
            body.gameObject.AddComponent<Inflation>().attacker = slot.characterBody;
            EffectManager.SpawnEffect(Strike.WaitForCompletion(), new EffectData
            {
                origin = body.corePosition
            }, true);
            return true;
        }

        public class Inflation : MonoBehaviour
        {
            public CharacterBody attacker;
            private CharacterBody body;
            /// <summary>
            /// Cached so OnDestroy can take the boost back without going through the body.
            /// </summary>
            private Inventory inventory;
            private int startPercent;
            private int added;
            private float time;
            private float tickTimer;

            private void Start()
            {
                body = GetComponent<CharacterBody>();
                inventory = body.inventory;
                // Current size in percent. No scale items gives 100 and added 200; 20 boost stacks
                // give 120 and added 240. Either way the total is three times the start.
                startPercent = 100 + body.inventory.GetItemCountEffective(DLC4Content.Items.BoostCharacterScale) - body.inventory.GetItemCountEffective(DLC4Content.Items.ReduceCharacterScale);
                added = Mathf.RoundToInt(startPercent * (InflateFactor - 1f));
                body.inventory.GiveItemPermanent(DLC4Content.Items.BoostCharacterScale, added);
            }

            private void FixedUpdate()
            {
                if (!NetworkServer.active || body == null)
                {
                    return;
                }
                time += Time.fixedDeltaTime;
                float t = Mathf.Clamp01(time / InflateTime);
                // Sparks its whole way up, faster the longer it swells.
                tickTimer -= Time.fixedDeltaTime;
                if (tickTimer <= 0f)
                {
                    // The spark interval shrinks from 0.5 to 0.08 seconds as t goes from 0 to 1.
                    tickTimer = Mathf.Lerp(0.5f, 0.08f, t);
                    EffectManager.SpawnEffect(Tick.WaitForCompletion(), new EffectData
                    {
                        origin = body.corePosition,
                        scale = body.radius * (1f + t)
                    }, true);
                }
                // Bursts once fully grown (after at least a second), after two and a half seconds at
                // most, or when it dies.
                if (body.currentScale >= body.desiredScale - 0.01f && time >= 1f || time >= InflateTime + 0.5f || !body.healthComponent.alive)
                {
                    // In the condition above, && binds before ||, so a caught-up scale only counts
                    // from the first second on.
                    Explode();
                }
            }

            private void Explode()
            {
                // Example: (100 + 200) / 100 = 3, so factor / InflateFactor is 1.
                float factor = (startPercent + added) / 100f;
                // Radius below: health is capped at 5000, so the base is 10 to about 49.5, then
                // scaled by factor / 3 × 1.5. 400 base health gives 14 and a radius of 21; the
                // floor gives 15 and the cap about 74.
                Vector3 at = Vector3.Lerp(body.corePosition, body.footPosition, 0.5f);
                // Sized by the body's health and how far it was blown up.
                float radius = Mathf.Max(10f, Mathf.Sqrt(Mathf.Min(body.baseMaxHealth, 5000f)) * 0.7f) * factor / InflateFactor * 1.5f;
                var data = new EffectData { origin = at, scale = radius * 0.75f };
                EffectManager.SpawnEffect(Breach.WaitForCompletion(), data, true);
                EffectManager.SpawnEffect(Burst.WaitForCompletion(), data, true);
                // The burst hurts everything nearby.
                if (attacker != null)
                {
                    // Without an attacker there is no blast, but the target is still killed below.
                    new BlastAttack
                    {
                        position = at,
                        radius = radius,
                        falloffModel = BlastAttack.FalloffModel.SweetSpot,
                        attacker = attacker.gameObject,
                        baseDamage = attacker.damage * 10f,
                        damageType = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Equipment),
                        baseForce = 3000f,
                        attackerFiltering = AttackerFiltering.NeverHitSelf,
                        crit = attacker.RollCrit(),
                        procCoefficient = 1f,
                        damageColorIndex = DamageColorIndex.Bleed,
                        teamIndex = attacker.teamComponent.teamIndex
                    }.Fire();
                }
                // Kills the target if it still lives, leaving no model behind.
                if (body.healthComponent.alive)
                {
                    // Set before Suicide so the model is removed on that death.
                    body.healthComponent.NetworkdestroyModelOnDeath = true;
                    body.healthComponent.Suicide(attacker != null ? attacker.gameObject : null, null, default);
                }
                // Removes only this component; OnDestroy then takes the boost back.
                Destroy(this);
            }

            private void OnDestroy()
            {
                // Also runs when the body's object is destroyed, so the boost goes with the
                // inflation.
                if (inventory != null && added > 0)
                {
                    inventory.RemoveItemPermanent(DLC4Content.Items.BoostCharacterScale, added);
                }
                // Zeroed so a second call removes nothing.
                added = 0;
            }
        }
    }
}
