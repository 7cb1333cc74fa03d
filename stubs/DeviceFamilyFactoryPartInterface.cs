// Stand-in for the host application's factory part contract, which can't be had: only the
// members that FamilyFactory implements.
using System;
using DevicePluginInterface;

namespace DeviceFamilyFactoryPartInterface
{
    /// <summary>
    /// The part that the host discovers through MEF and asks for a plug-in per device.
    /// </summary>
    public interface IDeviceFamilyFactoryPart
    {
        IDevicePlugin CreateInstance(DeviceIdentifier deviceId);

        bool CanCreateInstance(DeviceIdentifier deviceId);

        Version Version { get; }

        Guid Id { get; }
    }
}
