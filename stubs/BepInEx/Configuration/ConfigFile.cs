// Stand-in for the BepInEx loader (BepInEx.Configuration): a plug-in's settings file.
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly BepInPlugin owner;
        // "Section/Key" -> value text as read from the file at start.
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly Dictionary<string, IConfigEntry> entries = new Dictionary<string, IConfigEntry>();
        private readonly List<IConfigEntry> order = new List<IConfigEntry>();

        public string ConfigFilePath { get; }

        /// <summary>
        /// This stub has no saveOnInit argument and never writes the file when it is built, so a
        /// missing file first appears at the first Bind.
        /// </summary>
        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                Read();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "/" + key;
            if (entries.TryGetValue(id, out var existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (fileValues.TryGetValue(id, out string text))
            {
                if (ConfigEntry<T>.TryParse(text, out T value))
                {
                    entry.SetQuietly(value);
                }
                else
                {
                    Log.LogWarning("Setting [" + section + "] " + key + " has an unreadable value '" + text
                        + "'; using the default " + ConfigEntry<T>.Format(defaultValue) + ".");
                }
            }
            entries.Add(id, entry);
            order.Add(entry);
            Save();
            return entry;
        }

        // Writes every bound entry, grouped by section in the order they were first bound.
        public void Save()
        {
            // Sections are written in the order they were first bound, and values read from the
            // file but never bound are dropped. The real BepInEx ConfigFile sorts sections by name
            // and writes such orphaned values back.
            var text = new StringBuilder();
            if (owner != null)
            {
                text.Append("## Settings file was created by plugin " + owner.Name + " v" + owner.Version + "\n\n");
            }
            var sections = new List<string>();
            foreach (var entry in order)
            {
                if (!sections.Contains(entry.Section))
                {
                    sections.Add(entry.Section);
                }
            }
            foreach (string section in sections)
            {
                text.Append("[" + section + "]\n\n");
                foreach (var entry in order)
                {
                    if (entry.Section == section)
                    {
                        text.Append(entry.Write());
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private void Read()
        {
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
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    fileValues[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }
    }

    internal interface IConfigEntry
    {
        string Section { get; }

        string Write();
    }
}
