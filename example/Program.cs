// Example host: plays the part of the host desktop application, which is not here. It finds the
// plug-in through MEF, hands it a device identifier and the detected softphones, prints what the
// plug-in reports and applies the changes given on the command line (see the README).
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DiagnosticsDataFeatureInterface;
using FirmwareUpdateFeatureInterface;

namespace Example
{
    /// <summary>
    /// Runs one pass against a single device. args[0] is the product id in hex. args[1] is either
    /// the device path or --offline, and with --offline args[2] holds a firmware version. The
    /// arguments after that are --serial, --softphone, --reset, --reset-password or Name=value
    /// changes.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Returns 0 when every step succeeds and 2 when the factory, a setting or the reset is
        /// refused. It returns 1 when anything inside the try throws, such as a bad hex id, a
        /// missing option argument or an unknown setting name, and then only the message is
        /// printed.
        /// </summary>
        static int Main(string[] args)
        {
            // The host's WPF runtime registers the pack: URI scheme; touching PackUriHelper does
            // the same here.
            GC.KeepAlive(PackUriHelper.UriSchemePack);

            // The catalog holds just this one assembly from the executable's folder, so the
            // factory export can only come from that part.
            var catalog = new AssemblyCatalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LINK230_260_Part.dll"));
            using (var container = new CompositionContainer(catalog))
            {
                try
                {
                    // GetExportedValue throws unless exactly one export of the contract exists,
                    // and the catch below turns that into exit code 1.
                    var factory = container.GetExportedValue<IDeviceFamilyFactoryPart>();
                    // Parsed in base 16, so 2319 gives 0x2319, which is 8985.
                    var productId = Convert.ToInt32(args[0], 16);
                    // In offline mode args[2] holds the firmware version, so the options start one
                    // place later.
                    var first = args[1] == "--offline" ? 3 : 2;
                    string serialNumber = null;
                    var softphones = new List<SoftphoneInfo>();
                    var changes = new List<string>();
                    bool reset = false, resetPassword = false;
                    // Options that take a value consume the next argument through ++i, so a
                    // trailing --serial or --softphone with nothing after it throws and ends with
                    // exit code 1. Every argument not recognised is kept as a change to apply
                    // later.
                    for (int i = first; i < args.Length; i++)
                    {
                        switch (args[i])
                        {
                            case "--serial": serialNumber = args[++i]; break;
                            case "--softphone": softphones.Add(Softphone(args[++i])); break;
                            case "--reset": reset = true; break;
                            case "--reset-password": resetPassword = true; break;
                            default: changes.Add(args[i]); break;
                        }
                    }

                    DeviceIdentifier id;
                    if (first == 3)
                    {
                        // The offline identifier carries only stored facts and no device path; its
                        // serial stays null when --serial is absent.
                        id = new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = productId, SerialNumber = serialNumber, FirmwareVersion = new Version(args[2]) };
                    }
                    else
                    {
                        id = new UsbHidDeviceIdentifier { VendorId = 0xB0E, ProductId = productId, DevicePath = args[1], SerialNumber = serialNumber };
                    }
                    // Asking first lets a refused product id end with exit code 2 instead of going
                    // down the exception path.
                    if (!factory.CanCreateInstance(id))
                    {
                        Console.Error.WriteLine("The plug-in refuses product id 0x{0:X4}", productId);
                        return 2;
                    }

                    var plugin = factory.CreateInstance(id);
                    // From here on, the finally disposes the plug-in on every exit, including the
                    // early returns with code 2.
                    try
                    {
                        // The softphones are handed over before the first read, so the settings
                        // read below already reflect the softphone the plug-in picks from this
                        // list.
                        plugin.AvailableSoftphones = softphones;
                        PrintFacts(plugin);
                        // Reads the device's values into the plug-in's settings page. Both
                        // PrintSettings and the name lookup for changes use that page.
                        plugin.UpdateSettingsFromDevice();
                        PrintSettings(plugin);
                        Console.WriteLine("Diagnostics:");
                        // The cast throws when the plug-in lacks the diagnostics feature, which
                        // ends the run with exit code 1.
                        foreach (var line in ((IDiagnosticsDataFeature)plugin).DiagnosticsData)
                        {
                            Console.WriteLine("  " + line);
                        }

                        foreach (var change in changes)
                        {
                            // Splits into at most two parts, so a value may itself contain '=':
                            // Name tag=a=b gives the name Name tag and the value a=b. A change
                            // with no '=' has no second part, and reading it throws.
                            var nameAndValue = change.Split(new[] { '=' }, 2);
                            // Matches on the display name across all groups and takes the first
                            // hit; a name that no setting has throws, giving exit code 1.
                            var setting = plugin.Settings.SettingsGroups.SelectMany(group => group.Settings).First(s => s.Name == nameAndValue[0]);
                            // Returning here leaves the changes staged so far unapplied, since
                            // ApplySettings is only reached after the loop.
                            if (!setting.Enabled)
                            {
                                Console.Error.WriteLine("The setting '{0}' can't be changed", setting.Name);
                                return 2;
                            }
                            // SetSetting only stages the value. NewValue throws for text that the
                            // setting's kind can't take.
                            plugin.SetSetting(setting.Id, NewValue(setting.Value, nameAndValue[1]));
                        }
                        if (changes.Count > 0)
                        {
                            // One apply writes all staged changes together, and it runs before the
                            // reset, so a reset overrides them.
                            plugin.ApplySettings();
                        }
                        if (reset)
                        {
                            if (!plugin.SupportsResetSettingsToDefaultValues)
                            {
                                Console.Error.WriteLine("The plug-in can't reset this device's settings");
                                return 2;
                            }
                            plugin.ResetSettingsToDefaultValues();
                        }
                        if (resetPassword)
                        {
                            plugin.ResetDevicePassword();
                        }
                        // Every kind of write is followed by a fresh read, so the second printout
                        // shows what the device now holds rather than the staged values.
                        if (changes.Count > 0 || reset || resetPassword)
                        {
                            plugin.UpdateSettingsFromDevice();
                            PrintSettings(plugin);
                        }
                    }
                    finally
                    {
                        ((IDisposable)plugin).Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Failures from the plug-in and from argument parsing alike land here.
                    Console.Error.WriteLine("The plug-in failed: {0}", ex.Message);
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Name=GUID, with :lync or :sdk after the GUID to mark the kind.
        /// </summary>
        static SoftphoneInfo Softphone(string text)
        {
            // Splits at the first '=' only, then at ':' in the rest. With Desk=<guid>:lync,
            // IsLyncSoftphone is set; a bare GUID or any other kind sets neither flag. A missing
            // '=' or an unreadable GUID throws inside Main's try.
            var nameAndId = text.Split(new[] { '=' }, 2);
            var idAndKind = nameAndId[1].Split(':');
            var kind = idAndKind.Length > 1 ? idAndKind[1] : "";
            return new SoftphoneInfo { Name = nameAndId[0], Id = new Guid(idAndKind[0]), IsLyncSoftphone = kind == "lync", IsSdkSoftphone = kind == "sdk" };
        }

        static void PrintFacts(IDevicePlugin plugin)
        {
            // The cast throws when the plug-in lacks the firmware update feature. These facts are
            // printed before UpdateSettingsFromDevice runs, so they reflect what the plug-in holds
            // right after creation.
            var firmwareUpdate = (IFirmwareUpdateFeature)plugin;
            Console.WriteLine("Product name: {0}", plugin.ProductName);
            // The serial number is only read when the plug-in says it supports one.
            Console.WriteLine("Serial number: {0}", plugin.SupportsSerialNumber ? plugin.SerialNumber : "(not reported)");
            Console.WriteLine("Firmware version: {0}", plugin.FirmwareVersion);
            Console.WriteLine("Audio name: {0}", plugin.HasAudioName ? plugin.AudioName : "(none)");
            Console.WriteLine("Thumbnail image: {0}", plugin.ThumbnailImageUri);
            Console.WriteLine("Full size image: {0}", plugin.FullSizeImageUri);
            // The URL is only touched when it is supported, so ToString is never called on a
            // missing URL.
            Console.WriteLine("Firmware update URL: {0}", firmwareUpdate.SupportsFirmwareUpdateCheckUrl ? firmwareUpdate.FirmwareUpdateCheckUrl.ToString() : "(none)");
            Console.WriteLine("In firmware update mode: {0}", firmwareUpdate.IsInFirmwareUpdateMode);
            Console.WriteLine("Can start firmware update: {0}", firmwareUpdate.CanStartFirmwareUpdate);
        }

        static void PrintSettings(IDevicePlugin plugin)
        {
            foreach (var group in plugin.Settings.SettingsGroups)
            {
                Console.WriteLine("[{0}]", group.Name);
                foreach (var setting in group.Settings)
                {
                    // A disabled setting is refused by Main when a change names it. Protected is
                    // printed as its own marker.
                    Console.WriteLine("  {0}: {1}{2}{3}", setting.Name, Text(setting.Value), setting.Enabled ? "" : " [disabled]", setting.IsProtected ? " [protected]" : "");
                }
            }
            Console.WriteLine("Softphone in focus: {0}", plugin.SoftphoneInFocus);
        }

        /// <summary>
        /// Any value kind not listed, null included, prints as an empty string, because type
        /// patterns never match null.
        /// </summary>
        static string Text(IBaseSettingValue value)
        {
            switch (value)
            {
                case ListSettingValue list: return list.Value;
                case BoolSettingValue flag: return flag.Value.ToString();
                case TextSettingValue text: return text.Value;
                case StaticTextSettingValue staticText: return staticText.Value;
                default: return "";
            }
        }

        /// <summary>
        /// A value of the setting's own kind; as in the host's page, a list takes only one of its
        /// values and a static text can't be changed.
        /// </summary>
        static IBaseSettingValue NewValue(IBaseSettingValue old, string text)
        {
            // A list accepts only text found in its Values, compared case-sensitively. A bool
            // takes what bool.Parse takes, such as True or false, and throws on anything else. A
            // text keeps its length and regex limits, which are not checked here. A static text,
            // or a list value not in the list, falls to the default case and throws.
            switch (old)
            {
                case ListSettingValue list when list.Values.Contains(text): return new ListSettingValue(list.Values, text);
                case BoolSettingValue flag: return new BoolSettingValue(bool.Parse(text));
                case TextSettingValue textValue: return new TextSettingValue(text, textValue.MinLength, textValue.MaxLength, textValue.Regex, textValue.RegexErrorMessage);
                default: throw new ArgumentException(string.Format("'{0}' is not a value this setting can take", text));
            }
        }
    }
}
