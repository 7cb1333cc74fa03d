// Stand-in for the HID device library's factory and the device it opens, which can't be had.
// The hardware is played by a device file: a small XML file at the device path that holds the
// device's firmware version, serial number, Lync compliance and its stored parameter values by
// id. The parameter definitions come from the plug-in's parameter document.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DeviceApi;

namespace JabraHidDevice
{
    public class JabraHidDeviceFactory : IDisposable
    {
        private readonly Dictionary<int, XElement> definitions = new Dictionary<int, XElement>();
        private readonly List<IDevice> devices = new List<IDevice>();

        /// <summary>
        /// Keeps the parameter definitions of the document; those of the per-user file, when it
        /// exists, replace the ones with the same id. The flag's meaning is not known from the
        /// caller, and the stand-in ignores it.
        /// </summary>
        public void Initialize(XDocument parameters, string customParametersPath, bool flag)
        {
            AddDefinitions(parameters);
            if (File.Exists(customParametersPath))
            {
                AddDefinitions(XDocument.Load(customParametersPath));
            }
        }

        private void AddDefinitions(XDocument parameters)
        {
            foreach (var definition in parameters.Root.Elements("Parameter"))
            {
                definitions[(int)definition.Attribute("Id")] = definition;
            }
        }

        /// <summary>
        /// Returns null when there is no device file at the path.
        /// </summary>
        public IDevice CreateInstance(string devicePath)
        {
            if (!File.Exists(devicePath))
            {
                return null;
            }
            var device = new DeviceFile(devicePath, definitions);
            devices.Add(device);
            return device;
        }

        public void Dispose()
        {
            foreach (var device in devices)
            {
                device.Dispose();
            }
            devices.Clear();
        }
    }

    /// <summary>
    /// Values are kept as text: integers, true/false, strings and byte arrays as hex. A read gives
    /// the stored value, else the definition's default; every write saves the file.
    /// </summary>
    internal class DeviceFile : IDevice
    {
        private readonly string path;
        private readonly XDocument file;
        private readonly Dictionary<int, XElement> definitions;
        private bool disposed;

        public DeviceFile(string path, Dictionary<int, XElement> definitions)
        {
            this.path = path;
            this.definitions = definitions;
            file = XDocument.Load(path);
            FirmwareVersion = new Version((string)file.Root.Attribute("FirmwareVersion"));
            SerialNumber = (string)file.Root.Attribute("SerialNumber");
            IsLyncCompliant = (bool)file.Root.Attribute("IsLyncCompliant");
        }

        public Version FirmwareVersion { get; }
        public string SerialNumber { get; }
        public bool IsLyncCompliant { get; }

        public string GetStringParameter(int id, int index = -1)
        {
            return Read(id);
        }

        public int GetIntegerParameter(int id, int index = -1)
        {
            return int.Parse(Read(id), CultureInfo.InvariantCulture);
        }

        public bool GetBooleanParameter(int id, int index = -1)
        {
            return bool.Parse(Read(id));
        }

        public byte[] GetByteArrayParameter(int id, int index = -1)
        {
            var hex = Read(id);
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        public void SetParameter(int id, int value, int index = -1)
        {
            Write(id, value.ToString(CultureInfo.InvariantCulture));
        }

        public void SetParameter(int id, bool value, int index = -1)
        {
            Write(id, value ? "true" : "false");
        }

        public void SetParameter(int id, string value, int index = -1)
        {
            Write(id, value);
        }

        public void SetParameter(int id, byte[] value, int index = -1)
        {
            Write(id, BitConverter.ToString(value).Replace("-", ""));
        }

        /// <summary>
        /// The device knows only the commands in CommandId. It holds no state for configuration
        /// update mode, so CFU_END needs no more than to be accepted.
        /// </summary>
        public void SendCommand(int id)
        {
            CheckNotDisposed();
            if (!Enum.IsDefined(typeof(CommandId), id))
            {
                throw new IOException(string.Format("The device refuses command {0}", id));
            }
        }

        public void Dispose()
        {
            disposed = true;
        }

        private void CheckNotDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(path);
            }
        }

        /// <summary>
        /// The definition of a parameter; the device refuses an id that has none.
        /// </summary>
        private XElement Definition(int id)
        {
            CheckNotDisposed();
            XElement definition;
            if (!definitions.TryGetValue(id, out definition))
            {
                throw new IOException(string.Format("The device refuses parameter {0}: it has no definition", id));
            }
            return definition;
        }

        private XElement Stored(int id)
        {
            return file.Root.Elements("Parameter").FirstOrDefault(parameter => (int)parameter.Attribute("Id") == id);
        }

        private string Read(int id)
        {
            var definition = Definition(id);
            var value = (string)Stored(id) ?? (string)definition.Attribute("Default");
            if (value == null)
            {
                throw new IOException(string.Format("The device refuses parameter {0}: it has no value", id));
            }
            return value;
        }

        /// <summary>
        /// Writing 1 to SETTINGS_DEFAULTS drops every stored value that has a default, so reads
        /// give the defaults again, and then keeps the 1 that ends the plug-in's polling.
        /// </summary>
        private void Write(int id, string value)
        {
            Definition(id);
            if (id == (int)ParameterId.SETTINGS_DEFAULTS && value == "1")
            {
                file.Root.Elements("Parameter").Where(parameter => HasDefault((int)parameter.Attribute("Id"))).Remove();
            }
            var stored = Stored(id);
            if (stored != null)
            {
                stored.Remove();
            }
            file.Root.Add(new XElement("Parameter", new XAttribute("Id", id), value));
            file.Save(path);
        }

        private bool HasDefault(int id)
        {
            XElement definition;
            return definitions.TryGetValue(id, out definition) && definition.Attribute("Default") != null;
        }
    }
}
