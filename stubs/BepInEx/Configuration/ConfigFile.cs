// Stand-in for BepInEx (assembly BepInEx), written for JallaFen: ConfigFile, settings bound to a .cfg file in BepInEx's text format. Not BepInEx's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// BepInEx's ConfigFile is a dictionary of definitions to entries; this stub is only
    /// enumerable, so it has no indexer, Count or ContainsKey.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly object ioLock = new object();
        private readonly BepInPlugin ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null)
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            this.ownerMetadata = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // Values read from the file whose setting is not bound (yet); kept and written back by Save.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public bool Remove(ConfigDefinition key)
        {
            lock (ioLock)
            {
                return Entries.Remove(key);
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (ioLock)
            {
                return Entries.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// BepInEx raises ConfigReloaded after reading the file; this stub has no such event, so a
        /// reload notifies nobody, not even through SettingChanged.
        /// </summary>
        public void Reload()
        {
            lock (ioLock)
            {
                OrphanedEntries.Clear();
                string currentSection = string.Empty;
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        currentSection = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2)
                    {
                        continue;
                    }
                    ConfigDefinition definition = new ConfigDefinition(currentSection, split[0].Trim());
                    string value = split[1].Trim();
                    ConfigEntryBase entry;
                    if (Entries.TryGetValue(definition, out entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        OrphanedEntries[definition] = value;
                    }
                }
            }
        }

        public void Save()
        {
            lock (ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (directory != null)
                {
                    Directory.CreateDirectory(directory);
                }
                using (StreamWriter writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (ownerMetadata != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + ownerMetadata.Name + " v" + ownerMetadata.Version);
                        writer.WriteLine("## Plugin GUID: " + ownerMetadata.GUID);
                        writer.WriteLine();
                    }
                    var all = Entries.Select(x => new { x.Key, Entry = x.Value, Value = x.Value.GetSerializedValue() })
                        .Concat(OrphanedEntries.Select(x => new { x.Key, Entry = (ConfigEntryBase)null, x.Value }));
                    foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var setting in section)
                        {
                            writer.WriteLine();
                            setting.Entry?.WriteDescription(writer);
                            writer.WriteLine(setting.Key.Key + " = " + setting.Value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            lock (ioLock)
            {
                ConfigEntryBase existing;
                if (Entries.TryGetValue(configDefinition, out existing))
                {
                    return (ConfigEntry<T>)existing;
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                string homelessValue;
                if (OrphanedEntries.TryGetValue(configDefinition, out homelessValue))
                {
                    entry.SetSerializedValue(homelessValue);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            if (changedEntryBase == null)
            {
                throw new ArgumentNullException(nameof(changedEntryBase));
            }
            EventHandler<SettingChangedEventArgs> handlers = SettingChanged;
            if (handlers != null)
            {
                SettingChangedEventArgs args = new SettingChangedEventArgs(changedEntryBase);
                foreach (EventHandler<SettingChangedEventArgs> callback in handlers.GetInvocationList().Cast<EventHandler<SettingChangedEventArgs>>())
                {
                    try
                    {
                        callback(sender, args);
                    }
                    catch (Exception e)
                    {
                        ManualLogSource.BepInEx.Log(LogLevel.Error, e);
                    }
                }
            }
            if (sender != null && SaveOnConfigSet)
            {
                Save();
            }
        }
    }
}
