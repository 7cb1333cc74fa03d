/*
 * Presents a headset's configurable parameters as Setting objects grouped into four SettingsGroups
 * and keeps them in step with the device. The constructor fills deviceSettings with placeholder
 * entries. UpdateSettingsFromDevice replaces them with values and protection read through IDevice,
 * SetSetting records edits in unwrittenSettingIds, and ApplySettings converts and writes only
 * those pending entries. Setting objects are replaced rather than changed, so UpdateSettingsGroups
 * must run after each change before SettingsGroups shows it. Refresh, apply and softphone updates
 * run under pluginDevice.deviceAccessLock and stop when pluginDevice.device is null, and two
 * helpers convert button labels to and from numeric soft-button codes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceApi;

using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace LINK230_260
{
    /// <summary>
    /// Settings provider built on SettingsBase. Each editable setting has a bool field caching
    /// whether it is currently editable. That flag is computed from password or per-parameter
    /// protection and, for the limit lists and the press actions, also from another setting's
    /// current value, so changing one setting can change whether a different one may be edited.
    /// </summary>
    class SettingsAdvanced : SettingsBase
    {
        #region constants

        /// <summary>
        /// Display labels for a button tap action. The array index, not the text, is what
        /// CustomButtonInt2String and String2CustomButton map to device codes; indices 9 to 11 are
        /// the three custom-button labels, which are written to the confirm parameter rather than
        /// the tap parameter. Reordering or inserting entries changes that mapping for every
        /// button.
        /// </summary>
        static readonly string[] tapFunctions = new string[] { "No function", "Answer/end call", "Mute microphone", "Mute speaker and mic", "Hold/resume call", "Reject incoming call", "Redial last number",
                                                               "Dial voice mail", "Speed dial", "Custom button 1", "Custom button 2", "Custom button 3" };

        /// <summary>
        /// Press (hold) action labels: the first nine tap labels, indices 0 to 8, so a
        /// custom-button label can never be chosen for a press. Because these are the same strings
        /// as in tapFunctions, a label from either list converts the same way in
        /// String2CustomButton.
        /// </summary>
        static readonly string[] pressFunctions = new string[] { tapFunctions[0], tapFunctions[1], tapFunctions[2], tapFunctions[3], tapFunctions[4], tapFunctions[5], tapFunctions[6], tapFunctions[7], tapFunctions[8] };

        /// <summary>
        /// Numeric codes stored in the SB_ parameters. The numbering does not follow the order of
        /// tapFunctions; for example SB_ALL_MUTE is 10 but maps to label index 3. Codes 3, 4, 8 and
        /// 11 have no member, so reading one of them falls to the default branch of
        /// CustomButtonInt2String and shows "No function".
        /// </summary>
        private enum SoftbuttonFunctions
        {
            SB_NONE            = 0,
            SB_HOOK_SWITCH     = 1,
            SB_PHONE_MUTE      = 2,
            SB_FLASH           = 5,
            SB_REDIAL          = 6,
            SB_VOICE_MAIL      = 7,
            SB_REJECT          = 9,
            SB_ALL_MUTE        = 10,
            SB_SPEED_DIAL      = 12,
            /// <summary>
            /// Codes 13 to 15 are the custom buttons; String2CustomButton returns them in its down
            /// output paired with tapPress 0, and ApplySettings stores them in the SB_DOWN*_CONFIRM
            /// parameters.
            /// </summary>
            SB_BUTTON_1        = 13,
            SB_BUTTON_2        = 14,
            SB_BUTTON_3        = 15
        }

        /// <summary>
        /// Display names of the two softphone entries kept in availableSoftphoneInfos by the
        /// constructor and by the AvailableSoftphones setter: the standard entry first in the list
        /// and the none entry last.
        /// </summary>
        private const string standardSoftphoneName = "Standard softphone";
        private const string noneSoftphoneName     = "None (Audio only)";

        /// <summary>
        /// Labels and help text for the read-only product information entries built in the
        /// constructor; none of these entries is written to the device.
        /// </summary>
        private const string productInfoGroupName         = "Product Information";
        private const string audioNameName                = "Windows audio device name";
        private const string audioNameHelp                = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private const string fwVersionName                = "Firmware version";
        private const string fwVersionHelp                = "The current firmware version in this device.";
        private const string lyncCompliantName            = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp            = "Shows if your device is optimized for Microsoft Lync.";
        private const string skuNoName                    = "Part number";
        private const string skuNoHelp                    = "Stock keeping unit number.";

        /// <summary>
        /// Bounds handed to the asset tag's TextSettingValue, both when it is created empty in the
        /// constructor and when it is refreshed with the device value.
        /// </summary>
        private const int    assetTagMinLengthInBytes    = 0;
        private const int    assetTagMaxLengthInBytes    = 55;
        private const string assetTagRegex               = "";
        private const string assetTagRegexErrorMessage   = "";
        private const string assetTagSettingName         = "Name tag";
        private const string assetTagSettingHelp         = "Assign a name to your product so it can be recognized.";

        private const string generalGroupName = "General";

        private const string toneSettingName            = "Tone setting";
        private const string toneSettingHelp            = "Select an audio preference for all sounds.";
        private const string enableLocalRingtoneSettingName = "Ringtone in headset";
        private const string enableLocalRingtoneSettingHelp = "When enabled, a ringtone will be played by the headset for incoming calls. Enable this if your softphone does not play a ringtone.";
        private const string enableMuteSettingName          = "Mute reminder tone";
        private const string enableMuteSettingHelp          = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        private const string enableButtonSoundsSettingName = "Button sounds";
        private const string enableButtonSoundsSettingHelp = "When enabled, buttons will make a sound when pressed on the controller.";
        private const string safeToneSettingName        = "Audio protection (SafeTone)";
        private const string safeToneSettingHelp        = "The headset will always protect you against sound spikes. You can select to also let the headset auto adjust the volume level, to limit your daily exposure to audio.";
        private const string intelliToneLevel3LimitsSettingName = "IntelliTone average daily audio exposure limit";
        private const string intelliToneLevel3LimitsSettingHelp = "Select an IntelliTone average daily audio exposure dB limit.";
        private const string intelliToneLevel5LimitsSettingName = "Australian acoustic safety guideline (G.616) limit";
        private const string intelliToneLevel5LimitsSettingHelp = "Select an Australian acoustic guideline (G.616) dB limit.";

        /// <summary>
        /// Volume values written for the two on/off settings: enabling the mute reminder writes 20
        /// and enabling button sounds writes 255 to their volume parameters, while disabling either
        /// writes 0. On read, any volume above 0 counts as enabled, so a device value of 5 shows as
        /// on and is replaced by 20 or 255 only if the user changes that setting.
        /// </summary>
        private const int minimumVolumeLevel      = 0;
        private const int maximumVolumeLevel      = 255;
        private const int reminderToneVolumeLevel = 20;
        /// <summary>
        /// Step between the dB limit labels: label index i stands for 79 + 3*i dB, so index 2 is 85
        /// dB. UpdateSettingsFromDevice inverts this with (limit - 79) / 3, and ApplySettings
        /// recomputes the dB value from the selected index.
        /// </summary>
        private const int minimumDB               = 79;
        private const int deltaDB                 = 3;

        private const string softphoneGroupName             = "Softphone (PC)";
        private const string preferredSoftphoneSettingName  = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp  = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";

        private const string buttonConfigurationGroupName     = "Button Configuration";
        private const string buttonConfigurationGroupHelpText = "Fenlario LINK 260 allows you to configure the buttons. Select the actions that should occur when a button is activated.";
        
        private const string crossTapSettingName      = "Cross button tap action";
        private const string crossTapSettingHelp      = "Select an action for when the button is tapped (less than 1 second).";
        private const string crossPressSettingName    = "Cross button press action";
        private const string crossPressSettingHelp    = "Select an action for when the button is pressed (more than 1 second).";
        private const string triangleTapSettingName   = "Triangle button tap action";
        private const string triangleTapSettingHelp   = "Select an action for when the button is tapped (less than 1 second).";
        private const string trianglePressSettingName = "Triangle button press action";
        private const string trianglePressSettingHelp = "Select an action for when the button is pressed (more than 1 second).";
        private const string circleTapSettingName     = "Circle button tap action";
        private const string circleTapSettingHelp     = "Select an action for when the button is tapped (less than 1 second).";
        private const string circlePressSettingName   = "Circle button press action";
        private const string circlePressSettingHelp   = "Select an action for when the button is pressed (more than 1 second).";

        /// <summary>
        /// Rules shared by the voice mail, speed dial and emergency numbers: at most 20 characters,
        /// and the pattern accepts only digits, '*', '#' and '+'. Because of the '*' quantifier the
        /// pattern also matches an empty number, which is the initial value.
        /// </summary>
        private const int phoneNumberMinLength = 0;
        private const int phoneNumberMaxLength = 20;
        private const string phoneNumberRegex = "^[0-9*#+]*$";
        private const string phoneNumberRegexErrorMessage = "Valid phone number characters are 0..9, #, * and +";
        private const string voiceNumberSettingName = "Voice mail number";
        private const string voiceNumberSettingHelp = "Enter the voice mail number that can be dialed from a custom button (valid characters are 0..9, #, *, +).";
        private const string speedNumberSettingName = "Speed dial number";
        private const string speedNumberSettingHelp = "Enter the speed dial number that can be dialed from a custom button (valid characters are 0..9, #, *, +).";
        private const string emergencyNumberSettingName = "Emergency number";
        private const string emergencyNumberSettingHelp = "Enter an emergency number (valid characters are 0..9, #, *, +). The emergency number can be dialed by holding down the cross and triangle buttons on the controller for 2 seconds.\n\nIn the event that this product is used for emergency dialing, Fenlario shall not be held liable for any claim, damage or loss arising out of failed attempts or other issues related to the emergency call. It is your sole responsibility to enter the correct emergency number, and you should always test the system before usage and maintain alternative ways of making an emergency call.";

        #endregion
        #region private members

        /// <summary>
        /// Handle used for every parameter read and write and for the configuration-update commands
        /// in this class.
        /// </summary>
        private readonly IDevice device;
        /// <summary>
        /// Owner object that supplies the lock serializing device access, the device member whose
        /// null value means no device is attached, and the SoftphoneInFocus property kept in step
        /// with the preferred softphone.
        /// </summary>
        private readonly PluginDevice pluginDevice;
        /// <summary>
        /// Current Setting for each setting GUID. UpdateSettingsGroups indexes it without checking,
        /// so every GUID listed there must have an entry before that method runs; the asset tag
        /// entry exists only when firmware is 1.5.0 or later.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Ids changed through SetSetting and not yet written, in the order first edited. Contains
        /// checks before each Add keep it free of duplicates; ApplySettings removes an id only
        /// after its write succeeds, and UpdateSettingsFromDevice clears it, discarding pending
        /// edits.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;
        /// <summary>
        /// Softphones offered in the preferred softphone list, in display order, with the standard
        /// entry first and the none entry last. The AvailableSoftphones setter clears and refills
        /// this same list object rather than assigning a new one.
        /// </summary>
        private           List<SoftphoneInfo> availableSoftphoneInfos;
        /// <summary>
        /// Set by CheckForPassword when the device reports a non-zero password byte; while true,
        /// IsParameterProtected reports every parameter as protected and reset to defaults is not
        /// offered.
        /// </summary>
        private bool isPasswordProtected;

        /// <summary>
        /// Fixed ids of the two built-in softphone entries.
        /// ConvertSoftphoneGuidToPreferredSoftphoneId maps them to the STANDARD and AUDIO_ONLY
        /// parameter values, and the standard id is the fallback target when no other softphone
        /// fits.
        /// </summary>
        private Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");
        private Guid noneSoftphoneGuid     = new Guid("511FBDB1-053B-4C54-8607-15791D090FD4");

        /// <summary>
        /// Fixed GUIDs identify each group and setting; callers address settings through SetSetting
        /// by these values, and ApplySettings looks pending ids up against them, so they must stay
        /// unique and unchanged.
        /// </summary>
        private readonly Guid productInfoGroupGuid = new Guid("25CA349D-B688-4102-92FA-0A214F4BC207");
        private readonly Guid audioNameGuid        = new Guid("3F8574F3-83FC-4242-ADD2-1A4511D0902A");
        private readonly Guid fwVersionGuid        = new Guid("02C801FC-6C7A-4B54-B43A-5A1CB0B12910");
        private readonly Guid lyncCompliantGuid    = new Guid("7F7C6E41-2975-4111-893C-CE1D8DB292F5");
        private readonly Guid skuNoGuid            = new Guid("88B0E7E8-C1DF-431B-A65A-838709AEFEBF");

        private Guid assetTagGuid = new Guid("F54C728F-6E87-4865-A59B-B48CA18F6DF7");
        /// <summary>
        /// Minimum firmware for the asset tag. The same comparison is made in the constructor,
        /// UpdateSettingsFromDevice and UpdateSettingsGroups, so the entry is created, refreshed
        /// and shown under one rule.
        /// </summary>
        private readonly Version assetTagFirmwareVersion = new Version("1.5.0");

        private readonly Guid generalGroupGuid = new Guid("D2991298-CAD1-489A-A7E2-A29CC2FCFC74");
        
        private readonly Guid toneSettingGuid   = new Guid("D302654C-7AC7-4AC3-B738-F2118FFE3D00");
        /// <summary>
        /// Tone labels; the TONE parameter value is used as the index, so 0 shows Normal and 2
        /// shows Treble, and ApplySettings writes back the index of the selected label.
        /// </summary>
        private readonly string[] toneSettingValueNames = new String[] { "Normal", "Bass", "Treble" };
        private readonly Guid enableLocalRingtoneGuid = new Guid("303EBB9C-A594-4C0B-B926-E15542EE4FD5");
        private readonly Guid enableMuteGuid          = new Guid("1AE29950-ABBF-47F6-86F7-05EC1CD40E4A");
        private readonly Guid enableButtonSoundsGuid  = new Guid("96BCEDD9-1AE7-418F-B13D-C8A60F7E35C6");
        private Guid safeToneGuid                     = new Guid("5F77E1F3-340E-4732-BCEE-53DC716E88CB");
        /// <summary>
        /// Order matters: index 1 corresponds to SPEAKER_LEVEL_CONTROL YELLOW_ZONE_VOLUME, index 2
        /// to GREEN_ZONE_VOLUME, and index 0 is written as RED_ZONE_BASIC. Selecting index 1
        /// enables the level-3 limit list and index 2 the level-5 list.
        /// </summary>
        private string[] safeToneSettingsValue        = { "Basic PeakStop protection against sound spikes", "IntelliTone average daily audio exposure", "Australian acoustic safety guideline (G.616)" };
        private Guid intelliToneLevel3LimitsGuid        = new Guid("DBD576B5-9A06-466E-83E9-9C19F4E061B4");
        /// <summary>
        /// Five labels from 79 to 91 dB in 3 dB steps, selected by YELLOW_ZONE_LIMIT through (limit
        /// - 79) / 3.
        /// </summary>
        private string[] intelliToneLevel3LimitsSettingsValue   = { "79 dB", "82 dB", "85 dB", "88 dB", "91 dB" };
        private Guid intelliToneLevel5LimitsGuid        = new Guid("E788FD5A-2263-402A-9CD9-78938971DC7A");
        /// <summary>
        /// Three labels from 79 to 85 dB, selected by GREEN_ZONE_LIMIT with the same formula as the
        /// level-3 list.
        /// </summary>
        private string[] intelliToneLevel5LimitsSettingsValue   = { "79 dB", "82 dB", "85 dB" };
        
        private readonly Guid softphoneGroupGuid = new Guid("02D71390-F498-443E-BB17-99FD2CDE6F91");
        private readonly Guid preferredSoftphoneGuid = new Guid("3980828E-5871-4868-9FC2-F23D261F5C3E");
        
        private readonly Guid buttonConfigurationGroupGuid = new Guid("2E8787E2-249E-49F9-80D3-AC1F6659D038");

        private readonly Guid    crossTapGuid = new Guid("3BA30481-B1EE-4E03-88DA-3F7693F6A292");
        private readonly Guid  crossPressGuid = new Guid("85EF6D8C-916B-4342-9CFD-7FAAB519D77B");
        private readonly Guid triangleTapGuid = new Guid("B83F2C06-19E3-4124-B5D6-9643292BAB2E");
        private readonly Guid trianglePressGuid = new Guid("4168FBCB-C30C-4BF5-BFCA-DB8389F05FCF");
        private readonly Guid    circleTapGuid = new Guid("540E2F02-19E9-4509-9FE4-8A994AFACAD6");
        private readonly Guid   circlePressGuid = new Guid("3BDCCD84-D7FF-4AD3-92C5-978902142466");
        /// <summary>
        /// Cached editability of the six button settings. A press flag can be false even without
        /// protection, when its tap setting holds a custom-button action.
        /// </summary>
        private bool crossTapSettingEnabled;
        private bool crossPressSettingEnabled;
        private bool triangleTapSettingEnabled;
        private bool trianglePressSettingEnabled;
        private bool circleTapSettingEnabled;
        private bool circlePressSettingEnabled;
        private readonly Guid voiceNumberSettingGuid = new Guid("E1FC2047-FEE8-436D-BC3B-CF4842EB1408");
        private readonly Guid speedNumberSettingGuid = new Guid("E13840B6-9D18-42DA-B711-682FF2E13A37");
        private readonly Guid emergencyNumberSettingGuid = new Guid("5F57667B-6E47-4CE7-835F-BA79E2FACD3F");

        /// <summary>
        /// Groups rebuilt by UpdateSettingsGroups and returned by SettingsGroups; they stay null
        /// until the constructor's final call.
        /// </summary>
        private SettingsGroup productInfoGroup;
        private SettingsGroup generalGroup;

        /// <summary>
        /// Editability flags for the remaining settings. They start false, so every editable
        /// setting built by the constructor is disabled until UpdateSettingsFromDevice recomputes
        /// them from protection state.
        /// </summary>
        private bool assetTagEnabled;
        private bool toneSettingEnabled;
        private bool enableLocalRingtoneSettingEnabled;
        private bool enableMuteSettingEnabled;
        private bool enableButtonSoundsSettingEnabled;
        private bool safeToneSettingEnabled;
        /// <summary>
        /// The two limit flags also require the matching safeTone choice: level 3 only with index 1
        /// and level 5 only with index 2.
        /// </summary>
        private bool intelliToneSettingLevel3LimitsEnabled;
        private bool intelliToneSettingLevel5LimitsEnabled;
        private SettingsGroup softphoneGroup;
        /// <summary>
        /// Set true by UpdateSettingsFromDevice; the preferred softphone is not subject to password
        /// or parameter protection.
        /// </summary>
        private bool preferredSoftphoneSettingEnabled;

        private SettingsGroup buttonConfigurationGroup;

        private bool voiceNumberSettingEnabled;
        private bool speedNumberSettingEnabled;
        private bool emergencyNumberSettingEnabled;

        #endregion
        #region constructor

        /// <summary>
        /// Builds every Setting with placeholder values so UpdateSettingsGroups can index all keys,
        /// then publishes the groups. Only the audio name, article number, firmware version and
        /// IsLyncCompliant are read here; editable settings get defaults (first list entry, false,
        /// or empty text) and stay disabled until UpdateSettingsFromDevice runs.
        /// </summary>
        public SettingsAdvanced(IDevice device, PluginDevice pluginDevice)
        {
            // Shown when the reads below fail. The audio name is replaced by whatever the device
            // returns, while the article number replaces "N/A" only when it is non-empty.
            string sku = "N/A";
            string audioName = "N/A";

            this.device = device;
            this.pluginDevice = pluginDevice;

            // Include all softphones in the list until SOFTPHONE_GUID_LIST is updated
            availableSoftphoneInfos = new List<SoftphoneInfo>
            {
                new SoftphoneInfo{ Id = standardSoftphoneGuid, Name = standardSoftphoneName},
                new SoftphoneInfo{ Id = noneSoftphoneGuid, Name = noneSoftphoneName}
            };
            // deviceSettings and unwrittenSettingIds start empty; every entry below is stored by
            // key, so assigning the same key twice just replaces it.
            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();
            // ProtectedParameterIds starts empty, so IsParameterProtected depends only on the
            // password flag until ids are added to it.
            ProtectedParameterIds = new List<int>();
            // A failing read is logged and the constructor continues with the "N/A" texts; no
            // exception from these two reads leaves the constructor.
            try
            {

                audioName = device.GetStringParameter((int)ParameterId.AUDIO_NAME);
                var articleNr = device.GetStringParameter((int)ParameterId.MFG_STD_ARTICLE_NR);
                if (!string.IsNullOrEmpty(articleNr))
                {
                    sku = articleNr;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("LINK 260: SettingsBasic constructor exception: " + ex);
            }

            // The four product entries are enabled, read-only text excluded from the configuration
            // file. UpdateSettingsFromDevice does not refresh them, so they keep the values read
            // here.
            deviceSettings[audioNameGuid] = new Setting(
                id:                           audioNameGuid,
                name:                         audioNameName,
                helpText:                     audioNameHelp,
                enabled:                      true,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   false,
                value:                        new StaticTextSettingValue( audioName ) );

            // ToString(3) formats the version as major.minor.build, for example 1.5.0.
            deviceSettings[fwVersionGuid] = new Setting(
                id:                           fwVersionGuid,
                name:                         fwVersionName,
                helpText:                     fwVersionHelp,
                enabled:                      true,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   false,
                value:                        new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(3))));

            // The same IsLyncCompliant flag also decides the fallback target softphone in the
            // AvailableSoftphones setter.
            deviceSettings[lyncCompliantGuid] = new Setting(
                id:                           lyncCompliantGuid,
                name:                         lyncCompliantName,
                helpText:                     lyncCompliantHelp,
                enabled:                      true,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   false,
                value:                        new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));

            deviceSettings[skuNoGuid] = new Setting(
                id:                           skuNoGuid,
                name:                         skuNoName,
                helpText:                     skuNoHelp,
                enabled:                      true,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   false,
                value:                        new StaticTextSettingValue( sku ) );

            // Starts at the first label, Normal; the real TONE value arrives in
            // UpdateSettingsFromDevice.
            deviceSettings[toneSettingGuid] = new Setting(
                id:                           toneSettingGuid,
                name:                         toneSettingName,
                helpText:                     toneSettingHelp,
                enabled:                      toneSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[0]));
            // The three on/off settings start false and disabled; their real values and
            // editability come from UpdateSettingsFromDevice.
            deviceSettings[enableLocalRingtoneGuid] = new Setting(
                id:                           enableLocalRingtoneGuid,
                name:                         enableLocalRingtoneSettingName,
                helpText:                     enableLocalRingtoneSettingHelp,
                enabled:                      enableLocalRingtoneSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new BoolSettingValue(false));
            deviceSettings[enableMuteGuid] = new Setting(
                id:                           enableMuteGuid,
                name:                         enableMuteSettingName,
                helpText:                     enableMuteSettingHelp,
                enabled:                      enableMuteSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new BoolSettingValue(false));
            deviceSettings[enableButtonSoundsGuid] = new Setting(
                id:                           enableButtonSoundsGuid,
                name:                         enableButtonSoundsSettingName,
                helpText:                     enableButtonSoundsSettingHelp,
                enabled:                      enableButtonSoundsSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new BoolSettingValue(false));
            // Starts at index 0, the basic option, which matches the limit lists being disabled
            // here.
            deviceSettings[safeToneGuid] = new Setting(
                id:                           safeToneGuid,
                name:                         safeToneSettingName,
                helpText:                     safeToneSettingHelp,
                enabled:                      safeToneSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new ListSettingValue(new List<string>(safeToneSettingsValue), safeToneSettingsValue[0]));
            // Both limit lists start at their first label, 79 dB, and disabled.
            deviceSettings[intelliToneLevel3LimitsGuid] = new Setting(
                id:                           intelliToneLevel3LimitsGuid,
                name:                         intelliToneLevel3LimitsSettingName,
                helpText:                     intelliToneLevel3LimitsSettingHelp,
                enabled:                      intelliToneSettingLevel3LimitsEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new ListSettingValue(new List<string>(intelliToneLevel3LimitsSettingsValue), intelliToneLevel3LimitsSettingsValue[0]));
            deviceSettings[intelliToneLevel5LimitsGuid] = new Setting(
                id:                           intelliToneLevel5LimitsGuid,
                name:                         intelliToneLevel5LimitsSettingName,
                helpText:                     intelliToneLevel5LimitsSettingHelp,
                enabled:                      intelliToneSettingLevel5LimitsEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new ListSettingValue(new List<string>(intelliToneLevel5LimitsSettingsValue), intelliToneLevel5LimitsSettingsValue[0]));

            // Created only on firmware 1.5.0 or later; on older firmware the key is absent, so
            // SetSetting rejects the asset tag id and ApplySettings never finds it pending.
            if (device.FirmwareVersion >= assetTagFirmwareVersion)
            {
                deviceSettings[assetTagGuid] = new Setting(
                    id:                          assetTagGuid,
                    name:                        assetTagSettingName,
                    helpText:                    assetTagSettingHelp,
                    enabled:                     assetTagEnabled,
                    isProtected:                 false,
                    canInvoke:                   false,
                    includeInConfigurationFile:  true,
                    value:                       new TextSettingValue("", assetTagMinLengthInBytes, assetTagMaxLengthInBytes, "", ""));
            }

            // At this point the list holds only the standard and none entries, so the preferred
            // softphone starts as the standard entry.
            var softphoneNames = availableSoftphoneInfos.Select(softphoneInfo => softphoneInfo.Name).ToList();
            deviceSettings[preferredSoftphoneGuid] = new Setting(
                id:                           preferredSoftphoneGuid,
                name:                         preferredSoftphoneSettingName,
                helpText:                     preferredSoftphoneSettingHelp,
                enabled:                      preferredSoftphoneSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new ListSettingValue(new List<string>(softphoneNames), softphoneNames[0]));

            // Tap settings offer all twelve labels and press settings the first nine; every button
            // action starts at "No function".
            deviceSettings[crossTapGuid] = new Setting(
                id:                           crossTapGuid,
                name:                         crossTapSettingName,
                helpText:                     crossTapSettingHelp,
                enabled:                      crossTapSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new ListSettingValue(new List<string>(tapFunctions), tapFunctions[0]));
            // Press settings are built from pressFunctions, so a custom-button label is not among
            // their choices.
            deviceSettings[crossPressGuid] = new Setting(
                id:                           crossPressGuid,
                name:                         crossPressSettingName,
                helpText:                     crossPressSettingHelp,
                enabled:                      crossPressSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new ListSettingValue(new List<string>(pressFunctions), pressFunctions[0]));
            deviceSettings[triangleTapGuid] = new Setting(
                id:                           triangleTapGuid,
                name:                         triangleTapSettingName,
                helpText:                     triangleTapSettingHelp,
                enabled:                      triangleTapSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new ListSettingValue(new List<string>(tapFunctions), tapFunctions[0]));
            deviceSettings[trianglePressGuid] = new Setting(
                id:                           trianglePressGuid,
                name:                         trianglePressSettingName,
                helpText:                     trianglePressSettingHelp,
                enabled:                      trianglePressSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new ListSettingValue(new List<string>(pressFunctions), pressFunctions[0]));
            // The three phone numbers share the same length and character rules and start empty.
            deviceSettings[voiceNumberSettingGuid] = new Setting(
                id:                           voiceNumberSettingGuid,
                name:                         voiceNumberSettingName,
                helpText:                     voiceNumberSettingHelp,
                enabled:                      voiceNumberSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new TextSettingValue(String.Empty, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
            deviceSettings[speedNumberSettingGuid] = new Setting(
                id:                           speedNumberSettingGuid,
                name:                         speedNumberSettingName,
                helpText:                     speedNumberSettingHelp,
                enabled:                      speedNumberSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new TextSettingValue(String.Empty, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
            deviceSettings[emergencyNumberSettingGuid] = new Setting(
                id:                           emergencyNumberSettingGuid,
                name:                         emergencyNumberSettingName,
                helpText:                     emergencyNumberSettingHelp,
                enabled:                      emergencyNumberSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new TextSettingValue(String.Empty, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
            // Insertion order into the dictionary has no effect on display; UpdateSettingsGroups
            // lists the settings explicitly.
            deviceSettings[circleTapGuid] = new Setting(
                id:                           circleTapGuid,
                name:                         circleTapSettingName,
                helpText:                     circleTapSettingHelp,
                enabled:                      circleTapSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new ListSettingValue(new List<string>(tapFunctions), tapFunctions[0]));
            deviceSettings[circlePressGuid] = new Setting(
                id:                           circlePressGuid,
                name:                         circlePressSettingName,
                helpText:                     circlePressSettingHelp,
                enabled:                      circlePressSettingEnabled,
                isProtected:                  false,
                canInvoke:                    false,
                includeInConfigurationFile:   true,
                value:                        new ListSettingValue(new List<string>(pressFunctions), pressFunctions[0]));

            // Must come after all entries above exist, because UpdateSettingsGroups reads each key
            // without checking.
            UpdateSettingsGroups();
        }

        #endregion
        #region properties

        /// <summary>
        /// Reported as true whatever the firmware; within this class only the asset tag depends on
        /// the firmware version.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return true;
            }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// Builds a new read-only wrapper on every get, in the fixed order general, softphone,
        /// button configuration, product information, so callers see the groups as of the last
        /// UpdateSettingsGroups call.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup> { generalGroup, softphoneGroup, buttonConfigurationGroup, productInfoGroup });
            }
        }

        /// <summary>
        /// Receives the detected softphones, rebuilds availableSoftphoneInfos around them, then
        /// reconciles the device's TARGET_SOFTPHONE_GUID and PREFERRED_SOFTPHONE with that list and
        /// refreshes the preferred softphone setting. A device read or write failure inside the try
        /// is logged and swallowed, leaving the list rebuilt but the setting possibly unchanged.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                // Holding the lock keeps the list rebuild and parameter round trip from
                // interleaving with UpdateSettingsFromDevice and ApplySettings, which take the
                // same lock.
                lock (pluginDevice.deviceAccessLock)
                {
                    // With no attached device the incoming list is ignored and
                    // availableSoftphoneInfos keeps its previous contents.
                    if (pluginDevice.device == null)
                    {
                        return;
                    }

                    var availableSoftphones = value;
                    // Rebuilt order: standard entry, then the incoming softphones in their given
                    // order, then the none entry. Index 0 is relied on below as the fallback name.
                    availableSoftphoneInfos.Clear();
                    availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                    foreach (var availableSoftphone in availableSoftphones)
                    {
                        availableSoftphoneInfos.Add(availableSoftphone);
                    }
                    // Appending the none entry last keeps index 0 as the standard entry whatever
                    // list arrives.
                    availableSoftphoneInfos.Add(new SoftphoneInfo { Id = noneSoftphoneGuid, Name = noneSoftphoneName });

                    try
                    {
                        // Both current device values are read before any change, so
                        // PREFERRED_SOFTPHONE is rewritten below only when it differs from the id
                        // implied by the final target GUID.
                        var preferredSpGuid = device.GetStringParameter((int)ParameterId.TARGET_SOFTPHONE_GUID);
                        var prefSoftphoneId = device.GetIntegerParameter((int)ParameterId.PREFERRED_SOFTPHONE);
                        var spGuid = System.Guid.Empty;
                        try
                        {
                            // A string that Guid cannot parse is logged and leaves spGuid at its
                            // initial value, so the lookup below fails unless a listed softphone
                            // has that Id.
                            spGuid = new Guid(preferredSpGuid);
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("LINK 260: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                        }

                        // Revert to the default preferred softphone if the current one is not detected
                        var foundTargetSpGuid = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();
                        // Fallback when the stored target is not listed. With IsLyncCompliant set:
                        // the first entry flagged IsLyncSoftphone, else the standard entry.
                        // Otherwise: the first IsSdkSoftphone entry; else the flagged entry when
                        // exactly one softphone was passed in; else the first passed-in softphone
                        // not flagged IsLyncSoftphone; else the flagged entry or the standard one.
                        // An empty incoming list gives the standard entry. The choice is written
                        // back to the device.
                        if (!foundTargetSpGuid)
                        {
                            // The stale target is dropped; every branch below assigns a
                            // replacement before it is written back.
                            spGuid = Guid.Empty;
                            var lyncSoftPhone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                            if (device.IsLyncCompliant)
                            {
                                if (lyncSoftPhone != null)
                                {
                                    spGuid = lyncSoftPhone.Id;
                                }
                                else
                                {
                                    spGuid = standardSoftphoneGuid;
                                }
                            }
                            else
                            {
                                var sdkSoftPhone = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                                if (sdkSoftPhone != null)
                                {
                                    spGuid = sdkSoftPhone.Id;
                                }
                                else if(lyncSoftPhone != null && availableSoftphones.Count == 1)
                                {
                                    // Example: a passed-in list holding only a flagged softphone
                                    // L, with no SDK entry, has Count 1, so L is chosen; a list of
                                    // L and an unflagged X has Count 2 and the loop below picks X.
                                    spGuid = lyncSoftPhone.Id;
                                }
                                else if (availableSoftphones.Count > 0)
                                {
                                    // Find the first non lync softphone to support
                                    foreach(var softphoneInfo in availableSoftphones) {
                                        // The loop walks the passed-in list, not
                                        // availableSoftphoneInfos, so the built-in standard and
                                        // none entries are not candidates here.
                                        if(!softphoneInfo.IsLyncSoftphone) {
                                            spGuid = softphoneInfo.Id;
                                            break;
                                        }
                                    }
                                    // If not found, revert to the lync softphone or standard
                                    if(spGuid.Equals(Guid.Empty)) {
                                        // Reached when the loop found no unflagged softphone among
                                        // those passed in.
                                        if (lyncSoftPhone != null)
                                            spGuid = lyncSoftPhone.Id;
                                        else
                                            spGuid = standardSoftphoneGuid;
                                    }
                                }
                                else
                                {
                                    // An empty incoming list, with no SDK entry found, leaves the
                                    // standard entry as the target.
                                    spGuid = standardSoftphoneGuid;
                                }
                            }
                            // Written only in the fallback case; a target already present in the
                            // list is left untouched on the device.
                            device.SetParameter((int)ParameterId.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        }

                        // The setting is rebuilt with the refreshed names and the chosen target
                        // selected; if no entry matches, index 0, the standard entry, is selected.
                        var softphoneNames = availableSoftphoneInfos.Select(softphoneInfo => softphoneInfo.Name).ToList();
                        var preferredSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                        var preferredSoftphoneName = preferredSoftphoneInfo != null ? preferredSoftphoneInfo.Name : availableSoftphoneInfos[0].Name;
                        deviceSettings[preferredSoftphoneGuid] = new Setting(
                            id:                         preferredSoftphoneGuid,
                            name:                       preferredSoftphoneSettingName,
                            helpText:                   preferredSoftphoneSettingHelp,
                            enabled:                    preferredSoftphoneSettingEnabled,
                            isProtected:                 false,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                      new ListSettingValue(softphoneNames, preferredSoftphoneName));

                        // Republishes the groups so they reference the new preferred softphone
                        // Setting.
                        UpdateSettingsGroups();

                        // Update the PREFERRED_SOFTPHONE value as well
                        int targetPreferredSoftphoneId = ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid);
                        // Example: a target equal to the standard GUID converts to STANDARD; if
                        // PREFERRED_SOFTPHONE already holds that value nothing is written. A
                        // failure of this write is logged on its own and does not undo the target
                        // GUID written above.
                        if (targetPreferredSoftphoneId != prefSoftphoneId)
                        {
                            Logger.Write(string.Format("LINK 260: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from {0} to {1}", prefSoftphoneId, targetPreferredSoftphoneId));
                            try
                            {
                                device.SetParameter((int)ParameterId.PREFERRED_SOFTPHONE, targetPreferredSoftphoneId);
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("LINK 260: Exception setting PREFERRED_SOFTPHONE: " + ex);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        Logger.Write("LINK 260: Exception during initialization of preferred softphone: " + ex);
                    }
                }
            }
        }

        public override bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                // Reflects the last CheckForPassword, which runs only in UpdateSettingsFromDevice;
                // before the first refresh the flag is false, so reset is offered.
                return !isPasswordProtected;
            }
        }

        #endregion
        #region methods

        /// <summary>
        /// Rereads every editable setting and rebuilds its Setting with current value, protection
        /// and editability, then republishes the groups. A read or conversion failure is logged and
        /// rethrown, so the group rebuild at the end is skipped: the groups keep the previous
        /// Setting objects while deviceSettings may already hold some new ones.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("LINK 260: UpdateSettingsFromDevice");

            // Pending edits are discarded first, even when the method then returns because no
            // device is attached.
            unwrittenSettingIds.Clear();
            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }

                // Must run before the IsParameterProtected calls below, since a non-zero password
                // marks every parameter protected.
                CheckForPassword();

                try
                {
                    // The TONE value is used directly as an index into the three tone labels; a
                    // value outside 0 to 2 throws, which the catch below logs and rethrows.
                    var toneSetting = device.GetIntegerParameter((int)ParameterId.TONE);
                    bool toneSettingProtected = IsParameterProtected((int)ParameterId.TONE);
                    toneSettingEnabled = !toneSettingProtected;
                    deviceSettings[toneSettingGuid] = new Setting(
                        id:                           toneSettingGuid,
                        name:                         toneSettingName,
                        helpText:                     toneSettingHelp,
                        enabled:                      toneSettingEnabled,
                        isProtected:                  toneSettingProtected,
                        canInvoke:                    false,
                        includeInConfigurationFile:   true,
                        value:                        new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[toneSetting]));

                    // LOCAL_RINGTONE is already boolean, so it is shown as read.
                    var enableLocalRingtone = device.GetBooleanParameter((int)ParameterId.LOCAL_RINGTONE);
                    bool enableLocalRingtoneProtected = IsParameterProtected((int)ParameterId.LOCAL_RINGTONE);
                    enableLocalRingtoneSettingEnabled = !enableLocalRingtoneProtected;
                    deviceSettings[enableLocalRingtoneGuid] = new Setting(
                        id:                           enableLocalRingtoneGuid,
                        name:                         enableLocalRingtoneSettingName,
                        helpText:                     enableLocalRingtoneSettingHelp,
                        enabled:                      enableLocalRingtoneSettingEnabled,
                        isProtected:                  enableLocalRingtoneProtected,
                        canInvoke:                    false,
                        includeInConfigurationFile:   true,
                        value:                        new BoolSettingValue(enableLocalRingtone));

                    // The reminder volume is shown as a bool: any value above 0 is on, and
                    // ApplySettings maps it back to 20 or 0.
                    var reminderToneVolume = device.GetIntegerParameter((int)ParameterId.REMINDER_TONE_VOLUME);
                    var enableMute = reminderToneVolume > 0;
                    bool enableMuteProtected = IsParameterProtected((int)ParameterId.REMINDER_TONE_VOLUME);
                    enableMuteSettingEnabled = !enableMuteProtected;
                    deviceSettings[enableMuteGuid] = new Setting(
                        id:                           enableMuteGuid,
                        name:                         enableMuteSettingName,
                        helpText:                     enableMuteSettingHelp,
                        enabled:                      enableMuteSettingEnabled,
                        isProtected:                  enableMuteProtected,
                        canInvoke:                    false,
                        includeInConfigurationFile:   true,
                        value:                        new BoolSettingValue(enableMute));

                    // Button sounds use the same scheme and are written back as 255 or 0.
                    var buttonSoundsVolume = device.GetIntegerParameter((int)ParameterId.BUTTON_SOUNDS_VOLUME);
                    var enableButtonSounds = buttonSoundsVolume > 0;
                    bool enableButtonSoundsProtected = IsParameterProtected((int)ParameterId.BUTTON_SOUNDS_VOLUME);
                    enableButtonSoundsSettingEnabled = !enableButtonSoundsProtected;
                    deviceSettings[enableButtonSoundsGuid] = new Setting(
                        id:                           enableButtonSoundsGuid,
                        name:                         enableButtonSoundsSettingName,
                        helpText:                     enableButtonSoundsSettingHelp,
                        enabled:                      enableButtonSoundsSettingEnabled,
                        isProtected:                  enableButtonSoundsProtected,
                        canInvoke:                    false,
                        includeInConfigurationFile:   true,
                        value:                        new BoolSettingValue(enableButtonSounds));

                    // Converts SPEAKER_LEVEL_CONTROL into an index of safeToneSettingsValue:
                    // YELLOW_ZONE_VOLUME becomes 1 and GREEN_ZONE_VOLUME 2. Any other value is
                    // used unchanged as the index, so it must lie in 0 to 2 to select an entry,
                    // and the basic option is selected only when the device value is 0.
                    var speakerLevelControl = device.GetIntegerParameter((int)ParameterId.SPEAKER_LEVEL_CONTROL);
                    if (speakerLevelControl == (int)SpeakerLevelControlParameterValue.YELLOW_ZONE_VOLUME)
                        speakerLevelControl = 1;
                    else if (speakerLevelControl == (int)SpeakerLevelControlParameterValue.GREEN_ZONE_VOLUME)
                        speakerLevelControl = 2;

                    // Protection of SPEAKER_LEVEL_CONTROL disables only the safeTone choice; the
                    // limit lists use their own parameters' protection.
                    bool safeToneProtected = IsParameterProtected((int)ParameterId.SPEAKER_LEVEL_CONTROL);
                    safeToneSettingEnabled = !safeToneProtected;
                    deviceSettings[safeToneGuid] = new Setting(
                        id:                           safeToneGuid,
                        name:                         safeToneSettingName,
                        helpText:                     safeToneSettingHelp,
                        enabled:                      safeToneSettingEnabled,
                        isProtected:                  safeToneProtected,
                        canInvoke:                    false,
                        includeInConfigurationFile:   true,
                        value:                        new ListSettingValue(new List<string>(safeToneSettingsValue), safeToneSettingsValue[speakerLevelControl]));

                    // The level-3 list is editable only while safeTone shows index 1 and
                    // YELLOW_ZONE_LIMIT is unprotected, but its value is refreshed either way.
                    var yellowZoneLimit = device.GetIntegerParameter((int)ParameterId.YELLOW_ZONE_LIMIT);
                    bool yellowZoneLimitProtected = IsParameterProtected((int)ParameterId.YELLOW_ZONE_LIMIT);
                    intelliToneSettingLevel3LimitsEnabled = speakerLevelControl == 1 && !yellowZoneLimitProtected;
                    // Integer division truncates toward zero: 85 gives index 2 (85 dB), 86 also
                    // gives 2, and 77 or 78 give 0. Limits from 77 to 93 select one of the five
                    // labels; 76 or lower gives a negative index and 94 or higher gives 5 or more,
                    // and either throws.
                    deviceSettings[intelliToneLevel3LimitsGuid] = new Setting(
                        id:                          intelliToneLevel3LimitsGuid,
                        name:                        intelliToneLevel3LimitsSettingName,
                        helpText:                    intelliToneLevel3LimitsSettingHelp,
                        enabled:                     intelliToneSettingLevel3LimitsEnabled,
                        isProtected:                 yellowZoneLimitProtected,
                        canInvoke:                   false,
                        includeInConfigurationFile:  true,
                        value:                       new ListSettingValue(new List<string>(intelliToneLevel3LimitsSettingsValue), intelliToneLevel3LimitsSettingsValue[(yellowZoneLimit - minimumDB) / deltaDB]));

                    var greenZoneLimit = device.GetIntegerParameter((int)ParameterId.GREEN_ZONE_LIMIT);
                    bool greenZoneLevelProtected = IsParameterProtected((int)ParameterId.GREEN_ZONE_LIMIT);
                    intelliToneSettingLevel5LimitsEnabled = speakerLevelControl == 2 && !greenZoneLevelProtected;
                    // Same formula against the three-entry list: GREEN_ZONE_LIMIT from 77 to 87
                    // selects an entry, while 88 gives index 3 and throws.
                    deviceSettings[intelliToneLevel5LimitsGuid] = new Setting(
                        id:                          intelliToneLevel5LimitsGuid,
                        name:                        intelliToneLevel5LimitsSettingName,
                        helpText:                    intelliToneLevel5LimitsSettingHelp,
                        enabled:                     intelliToneSettingLevel5LimitsEnabled,
                        isProtected:                 greenZoneLevelProtected,
                        canInvoke:                   false,
                        includeInConfigurationFile:  true,
                        value:                       new ListSettingValue(new List<string>(intelliToneLevel5LimitsSettingsValue), intelliToneLevel5LimitsSettingsValue[(greenZoneLimit - minimumDB) / deltaDB]));

                    // Read only on firmware where the constructor created the entry, so the key
                    // exists whenever it is overwritten here.
                    if (device.FirmwareVersion >= assetTagFirmwareVersion)
                    {
                        var assetTag = device.GetStringParameter((int)ParameterId.ASSET_TAG);
                        bool assetTagProtected = IsParameterProtected((int)ParameterId.ASSET_TAG);
                        assetTagEnabled = !assetTagProtected;
                        deviceSettings[assetTagGuid] = new Setting(
                            id:                          assetTagGuid,
                            name:                        assetTagSettingName,
                            helpText:                    assetTagSettingHelp,
                            enabled:                     assetTagEnabled,
                            isProtected:                 assetTagProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new TextSettingValue(assetTag, assetTagMinLengthInBytes, assetTagMaxLengthInBytes, assetTagRegex, assetTagRegexErrorMessage));
                    }

                    
                    var spGuidString = device.GetStringParameter((int)ParameterId.TARGET_SOFTPHONE_GUID);
                    // Here a TARGET_SOFTPHONE_GUID that Guid cannot parse makes new Guid throw a
                    // FormatException, which the catch below logs and rethrows; a valid GUID not
                    // in the list shows the first entry, the standard softphone.
                    var spGuid = new Guid(spGuidString);
                    // Names come from the current softphone list, so a list refreshed by the
                    // AvailableSoftphones setter appears here too.
                    var softphoneNames = availableSoftphoneInfos.Select(softphoneInfo => softphoneInfo.Name).ToList();
                    var preferredSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    var preferredSoftphoneName = preferredSoftphoneInfo != null ? preferredSoftphoneInfo.Name : availableSoftphoneInfos[0].Name;
                    // The preferred softphone is enabled and unprotected whatever the password
                    // state.
                    preferredSoftphoneSettingEnabled = true;
                    deviceSettings[preferredSoftphoneGuid] = new Setting(
                        id:                          preferredSoftphoneGuid,
                        name:                        preferredSoftphoneSettingName,
                        helpText:                    preferredSoftphoneSettingHelp,
                        enabled:                     true,
                        isProtected:                 false,
                        canInvoke:                   false,
                        includeInConfigurationFile:  true,
                        value:                       new ListSettingValue(softphoneNames, preferredSoftphoneName));
                    // SoftphoneInFocus follows the device's target GUID, and the change
                    // notification is raised only when the value actually differs.
                    if (pluginDevice.SoftphoneInFocus != spGuid)
                    {
                        pluginDevice.SoftphoneInFocus = spGuid;
                        pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                    }

                    // Each button has three parameters: SB_TAP_PRESS holds the tap code, SB_DOWN
                    // the press code and SB_DOWN_CONFIRM the custom-button code. A zero confirm
                    // code means tap and press are shown as stored; a non-zero one is shown as the
                    // tap action in place of SB_TAP_PRESS.
                    var crossTap = device.GetIntegerParameter((int)ParameterId.SB_TAP_PRESS);
                    var crossDown = device.GetIntegerParameter((int)ParameterId.SB_DOWN);
                    var crossDownConfirm = device.GetIntegerParameter((int)ParameterId.SB_DOWN_CONFIRM);
                    if (crossDownConfirm == 0)
                    {
                        // Example: SB_TAP_PRESS 10 with confirm 0 shows the tap as "Mute speaker
                        // and mic"; a code with no label, such as 4, shows "No function".
                        bool crossTapProtected = IsParameterProtected((int)ParameterId.SB_TAP_PRESS);
                        crossTapSettingEnabled = !crossTapProtected;
                        deviceSettings[crossTapGuid] = new Setting(
                            id:                          crossTapGuid,
                            name:                        crossTapSettingName,
                            helpText:                    crossTapSettingHelp,
                            enabled:                     crossTapSettingEnabled,
                            isProtected:                 crossTapProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new ListSettingValue(new List<string>(tapFunctions), CustomButtonInt2String(crossTap)));
                        bool crossPressProtected = IsParameterProtected((int)ParameterId.SB_DOWN);
                        crossPressSettingEnabled = !crossPressProtected;
                        deviceSettings[crossPressGuid] = new Setting(
                            id:                          crossPressGuid,
                            name:                        crossPressSettingName,
                            helpText:                    crossPressSettingHelp,
                            enabled:                     crossPressSettingEnabled,
                            isProtected:                 crossPressProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new ListSettingValue(new List<string>(pressFunctions), CustomButtonInt2String(crossDown)));
                    }
                    else
                    {
                        // Example: confirm 13 shows the tap as "Custom button 1" whatever
                        // SB_TAP_PRESS holds, matching what ApplySettings writes for that label
                        // (tap 0, confirm 13).
                        bool crossTapProtected = IsParameterProtected((int)ParameterId.SB_TAP_PRESS);
                        crossTapSettingEnabled = !crossTapProtected;
                        deviceSettings[crossTapGuid] = new Setting(
                            id:                          crossTapGuid,
                            name:                        crossTapSettingName,
                            helpText:                    crossTapSettingHelp,
                            enabled:                     crossTapSettingEnabled,
                            isProtected:                 crossTapProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new ListSettingValue(new List<string>(tapFunctions), CustomButtonInt2String(crossDownConfirm)));
                        bool crossPressProtected = IsParameterProtected((int)ParameterId.SB_DOWN);
                        // The press action stays editable only if the confirm code is not one of
                        // the three custom-button labels (tapFunctions[9..11]). It is shown as "No
                        // function" whatever SB_DOWN holds.
                        crossPressSettingEnabled = !crossPressProtected && (CustomButtonInt2String(crossDownConfirm) != tapFunctions[9]
                                                                            && CustomButtonInt2String(crossDownConfirm) != tapFunctions[10]
                                                                            && CustomButtonInt2String(crossDownConfirm) != tapFunctions[11]);
                        // Matches SetSetting, which also resets the press value to the first label
                        // when a custom tap action is chosen.
                        deviceSettings[crossPressGuid] = new Setting(
                            id:                          crossPressGuid,
                            name:                        crossPressSettingName,
                            helpText:                    crossPressSettingHelp,
                            enabled:                     crossPressSettingEnabled,
                            isProtected:                 crossPressProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new ListSettingValue(new List<string>(pressFunctions), pressFunctions[0]));
                    }
                    // The triangle button repeats the cross logic with the _2 parameters.
                    var triangleTap = device.GetIntegerParameter((int)ParameterId.SB_TAP_PRESS_2);
                    var triangleDown = device.GetIntegerParameter((int)ParameterId.SB_DOWN_2);
                    var triangleDownConfirm = device.GetIntegerParameter((int)ParameterId.SB_DOWN_2_CONFIRM);
                    // Same zero/non-zero confirm split as the cross button.
                    if (triangleDownConfirm == 0)
                    {
                        bool triangleTapProtected = IsParameterProtected((int)ParameterId.SB_TAP_PRESS_2);
                        triangleTapSettingEnabled = !triangleTapProtected;
                        deviceSettings[triangleTapGuid] = new Setting(
                            id:                          triangleTapGuid,
                            name:                        triangleTapSettingName,
                            helpText:                    triangleTapSettingHelp,
                            enabled:                     triangleTapSettingEnabled,
                            isProtected:                 triangleTapProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new ListSettingValue(new List<string>(tapFunctions), CustomButtonInt2String(triangleTap)));
                        bool trianglePressProtected = IsParameterProtected((int)ParameterId.SB_DOWN_2);
                        trianglePressSettingEnabled = !trianglePressProtected;
                        deviceSettings[trianglePressGuid] = new Setting(
                            id:                          trianglePressGuid,
                            name:                        trianglePressSettingName,
                            helpText:                    trianglePressSettingHelp,
                            enabled:                     trianglePressSettingEnabled,
                            isProtected:                 trianglePressProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new ListSettingValue(new List<string>(pressFunctions), CustomButtonInt2String(triangleDown)));
                    }
                    else
                    {
                        bool triangleTapProtected = IsParameterProtected((int)ParameterId.SB_TAP_PRESS_2);
                        triangleTapSettingEnabled = !triangleTapProtected;
                        deviceSettings[triangleTapGuid] = new Setting(
                            id:                          triangleTapGuid,
                            name:                        triangleTapSettingName,
                            helpText:                    triangleTapSettingHelp,
                            enabled:                     triangleTapSettingEnabled,
                            isProtected:                 triangleTapProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new ListSettingValue(new List<string>(tapFunctions), CustomButtonInt2String(triangleDownConfirm)));
                        bool trianglePressProtected = IsParameterProtected((int)ParameterId.SB_DOWN_2);
                        trianglePressSettingEnabled = !trianglePressProtected && (CustomButtonInt2String(triangleDownConfirm) != tapFunctions[9]
                                                                                  && CustomButtonInt2String(triangleDownConfirm) != tapFunctions[10]
                                                                                  && CustomButtonInt2String(triangleDownConfirm) != tapFunctions[11]);
                        deviceSettings[trianglePressGuid] = new Setting(
                            id:                          trianglePressGuid,
                            name:                        trianglePressSettingName,
                            helpText:                    trianglePressSettingHelp,
                            enabled:                     trianglePressSettingEnabled,
                            isProtected:                 trianglePressProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new ListSettingValue(new List<string>(pressFunctions), pressFunctions[0]));
                    }
                    // The circle button repeats the cross logic with the _3 parameters.
                    var circleTap = device.GetIntegerParameter((int)ParameterId.SB_TAP_PRESS_3);
                    var circleDown = device.GetIntegerParameter((int)ParameterId.SB_DOWN_3);
                    var circleDownConfirm = device.GetIntegerParameter((int)ParameterId.SB_DOWN_3_CONFIRM);
                    if (circleDownConfirm == 0)
                    {
                        bool circleTapProtected = IsParameterProtected((int)ParameterId.SB_TAP_PRESS_3);
                        circleTapSettingEnabled = !circleTapProtected;
                        deviceSettings[circleTapGuid] = new Setting(
                            id:                          circleTapGuid,
                            name:                        circleTapSettingName,
                            helpText:                    circleTapSettingHelp,
                            enabled:                     circleTapSettingEnabled,
                            isProtected:                 circleTapProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new ListSettingValue(new List<string>(tapFunctions), CustomButtonInt2String(circleTap)));
                        bool circlePressProtected = IsParameterProtected((int)ParameterId.SB_DOWN_3);
                        circlePressSettingEnabled = !circlePressProtected;
                        deviceSettings[circlePressGuid] = new Setting(
                            id:                          circlePressGuid,
                            name:                        circlePressSettingName,
                            helpText:                    circlePressSettingHelp,
                            enabled:                     circlePressSettingEnabled,
                            isProtected:                 circlePressProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new ListSettingValue(new List<string>(pressFunctions), CustomButtonInt2String(circleDown)));
                    }
                    else
                    {
                        bool circleTapProtected = IsParameterProtected((int)ParameterId.SB_TAP_PRESS_3);
                        circleTapSettingEnabled = !circleTapProtected;
                        deviceSettings[circleTapGuid] = new Setting(
                            id:                          circleTapGuid,
                            name:                        circleTapSettingName,
                            helpText:                    circleTapSettingHelp,
                            enabled:                     circleTapSettingEnabled,
                            isProtected:                 circleTapProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new ListSettingValue(new List<string>(tapFunctions), CustomButtonInt2String(circleDownConfirm)));
                        bool circlePressProtected = IsParameterProtected((int)ParameterId.SB_DOWN_3);
                        circlePressSettingEnabled = !circlePressProtected && (CustomButtonInt2String(circleDownConfirm) != tapFunctions[9]
                                                                              && CustomButtonInt2String(circleDownConfirm) != tapFunctions[10]
                                                                              && CustomButtonInt2String(circleDownConfirm) != tapFunctions[11]);
                        deviceSettings[circlePressGuid] = new Setting(
                            id:                          circlePressGuid,
                            name:                        circlePressSettingName,
                            helpText:                    circlePressSettingHelp,
                            enabled:                     circlePressSettingEnabled,
                            isProtected:                 circlePressProtected,
                            canInvoke:                   false,
                            includeInConfigurationFile:  true,
                            value:                       new ListSettingValue(new List<string>(pressFunctions), pressFunctions[0]));
                    }
                    // The three phone numbers are shown as returned by the device and carry the
                    // same length and character rules as in the constructor.
                    var voiceNumberSetting = device.GetStringParameter((int)ParameterId.VOICE_NUMBER);
                    bool voiceNumberProtected = IsParameterProtected((int)ParameterId.VOICE_NUMBER);
                    voiceNumberSettingEnabled = !voiceNumberProtected;
                    deviceSettings[voiceNumberSettingGuid] = new Setting(
                        id:                         voiceNumberSettingGuid,
                        name:                       voiceNumberSettingName,
                        helpText:                   voiceNumberSettingHelp,
                        enabled:                    voiceNumberSettingEnabled,
                        isProtected:                 voiceNumberProtected,
                        canInvoke:                   false,
                        includeInConfigurationFile:  true,
                        value:                      new TextSettingValue(voiceNumberSetting, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
                    var speedNumberSetting = device.GetStringParameter((int)ParameterId.SPEED_NUMBER);
                    bool speedNumberProtected = IsParameterProtected((int)ParameterId.SPEED_NUMBER);
                    speedNumberSettingEnabled = !speedNumberProtected;
                    deviceSettings[speedNumberSettingGuid] = new Setting(
                        id:                         speedNumberSettingGuid,
                        name:                       speedNumberSettingName,
                        helpText:                   speedNumberSettingHelp,
                        enabled:                    speedNumberSettingEnabled,
                        isProtected:                 speedNumberProtected,
                        canInvoke:                   false,
                        includeInConfigurationFile:  true,
                        value:                      new TextSettingValue(speedNumberSetting, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
                    var emergencyNumberSetting = device.GetStringParameter((int)ParameterId.EMERGENCY_NUMBER);
                    bool emergencyNumberProtected = IsParameterProtected((int)ParameterId.EMERGENCY_NUMBER);
                    emergencyNumberSettingEnabled = !emergencyNumberProtected;
                    deviceSettings[emergencyNumberSettingGuid] = new Setting(
                        id:                         emergencyNumberSettingGuid,
                        name:                       emergencyNumberSettingName,
                        helpText:                   emergencyNumberSettingHelp,
                        enabled:                    emergencyNumberSettingEnabled,
                        isProtected:                 emergencyNumberProtected,
                        canInvoke:                   false,
                        includeInConfigurationFile:  true,
                        value:                      new TextSettingValue(emergencyNumberSetting, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));

                }
                catch (Exception ex)
                {
                    Logger.Write(String.Format("LINK 260: UpdateSettingsFromDevice exception: {0}", ex));
                    throw;
                }

                // Reached only when every read above succeeded.
                UpdateSettingsGroups();
            }
        }

        /// <summary>
        /// A partly failed ApplySettings leaves the failed id and all later ones pending, so this
        /// stays true until they are written or a refresh clears them.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Every setting is built with canInvoke false, so there is nothing to run.
        /// </summary>
        public override void Invoke(Guid id)
        {
            // none
        }

        /// <summary>
        /// Writes each pending setting in a fixed order, converting display values to device
        /// parameter values, and removes its id after the write. The first failure stops the
        /// sequence and the remaining ids stay pending. The preferred softphone comes last because
        /// it needs configuration-update permission and is followed by CFU_END. Any captured
        /// exception is rethrown after cleanup.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(String.Format("LINK 260: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));

            // Nothing pending means no lock is taken and the device is not touched.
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

                // Records whether CFU_END must be sent in the finally block; it becomes true only
                // after permission was confirmed.
                var modeEntered = false;

                // Holds the failure from the body or from cleanup so it can be rethrown after the
                // finally block; a cleanup failure replaces an earlier one.
                System.Exception exception = null;

                try
                {
                    // Each block converts the stored value, writes it, then removes the id, so
                    // after a later failure a retry does not write this setting again.
                    if (unwrittenSettingIds.Contains(toneSettingGuid))
                    {
                        var tone = deviceSettings[toneSettingGuid].Value as ListSettingValue;
                        // Position of the selected label in the list; for example Bass gives 1,
                        // written as the TONE value. A value not in the list would give -1.
                        var index = Array.FindIndex(tone.Values.ToArray(), x => x == tone.Value);
                        device.SetParameter((int)ParameterId.TONE, index);
                        unwrittenSettingIds.Remove(toneSettingGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableLocalRingtoneGuid))
                    {
                        var enableLocalRingtone = deviceSettings[enableLocalRingtoneGuid].Value as BoolSettingValue;
                        device.SetParameter((int)ParameterId.LOCAL_RINGTONE, enableLocalRingtone.Value);
                        unwrittenSettingIds.Remove(enableLocalRingtoneGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableMuteGuid))
                    {
                        var enableMute = deviceSettings[enableMuteGuid].Value as BoolSettingValue;
                        device.SetParameter((int)ParameterId.REMINDER_TONE_VOLUME, enableMute.Value ? reminderToneVolumeLevel : minimumVolumeLevel);
                        unwrittenSettingIds.Remove(enableMuteGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableButtonSoundsGuid))
                    {
                        var enableButtonSounds = deviceSettings[enableButtonSoundsGuid].Value as BoolSettingValue;
                        device.SetParameter((int)ParameterId.BUTTON_SOUNDS_VOLUME, enableButtonSounds.Value ? maximumVolumeLevel : minimumVolumeLevel);
                        unwrittenSettingIds.Remove(enableButtonSoundsGuid);
                    }

                    if (unwrittenSettingIds.Contains(safeToneGuid))
                    {
                        var safeTone = deviceSettings[safeToneGuid].Value as ListSettingValue;
                        // Starts at RED_ZONE_BASIC, so any selection other than list entries 1 and
                        // 2 writes the basic mode.
                        int value = (int)SpeakerLevelControlParameterValue.RED_ZONE_BASIC;
                        if (safeTone.Value == safeTone.Values[1])
                            value = (int)SpeakerLevelControlParameterValue.YELLOW_ZONE_VOLUME;
                        else if (safeTone.Value == safeTone.Values[2])
                            value = (int)SpeakerLevelControlParameterValue.GREEN_ZONE_VOLUME;
                        device.SetParameter((int)ParameterId.SPEAKER_LEVEL_CONTROL, value);
                        unwrittenSettingIds.Remove(safeToneGuid);
                    }

                    if (unwrittenSettingIds.Contains(intelliToneLevel3LimitsGuid))
                    {
                        var intelliToneLevel3Limits = deviceSettings[intelliToneLevel3LimitsGuid].Value as ListSettingValue;
                        var index = Array.FindIndex(intelliToneLevel3Limits.Values.ToArray(), x => x == intelliToneLevel3Limits.Value);
                        // Example: "85 dB" is index 2 and writes 79 + 2*3 = 85 to
                        // YELLOW_ZONE_LIMIT.
                        device.SetParameter((int)ParameterId.YELLOW_ZONE_LIMIT, minimumDB + index * deltaDB);
                        unwrittenSettingIds.Remove(intelliToneLevel3LimitsGuid);
                    }

                    if (unwrittenSettingIds.Contains(intelliToneLevel5LimitsGuid))
                    {
                        var intelliToneLevel5Limits = deviceSettings[intelliToneLevel5LimitsGuid].Value as ListSettingValue;
                        var index = Array.FindIndex(intelliToneLevel5Limits.Values.ToArray(), x => x == intelliToneLevel5Limits.Value);
                        // Same conversion for GREEN_ZONE_LIMIT; "82 dB" is index 1 and writes 82.
                        device.SetParameter((int)ParameterId.GREEN_ZONE_LIMIT, minimumDB + index * deltaDB);
                        unwrittenSettingIds.Remove(intelliToneLevel5LimitsGuid);
                    }

                    // Pending only on firmware with an asset tag entry, because SetSetting ignores
                    // ids not in deviceSettings.
                    if (unwrittenSettingIds.Contains(assetTagGuid))
                    {
                        var assetTag = deviceSettings[assetTagGuid].Value as TextSettingValue;
                        device.SetParameter((int)ParameterId.ASSET_TAG, assetTag.Value);
                        unwrittenSettingIds.Remove(assetTagGuid);
                    }

                    // A tap choice writes two parameters, the tap code and the confirm code. For
                    // example "Redial last number" writes tap 6 and confirm 0, and "Custom button
                    // 2" writes tap 0 and confirm 14, which is how UpdateSettingsFromDevice tells
                    // the two kinds apart.
                    if (unwrittenSettingIds.Contains(crossTapGuid))
                    {
                        var tapPress = deviceSettings[crossTapGuid].Value as ListSettingValue;
                        int intTapPress, down;
                        // Both outputs are written so switching between a normal and a custom
                        // action clears the other parameter; moving from "Custom button 1" to
                        // "Mute microphone" writes tap 2 and confirm 0.
                        String2CustomButton(tapPress.Value, out intTapPress, out down);
                        device.SetParameter((int)ParameterId.SB_TAP_PRESS, intTapPress);
                        device.SetParameter((int)ParameterId.SB_DOWN_CONFIRM, down);
                        unwrittenSettingIds.Remove(crossTapGuid);
                    }
                    // The press list holds only labels 0 to 8, so the converter's down output is 0
                    // here and only its tap code is stored in SB_DOWN; "Mute microphone" writes 2.
                    if (unwrittenSettingIds.Contains(crossPressGuid))
                    {
                        var down = deviceSettings[crossPressGuid].Value as ListSettingValue;
                        int intTapPress, intDown;
                        String2CustomButton(down.Value, out intTapPress, out intDown);
                        device.SetParameter((int)ParameterId.SB_DOWN, intTapPress);
                        unwrittenSettingIds.Remove(crossPressGuid);
                    }
                    // Triangle tap uses the same two-parameter write on SB_TAP_PRESS_2 and
                    // SB_DOWN_2_CONFIRM.
                    if (unwrittenSettingIds.Contains(triangleTapGuid))
                    {
                        var tapPress = deviceSettings[triangleTapGuid].Value as ListSettingValue;
                        int intTapPress, down;
                        String2CustomButton(tapPress.Value, out intTapPress, out down);
                        device.SetParameter((int)ParameterId.SB_TAP_PRESS_2, intTapPress);
                        device.SetParameter((int)ParameterId.SB_DOWN_2_CONFIRM, down);
                        unwrittenSettingIds.Remove(triangleTapGuid);
                    }
                    if (unwrittenSettingIds.Contains(trianglePressGuid))
                    {
                        var down = deviceSettings[trianglePressGuid].Value as ListSettingValue;
                        int intTapPress, intDown;
                        String2CustomButton(down.Value, out intTapPress, out intDown);
                        device.SetParameter((int)ParameterId.SB_DOWN_2, intTapPress);
                        unwrittenSettingIds.Remove(trianglePressGuid);
                    }
                    // Circle tap uses the same two-parameter write on SB_TAP_PRESS_3 and
                    // SB_DOWN_3_CONFIRM.
                    if (unwrittenSettingIds.Contains(circleTapGuid))
                    {
                        var tapPress = deviceSettings[circleTapGuid].Value as ListSettingValue;
                        int intTapPress, down;
                        String2CustomButton(tapPress.Value, out intTapPress, out down);
                        device.SetParameter((int)ParameterId.SB_TAP_PRESS_3, intTapPress);
                        device.SetParameter((int)ParameterId.SB_DOWN_3_CONFIRM, down);
                        unwrittenSettingIds.Remove(circleTapGuid);
                    }
                    if (unwrittenSettingIds.Contains(circlePressGuid))
                    {
                        var down = deviceSettings[circlePressGuid].Value as ListSettingValue;
                        int intTapPress, intDown;
                        String2CustomButton(down.Value, out intTapPress, out intDown);
                        device.SetParameter((int)ParameterId.SB_DOWN_3, intTapPress);
                        unwrittenSettingIds.Remove(circlePressGuid);
                    }
                    // Phone numbers, like the asset tag, are written as the text held in the
                    // setting.
                    if (unwrittenSettingIds.Contains(voiceNumberSettingGuid))
                    {
                        var voiceNumberSetting = deviceSettings[voiceNumberSettingGuid].Value as TextSettingValue;
                        device.SetParameter((int)ParameterId.VOICE_NUMBER, voiceNumberSetting.Value);
                        unwrittenSettingIds.Remove(voiceNumberSettingGuid);
                    }
                    if (unwrittenSettingIds.Contains(speedNumberSettingGuid))
                    {
                        var speedNumberSetting = deviceSettings[speedNumberSettingGuid].Value as TextSettingValue;
                        device.SetParameter((int)ParameterId.SPEED_NUMBER, speedNumberSetting.Value);
                        unwrittenSettingIds.Remove(speedNumberSettingGuid);
                    }
                    if (unwrittenSettingIds.Contains(emergencyNumberSettingGuid))
                    {
                        var emergencyNumberSetting = deviceSettings[emergencyNumberSettingGuid].Value as TextSettingValue;
                        device.SetParameter((int)ParameterId.EMERGENCY_NUMBER, emergencyNumberSetting.Value);
                        unwrittenSettingIds.Remove(emergencyNumberSettingGuid);
                    }
                    // The preferred softphone needs CFU_MODE_PERMISSION; without it an exception
                    // is thrown before modeEntered is set, so no CFU_END is sent and the id stays
                    // pending.
                    if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                    {
                        Logger.Write("LINK 260: Entering configuration update mode");
                        if (!device.GetBooleanParameter((int)ParameterId.CFU_MODE_PERMISSION))
                        {
                            throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                        }

                        modeEntered = true;

                        var preferredSoftphoneSetting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                        // The selection is resolved by display name to the first entry with that
                        // name; a name with no entry makes FirstOrDefault return null and the Id
                        // access throws, which is captured like any other failure.
                        var preferredSoftphoneGuidSetting = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == preferredSoftphoneSetting.Value).FirstOrDefault().Id;
                        // PREFERRED_SOFTPHONE is written before TARGET_SOFTPHONE_GUID, both
                        // derived from the same GUID with the same mapping the AvailableSoftphones
                        // setter uses.
                        device.SetParameter((int)ParameterId.PREFERRED_SOFTPHONE, ConvertSoftphoneGuidToPreferredSoftphoneId(preferredSoftphoneGuidSetting));
                        device.SetParameter((int)ParameterId.TARGET_SOFTPHONE_GUID, preferredSoftphoneGuidSetting.ToString());
                        // SoftphoneInFocus is set and announced unconditionally here, without the
                        // change check used in UpdateSettingsFromDevice.
                        pluginDevice.SoftphoneInFocus = preferredSoftphoneGuidSetting;
                        pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");

                        // Removed last, so a failed write above leaves the softphone pending.
                        unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(String.Format("LINK 260: ApplySettings exception: {0}", ex));
                    exception = ex;
                }
                finally
                {
                    try
                    {
                        // Either CFU_END is sent, when the mode was entered, or the groups are
                        // rebuilt; never both.
                        if (modeEntered)
                        {
                            Logger.Write("LINK 260: Leaving configuration update mode");
                            device.SendCommand((int)CommandId.CFU_END);
                        }
                        else
                        {
                            UpdateSettingsGroups();
                        }

                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                }

                // Rethrown once the finally block has finished; ids not yet written remain pending
                // for a retry.
                if (exception != null)
                {
                    throw exception;
                }
            }
        }

        /// <summary>
        /// Stores a new value for a known setting and marks it pending; nothing reaches the device
        /// until ApplySettings. Choosing a safeTone option or a tap action also rebuilds the
        /// dependent limit or press settings so their editability follows the new choice.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(String.Format("LINK 260: Change setting {0}", id));

            // Unknown ids, such as the asset tag on older firmware, are logged and dropped without
            // marking anything pending.
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(String.Format("LINK 260: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            // A second edit of the same setting before ApplySettings keeps a single pending entry,
            // and the latest value is what gets written.
            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            // Update the value
            var oldSetting = deviceSettings[id];
            // The new value keeps the old Setting's metadata, including its enabled and protected
            // flags.
            deviceSettings[id] = new Setting(
                id:                         oldSetting.Id,
                name:                       oldSetting.Name,
                helpText:                   oldSetting.HelpText,
                enabled:                    oldSetting.Enabled,
                isProtected:                oldSetting.IsProtected,
                canInvoke:                  oldSetting.CanInvoke,
                includeInConfigurationFile: oldSetting.IncludeInConfigurationFile,
                value:                      newValue);

            // Changing safeTone re-evaluates both limit lists against the new choice and current
            // protection, keeping their selected values. Example: choosing entry 2 enables the
            // level-5 list and disables the level-3 list. The limit settings are not marked
            // pending by this.
            if (id == safeToneGuid)
            {
                var safeTone = newValue as ListSettingValue;
                var intelliToneLevel3LimitsProtected = IsParameterProtected((int)ParameterId.YELLOW_ZONE_LIMIT);
                intelliToneSettingLevel3LimitsEnabled = safeTone.Value == safeTone.Values[1] && !intelliToneLevel3LimitsProtected;
                var intelliToneLevel3Limits = deviceSettings[intelliToneLevel3LimitsGuid].Value as ListSettingValue;
                deviceSettings[intelliToneLevel3LimitsGuid] = new Setting(
                    id:                          intelliToneLevel3LimitsGuid,
                    name:                        intelliToneLevel3LimitsSettingName,
                    helpText:                    intelliToneLevel3LimitsSettingHelp,
                    enabled:                     intelliToneSettingLevel3LimitsEnabled,
                    isProtected:                 intelliToneLevel3LimitsProtected,
                    canInvoke:                   false,
                    includeInConfigurationFile:  oldSetting.IncludeInConfigurationFile,
                    value:                       new ListSettingValue(new List<string>(intelliToneLevel3LimitsSettingsValue), intelliToneLevel3Limits.Value));

                var intelliToneLevel5LimitsProtected = IsParameterProtected((int)ParameterId.GREEN_ZONE_LIMIT);
                intelliToneSettingLevel5LimitsEnabled = safeTone.Value == safeTone.Values[2] && !intelliToneLevel5LimitsProtected;
                var intelliToneLevel5Limits = deviceSettings[intelliToneLevel5LimitsGuid].Value as ListSettingValue;
                deviceSettings[intelliToneLevel5LimitsGuid] = new Setting(
                    id:                          intelliToneLevel5LimitsGuid,
                    name:                        intelliToneLevel5LimitsSettingName,
                    helpText:                    intelliToneLevel5LimitsSettingHelp,
                    enabled:                     intelliToneSettingLevel5LimitsEnabled,
                    isProtected:                 intelliToneLevel5LimitsProtected,
                    canInvoke:                   false,
                    includeInConfigurationFile:  oldSetting.IncludeInConfigurationFile,
                    value:                       new ListSettingValue(new List<string>(intelliToneLevel5LimitsSettingsValue), intelliToneLevel5Limits.Value));
            }

            // A custom-button tap action occupies the confirm parameter, so the press action is
            // forced to "No function" and disabled; any other tap keeps the current press value.
            if (id == crossTapGuid)
            {
                var tapPressValue = (newValue as ListSettingValue).Value;
                crossPressSettingEnabled = (tapPressValue != tapFunctions[9]
                                            && tapPressValue != tapFunctions[10]
                                            && tapPressValue != tapFunctions[11]);
                var down = deviceSettings[crossPressGuid].Value as ListSettingValue;
                // Example: with a press of "Hold/resume call" and a new tap of "Answer/end call",
                // the hold action is kept; with a new tap of "Custom button 1" it becomes "No
                // function".
                var downValue = crossPressSettingEnabled ? down.Value : pressFunctions[0];
                var crossPressProtected = IsParameterProtected((int)ParameterId.SB_DOWN);
                // Protection is applied after the custom-button check, so a protected press stays
                // disabled either way.
                crossPressSettingEnabled = crossPressSettingEnabled && !crossPressProtected;
                deviceSettings[crossPressGuid] = new Setting(
                    id:                          crossPressGuid,
                    name:                        crossPressSettingName,
                    helpText:                    crossPressSettingHelp,
                    enabled:                     crossPressSettingEnabled,
                    isProtected:                 crossPressProtected,
                    canInvoke:                   false,
                    includeInConfigurationFile:  oldSetting.IncludeInConfigurationFile,
                    value:                       new ListSettingValue(new List<string>(pressFunctions), downValue));
                // Unless it is protected, the press setting is queued even if the user never
                // touched it. This makes ApplySettings write SB_DOWN along with the new tap/confirm
                // pair, keeping the three device parameters consistent.
                if (!crossPressProtected && !unwrittenSettingIds.Contains(crossPressGuid))
                {
                    unwrittenSettingIds.Add(crossPressGuid);
                }
            }
            // Triangle counterpart of the cross logic, checking SB_DOWN_2 for protection.
            if (id == triangleTapGuid)
            {
                var tapPressValue = (newValue as ListSettingValue).Value;
                trianglePressSettingEnabled = (tapPressValue != tapFunctions[9]
                                               && tapPressValue != tapFunctions[10]
                                               && tapPressValue != tapFunctions[11]);
                var down = deviceSettings[trianglePressGuid].Value as ListSettingValue;
                var downValue = trianglePressSettingEnabled ? down.Value : pressFunctions[0];
                var trianglePressProtected = IsParameterProtected((int)ParameterId.SB_DOWN_2);
                trianglePressSettingEnabled = trianglePressSettingEnabled && !trianglePressProtected;
                deviceSettings[trianglePressGuid] = new Setting(
                    id:                          trianglePressGuid,
                    name:                        trianglePressSettingName,
                    helpText:                    trianglePressSettingHelp,
                    enabled:                     trianglePressSettingEnabled,
                    isProtected:                 trianglePressProtected,
                    canInvoke:                   false,
                    includeInConfigurationFile:  oldSetting.IncludeInConfigurationFile,
                    value:                       new ListSettingValue(new List<string>(pressFunctions), downValue));
                // Queued for the same reason as the cross press setting.
                if (!trianglePressProtected && !unwrittenSettingIds.Contains(trianglePressGuid))
                {
                    unwrittenSettingIds.Add(trianglePressGuid);
                }
            }
            // Circle counterpart of the cross logic, checking SB_DOWN_3 for protection.
            if (id == circleTapGuid)
            {
                var tapPressValue = (newValue as ListSettingValue).Value;
                circlePressSettingEnabled = (tapPressValue != tapFunctions[9]
                                             && tapPressValue != tapFunctions[10]
                                             && tapPressValue != tapFunctions[11]);
                var down = deviceSettings[circlePressGuid].Value as ListSettingValue;
                var downValue = circlePressSettingEnabled ? down.Value : pressFunctions[0];
                var circlePressProtected = IsParameterProtected((int)ParameterId.SB_DOWN_3);
                circlePressSettingEnabled = circlePressSettingEnabled && !circlePressProtected;
                deviceSettings[circlePressGuid] = new Setting(
                    id:                          circlePressGuid,
                    name:                        circlePressSettingName,
                    helpText:                    circlePressSettingHelp,
                    enabled:                     circlePressSettingEnabled,
                    isProtected:                 circlePressProtected,
                    canInvoke:                   false,
                    includeInConfigurationFile:  oldSetting.IncludeInConfigurationFile,
                    value:                       new ListSettingValue(new List<string>(pressFunctions), downValue));
                if (!circlePressProtected && !unwrittenSettingIds.Contains(circlePressGuid))
                {
                    unwrittenSettingIds.Add(circlePressGuid);
                }
            }

            // Republishes the groups so the replaced Setting objects are visible through
            // SettingsGroups.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Asks the device to restore its defaults inside configuration-update mode and waits for
        /// it to report completion. It leaves deviceSettings and unwrittenSettingIds untouched, so
        /// a refresh is needed to see the new values. Denied permission and write failures are
        /// logged and rethrown.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("LINK 260: Resetting settings to default values");

            try
            {
                // Permission is checked first; when it is denied nothing is written and an
                // exception is thrown.
                if (device.GetBooleanParameter((int)ParameterId.CFU_MODE_PERMISSION))
                {
                    // The target softphone GUID is overwritten before defaults are requested.
                    device.SetParameter((int)ParameterId.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");

                    try
                    {
                        // Writing 1 starts the reset; CFU_END is sent in the finally block whether
                        // or not this write and the wait succeed.
                        device.SetParameter((int)ParameterId.SETTINGS_DEFAULTS, 1);

                        try
                        {
                            // Polls every 500 ms until SETTINGS_DEFAULTS reads non-zero or a read
                            // throws; there is no limit on the number of polls.
                            do
                            {
                                Thread.Sleep(500);
                            } while (device.GetIntegerParameter((int)ParameterId.SETTINGS_DEFAULTS) == 0);
                        }
                        catch (Exception)
                        {
                            // Assume loss of connection because device resets
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("LINK 260: ResetSettingsToDefaultValues exception: " + ex.Message);
                        // Logged here and again by the outer catch before reaching the caller.
                        throw;
                    }
                    finally
                    {
                        device.SendCommand((int)CommandId.CFU_END);
                    }
                }
                else
                {
                    Logger.Write("LINK 260: ResetSettingsToDefaultValues: Configuration mode permission denied");
                    // This exception is also logged by the outer catch before it reaches the
                    // caller.
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }
            }
            catch (Exception ex)
            {
                Logger.Write("LINK 260: ResetSettingsToDefaultValues exception: " + ex.Message);
                throw;
            }
        }

        #endregion
        #region private methods

        /// <summary>
        /// Rebuilds all four groups from the current deviceSettings entries. Every key read here
        /// must exist; the asset tag is read only on firmware 1.5.0 or later, where it was created.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // The two limit lists sit right after safeTone in the general group, and the button
            // group ends with the three phone numbers.
            var generalSettings = new List<Setting>
            {
                deviceSettings[toneSettingGuid],
                deviceSettings[safeToneGuid],
                deviceSettings[intelliToneLevel3LimitsGuid],
                deviceSettings[intelliToneLevel5LimitsGuid],
                deviceSettings[enableMuteGuid],
                deviceSettings[enableLocalRingtoneGuid],
                deviceSettings[enableButtonSoundsGuid]
            };

            var softphoneSettings = new List<Setting>
            {
                deviceSettings[preferredSoftphoneGuid]
            };

            var buttonSettings = new List<Setting>
            {
                deviceSettings[crossTapGuid],
                deviceSettings[crossPressGuid],
                deviceSettings[triangleTapGuid],
                deviceSettings[trianglePressGuid],
                deviceSettings[circleTapGuid],
                deviceSettings[circlePressGuid],
                deviceSettings[voiceNumberSettingGuid],
                deviceSettings[speedNumberSettingGuid],
                deviceSettings[emergencyNumberSettingGuid]
            };

            // Only the general group is marked for the configuration file; the softphone, button
            // and product groups are excluded at group level even though their editable settings
            // are marked individually.
            generalGroup = new SettingsGroup(
                id:                         generalGroupGuid,
                name:                       generalGroupName,
                helpText:                   null,
                includeInConfigurationFile: true,
                settings:                   generalSettings);

            softphoneGroup = new SettingsGroup(
                id:                         softphoneGroupGuid,
                name:                       softphoneGroupName,
                helpText:                   null,
                includeInConfigurationFile: false,
                settings:                   softphoneSettings);

            buttonConfigurationGroup = new SettingsGroup(
                id:                         buttonConfigurationGroupGuid,
                name:                       buttonConfigurationGroupName,
                helpText:                   buttonConfigurationGroupHelpText,
                includeInConfigurationFile: false,
                settings:                   buttonSettings);

            var productSettings = new List<Setting>();
            
            // The asset tag goes first in the product group, ahead of the four read-only entries.
            if (device.FirmwareVersion >= assetTagFirmwareVersion)
            {
                productSettings.Add(deviceSettings[assetTagGuid]);
            }

            productSettings.AddRange(new List<Setting>{  
                deviceSettings[audioNameGuid],
                deviceSettings[fwVersionGuid],
                deviceSettings[lyncCompliantGuid],
                deviceSettings[skuNoGuid]
            });

            productInfoGroup = new SettingsGroup(
                id:                         productInfoGroupGuid,
                name:                       productInfoGroupName,
                helpText:                   null,
                includeInConfigurationFile: false,
                settings:                   productSettings);
        }

        /// <summary>
        /// Maps a softphone GUID to the PREFERRED_SOFTPHONE value: the standard id to STANDARD, the
        /// none id to AUDIO_ONLY, the id of the first entry flagged IsLyncSoftphone to LYNC, and
        /// any other GUID, including one not in the list, to SDK.
        /// </summary>
        private int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid)
        {
            var lyncSoftphone         = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
            int targetPrefSoftphoneId = spGuid.Equals(standardSoftphoneGuid)
                                      ?  (int)SoftphoneIdParameterValue.STANDARD
                                      : (spGuid.Equals(noneSoftphoneGuid)
                                          ? (int)SoftphoneIdParameterValue.AUDIO_ONLY
                                          : (lyncSoftphone != null && spGuid.Equals(lyncSoftphone.Id)
                                             ? (int)SoftphoneIdParameterValue.LYNC
                                             : (int)SoftphoneIdParameterValue.SDK ));

            return targetPrefSoftphoneId;
        }

        /// <summary>
        /// Converts a stored soft-button code to its display label; for example 12 gives "Speed
        /// dial" and 13 "Custom button 1". Codes outside the enum return "No function", so a device
        /// value outside the known set does not throw here.
        /// </summary>
        private string CustomButtonInt2String(int buttonFunction)
        {
            switch ((SoftbuttonFunctions)buttonFunction)
            {
                case SoftbuttonFunctions.SB_NONE:                return tapFunctions[0];
                case SoftbuttonFunctions.SB_HOOK_SWITCH:         return tapFunctions[1];
                case SoftbuttonFunctions.SB_PHONE_MUTE:          return tapFunctions[2];
                case SoftbuttonFunctions.SB_ALL_MUTE:            return tapFunctions[3];
                case SoftbuttonFunctions.SB_FLASH:               return tapFunctions[4];
                case SoftbuttonFunctions.SB_REJECT:              return tapFunctions[5];
                case SoftbuttonFunctions.SB_REDIAL:              return tapFunctions[6];
                case SoftbuttonFunctions.SB_VOICE_MAIL:          return tapFunctions[7];
                case SoftbuttonFunctions.SB_SPEED_DIAL:          return tapFunctions[8];
                case SoftbuttonFunctions.SB_BUTTON_1:            return tapFunctions[9];
                case SoftbuttonFunctions.SB_BUTTON_2:            return tapFunctions[10];
                case SoftbuttonFunctions.SB_BUTTON_3:            return tapFunctions[11];
                
                // pressFunctions[0] is the same label as tapFunctions[0], "No function".
                default:                                            return pressFunctions[(int)SoftbuttonFunctions.SB_NONE];
            }
        }

        /// <summary>
        /// Inverse of CustomButtonInt2String for labels: the first nine labels give a tap code with
        /// down 0, and the three custom labels give tap 0 with down 13, 14 or 15. Callers store
        /// tapPress in the tap or press parameter and down in the confirm parameter.
        /// </summary>
        private void String2CustomButton(string text, out int tapPress, out int down)
        {
            // Comparisons use ordinal string equality, so the display text must match a label
            // exactly.
            if (text == tapFunctions[0])              { tapPress = (int)SoftbuttonFunctions.SB_NONE;          down = (int)SoftbuttonFunctions.SB_NONE; return; }
            if (text == tapFunctions[1])              { tapPress = (int)SoftbuttonFunctions.SB_HOOK_SWITCH;   down = (int)SoftbuttonFunctions.SB_NONE; return; }
            if (text == tapFunctions[2])              { tapPress = (int)SoftbuttonFunctions.SB_PHONE_MUTE;    down = (int)SoftbuttonFunctions.SB_NONE; return; }
            if (text == tapFunctions[3])              { tapPress = (int)SoftbuttonFunctions.SB_ALL_MUTE;      down = (int)SoftbuttonFunctions.SB_NONE; return; }
            if (text == tapFunctions[4])              { tapPress = (int)SoftbuttonFunctions.SB_FLASH;         down = (int)SoftbuttonFunctions.SB_NONE; return; }
            if (text == tapFunctions[5])              { tapPress = (int)SoftbuttonFunctions.SB_REJECT;        down = (int)SoftbuttonFunctions.SB_NONE; return; }
            if (text == tapFunctions[6])              { tapPress = (int)SoftbuttonFunctions.SB_REDIAL;        down = (int)SoftbuttonFunctions.SB_NONE; return; }
            if (text == tapFunctions[7])              { tapPress = (int)SoftbuttonFunctions.SB_VOICE_MAIL;    down = (int)SoftbuttonFunctions.SB_NONE; return; }
            if (text == tapFunctions[8])              { tapPress = (int)SoftbuttonFunctions.SB_SPEED_DIAL;    down = (int)SoftbuttonFunctions.SB_NONE; return; }
            // Example: "Custom button 2" gives tapPress 0 and down 14.
            if (text == tapFunctions[9])              { tapPress = (int)SoftbuttonFunctions.SB_NONE;          down = (int)SoftbuttonFunctions.SB_BUTTON_1; return; }
            if (text == tapFunctions[10])             { tapPress = (int)SoftbuttonFunctions.SB_NONE;          down = (int)SoftbuttonFunctions.SB_BUTTON_2; return; }
            if (text == tapFunctions[11])             { tapPress = (int)SoftbuttonFunctions.SB_NONE;          down = (int)SoftbuttonFunctions.SB_BUTTON_3; return; }

            // Text matching no label yields 0 for both, the same codes as "No function".
            tapPress = down = 0;
        }

        /// <summary>
        /// Recomputes isPasswordProtected from the PASSWORD bytes; on a read failure it stays
        /// false, leaving settings editable.
        /// </summary>
        private void CheckForPassword()
        {
            // The device is password protected if any of the bytes are non zero
            isPasswordProtected = false;
            try
            {
                var password = device.GetByteArrayParameter((int)ParameterId.PASSWORD);
                // An empty array counts as no password; a null result throws inside foreach and is
                // caught, also giving false.
                foreach (var passwordByte in password)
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
        /// A parameter counts as protected when the device has a password or its id is in
        /// ProtectedParameterIds; callers use the result both for a Setting's isProtected flag and
        /// to disable it.
        /// </summary>
        private bool IsParameterProtected(int parameterId)
        {
            return isPasswordProtected || ProtectedParameterIds.Contains(parameterId);
        }

        #endregion
    }
}
