// Stand-in for the InLobbyConfig mod: a plug-in that keeps the config entries other mods add to
// its catalogue, each made from a BepInEx config file as one field per setting, section by
// section. An added entry is logged with its sections and fields, as the example's view of it.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using InLobbyConfig.Fields;

namespace InLobbyConfig
{
    [BepInPlugin("com.KingEnderBrine.InLobbyConfig", "InLobbyConfig", "1.0.0")]
    public class InLobbyConfig : BaseUnityPlugin
    {
        internal static InLobbyConfig instance;

        private void Awake()
        {
            instance = this;
            ModConfigCatalog.entries.Clear();
        }

        internal void Report(string line) => Logger.LogInfo(line);
    }

    public class ModConfigEntry
    {
        public string DisplayName { get; set; }

        public Dictionary<string, IEnumerable<IConfigField>> SectionFields { get; } = new Dictionary<string, IEnumerable<IConfigField>>();
    }

    public static class ConfigFieldUtilities
    {
        public static ModConfigEntry CreateFromBepInExConfigFile(ConfigFile file, string displayName)
        {
            var entry = new ModConfigEntry { DisplayName = displayName };
            foreach (var section in file.GroupBy(pair => pair.Key.Section))
            {
                entry.SectionFields[section.Key] = section.Select(pair => (IConfigField)new ConfigField(pair.Key.Key)).ToList();
            }
            return entry;
        }
    }

    public static class ModConfigCatalog
    {
        internal static readonly List<ModConfigEntry> entries = new List<ModConfigEntry>();

        public static void Add(ModConfigEntry entry)
        {
            entries.Add(entry);
            InLobbyConfig.instance?.Report($"Config entry {entry.DisplayName}: {string.Join("; ", entry.SectionFields.Select(section => $"[{section.Key}] {string.Join(", ", section.Value.Select(field => field.DisplayName))}"))}");
        }
    }
}

namespace InLobbyConfig.Fields
{
    public interface IConfigField
    {
        string DisplayName { get; }
    }

    // The field of one config setting, named after its key.
    internal sealed class ConfigField : IConfigField
    {
        internal ConfigField(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }
    }
}
