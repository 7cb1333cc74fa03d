/*
 * Reports that settings exist but are not supported for the current firmware, and returns a new,
 * empty read-only group collection on each read, so nothing is available to show or change.
 */
using System.Collections.Generic;
using DevicePluginInterface.Settings;
using System.Collections.ObjectModel;

namespace LINK230_260
{
    class SettingsOffline : SettingsBase
    {
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return false;
            }
        }

        public override bool HasSettings
        {
            get
            {
                return true;
            }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());
            }
        }
    }
}
