/*
 * Base for experimental equipment variants, which choose the equipment, popup text and cooldown
 * scale, and override hooking, firing, per-player updates and cleanup. IsActive requires the mod
 * enabled, the server, an active Event and this variant as its current one; IsExperimental also
 * requires the body to carry the event's ExperimentalComponent.
 */
using RoR2;
using UnityEngine.Networking;

namespace RandomEvents {
	public abstract class ExperimentalEquipment
    {
        public abstract EquipmentDef EquipmentDef { get; }
        public EventExperimentalEquipment Event { get; set; }
        public virtual float CooldownScale => 0.5f;
        public virtual bool IsAvailable => true;
        public virtual bool CanFight => true;
        public virtual void Preload() { }
        public virtual void Hook() { }
        public virtual bool ReplacesAction => true;
        public virtual bool Fire(EquipmentSlot slot) { return false; }
        public abstract string PopupDescription { get; }
        public virtual void FixedUpdatePlayer(CharacterBody body) { }
        public virtual void Stop() { }

        protected bool IsActive() => ModConfig.Enabled.Value && NetworkServer.active && Event != null && Event.IsActive() && Event.Current == this;
        protected bool IsExperimental(CharacterBody body) => IsActive() && body != null && body.GetComponent<EventExperimentalEquipment.ExperimentalComponent>() != null;
    }
}
