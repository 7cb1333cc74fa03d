/*
 * Drives the plug-in end to end on device files. Each test writes an XML device file into its own
 * temporary folder, creates a plug-in through FamilyFactory, or once through MEF, and checks the
 * facts, settings and stored parameters it reports. Helpers build device files from id and value
 * pairs, read single parameters back from disk, and find, read and set settings by display name.
 * Read calls UpdateSettingsFromDevice right after creation, while Live leaves that to the test, so
 * a test can set ProtectedParameterIds or softphones first. Checks against the file on disk show
 * what the plug-in's writes really stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Resources;
using System.Text;
using System.Xml.Linq;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DiagnosticsDataFeatureInterface;
using FirmwareUpdateFeatureInterface;
using Xunit;

namespace LINK230_260.Tests
{
    /// <summary>
    /// Each test drives the plug-in as the host does, through FamilyFactory and the IDevicePlugin
    /// it returns, on a device file written to a temporary folder.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Product ids in normal mode. The theory on CanCreateInstance shows four more ids the
        /// factory takes, and the firmware update mode test uses 0x2314.
        /// </summary>
        const int Link230 = 0x2315;
        const int Link260 = 0x2319;
        /// <summary>
        /// Display names that Find matches exactly. If the plug-in renames a setting, every test
        /// that looks it up throws inside Single.
        /// </summary>
        const string Tone = "Tone setting";
        const string SafeTone = "Audio protection (SafeTone)";
        const string Level3 = "IntelliTone average daily audio exposure limit";
        const string Level5 = "Australian acoustic safety guideline (G.616) limit";
        const string NameTag = "Name tag";
        const string Preferred = "Preferred softphone";
        /// <summary>
        /// The GUID the plug-in stores in parameter 5105 when it settles on the standard softphone,
        /// as the fallback theory checks.
        /// </summary>
        const string StandardSoftphone = "2496c9c6-e2dc-4585-9916-b30c9ac9505a";

        /// <summary>
        /// A fresh GUID per instance. xUnit builds a new instance for each test, so no two tests
        /// share a folder, and Dispose removes the folder with everything in it.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Created directly, without a composition container; only HostFindsFactoryThroughMefExport
        /// goes through MEF.
        /// </summary>
        readonly FamilyFactory factory = new FamilyFactory();

        static PluginTests()
        {
            // The host's WPF runtime registers the pack: scheme that the image URIs use.
            GC.KeepAlive(PackUriHelper.UriSchemePack);
        }

        public PluginTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Firmware 1.5.0 is the lowest version that shows the name tag. The serial has 14
        /// characters, of which the plug-in reports the first twelve.
        /// </summary>
        string Device(params object[] idsAndValues)
        {
            return Device("1.5.0", false, "3C5A7B9D1E2F40", idsAndValues);
        }

        /// <summary>
        /// Every file stores parameter 4, which the plug-in reports as the audio name. The
        /// remaining arguments are id and value pairs, each written as element text, so 5009, 2
        /// stores the value 2 for parameter 5009. An odd count reads past the array and throws.
        /// </summary>
        string Device(string firmware, bool lyncCompliant, string serialNumber, params object[] idsAndValues)
        {
            var path = Path.Combine(folder, Guid.NewGuid() + ".xml");
            var device = new XElement("Device", new XAttribute("FirmwareVersion", firmware), new XAttribute("SerialNumber", serialNumber), new XAttribute("IsLyncCompliant", lyncCompliant),
                new XElement("Parameter", new XAttribute("Id", 4), "Contoso LINK"));
            for (int i = 0; i < idsAndValues.Length; i += 2)
            {
                device.Add(new XElement("Parameter", new XAttribute("Id", idsAndValues[i]), idsAndValues[i + 1]));
            }
            device.Save(path);
            return path;
        }

        /// <summary>
        /// Reads the file anew from disk, so it shows only what has been written through the
        /// device. Null means the parameter was never stored; the stub keeps at most one element
        /// per id, which SingleOrDefault relies on.
        /// </summary>
        static string Stored(string path, int id)
        {
            return XDocument.Load(path).Root.Elements("Parameter").Where(p => (int)p.Attribute("Id") == id).Select(p => p.Value).SingleOrDefault();
        }

        /// <summary>
        /// Opens the device the way the host opens a USB HID device. Only the firmware update mode
        /// test passes a serial.
        /// </summary>
        IDevicePlugin Live(int productId, string path, string serialNumber = null)
        {
            return factory.CreateInstance(new UsbHidDeviceIdentifier { VendorId = 0xB0E, ProductId = productId, DevicePath = path, SerialNumber = serialNumber });
        }

        /// <summary>
        /// Creates the plug-in and reads the device into its settings page straight away.
        /// </summary>
        IDevicePlugin Read(int productId, string path)
        {
            var plugin = Live(productId, path);
            plugin.UpdateSettingsFromDevice();
            return plugin;
        }

        /// <summary>
        /// Single throws when no setting, or more than one, has the name, so each lookup also
        /// checks that the name is unique across groups.
        /// </summary>
        static Setting Find(IDevicePlugin plugin, string name)
        {
            return plugin.Settings.SettingsGroups.SelectMany(group => group.Settings).Single(setting => setting.Name == name);
        }

        /// <summary>
        /// Gives the text a host shows. A bool comes back as True or False from bool.ToString, and
        /// any kind other than list, text or bool is cast to static text.
        /// </summary>
        static string Value(IDevicePlugin plugin, string name)
        {
            var value = Find(plugin, name).Value;
            var list = value as ListSettingValue;
            var text = value as TextSettingValue;
            var flag = value as BoolSettingValue;
            return list != null ? list.Value : text != null ? text.Value : flag != null ? flag.Value.ToString() : ((StaticTextSettingValue)value).Value;
        }

        /// <summary>
        /// Builds a new value of the setting's own kind: a list reuses its Values with the new
        /// choice, a text keeps its limits, and anything else is parsed as a bool. SetSetting only
        /// stages it, as HasUnsavedChanges then shows.
        /// </summary>
        static void Set(IDevicePlugin plugin, string name, string text)
        {
            var setting = Find(plugin, name);
            var list = setting.Value as ListSettingValue;
            var old = setting.Value as TextSettingValue;
            IBaseSettingValue value = list != null ? new ListSettingValue(list.Values, text)
                : old != null ? new TextSettingValue(text, old.MinLength, old.MaxLength, old.Regex, old.RegexErrorMessage)
                : (IBaseSettingValue)new BoolSettingValue(bool.Parse(text));
            plugin.SetSetting(setting.Id, value);
        }

        /// <summary>
        /// Turns a name into a repeatable GUID from its ASCII bytes padded with spaces to 16, so
        /// Sdk becomes S, d, k and 13 spaces. The GUID constructor needs exactly 16 bytes, so a
        /// name longer than 16 characters throws.
        /// </summary>
        static Guid SoftphoneId(string name)
        {
            return new Guid(Encoding.ASCII.GetBytes(name.PadRight(16)));
        }

        // Job 1
        [Fact]
        public void HostFindsFactoryThroughMefExport()
        {
            var catalog = new AssemblyCatalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LINK230_260_Part.dll"));
            using (var container = new CompositionContainer(catalog))
            {
                var part = container.GetExportedValue<IDeviceFamilyFactoryPart>();
                // The part from MEF must also build a working plug-in, so it is given a real
                // device file.
                var plugin = part.CreateInstance(new UsbHidDeviceIdentifier { VendorId = 0xB0E, ProductId = Link260, DevicePath = Device() });
                Assert.Equal("Contoso LINK 260", plugin.ProductName);
            }
        }

        /// <summary>
        /// For live identifiers under vendor 0xB0E, the accepted ids are 0x02FA, 0x02FB, 0x2314,
        /// 0x2315, 0x2318 and 0x2319. For offline identifiers only 0x2315 and 0x2319 are accepted.
        /// Vendor 0xB0F is refused in every row.
        /// </summary>
        [Theory]
        [InlineData(0xB0E, 0x02FA, false, true)]
        [InlineData(0xB0E, 0x02FB, false, true)]
        [InlineData(0xB0E, 0x2314, false, true)]
        [InlineData(0xB0E, 0x2315, false, true)]
        [InlineData(0xB0E, 0x2318, false, true)]
        [InlineData(0xB0E, 0x2319, false, true)]
        [InlineData(0xB0E, 0x2316, false, false)]
        [InlineData(0xB0F, 0x2315, false, false)]
        [InlineData(0xB0E, 0x2315, true, true)]
        [InlineData(0xB0E, 0x2319, true, true)]
        [InlineData(0xB0E, 0x2314, true, false)]
        [InlineData(0xB0F, 0x2319, true, false)]
        public void CanCreateInstance_AcceptsOnlyItsProducts(int vendorId, int productId, bool offline, bool accepted)
        {
            // The live path points at no file, so acceptance depends on the ids alone. A refused
            // id gets null from CreateInstance rather than an exception.
            DeviceIdentifier id = offline
                ? (DeviceIdentifier)new OfflineDeviceIdentifier { VendorId = vendorId, ProductId = productId, FirmwareVersion = new Version(1, 5, 0) }
                : new UsbHidDeviceIdentifier { VendorId = vendorId, ProductId = productId, DevicePath = Path.Combine(folder, "none") };
            Assert.Equal(accepted, factory.CanCreateInstance(id));
            if (!accepted)
            {
                Assert.Null(factory.CreateInstance(id));
            }
        }

        // Job 2
        [Theory]
        [InlineData(Link230, "Contoso LINK 230", "LINK230", "https://www.contoso.example/firmwareinfo_LINK230.xml")]
        [InlineData(Link260, "Contoso LINK 260", "LINK260", "https://www.contoso.example/firmwareinfo_LINK260.xml")]
        public void LiveDevice_ReportsItsFacts(int productId, string name, string image, string updateUrl)
        {
            // The 14-character serial ABC123456789XY shows the cut to twelve characters.
            var plugin = Live(productId, Device("1.6.2", false, "ABC123456789XY"));
            Assert.Equal(name, plugin.ProductName);
            Assert.Equal("pack://application:,,,/LINK230_260_Part;component/Resources/" + image + "_80x80.png", plugin.ThumbnailImageUri.OriginalString);
            Assert.Equal("pack://application:,,,/LINK230_260_Part;component/Resources/" + image + "_380x380.png", plugin.FullSizeImageUri.OriginalString);
            Assert.Equal(new Version(1, 6, 2), plugin.FirmwareVersion);
            Assert.Equal("ABC123456789", plugin.SerialNumber);
            Assert.Equal("Contoso LINK", plugin.AudioName);
            Assert.Equal(new Uri(updateUrl), ((IFirmwareUpdateFeature)plugin).FirmwareUpdateCheckUrl);
            Assert.False(((IFirmwareUpdateFeature)plugin).IsInFirmwareUpdateMode);
            // WPF stores compiled resources in the assembly's .g resource set under lowercased
            // paths. So the key is the part after ;component/ in lower case, such as
            // resources/link260_80x80.png.
            var images = new ResourceManager("LINK230_260_Part.g", typeof(FamilyFactory).Assembly);
            foreach (var uri in new[] { plugin.ThumbnailImageUri, plugin.FullSizeImageUri })
            {
                var path = uri.OriginalString.Substring(uri.OriginalString.IndexOf(";component/") + ";component/".Length).ToLowerInvariant();
                using (var stream = images.GetStream(path))
                {
                    var signature = new byte[8];
                    stream.Read(signature, 0, 8);
                    // These are the eight bytes of the PNG file signature, so each URI must point
                    // at a real PNG image inside the assembly.
                    Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, signature);
                }
            }
        }

        /// <summary>
        /// ABC123456789XY is cut to ABC123456789. Twelve A's in a row count as no serial even when
        /// other characters follow, and eleven characters are too short. In both refused cases
        /// SupportsSerialNumber is false and SerialNumber is null.
        /// </summary>
        [Theory]
        [InlineData("ABC123456789XY", "ABC123456789")]
        [InlineData("AAAAAAAAAAAAXY", null)]
        [InlineData("ABC12345678", null)]
        public void SerialNumber_IsFirstTwelveCharactersUnlessAllOneCharacter(string deviceSerial, string reported)
        {
            var plugin = Live(Link260, Device("1.5.0", false, deviceSerial));
            Assert.Equal(reported != null, plugin.SupportsSerialNumber);
            Assert.Equal(reported, plugin.SerialNumber);
        }

        [Fact]
        public void DevicePathWithNoDevice_MakesCreationThrow()
        {
            // xUnit's Assert.Throws wants the exact type, so the plug-in must throw a plain
            // Exception, not a subclass, when the device file is missing.
            var error = Assert.Throws<Exception>(() => Live(Link260, Path.Combine(folder, "unplugged.xml")));
            Assert.Equal("CreateInstance could not create an instance", error.Message);
        }

        // Job 3
        [Fact]
        public void FirmwareUpdateMode_OpensNoDeviceAndGivesOfflineSettings()
        {
            // Product id 0x2314 yields a plug-in even with no device file behind it. Its serial
            // comes from the identifier and is still cut to twelve characters.
            var plugin = Live(0x2314, Path.Combine(folder, "no device file"), "7A21C4E9B05D33");
            var firmwareUpdate = (IFirmwareUpdateFeature)plugin;
            Assert.Equal("Contoso LINK 230", plugin.ProductName);
            Assert.True(firmwareUpdate.IsInFirmwareUpdateMode);
            Assert.True(firmwareUpdate.CanStartFirmwareUpdate);
            Assert.Equal("7A21C4E9B05D", plugin.SerialNumber);
            Assert.Null(plugin.FirmwareVersion);
            Assert.True(plugin.Settings.HasSettings);
            Assert.Empty(plugin.Settings.SettingsGroups);
        }

        // Job 4
        [Fact]
        public void OfflineDevice_ReportsStoredDataAndNoSettings()
        {
            // Unlike a live device, the offline device reports its serial whole, all 14
            // characters.
            var plugin = factory.CreateInstance(new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = Link260, SerialNumber = "3C5A7B9D1E2F40", FirmwareVersion = new Version(1, 4, 0) });
            Assert.Equal("Contoso LINK 260", plugin.ProductName);
            Assert.Equal("3C5A7B9D1E2F40", plugin.SerialNumber);
            Assert.Equal(new Version(1, 4, 0), plugin.FirmwareVersion);
            Assert.True(plugin.Settings.HasSettings);
            Assert.False(plugin.Settings.SupportsSettingsForCurrentFirmwareVersion);
            Assert.Empty(plugin.Settings.SettingsGroups);
            Assert.False(((IFirmwareUpdateFeature)plugin).CanStartFirmwareUpdate);
        }

        // Job 5
        [Fact]
        public void Link230SettingsPage_ReadsEditsAppliesAndResets()
        {
            // Stores Tone 2, yellow zone limit 88, name tag Desk 4 and part number 230-09. Tone 2
            // reads as Treble, and 88 reads as 88 dB.
            var path = Device(5009, 2, 5080, 88, 4021, "Desk 4", 5050, "230-09");
            var plugin = Read(Link230, path);
            Assert.Equal(new[] { "General", "Product Information" }, plugin.Settings.SettingsGroups.Select(group => group.Name));
            Assert.Equal("Treble", Value(plugin, Tone));
            Assert.Equal("88 dB", Value(plugin, Level3));
            Assert.Equal("Desk 4", Value(plugin, NameTag));
            Assert.Equal("230-09", Value(plugin, "Part number"));

            Set(plugin, Tone, "Bass");
            Set(plugin, NameTag, "Reception");
            Assert.True(plugin.HasUnsavedChanges());
            plugin.ApplySettings();
            Assert.False(plugin.HasUnsavedChanges());
            // Stored reads the file, so these checks show that ApplySettings wrote through to it;
            // Bass is stored as Tone 1.
            Assert.Equal("1", Stored(path, 5009));
            Assert.Equal("Reception", Stored(path, 4021));

            Assert.True(plugin.SupportsResetSettingsToDefaultValues);
            // No UpdateSettingsFromDevice follows, so the reset itself must bring the page back to
            // the defaults: Normal, 85 dB and an empty name tag.
            plugin.ResetSettingsToDefaultValues();
            Assert.Equal("Normal", Value(plugin, Tone));
            Assert.Equal("85 dB", Value(plugin, Level3));
            Assert.Equal("", Value(plugin, NameTag));
        }

        [Theory]
        [InlineData(Link230, "1.4.9", false)]
        [InlineData(Link230, "1.5.0", true)]
        [InlineData(Link260, "1.4.9", false)]
        [InlineData(Link260, "1.5.0", true)]
        public void NameTag_OnlyFromFirmware150(int productId, string firmware, bool present)
        {
            // Product Information must exist on both sides of 1.5.0, or Single throws; only the
            // name tag inside it depends on the firmware.
            var plugin = Read(productId, Device(firmware, false, "3C5A7B9D1E2F40", 4021, "Desk 4"));
            var names = plugin.Settings.SettingsGroups.Single(group => group.Name == "Product Information").Settings.Select(setting => setting.Name);
            Assert.Equal(present, names.Contains(NameTag));
        }

        [Theory]
        [InlineData(Link230, 0)]
        [InlineData(Link230, 1)]
        [InlineData(Link230, 2)]
        [InlineData(Link260, 0)]
        [InlineData(Link260, 1)]
        [InlineData(Link260, 2)]
        public void SafeTone_MapsModesAndLimitsAndEnablesOnlyTheModesLimit(int productId, int index)
        {
            // SafeTone codes by mode index: 0 for the first mode, 3 for the second and 5 for the
            // third. Parameter 5080 holds the limit that Level3 shows, and 4016 the one that
            // Level5 shows.
            var codes = new[] { "0", "3", "5" };
            var path = Device(5004, codes[index], 5080, 82, 4016, 79);
            var plugin = Read(productId, path);
            var modes = ((ListSettingValue)Find(plugin, SafeTone).Value).Values;
            Assert.Equal(modes[index], Value(plugin, SafeTone));
            Assert.Equal("82 dB", Value(plugin, Level3));
            Assert.Equal("79 dB", Value(plugin, Level5));
            Assert.Equal(index == 1, Find(plugin, Level3).Enabled);
            Assert.Equal(index == 2, Find(plugin, Level5).Enabled);

            // Cycles to the next mode, from the third back to the first. The checks show that the
            // enabled limits follow the new mode before anything is applied.
            var next = (index + 1) % 3;
            Set(plugin, SafeTone, modes[next]);
            Assert.Equal(next == 1, Find(plugin, Level3).Enabled);
            Assert.Equal(next == 2, Find(plugin, Level5).Enabled);
            // Both limits are set, even the disabled one, and both are written: 91 dB is stored as
            // 91 and 85 dB as 85, next to the new mode code.
            Set(plugin, Level3, "91 dB");
            Set(plugin, Level5, "85 dB");
            plugin.ApplySettings();
            Assert.Equal(codes[next], Stored(path, 5004));
            Assert.Equal("91", Stored(path, 5080));
            Assert.Equal("85", Stored(path, 4016));
        }

        [Theory]
        [InlineData(Link230, true)]
        [InlineData(Link230, false)]
        [InlineData(Link260, true)]
        [InlineData(Link260, false)]
        public void PasswordOrProtectedIds_MarkSettingsProtected(int productId, bool password)
        {
            // Sixteen password bytes that are not all zero protect both Tone and SafeTone and
            // block the reset. Without a password, only the ids in ProtectedParameterIds are
            // protected, here Tone's 5009. The list is set before the read so that the read
            // applies it.
            var plugin = Live(productId, password ? Device(5016, "00000000000000000000000000000001") : Device());
            if (!password)
            {
                plugin.ProtectedParameterIds = new List<int> { 5009 };
            }
            plugin.UpdateSettingsFromDevice();
            Assert.True(Find(plugin, Tone).IsProtected);
            Assert.False(Find(plugin, Tone).Enabled);
            Assert.Equal(password, Find(plugin, SafeTone).IsProtected);
            Assert.Equal(!password, plugin.SupportsResetSettingsToDefaultValues);
        }

        // Job 6
        [Fact]
        public void Link260SettingsPage_ReadsEditsAppliesAndResets()
        {
            // Stores ringtone true, reminder volume 0 and button sounds volume 0, which read as
            // False. It also stores a cross press of 6, which reads as Redial last number, and a
            // voice mail number.
            var path = Device(5101, "true", 5102, 0, 5103, 0, 5112, 6, 5121, "555");
            var plugin = Read(Link260, path);
            Assert.Equal(new[] { "General", "Softphone (PC)", "Button Configuration", "Product Information" }, plugin.Settings.SettingsGroups.Select(group => group.Name));
            Assert.Equal("True", Value(plugin, "Ringtone in headset"));
            Assert.Equal("False", Value(plugin, "Mute reminder tone"));
            Assert.Equal("False", Value(plugin, "Button sounds"));
            Assert.Equal("Answer/end call", Value(plugin, "Cross button tap action"));
            Assert.Equal("Redial last number", Value(plugin, "Cross button press action"));
            Assert.Equal("555", Value(plugin, "Voice mail number"));

            Set(plugin, "Ringtone in headset", "False");
            Set(plugin, "Mute reminder tone", "True");
            Set(plugin, "Button sounds", "True");
            Set(plugin, "Circle button tap action", "Hold/resume call");
            Set(plugin, "Speed dial number", "+4512");
            Set(plugin, "Emergency number", "112");
            Set(plugin, Preferred, "None (Audio only)");
            plugin.ApplySettings();
            Assert.False(plugin.HasUnsavedChanges());
            // Turning the sounds on writes 20 and 255, the circle tap Hold/resume call is stored
            // as 5, and None (Audio only) writes mode 3 to 5104 and a fixed GUID to 5105.
            Assert.Equal("false", Stored(path, 5101));
            Assert.Equal("20", Stored(path, 5102));
            Assert.Equal("255", Stored(path, 5103));
            Assert.Equal("5", Stored(path, 5117));
            Assert.Equal("+4512", Stored(path, 5122));
            Assert.Equal("112", Stored(path, 5123));
            Assert.Equal("3", Stored(path, 5104));
            Assert.Equal("511fbdb1-053b-4c54-8607-15791d090fd4", Stored(path, 5105));

            // This test reads the device again itself and then finds the defaults: an empty voice
            // mail number, no press function and Redial last number on the circle tap.
            plugin.ResetSettingsToDefaultValues();
            plugin.UpdateSettingsFromDevice();
            Assert.Equal("", Value(plugin, "Voice mail number"));
            Assert.Equal("No function", Value(plugin, "Cross button press action"));
            Assert.Equal("Redial last number", Value(plugin, "Circle button tap action"));
        }

        [Theory]
        [InlineData("Cross", 5111, 5112, 5113)]
        [InlineData("Triangle", 5114, 5115, 5116)]
        [InlineData("Circle", 5117, 5118, 5119)]
        public void CustomButtonOnTap_DisablesPressAndWritesTapAndConfirm(string button, int tap, int press, int confirm)
        {
            // The press starts at 6 so the test can see it forced to 0 once the tap turns custom.
            var path = Device(press, 6);
            var plugin = Read(Link260, path);
            Set(plugin, button + " button tap action", "Custom button 2");
            Assert.False(Find(plugin, button + " button press action").Enabled);
            Assert.Equal("No function", Value(plugin, button + " button press action"));
            plugin.ApplySettings();
            // Custom button 2 on tap is stored as tap 0 with confirm 14, and the press goes to 0.
            // After a fresh read the tap shows Custom button 2 again and the press stays disabled,
            // so that state is rebuilt from the stored values.
            Assert.Equal("0", Stored(path, tap));
            Assert.Equal("14", Stored(path, confirm));
            Assert.Equal("0", Stored(path, press));

            plugin.UpdateSettingsFromDevice();
            Assert.Equal("Custom button 2", Value(plugin, button + " button tap action"));
            Assert.False(Find(plugin, button + " button press action").Enabled);

            // A press action that the administrator protects stays locked when its tap changes.
            path = Device(press, 6);
            plugin = Live(Link260, path);
            // With the press id protected, switching the tap to custom leaves the stored press at
            // 6. Switching back to Answer/end call still leaves the press disabled.
            plugin.ProtectedParameterIds = new List<int> { press };
            plugin.UpdateSettingsFromDevice();
            Set(plugin, button + " button tap action", "Custom button 2");
            Assert.True(Find(plugin, button + " button press action").IsProtected);
            plugin.ApplySettings();
            Assert.Equal("6", Stored(path, press));
            Set(plugin, button + " button tap action", "Answer/end call");
            Assert.False(Find(plugin, button + " button press action").Enabled);
        }

        [Fact]
        public void Link260WithoutConfigurationPermission_KeepsSoftphonePendingAndRefusesReset()
        {
            // Setting 5106 to false withholds the permission, and ApplySettings throws a plain
            // Exception. Tone is nevertheless stored as 1, while the softphone GUID is not written
            // and stays staged, as HasUnsavedChanges shows. The reset then throws too and leaves
            // Tone at 1.
            var path = Device(5106, "false");
            var plugin = Read(Link260, path);
            Set(plugin, Tone, "Bass");
            Set(plugin, Preferred, "None (Audio only)");
            Assert.Throws<Exception>(() => plugin.ApplySettings());
            Assert.Equal("1", Stored(path, 5009));
            Assert.Null(Stored(path, 5105));
            Assert.True(plugin.HasUnsavedChanges());

            Assert.Throws<Exception>(() => plugin.ResetSettingsToDefaultValues());
            Assert.Equal("1", Stored(path, 5009));
        }

        // Job 7
        [Fact]
        public void DetectedSoftphones_PickThePreferredOneAndFocusFollowsTheDevice()
        {
            var path = Device();
            var plugin = Live(Link260, path);
            // Assigning the list alone, with no read or apply, already writes the SDK softphone's
            // id to 5105 and mode 2 to 5104. The read that follows shows it both as the softphone
            // in focus and as the preferred one.
            plugin.AvailableSoftphones = new List<SoftphoneInfo> { new SoftphoneInfo { Id = SoftphoneId("Sdk"), Name = "Sdk", IsSdkSoftphone = true } };
            Assert.Equal(SoftphoneId("Sdk").ToString(), Stored(path, 5105));
            Assert.Equal("2", Stored(path, 5104));
            plugin.UpdateSettingsFromDevice();
            Assert.Equal(SoftphoneId("Sdk"), plugin.SoftphoneInFocus);
            Assert.Equal("Sdk", Value(plugin, Preferred));
        }

        /// <summary>
        /// Row by row: a compliant device takes a detected Lync softphone, and otherwise the
        /// standard one even when another softphone is detected. On a non-compliant device an SDK
        /// softphone wins first, then a softphone of neither kind, then a Lync one, then the
        /// standard one. A stored choice that is detected again wins, and one that is gone is
        /// ignored.
        /// </summary>
        [Theory]
        [InlineData(true, "Other Lync", null, "Lync")]
        [InlineData(true, "Other", null, "Standard softphone")]
        [InlineData(false, "Lync Other Sdk", null, "Sdk")]
        [InlineData(false, "Lync", null, "Lync")]
        [InlineData(false, "Lync Other", null, "Other")]
        [InlineData(false, "", null, "Standard softphone")]
        [InlineData(false, "Lync Lync2", "Gone", "Lync")]
        [InlineData(false, "Lync Other", "Lync", "Lync")]
        public void PreferredSoftphone_FollowsFallbackOrder(bool lyncCompliant, string detected, string stored, string expected)
        {
            var path = stored == null ? Device("1.5.0", lyncCompliant, "3C5A7B9D1E2F40") : Device("1.5.0", lyncCompliant, "3C5A7B9D1E2F40", 5105, SoftphoneId(stored));
            var plugin = Read(Link260, path);
            // Names starting with Lync count as Lync softphones, so Lync2 is one too. The list is
            // set after the read, and the assertions show it takes effect at once, both in the
            // page and on disk.
            plugin.AvailableSoftphones = detected.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => new SoftphoneInfo { Id = SoftphoneId(name), Name = name, IsLyncSoftphone = name.StartsWith("Lync"), IsSdkSoftphone = name == "Sdk" }).ToList();
            Assert.True(Find(plugin, Preferred).Enabled);
            Assert.Equal(expected, Value(plugin, Preferred));
            // The standard softphone is stored under its own fixed GUID, not one made by
            // SoftphoneId.
            var expectedId = expected == "Standard softphone" ? StandardSoftphone : SoftphoneId(expected).ToString();
            Assert.Equal(expectedId, Stored(path, 5105));
        }

        // Job 8
        [Theory]
        [InlineData("02000000FF00000034120000000000000000000000000000", new[] { "", "Headset error codes:", "--------------------", "1: 0x000000FF", "2: 0x00001234", "3: 0x00000000", "4: 0x00000000", "5: 0x00000000", "Total headset error codes: 2", "" })]
        [InlineData("000000000000000000000000000000000000000000000000", new[] { "", "No headset error codes", "" })]
        public void DiagnosticsData_FormatsThePanicLog(string panicLog, string[] lines)
        {
            // Parameter 3711 holds the panic log. The expected lines show how its 24 bytes are
            // read: the first four, little-endian, give the count, so 02000000 prints a total of
            // 2. Five four-byte codes follow, and FF000000 prints as 0x000000FF. A count of zero
            // gives only the no-codes line between blanks.
            var plugin = Live(Link230, Device(3711, panicLog));
            Assert.Equal(lines, ((IDiagnosticsDataFeature)plugin).DiagnosticsData);
        }

        // Job 9
        [Fact]
        public void ResetDevicePassword_ClearsThePasswordOnTheDevice()
        {
            // A non-zero password blocks the reset. ResetDevicePassword writes 16 zero bytes,
            // stored as 32 zero digits, and after the next read both the protection and the reset
            // block are gone.
            var path = Device(5016, "0102030405060708090A0B0C0D0E0F10");
            var plugin = Read(Link260, path);
            Assert.False(plugin.SupportsResetSettingsToDefaultValues);
            plugin.ResetDevicePassword();
            Assert.Equal("00000000000000000000000000000000", Stored(path, 5016));
            plugin.UpdateSettingsFromDevice();
            Assert.True(plugin.SupportsResetSettingsToDefaultValues);
            Assert.False(Find(plugin, Tone).IsProtected);
        }

        // Job 10
        [Fact]
        public void Dispose_ReleasesTheDeviceAndASecondDisposeDoesNothing()
        {
            // A count of one gives ten lines: a blank, the header, the rule, five codes, the total
            // and a blank. After two Dispose calls a read still doesn't throw, and the diagnostics
            // shrink to two blank lines.
            var plugin = Live(Link260, Device(3711, "010000000100000000000000000000000000000000000000"));
            Assert.Equal(10, ((IDiagnosticsDataFeature)plugin).DiagnosticsData.Count);
            ((IDisposable)plugin).Dispose();
            ((IDisposable)plugin).Dispose();
            plugin.UpdateSettingsFromDevice();
            Assert.Equal(new[] { "", "" }, ((IDiagnosticsDataFeature)plugin).DiagnosticsData);
        }
    }
}
