using System.Collections.Generic;
using BepInEx.Configuration;

namespace RandomEvents
{
    // One random event. The plug-in makes one of each, binds its config section, and starts and
    // stops it; while it runs, IsActive() is true and its hooks act.
    public abstract class AbstractEvent
    {
        private bool active;
        private ConfigEntry<bool> sectionEnabled;
        private ConfigEntry<float> weight;

        // The number the console commands accept besides the config name.
        public int Id { get; internal set; }

        public virtual EventTags Tags => EventTags.None;
        public virtual EventTags ExcludedTags => EventTags.None;
        public virtual bool SuppressesHereticTransformation => false;

        // Such an event is not stopped after the event duration; it ends itself.
        public virtual bool KeepsOwnTime => false;

        protected virtual float DefaultWeight => 1f;

        public bool Enabled => sectionEnabled.Value;
        public float Weight => weight.Value;

        // False keeps the event from being made at all, for example when a mod it needs is missing.
        public virtual bool LoadCondition() => true;
        public abstract bool Condition(List<AbstractEvent> activeOtherEvents);
        public abstract string GetEventConfigName();
        public abstract string GetAnnouncement();
        public abstract string GetDescription();
        public abstract string GetPopupDescription();
        public abstract string GetConditionDescription();
        protected abstract void AddConfig(ConfigFile config);
        public abstract void Preload();
        public abstract void Hook();
        public abstract void Prepare();
        public abstract void Start(List<AbstractEvent> activeOtherEvents);
        public abstract void Stop();

        public bool IsActive() => active;

        // The event's own section: whether it may be picked, how often, then its own entries.
        public void LoadConfig(ConfigFile config)
        {
            string section = GetEventConfigName();
            string condition = GetConditionDescription();
            sectionEnabled = config.Bind(section, "SectionEnabled", true, condition == "" ? GetDescription() : $"{GetDescription()} Needs: {condition}");
            weight = config.Bind(section, "Weight", DefaultWeight, "How likely this event is picked, against the weights of the others.");
            AddConfig(config);
        }

        // Active before Start and inactive before Stop, so the event's hooks act during the one
        // and leave the other alone.
        internal void Begin(List<AbstractEvent> activeOtherEvents)
        {
            active = true;
            Start(activeOtherEvents);
        }

        internal void End()
        {
            active = false;
            Stop();
        }
    }
}
