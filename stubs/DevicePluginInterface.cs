// Stand-in for the host application's plug-in contract, which can't be had: the device
// identifiers the host hands in, and the members of IDevicePlugin and IDevicePluginSettings that
// PluginDevice and SettingsBase implement.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace DevicePluginInterface
{
    public delegate void ChangedHandler<T1, T2>(object sender, T1 arg1, T2 arg2);

    public abstract class DeviceIdentifier
    {
    }

    public class UsbDeviceIdentifier : DeviceIdentifier
    {
        public int VendorId { get; set; }
        public int ProductId { get; set; }
    }

    public class UsbHidDeviceIdentifier : UsbDeviceIdentifier
    {
        public string DevicePath { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// Stored data of a device that is not connected.
    /// </summary>
    public class OfflineDeviceIdentifier : DeviceIdentifier
    {
        public int? VendorId { get; set; }
        public int? ProductId { get; set; }
        public string SerialNumber { get; set; }
        public Version FirmwareVersion { get; set; }
    }

    public class SoftphoneInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsLyncSoftphone { get; set; }
        public bool IsSdkSoftphone { get; set; }
    }

    public interface IDevicePluginSettings
    {
        void UpdateSettingsFromDevice();
        void SetSetting(Guid id, IBaseSettingValue newValue);
        void ApplySettings();
        bool HasUnsavedChanges();
        void Invoke(Guid id);
        bool SupportsResetSettingsToDefaultValues { get; }
        void ResetSettingsToDefaultValues();
        List<int> ProtectedParameterIds { get; set; }
        bool SupportsSettingsForCurrentFirmwareVersion { get; }
        bool HasSettings { get; }
        ReadOnlyCollection<SettingsGroup> SettingsGroups { get; }
        List<SoftphoneInfo> AvailableSoftphones { set; }
    }

    public interface IDevicePlugin
    {
        IDevicePluginSettings Settings { get; }
        event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;
        DeviceIdentifier Id { get; }
        string ProductName { get; }
        bool HasAudioName { get; }
        string AudioName { get; }
        Uri ThumbnailImageUri { get; }
        Uri FullSizeImageUri { get; }
        bool SupportsFirmwareVersion { get; }
        Version FirmwareVersion { get; }
        bool SupportsSerialNumber { get; }
        string SerialNumber { get; }
        bool SupportsSoftphoneIntegration { get; }
        bool SupportsUsbConnection { get; }
        bool IsUsbConnected { get; }
        bool SupportsBluetoothConnection { get; }
        bool IsBluetoothConnected { get; }
        void UpdateSettingsFromDevice();
        void SetSetting(Guid id, IBaseSettingValue newValue);
        void ApplySettings();
        bool HasUnsavedChanges();
        bool IsBusy { get; }
        void Invoke(Guid id);
        List<int> ProtectedParameterIds { set; }
        bool SupportsResetSettingsToDefaultValues { get; }
        void ResetSettingsToDefaultValues();
        List<SoftphoneInfo> AvailableSoftphones { set; }
        Guid SoftphoneInFocus { get; }
        void ResetDevicePassword();
    }
}
