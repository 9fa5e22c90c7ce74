// Stand-in for the ConditionalConfigSync plug-in. There is no server here: each ConfigSync keeps what it is given.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public enum ConfigSyncMode { ReadOnly, Ignored }

    public class ConfigSync
    {
        public static readonly List<ConfigSync> Instances = new List<ConfigSync>();

        public readonly string Name;
        public string DisplayName, CurrentVersion, MinimumRequiredVersion;
        public bool ModRequired;
        public ConfigEntry<bool> LockingEntry;
        public readonly Dictionary<ConfigEntryBase, ConfigSyncMode> Entries = new Dictionary<ConfigEntryBase, ConfigSyncMode>();

        public ConfigSync(string name)
        {
            Name = name;
            Instances.Add(this);
        }

        public void AddLockingConfigEntry(ConfigEntry<bool> entry) => LockingEntry = entry;
        public void AddConfigEntry<T>(ConfigEntry<T> entry, ConfigSyncMode mode) => Entries[entry] = mode;
    }
}
