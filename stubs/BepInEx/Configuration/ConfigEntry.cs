// Stand-in for the BepInEx loader (BepInEx.Configuration): one setting of a settings file.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile file;
        private readonly string key;
        private readonly T defaultValue;
        private readonly string section;
        private readonly string description;
        private T value;

        public T Value
        {
            get => value;
            // Every set writes the whole file at once. The real BepInEx entry also raises
            // SettingChanged and saves only while the file's SaveOnConfigSet is on.
            set
            {
                this.value = value;
                file.Save();
            }
        }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            // Only string, bool, int and float settings are accepted here. The real BepInEx entry
            // also converts enums and other types through its type converters.
            if (typeof(T) != typeof(string) && typeof(T) != typeof(bool) && typeof(T) != typeof(int)
                && typeof(T) != typeof(float))
            {
                throw new ArgumentException("Unsupported setting type " + typeof(T).Name + ".");
            }
            this.file = file;
            this.section = section;
            this.key = key;
            this.defaultValue = defaultValue;
            this.description = description;
            value = defaultValue;
        }

        internal void SetQuietly(T newValue)
        {
            value = newValue;
        }

        string IConfigEntry.Section => section;

        string IConfigEntry.Write()
        {
            string text = "";
            if (!string.IsNullOrEmpty(description))
            {
                text += "## " + description.Replace("\r", "").Replace("\n", "\n## ") + "\n";
            }
            return text + "# Setting type: " + typeof(T).Name + "\n# Default value: " + Format(defaultValue) + "\n"
                + key + " = " + Format(value) + "\n\n";
        }

        internal static string Format(T v)
        {
            switch (v)
            {
                case bool b:
                    return b ? "true" : "false";
                case float f:
                    return f.ToString(CultureInfo.InvariantCulture);
                case int i:
                    return i.ToString(CultureInfo.InvariantCulture);
                default:
                    return v == null ? "" : v.ToString();
            }
        }

        internal static bool TryParse(string text, out T result)
        {
            object parsed = null;
            if (typeof(T) == typeof(string))
            {
                parsed = text;
            }
            else if (typeof(T) == typeof(bool) && bool.TryParse(text, out bool b))
            {
                parsed = b;
            }
            else if (typeof(T) == typeof(int)
                && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                parsed = i;
            }
            else if (typeof(T) == typeof(float)
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
            {
                parsed = f;
            }
            result = parsed == null ? default : (T)parsed;
            return parsed != null;
        }
    }
}
