/*
 * Lets a composition host discover this part, decide whether a device identifier belongs to this
 * device family, and build a PluginDevice for it. CreateInstance repeats the CanCreateInstance
 * check itself, then sends live USB HID identifiers and stored offline identifiers to their own
 * PluginDevice constructors.
 */
using System;
using System.Reflection;
using System.ComponentModel.Composition;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;

namespace LINK230_260
{
    /// <summary>
    /// MEF exports this class under the IDeviceFamilyFactoryPart contract, so a composition
    /// container can find it without a direct reference.
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin devicePlugin = null;
            // The check runs again here, so an unsupported identifier yields null instead of
            // reaching a constructor; identifier types other than the two below also leave the
            // result null.
            if (CanCreateInstance(deviceId))
            {
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    var deviceIdentifier = deviceId as UsbHidDeviceIdentifier;
                    devicePlugin = new PluginDevice(deviceIdentifier);
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    var offlineDeviceIdentifier = deviceId as OfflineDeviceIdentifier;
                    devicePlugin = new PluginDevice(offlineDeviceIdentifier);
                }
            }
            return devicePlugin;
        }

        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            var usbDeviceIdentifier = deviceId as UsbDeviceIdentifier;
            // USB identifiers match on vendor 0xB0E plus any of six product IDs; any other product
            // ID breaks out of the switch and falls through to the offline test below.
            if (usbDeviceIdentifier != null && usbDeviceIdentifier.VendorId == 0xB0E)
            {
                switch (usbDeviceIdentifier.ProductId)
                {
                    case 0x02FA:
                    case 0x02FB:
                    case 0x2314:
                    case 0x2315:
                    case 0x2318:
                    case 0x2319:
                        return true;
                    default:
                        break;
                }
            }

            var offlineDeviceIdentifier = deviceId as OfflineDeviceIdentifier;
            // Offline identifiers carry nullable IDs, so both are checked for null first; only
            // product IDs 0x2315 and 0x2319 are accepted, a narrower set than for USB.
            if ((offlineDeviceIdentifier != null) &&
                (offlineDeviceIdentifier.VendorId != null) && (offlineDeviceIdentifier.ProductId != null) &&
                (offlineDeviceIdentifier.VendorId == 0xB0E) && ((offlineDeviceIdentifier.ProductId == 0x2315) || (offlineDeviceIdentifier.ProductId == 0x2319)))
            {
                return true;
            }

            return false;
        }

        public Version Version
        {
            // Reports the version of this assembly, not of any device.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public Guid Id
        {
            // Fixed GUID that identifies this factory part; a new Guid is parsed on each read, but
            // the value never changes.
            get { return new Guid("{280C59B9-CCCC-4BBC-91C6-DDBB8CF1EFC3}"); }
        }
    }
}
