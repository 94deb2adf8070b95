// Stand-in for BepInEx's ConfigEntryBase and ConfigEntry<T>, written from the plug-in's calls.
using System;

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

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue, SettingType);

        /// <summary>Sets the value from file text without saving (used by Reload). True when the value changed.</summary>
        internal abstract bool SetFromFile(string text);

        internal abstract void OnChanged();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = Clamp(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                value = Clamp(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                OnChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        internal override bool SetFromFile(string text)
        {
            T read;
            // Unreadable text is dropped silently here, whereas BepInEx logs a warning that the
            // value could not be parsed and will be ignored.
            if (!ConfigFile.TryRead(text, out read)) return false;
            read = Clamp(read);
            // Compared as written text, so a value that only differs below the file's precision (a colour) is no change.
            bool changed = ConfigFile.Write(read, typeof(T)) != ConfigFile.Write(typedValue, typeof(T));
            typedValue = read;
            return changed;
        }

        internal override void OnChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged(this);
        }
    }
}
