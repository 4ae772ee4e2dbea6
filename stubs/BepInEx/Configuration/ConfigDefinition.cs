// Stand-in for BepInEx's ConfigDefinition (BepInEx.Configuration): a setting's section and key, equal by both.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are unchecked here; BepInEx throws on null names, on characters such as
        /// '=' or '[', and on outer spaces.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            !ReferenceEquals(other, null) && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => ((Section?.GetHashCode() ?? 0) * 397) ^ (Key?.GetHashCode() ?? 0);

        public static bool operator ==(ConfigDefinition left, ConfigDefinition right) =>
            ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);

        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !(left == right);

        public override string ToString() => Section + "." + Key;
    }
}
