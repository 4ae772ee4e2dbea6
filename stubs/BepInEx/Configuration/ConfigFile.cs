// Stand-in for BepInEx's ConfigFile (BepInEx.Configuration): bound settings kept in a plain-text .cfg file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        // Keys read from the file that no Bind has claimed yet, with their raw text.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            if (OrphanedEntries.TryGetValue(configDefinition, out string text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(configDefinition);
            }

            _entries[configDefinition] = entry;
            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        // Reads the file again: bound entries take its values, unknown keys become orphans.
        public void Reload()
        {
            // No ConfigReloaded event is raised here, unlike BepInEx.
            bool saveOnSet = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    int equals = line.IndexOf('=');
                    if (equals < 0)
                    {
                        continue;
                    }

                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string value = line.Substring(equals + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        OrphanedEntries[definition] = value;
                    }
                }
            }
            finally
            {
                SaveOnConfigSet = saveOnSet;
            }
        }

        // Writes every bound entry with its description, and keeps the orphaned keys.
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
            {
                // This header differs from BepInEx, which writes the plug-in name with a v before
                // the version, and the GUID on a line of its own.
                if (_ownerMetadata != null)
                {
                    writer.WriteLine("## Settings of " + _ownerMetadata.Name + " " + _ownerMetadata.Version +
                                     " (" + _ownerMetadata.GUID + ")");
                    writer.WriteLine();
                }

                IEnumerable<string> sections = _entries.Keys.Select(d => d.Section)
                    .Concat(OrphanedEntries.Keys.Select(d => d.Section))
                    .Distinct()
                    .OrderBy(s => s, System.StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    writer.WriteLine("[" + section + "]");
                    writer.WriteLine();
                    foreach (ConfigEntryBase entry in _entries.Values
                                 .Where(e => e.Definition.Section == section)
                                 .OrderBy(e => e.Definition.Key, System.StringComparer.Ordinal))
                    {
                        entry.WriteDescription(writer);
                        writer.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                        writer.WriteLine();
                    }

                    foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries
                                 .Where(o => o.Key.Section == section)
                                 .OrderBy(o => o.Key.Key, System.StringComparer.Ordinal))
                    {
                        writer.WriteLine(orphan.Key.Key + " = " + orphan.Value);
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Saves only while this entry is still the one bound under its key; BepInEx saves on any
        /// change while SaveOnConfigSet is true, and also raises the file's SettingChanged event,
        /// which this stub lacks.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && _entries.TryGetValue(entry.Definition, out ConfigEntryBase bound) && bound == entry)
            {
                Save();
            }
        }
    }
}
