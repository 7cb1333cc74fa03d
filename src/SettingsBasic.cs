/*
 * Presents a headset's settings to a settings UI as two groups: read-only product information, and
 * editable general settings for tone, audio protection mode and the mode's two dB limits. Every
 * setting lives in one dictionary keyed by setting Guid. The constructor fills it with placeholder
 * values. UpdateSettingsFromDevice replaces entries with values read from the device, SetSetting
 * stores user edits and marks their ids as unwritten, and ApplySettings writes only those ids
 * back. Each path ends by rebuilding both groups through UpdateSettingsGroups, and device access
 * happens under the plugin device's shared access lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DeviceApi;
using DevicePluginInterface.Settings;
using System.Collections.ObjectModel;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace LINK230_260
{
    class SettingsBasic : SettingsBase
    {
        private const string productInfoGroupName = "Product Information";
        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";
        private const int assetTagMinLengthInBytes = 0;
        /// <summary>
        /// Asset tag length bounds passed to every TextSettingValue built for the name tag: 0 to 55
        /// bytes.
        /// </summary>
        private const int assetTagMaxLengthInBytes = 55;
        private const string assetTagRegex = "";
        private const string assetTagRegexErrorMessage = "";
        private const string assetTagSettingName = "Name tag";
        private const string assetTagSettingHelp = "Assign a name to your product so it can be recognized.";
        private const string generalGroupName = "General";
        private const string toneSettingName = "Tone setting";
        private const string toneSettingHelp = "Select an audio preference for all sounds.";
        private const string safeToneName = "Audio protection (SafeTone)";
        private const string safeToneHelp = "The headset will always protect you against sound spikes. You can select to also let the headset auto adjust the volume level, to limit your daily exposure to audio.";
        private const string intelliToneLevel3LimitsName = "IntelliTone average daily audio exposure limit";
        private const string intelliToneLevel3LimitsHelp = "Select an IntelliTone average daily audio exposure dB limit.";
        private const string intelliToneLevel5LimitsName = "Australian acoustic safety guideline (G.616) limit";
        private const string intelliToneLevel5LimitsHelp = "Select an Australian acoustic guideline (G.616) dB limit.";

        private readonly IDevice device;
        private readonly PluginDevice pluginDevice;
        /// <summary>
        /// Entries are never edited in place; each change builds a new Setting and replaces the
        /// entry, and the groups only see it after UpdateSettingsGroups runs.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Ids edited through SetSetting but not yet written; SetSetting adds each id once,
        /// ApplySettings removes an id only after its write succeeds, and UpdateSettingsFromDevice
        /// clears the list, discarding pending edits.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;
        /// <summary>
        /// Set by CheckForPassword; while true, IsParameterProtected reports every parameter as
        /// protected and resetting to defaults is not offered.
        /// </summary>
        private bool isPasswordProtected;

        private SettingsGroup productInfoGroup;
        /// <summary>
        /// The enabled flags stay false until UpdateSettingsFromDevice sets them, so the
        /// constructor's placeholder general settings and name tag start disabled.
        /// </summary>
        private bool assetTagEnabled;
        private SettingsGroup generalGroup;
        private bool toneSettingEnabled;
        private bool safeToneEnabled;
        private bool intelliToneLevel3LimitsEnabled;
        private bool intelliToneLevel5LimitsEnabled;

        private readonly Guid productInfoGroupGuid = new Guid("B65D076F-D622-44B6-A36C-849A6254CEE3");
        private readonly Guid audioNameGuid = new Guid("EFDCEB2F-FB1A-42A6-A740-12EF845BF3E8");
        private readonly Guid fwVersionGuid = new Guid("170A34E1-83D0-45BA-9D22-7A1CB12EA214");
        private readonly Guid lyncCompliantGuid = new Guid("4591BAFC-DD00-44D3-9110-A5B7712FBEF6");
        private readonly Guid skuNoGuid = new Guid("1140AEF0-F29F-4134-89F5-EDE44A5BC716");
        private Guid assetTagGuid = new Guid("04947168-F55F-42C5-8660-D90F9205F97C");
        /// <summary>
        /// The name tag setting exists only when firmware is 1.5.0 or newer; the constructor,
        /// UpdateSettingsGroups and UpdateSettingsFromDevice repeat the same check, and
        /// UpdateSettingsGroups would throw KeyNotFoundException if it looked up a missing entry.
        /// </summary>
        private readonly Version assetTagFirmwareVersion = new Version("1.5.0");
        private readonly Guid generalGroupGuid = new Guid("4F77F360-F430-4258-8922-6275F7D46941");
        private readonly Guid toneSettingGuid = new Guid("23736B89-B7F6-4C0E-AB3C-C60E849186DA");
        /// <summary>
        /// Order matters: the list index is the TONE parameter value, read as an index and written
        /// back through FindIndex.
        /// </summary>
        private readonly string[] toneSettingValueNames = new string[] { "Normal", "Bass", "Treble" };
        private readonly Guid safeToneGuid = new Guid("7E32F34E-D1E5-474D-87C5-67EA2096BFD6");
        /// <summary>
        /// Index 0 is written as basic protection, index 1 maps to the yellow zone code and index 2
        /// to the green zone code, in both reading and writing.
        /// </summary>
        private readonly string[] safeToneValueNames = new string[] { "Basic PeakStop protection against sound spikes", "IntelliTone average daily audio exposure", "Australian acoustic safety guideline (G.616)" };
        private readonly Guid intelliToneLevel3LimitsGuid = new Guid("5435DE66-4549-43EA-96CA-29E63309C0B1");
        /// <summary>
        /// Entry i stands for 79 + 3·i dB; reading uses (limit − 79) / 3 and writing uses 79 +
        /// index·3, e.g. index 3 ↔ 88.
        /// </summary>
        private readonly string[] intelliToneLevel3LimitsValueNames = new string[] { "79 dB", "82 dB", "85 dB", "88 dB", "91 dB" };
        private readonly Guid intelliToneLevel5LimitsGuid = new Guid("548A57B7-0B71-4612-A764-7CCBE63D1C2E");
        /// <summary>
        /// Same 79 + 3·i formula, with only indexes 0 to 2.
        /// </summary>
        private readonly string[] intelliToneLevel5LimitsValueNames = new string[] { "79 dB", "82 dB", "85 dB" };

        /// <summary>
        /// Builds placeholder settings without taking the device lock; failures reading the audio
        /// name or part number are logged and "N/A" is kept, while the firmware version and
        /// compliance reads sit outside the try, so their exceptions leave the constructor.
        /// </summary>
        public SettingsBasic(IDevice device, PluginDevice pluginDevice)
        {
            string skuNumber = "N/A";
            string audioName = "N/A";
            this.device = device;
            this.pluginDevice = pluginDevice;
            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();
            ProtectedParameterIds = new List<int>();

            try
            {
                // If this read throws, the part number read is skipped and both keep "N/A"; the
                // audio name is used as returned, while only the part number falls back to "N/A"
                // on an empty value.
                audioName = device.GetStringParameter((int)ParameterId.AUDIO_NAME, -1);
                string sku = device.GetStringParameter((int)ParameterId.MFG_STD_ARTICLE_NR, -1);
                if (!string.IsNullOrEmpty(sku))
                {
                    skuNumber = sku;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("LINK 230: SettingsBasic constructor exception: " + ex);
            }

            // Product information settings are enabled, not protected, not invokable and left out
            // of the configuration file, following Setting's argument order Id, Name, HelpText,
            // Enabled, IsProtected, CanInvoke, IncludeInConfigurationFile, value.
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(audioName));
            // ToString(3) keeps major.minor.build, e.g. "1.5.0".
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(3))));
            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuNumber));

            // General settings start on their first value, unprotected and included in the
            // configuration file; the device values arrive with UpdateSettingsFromDevice.
            deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, toneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[0]));
            deviceSettings[safeToneGuid] = new Setting(safeToneGuid, safeToneName, safeToneHelp, safeToneEnabled, false, false, true, new ListSettingValue(new List<string>(safeToneValueNames), safeToneValueNames[0]));
            deviceSettings[intelliToneLevel3LimitsGuid] = new Setting(intelliToneLevel3LimitsGuid, intelliToneLevel3LimitsName, intelliToneLevel3LimitsHelp, intelliToneLevel3LimitsEnabled, false, false, true, new ListSettingValue(new List<string>(intelliToneLevel3LimitsValueNames), intelliToneLevel3LimitsValueNames[0]));
            deviceSettings[intelliToneLevel5LimitsGuid] = new Setting(intelliToneLevel5LimitsGuid, intelliToneLevel5LimitsName, intelliToneLevel5LimitsHelp, intelliToneLevel5LimitsEnabled, false, false, true, new ListSettingValue(new List<string>(intelliToneLevel5LimitsValueNames), intelliToneLevel5LimitsValueNames[0]));

            if (device.FirmwareVersion >= assetTagFirmwareVersion)
            {
                deviceSettings[assetTagGuid] = new Setting(assetTagGuid, assetTagSettingName, assetTagSettingHelp, assetTagEnabled, false, false, true, new TextSettingValue("", assetTagMinLengthInBytes, assetTagMaxLengthInBytes, assetTagRegex, assetTagRegexErrorMessage));
            }

            // Builds the groups now so SettingsGroups is usable before any device read.
            UpdateSettingsGroups();
        }

        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return true;
            }
        }

        public override bool HasSettings
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Reflects the password state found by the last UpdateSettingsFromDevice; before the first
        /// one the flag is false, so reset is offered.
        /// </summary>
        public override bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return !isPasswordProtected;
            }
        }

        /// <summary>
        /// Returns a new collection on each read, general group first, holding the groups built by
        /// the last UpdateSettingsGroups call.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup> { generalGroup, productInfoGroup });
            }
        }

        /// <summary>
        /// Rebuilds both groups from the dictionary entries current at call time; any path that
        /// replaces an entry must call this afterwards for the change to show in SettingsGroups.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            List<Setting> generalSettings = new List<Setting>();
            generalSettings.Add(deviceSettings[toneSettingGuid]);
            generalSettings.Add(deviceSettings[safeToneGuid]);
            generalSettings.Add(deviceSettings[intelliToneLevel3LimitsGuid]);
            generalSettings.Add(deviceSettings[intelliToneLevel5LimitsGuid]);
            generalGroup = new SettingsGroup(generalGroupGuid, generalGroupName, null, true, generalSettings);

            List<Setting> productInfoSettings = new List<Setting>();
            // The name tag, when present, is listed before the four read-only entries.
            if (device.FirmwareVersion >= assetTagFirmwareVersion)
            {
                productInfoSettings.Add(deviceSettings[assetTagGuid]);
            }
            productInfoSettings.AddRange(new List<Setting> { deviceSettings[audioNameGuid], deviceSettings[fwVersionGuid], deviceSettings[lyncCompliantGuid], deviceSettings[skuNoGuid] });
            productInfoGroup = new SettingsGroup(productInfoGroupGuid, productInfoGroupName, null, false, productInfoSettings);
        }

        /// <summary>
        /// Under the device lock, refreshes the password state, then reads each general parameter
        /// and the name tag, replacing each entry with its value plus enabled and protected flags.
        /// If the device is gone it returns before rebuilding the groups.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("LINK 230: UpdateSettingsFromDevice");
            // Cleared before the lock and the device check, so pending edits are dropped even when
            // no device is present.
            unwrittenSettingIds.Clear();

            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }

                // Must run before the IsParameterProtected calls below, which read the flag it
                // sets.
                CheckForPassword();

                try
                {
                    bool isProtected;

                    // The raw value is used directly as the list index: 0 Normal, 1 Bass, 2
                    // Treble.
                    int tone = device.GetIntegerParameter((int)ParameterId.TONE, -1);
                    isProtected = IsParameterProtected((int)ParameterId.TONE);
                    toneSettingEnabled = !isProtected;
                    deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, toneSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[tone]));

                    int safeTone = device.GetIntegerParameter((int)ParameterId.SPEAKER_LEVEL_CONTROL, -1);
                    // Converts the device's speaker level code into a list index: the yellow zone
                    // code becomes 1 and the green zone code becomes 2; any other code is used
                    // unchanged as the index.
                    if (safeTone == (int)SpeakerLevelControlParameterValue.YELLOW_ZONE_VOLUME)
                    {
                        safeTone = 1;
                    }
                    else if (safeTone == (int)SpeakerLevelControlParameterValue.GREEN_ZONE_VOLUME)
                    {
                        safeTone = 2;
                    }
                    isProtected = IsParameterProtected((int)ParameterId.SPEAKER_LEVEL_CONTROL);
                    safeToneEnabled = !isProtected;
                    deviceSettings[safeToneGuid] = new Setting(safeToneGuid, safeToneName, safeToneHelp, safeToneEnabled, isProtected, false, true, new ListSettingValue(new List<string>(safeToneValueNames), safeToneValueNames[safeTone]));

                    int intelliToneLevel3Limit = device.GetIntegerParameter((int)ParameterId.YELLOW_ZONE_LIMIT, -1);
                    isProtected = IsParameterProtected((int)ParameterId.YELLOW_ZONE_LIMIT);
                    // The level-3 limit is editable only in mode index 1 and when unprotected; its
                    // protected flag is reported separately from that.
                    intelliToneLevel3LimitsEnabled = safeTone == 1 && !isProtected;
                    // Converts dB to an index with integer division, e.g. 85 → (85 − 79) / 3 = 2 →
                    // "85 dB".
                    deviceSettings[intelliToneLevel3LimitsGuid] = new Setting(intelliToneLevel3LimitsGuid, intelliToneLevel3LimitsName, intelliToneLevel3LimitsHelp, intelliToneLevel3LimitsEnabled, isProtected, false, true, new ListSettingValue(new List<string>(intelliToneLevel3LimitsValueNames), intelliToneLevel3LimitsValueNames[(intelliToneLevel3Limit - 79) / 3]));

                    int intelliToneLevel5Limit = device.GetIntegerParameter((int)ParameterId.GREEN_ZONE_LIMIT, -1);
                    isProtected = IsParameterProtected((int)ParameterId.GREEN_ZONE_LIMIT);
                    // The level-5 limit is editable only in mode index 2, mirroring the level-3
                    // rule.
                    intelliToneLevel5LimitsEnabled = safeTone == 2 && !isProtected;
                    deviceSettings[intelliToneLevel5LimitsGuid] = new Setting(intelliToneLevel5LimitsGuid, intelliToneLevel5LimitsName, intelliToneLevel5LimitsHelp, intelliToneLevel5LimitsEnabled, isProtected, false, true, new ListSettingValue(new List<string>(intelliToneLevel5LimitsValueNames), intelliToneLevel5LimitsValueNames[(intelliToneLevel5Limit - 79) / 3]));

                    if (device.FirmwareVersion >= assetTagFirmwareVersion)
                    {
                        string assetTag = device.GetStringParameter((int)ParameterId.ASSET_TAG, -1);
                        isProtected = IsParameterProtected((int)ParameterId.ASSET_TAG);
                        assetTagEnabled = !isProtected;
                        deviceSettings[assetTagGuid] = new Setting(assetTagGuid, assetTagSettingName, assetTagSettingHelp, assetTagEnabled, isProtected, false, true, new TextSettingValue(assetTag, assetTagMinLengthInBytes, assetTagMaxLengthInBytes, assetTagRegex, assetTagRegexErrorMessage));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(string.Format("LINK 230: UpdateSettingsFromDevice exception: {0}", ex));
                    // Rethrown after logging; entries replaced before the failure stay replaced,
                    // but the groups are not rebuilt, so SettingsGroups still shows the earlier
                    // groups.
                    throw;
                }
            }

            // Runs after the lock is released, only on the success path.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Writes 1 to SETTINGS_DEFAULTS and polls every 500 ms while that parameter reads 0, then
        /// raises a "Settings" change notification and re-reads all settings. The lock is held
        /// throughout.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("LINK 230: Resetting settings to default values");

            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }

                try
                {
                    device.SetParameter((int)ParameterId.SETTINGS_DEFAULTS, 1, -1);
                    try
                    {
                        // The do-while sleeps once before the first poll; a read failure while
                        // polling ends the wait silently and the method continues.
                        do
                        {
                            Thread.Sleep(500);
                        }
                        while (device.GetIntegerParameter((int)ParameterId.SETTINGS_DEFAULTS, -1) == 0);
                    }
                    catch (Exception)
                    {
                    }
                    pluginDevice.NotifyPropertyChanged("Settings");
                }
                catch (Exception ex)
                {
                    Logger.Write("LINK 230: ResetSettingsToDefaultValues exception: " + ex.Message);
                    throw;
                }

                // UpdateSettingsFromDevice takes the same lock again; C# lock is reentrant on the
                // same thread, so this nested acquisition does not block.
                UpdateSettingsFromDevice();
            }
        }

        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }

        public override void Invoke(Guid id)
        {
        }

        /// <summary>
        /// Writes only pending ids, in the fixed order tone, mode, level-3 limit, level-5 limit,
        /// name tag. Each id is removed right after its own write, so after an exception the ids
        /// not yet written stay pending for a later call. When the device is gone all ids stay
        /// pending.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(string.Format("LINK 230: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));
            if (!HasUnsavedChanges())
            {
                return;
            }

            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }

                try
                {
                    if (unwrittenSettingIds.Contains(toneSettingGuid))
                    {
                        ListSettingValue tone = deviceSettings[toneSettingGuid].Value as ListSettingValue;
                        // Finds the selected entry's position by string match; that position is
                        // the TONE value written.
                        int toneIndex = Array.FindIndex(tone.Values.ToArray(), v => v == tone.Value);
                        device.SetParameter((int)ParameterId.TONE, toneIndex, -1);
                        unwrittenSettingIds.Remove(toneSettingGuid);
                    }

                    if (unwrittenSettingIds.Contains(safeToneGuid))
                    {
                        ListSettingValue safeTone = deviceSettings[safeToneGuid].Value as ListSettingValue;
                        // Reverse of the read mapping: index 1 writes the yellow zone code, index
                        // 2 the green zone code, anything else the basic code.
                        int safeToneValue = (int)SpeakerLevelControlParameterValue.RED_ZONE_BASIC;
                        if (safeTone.Value == safeTone.Values[1])
                        {
                            safeToneValue = (int)SpeakerLevelControlParameterValue.YELLOW_ZONE_VOLUME;
                        }
                        else if (safeTone.Value == safeTone.Values[2])
                        {
                            safeToneValue = (int)SpeakerLevelControlParameterValue.GREEN_ZONE_VOLUME;
                        }
                        device.SetParameter((int)ParameterId.SPEAKER_LEVEL_CONTROL, safeToneValue, -1);
                        unwrittenSettingIds.Remove(safeToneGuid);
                    }

                    if (unwrittenSettingIds.Contains(intelliToneLevel3LimitsGuid))
                    {
                        ListSettingValue intelliTone = deviceSettings[intelliToneLevel3LimitsGuid].Value as ListSettingValue;
                        int intelliToneIndex = Array.FindIndex(intelliTone.Values.ToArray(), v => v == intelliTone.Value);
                        // Index back to dB, e.g. index 4 → 79 + 12 = 91.
                        device.SetParameter((int)ParameterId.YELLOW_ZONE_LIMIT, 79 + intelliToneIndex * 3, -1);
                        unwrittenSettingIds.Remove(intelliToneLevel3LimitsGuid);
                    }

                    if (unwrittenSettingIds.Contains(intelliToneLevel5LimitsGuid))
                    {
                        ListSettingValue australianAcoustic = deviceSettings[intelliToneLevel5LimitsGuid].Value as ListSettingValue;
                        int australianAcousticIndex = Array.FindIndex(australianAcoustic.Values.ToArray(), v => v == australianAcoustic.Value);
                        // Same formula as the level-3 limit, e.g. index 1 → 82.
                        device.SetParameter((int)ParameterId.GREEN_ZONE_LIMIT, 79 + australianAcousticIndex * 3, -1);
                        unwrittenSettingIds.Remove(intelliToneLevel5LimitsGuid);
                    }

                    if (unwrittenSettingIds.Contains(assetTagGuid))
                    {
                        TextSettingValue assetTag = deviceSettings[assetTagGuid].Value as TextSettingValue;
                        device.SetParameter((int)ParameterId.ASSET_TAG, assetTag.Value, -1);
                        unwrittenSettingIds.Remove(assetTagGuid);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(string.Format("LINK 230: ApplySettings exception: {0}", ex));
                    throw;
                }
            }
        }

        /// <summary>
        /// Changes in-memory state only and never touches the device. Unknown ids are logged and
        /// ignored; this includes the name tag when firmware is older than 1.5.0, since its entry
        /// was never created.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("LINK 230: Change setting {0}", id));
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("LINK 230: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            // Guarding with Contains keeps each id at most once, so the count logged by
            // ApplySettings is the number of distinct settings changed.
            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            Setting oldSetting = deviceSettings[id];
            // Keeps every attribute of the old entry, including Enabled and IsProtected, and swaps
            // in only the new value.
            deviceSettings[id] = new Setting(oldSetting.Id, oldSetting.Name, oldSetting.HelpText, oldSetting.Enabled, oldSetting.IsProtected, oldSetting.CanInvoke, oldSetting.IncludeInConfigurationFile, newValue);

            // Choosing a protection mode re-evaluates which limit is editable, e.g. picking index
            // 1 enables the level-3 limit and disables the level-5 one; the limits keep their
            // chosen values and are not marked as unwritten.
            if (id == safeToneGuid)
            {
                ListSettingValue safeTone = newValue as ListSettingValue;

                // Protection here comes from the cached password flag and the protected id list,
                // so no device read or lock is needed.
                bool isProtected = IsParameterProtected((int)ParameterId.YELLOW_ZONE_LIMIT);
                intelliToneLevel3LimitsEnabled = safeTone.Value == safeTone.Values[1] && !isProtected;
                ListSettingValue level3Value = deviceSettings[intelliToneLevel3LimitsGuid].Value as ListSettingValue;
                // The rebuilt limit entry takes its IncludeInConfigurationFile value from the mode
                // setting's old entry.
                deviceSettings[intelliToneLevel3LimitsGuid] = new Setting(intelliToneLevel3LimitsGuid, intelliToneLevel3LimitsName, intelliToneLevel3LimitsHelp, intelliToneLevel3LimitsEnabled, isProtected, false, oldSetting.IncludeInConfigurationFile, new ListSettingValue(new List<string>(intelliToneLevel3LimitsValueNames), level3Value.Value));

                isProtected = IsParameterProtected((int)ParameterId.GREEN_ZONE_LIMIT);
                intelliToneLevel5LimitsEnabled = safeTone.Value == safeTone.Values[2] && !isProtected;
                ListSettingValue level5Value = deviceSettings[intelliToneLevel5LimitsGuid].Value as ListSettingValue;
                deviceSettings[intelliToneLevel5LimitsGuid] = new Setting(intelliToneLevel5LimitsGuid, intelliToneLevel5LimitsName, intelliToneLevel5LimitsHelp, intelliToneLevel5LimitsEnabled, isProtected, false, oldSetting.IncludeInConfigurationFile, new ListSettingValue(new List<string>(intelliToneLevel5LimitsValueNames), level5Value.Value));
            }

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Any non-zero byte in the password parameter marks the device as password protected; an
        /// empty array, an array of only zero bytes, or a read failure leaves the flag false.
        /// </summary>
        private void CheckForPassword()
        {
            // Reset first, so a failed read below does not keep a stale true from an earlier call.
            isPasswordProtected = false;
            try
            {
                foreach (byte passwordByte in device.GetByteArrayParameter((int)ParameterId.PASSWORD, -1))
                {
                    if (passwordByte != 0)
                    {
                        isPasswordProtected = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A parameter counts as protected when a password is set or its id appears in
        /// ProtectedParameterIds, which the constructor starts as an empty list.
        /// </summary>
        private bool IsParameterProtected(int parameterId)
        {
            return isPasswordProtected || ProtectedParameterIds.Contains(parameterId);
        }
    }
}
