// Stand-in for the host application's setting types, which can't be had: the settings page that
// a plug-in hands the host, with the constructors and properties that the plug-in and the
// example host use.
using System;
using System.Collections.Generic;

namespace DevicePluginInterface.Settings
{
    public interface IBaseSettingValue
    {
    }

    public class StaticTextSettingValue : IBaseSettingValue
    {
        public StaticTextSettingValue(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class BoolSettingValue : IBaseSettingValue
    {
        public BoolSettingValue(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }

    public class TextSettingValue : IBaseSettingValue
    {
        public TextSettingValue(string value, int minLength, int maxLength, string regex, string regexErrorMessage)
        {
            Value = value;
            MinLength = minLength;
            MaxLength = maxLength;
            Regex = regex;
            RegexErrorMessage = regexErrorMessage;
        }

        public string Value { get; }
        public int MinLength { get; }
        public int MaxLength { get; }
        public string Regex { get; }
        public string RegexErrorMessage { get; }
    }

    public class ListSettingValue : IBaseSettingValue
    {
        public ListSettingValue(List<string> values, string value)
        {
            Values = values;
            Value = value;
        }

        public List<string> Values { get; }
        public string Value { get; }
    }

    public class Setting
    {
        public Setting(Guid id, string name, string helpText, bool enabled, bool isProtected, bool canInvoke, bool includeInConfigurationFile, IBaseSettingValue value)
        {
            Id = id;
            Name = name;
            HelpText = helpText;
            Enabled = enabled;
            IsProtected = isProtected;
            CanInvoke = canInvoke;
            IncludeInConfigurationFile = includeInConfigurationFile;
            Value = value;
        }

        public Guid Id { get; }
        public string Name { get; }
        public string HelpText { get; }
        public bool Enabled { get; }
        public bool IsProtected { get; }
        public bool CanInvoke { get; }
        public bool IncludeInConfigurationFile { get; }
        public IBaseSettingValue Value { get; }
    }

    public class SettingsGroup
    {
        public SettingsGroup(Guid id, string name, string helpText, bool includeInConfigurationFile, List<Setting> settings)
        {
            Id = id;
            Name = name;
            HelpText = helpText;
            IncludeInConfigurationFile = includeInConfigurationFile;
            Settings = settings;
        }

        public Guid Id { get; }
        public string Name { get; }
        public string HelpText { get; }
        public bool IncludeInConfigurationFile { get; }
        public List<Setting> Settings { get; }
    }
}
