// Stand-in for the HID device library's device API, which can't be had: the device interface
// and the parameter and command ids that the plug-in uses. The parameter ids below 5100 and the
// SafeTone codes are the device's own numbers; the other ids are chosen here.
using System;

namespace DeviceApi
{
    /// <summary>
    /// A connected device. The optional index is passed as -1 by the plug-in and is not used by
    /// the stand-in.
    /// </summary>
    public interface IDevice : IDisposable
    {
        Version FirmwareVersion { get; }
        string SerialNumber { get; }
        bool IsLyncCompliant { get; }

        string GetStringParameter(int id, int index = -1);
        int GetIntegerParameter(int id, int index = -1);
        bool GetBooleanParameter(int id, int index = -1);
        byte[] GetByteArrayParameter(int id, int index = -1);

        void SetParameter(int id, int value, int index = -1);
        void SetParameter(int id, bool value, int index = -1);
        void SetParameter(int id, string value, int index = -1);
        void SetParameter(int id, byte[] value, int index = -1);

        void SendCommand(int id);
    }

    public enum ParameterId
    {
        AUDIO_NAME = 4,
        GREEN_ZONE_LIMIT = 4016,
        ASSET_TAG = 4021,
        SPEAKER_LEVEL_CONTROL = 5004,
        TONE = 5009,
        PASSWORD = 5016,
        SETTINGS_DEFAULTS = 5048,
        MFG_STD_ARTICLE_NR = 5050,
        YELLOW_ZONE_LIMIT = 5080,
        LOCAL_RINGTONE = 5101,
        REMINDER_TONE_VOLUME = 5102,
        BUTTON_SOUNDS_VOLUME = 5103,
        PREFERRED_SOFTPHONE = 5104,
        TARGET_SOFTPHONE_GUID = 5105,
        CFU_MODE_PERMISSION = 5106,
        SB_TAP_PRESS = 5111,
        SB_DOWN = 5112,
        SB_DOWN_CONFIRM = 5113,
        SB_TAP_PRESS_2 = 5114,
        SB_DOWN_2 = 5115,
        SB_DOWN_2_CONFIRM = 5116,
        SB_TAP_PRESS_3 = 5117,
        SB_DOWN_3 = 5118,
        SB_DOWN_3_CONFIRM = 5119,
        VOICE_NUMBER = 5121,
        SPEED_NUMBER = 5122,
        EMERGENCY_NUMBER = 5123
    }

    public enum CommandId
    {
        CFU_END = 1
    }

    public enum SpeakerLevelControlParameterValue
    {
        RED_ZONE_BASIC = 0,
        YELLOW_ZONE_VOLUME = 3,
        GREEN_ZONE_VOLUME = 5
    }

    public enum SoftphoneIdParameterValue
    {
        STANDARD = 0,
        LYNC = 1,
        SDK = 2,
        AUDIO_ONLY = 3
    }
}
