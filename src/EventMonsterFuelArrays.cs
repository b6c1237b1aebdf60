/*
 * Gives every eligible non-boss monster a Fuel Array attachment while the event is active, and
 * gives server-side hooks special handling for it. Preload starts loading the attachment prefab
 * asynchronously. Equip waits for that load when it first needs the prefab and runs for monsters
 * already alive at Start and for each body that starts later. Attachments get a MonsterFuelArray
 * marker and their bodies a Carrier marker, which the countdown and damage hooks use to recognise
 * them. Stop destroys every recorded attachment and marker.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using EntityStates.QuestVolatileBattery;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    /// <summary>All monsters carry a Fuel Array. Below half health they start burning and explode 3 seconds later.</summary>
    public class EventMonsterFuelArrays : AbstractEvent
    {
        /// <summary>
        /// Length of the OnFire buff put on the carrier when its countdown state begins.
        /// </summary>
        private const float CountDownDuration = 3f;
        /// <summary>
        /// Fraction of a player-side target's full combined health that one Fuel Array hit may
        /// deal.
        /// </summary>
        private const float MaxPlayerDamage = 0.5f;

        /// <summary>
        /// Attachments created since Start, kept so Stop can remove them.
        /// </summary>
        private readonly List<GameObject> attachments = new List<GameObject>();

        AsyncOperationHandle<GameObject> Attachment;
        public override EventTags Tags => EventTags.OnlyAffectsMonsters;

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return true;
        }

        public override string GetEventConfigName()
        {
            return "MonsterFuelArrays";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_MONSTER_FUEL_ARRAYS");
        }

        public override string GetDescription()
        {
            return "All monsters except bosses carry a Fuel Array. Below half health they start burning and explode 3 seconds later, which hurts players for at most half of their health.";
        }

        public override string GetPopupDescription()
        {
            return "The monsters carry Fuel Arrays. Keep away from burning ones!";
        }

        public override string GetConditionDescription()
        {
            return "";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
            Attachment = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/QuestVolatileBattery/QuestVolatileBatteryAttachment.prefab");
        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            On.EntityStates.QuestVolatileBattery.CountDown.OnEnter += CountDown_OnEnter;
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (!NetworkServer.active || !IsActive())
            {
                return;
            }
            Equip(body);
        }

        void Equip(CharacterBody body)
        {
            // The Carrier check keeps a body from being equipped twice when Start and the
            // body-start hook both reach it. Bosses, dead bodies, neutral or teamless bodies and
            // the players' side are skipped.
            if (body == null || body.master == null || body.master.isBoss || body.healthComponent == null || !body.healthComponent.alive || body.teamComponent == null || body.teamComponent.teamIndex == TeamIndex.Neutral || body.teamComponent.teamIndex == TeamIndex.None || Helper.IsPlayersSide(body) || body.GetComponent<Carrier>() != null)
            {
                return;
            }
            // Blocks until the asset loaded in Preload is ready if it has not finished yet.
            GameObject prefab = Attachment.WaitForCompletion();
            if (prefab == null || !Helper.CanSpawnOnClients(prefab))
            {
                return;
            }
            // The marker goes on the attachment before it is spawned, so the countdown and damage
            // hooks can tell these arrays apart.
            GameObject attachment = Object.Instantiate(prefab);
            attachment.AddComponent<MonsterFuelArray>();
            attachment.GetComponent<NetworkedBodyAttachment>().AttachToGameObjectAndSpawn(body.gameObject);
            body.gameObject.AddComponent<Carrier>();
            attachments.Add(attachment);
        }

        void CountDown_OnEnter(On.EntityStates.QuestVolatileBattery.CountDown.orig_OnEnter orig, CountDown self)
        {
            orig.Invoke(self);
            // Acts only on countdowns of arrays created here, after the original OnEnter has run.
            if (NetworkServer.active && self.outer.GetComponent<MonsterFuelArray>() != null && self is QuestVolatileBatteryBaseState batteryState && batteryState.networkedBodyAttachment != null && batteryState.networkedBodyAttachment.attachedBody != null)
            {
                batteryState.networkedBodyAttachment.attachedBody.AddTimedBuff(RoR2Content.Buffs.OnFire, CountDownDuration);
            }
        }

        void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Only damage whose inflictor is one of these arrays is changed; other monsters caught
            // in a blast take the full amount.
            if (NetworkServer.active && damageInfo != null && damageInfo.inflictor != null && damageInfo.inflictor.GetComponent<MonsterFuelArray>() != null && self.body != null)
            {
                if (damageInfo.attacker == self.gameObject)
                {
                    //the carrier's own explosion is credited to whoever hit it last
                    if (self.lastHitAttacker != null && self.lastHitAttacker != self.gameObject)
                    {
                        damageInfo.attacker = self.lastHitAttacker;
                    }
                }
                else if (Helper.IsPlayersSide(self.body))
                {
                    // Example: with 200 full combined health, a hit is capped at 100.
                    damageInfo.damage = Mathf.Min(damageInfo.damage, self.fullCombinedHealth * Mathf.Max(0f, MaxPlayerDamage));
                }
            }
            orig.Invoke(self, damageInfo);
        }

        public override void Prepare()
        {
            //nothing
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            //monsters that already exist when the event starts are equipped as well
            attachments.Clear();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                Equip(body);
            }
        }

        public override void Stop()
        {
            foreach (GameObject attachment in attachments)
            {
                if (attachment != null)
                {
                    CharacterBody attachedBody = attachment.GetComponent<NetworkedBodyAttachment>().attachedBody;
                    if (attachedBody != null && attachedBody.TryGetComponent(out Carrier carrier))
                    {
                        // Removing Carrier lets the body be equipped again if the event runs
                        // later.
                        Object.Destroy(carrier);
                    }
                    Object.Destroy(attachment);
                }
            }
            attachments.Clear();
        }

        /// <summary>
        /// Marks attachments created by this event, so the hooks ignore other Fuel Arrays.
        /// </summary>
        public class MonsterFuelArray : MonoBehaviour
        {
        }

        /// <summary>Marks monsters that carry a Fuel Array.</summary>
        public class Carrier : MonoBehaviour
        {
        }
    }
}
