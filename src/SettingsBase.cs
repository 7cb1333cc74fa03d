/*
 * Gives IDevicePluginSettings a do-nothing implementation that the settings classes override as
 * needed. Actions are no-ops, HasUnsavedChanges returns false, and properties with private setters
 * stay false or null unless overridden.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace LINK230_260
{
    internal abstract class SettingsBase : IDevicePluginSettings
    {
		public virtual void UpdateSettingsFromDevice()
        { }

        public virtual void SetSetting( System.Guid id, IBaseSettingValue newValue )
        { }

        public virtual void ApplySettings()
        { }

        public virtual bool HasUnsavedChanges()
        {
            return false;
        }

        public virtual void Invoke( Guid id )
        { }

        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        public virtual void ResetSettingsToDefaultValues()
        { }

        public virtual List<int> ProtectedParameterIds { get; set; }

        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        public virtual bool HasSettings { get; private set; }

        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }

        /// <summary>
        /// Write-only from outside; only this class can read the stored list.
        /// </summary>
        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }
    }
}
