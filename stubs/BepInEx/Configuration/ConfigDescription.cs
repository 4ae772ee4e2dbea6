// Stand-in for BepInEx's ConfigDescription (BepInEx.Configuration): a setting's help text, value limits and tags.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }

        internal static ConfigDescription Empty => new ConfigDescription("");
    }
}
