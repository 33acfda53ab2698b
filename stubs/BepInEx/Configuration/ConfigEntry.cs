// Stand-in for BepInEx.Configuration.ConfigEntryBase and ConfigEntry<T> (BepInEx 5): one setting of
// a ConfigFile. Setting Value clamps it to the acceptable values; a real change raises SettingChanged
// and, when the file's SaveOnConfigSet is on, rewrites the file.
using System;
using System.IO;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        /// <summary>Parses text from the file; text that does not parse is logged and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                LoaderLog.Source.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
                return;
            }
            BoxedValue = parsed;
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
                return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        internal virtual void RaiseSettingChanged(object sender) { }

        /// <summary>Writes the comment block above the "Key = value" line.</summary>
        public void WriteDescription(TextWriter writer)
        {
            string text = Description.Description;
            if (!string.IsNullOrEmpty(text))
                writer.WriteLine("## " + text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine + "## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>Raised after Value changed (sender is this entry).</summary>
        public event EventHandler SettingChanged;

        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal override void RaiseSettingChanged(object sender)
        {
            var handler = SettingChanged;
            // Handlers here always receive EventArgs.Empty, unlike BepInEx, which passes a
            // SettingChangedEventArgs that names the changed entry.
            if (handler != null) handler(sender, EventArgs.Empty);
        }
    }
}
