// Stand-in for BepInEx's ConfigEntry (BepInEx.Configuration): one bound setting, its value kept clamped.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            // No type checks here; BepInEx throws when the default value or the limits do not
            // match the setting type.
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ValueText.ToText(BoxedValue, SettingType);

        // Text that does not parse as the setting's type leaves the value unchanged.
        public void SetSerializedValue(string value)
        {
            // Unparsable text is dropped silently here; BepInEx also keeps the old value but logs
            // a warning.
            if (ValueText.TryParse(value, SettingType, out object parsed))
            {
                BoxedValue = parsed;
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        internal void WriteDescription(TextWriter writer)
        {
            if (Description.Description.Length > 0)
            {
                foreach (string line in Description.Description.Split('\n'))
                {
                    writer.WriteLine("## " + line.TrimEnd('\r'));
                }
            }

            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ValueText.ToText(DefaultValue, SettingType));
            // Enum settings without limits get no list of names here; BepInEx writes their
            // acceptable values.
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value))
                {
                    return;
                }

                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }
}
