// Stand-in for BepInEx.Configuration.ConfigFile (BepInEx 5): one .cfg file of settings. It reads the
// file when created and on Reload (values of keys not bound yet are kept and written back), and writes
// it in the loader's text layout: a header naming the owner plug-in, then per section (sorted)
// "[Section]" and, per setting, "## description", "# Setting type: X", "# Default value: Y",
// "# Acceptable value range: From a to b" (or the enum names), "Key = value".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// This stub offers only Keys, ContainsKey, the indexers and TryGetEntry for lookups, unlike
    /// BepInEx, whose ConfigFile implements IDictionary&lt;ConfigDefinition, ConfigEntryBase&gt;.
    /// </summary>
    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        // Bound entries and keys read from the file that nothing has bound yet, each in first-seen order.
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entryByDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<KeyValuePair<ConfigDefinition, string>> _orphans = new List<KeyValuePair<ConfigDefinition, string>>();
        private bool _reloading;

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        /// <summary>When true (default), every changed value and every new binding rewrites the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_ioLock) return _entries.Select(e => e.Definition).ToList(); }
        }

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock) return _entryByDefinition.ContainsKey(key);
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return _entryByDefinition[key]; }
        }

        public ConfigEntryBase this[string section, string key]
        {
            get { return this[new ConfigDefinition(section, key)]; }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                ConfigEntryBase found;
                if (_entryByDefinition.TryGetValue(new ConfigDefinition(section, key), out found))
                {
                    entry = (ConfigEntry<T>)found;
                    return true;
                }
                entry = null;
                return false;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        /// <summary>
        /// Creates the setting, or returns the one already bound under this section and key. A value
        /// read from the file replaces the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null) throw new ArgumentNullException(nameof(configDefinition));
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system. Supported types: bool, integer types, float, double, decimal, string and enums");

            lock (_ioLock)
            {
                ConfigEntryBase existing;
                if (_entryByDefinition.TryGetValue(configDefinition, out existing))
                    return (ConfigEntry<T>)existing;

                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries.Add(entry);
                _entryByDefinition[configDefinition] = entry;

                int orphan = _orphans.FindIndex(o => o.Key == configDefinition);
                if (orphan >= 0)
                {
                    string stored = _orphans[orphan].Value;
                    _orphans.RemoveAt(orphan);
                    bool wasReloading = _reloading;
                    _reloading = true; // no save per parsed value; one save follows
                    try { entry.SetSerializedValue(stored); }
                    finally { _reloading = wasReloading; }
                }

                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound settings take its values, unknown keys are kept.</summary>
        public void Reload()
        {
            // Nothing is raised once the file has been read, unlike BepInEx, whose Reload ends by
            // raising the file's ConfigReloaded event.
            lock (_ioLock)
            {
                _orphans.Clear();
                _reloading = true;
                try
                {
                    string section = "";
                    foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                        if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        string key = line.Substring(0, eq).Trim();
                        string value = line.Substring(eq + 1).Trim();

                        ConfigDefinition definition;
                        try { definition = new ConfigDefinition(section, key); }
                        catch (ArgumentException) { continue; }

                        ConfigEntryBase entry;
                        if (_entryByDefinition.TryGetValue(definition, out entry))
                        {
                            entry.SetSerializedValue(value);
                        }
                        else
                        {
                            _orphans.RemoveAll(o => o.Key == definition);
                            _orphans.Add(new KeyValuePair<ConfigDefinition, string>(definition, value));
                        }
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
        }

        /// <summary>Writes every setting (and every kept unknown key) to the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                var rows = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();
                foreach (var e in _entries) rows.Add(new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e));
                foreach (var o in _orphans) rows.Add(new KeyValuePair<ConfigDefinition, ConfigEntryBase>(o.Key, null));

                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (OwnerMetadata != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + OwnerMetadata.Name + " v" + OwnerMetadata.Version);
                        writer.WriteLine("## Plugin GUID: " + OwnerMetadata.GUID);
                        writer.WriteLine();
                    }

                    foreach (var section in rows.GroupBy(r => r.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var row in section)
                        {
                            writer.WriteLine();
                            string value;
                            if (row.Value != null)
                            {
                                row.Value.WriteDescription(writer);
                                value = row.Value.GetSerializedValue();
                            }
                            else
                            {
                                value = _orphans.First(o => o.Key == row.Key).Value;
                            }
                            writer.WriteLine(row.Key.Key + " = " + value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (changedEntry == null) throw new ArgumentNullException(nameof(changedEntry));
            // Only the changed entry's own SettingChanged is raised here, unlike BepInEx, which
            // raises the file-wide SettingChanged event, which each entry listens to.
            try { changedEntry.RaiseSettingChanged(sender); }
            catch (Exception e) { LoaderLog.Source.LogError("SettingChanged handler of " + changedEntry.Definition + " failed: " + e); }

            if (_reloading || !SaveOnConfigSet) return;
            Save();
        }
    }
}
