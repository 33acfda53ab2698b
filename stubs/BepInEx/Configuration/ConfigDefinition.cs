// Stand-in for BepInEx.Configuration.ConfigDefinition (BepInEx 5): section and key of one setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            CheckName(section, nameof(section));
            CheckName(key, nameof(key));
            Section = section;
            Key = key;
        }

        // Characters that would break the file layout are refused, as the loader does.
        private static void CheckName(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value) throw new ArgumentException("Cannot use whitespace at the start or end of a " + name, name);
            if (value.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException("Cannot use any of the following characters in a " + name + ": = \\n \\t \\ \" ' [ ]", name);
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }

        public override int GetHashCode()
        {
            unchecked { return (Section.GetHashCode() * 397) ^ Key.GetHashCode(); }
        }

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) { return Equals(a, b); }
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) { return !Equals(a, b); }

        public override string ToString() { return Section + "." + Key; }
    }
}
