/*
 * Wraps one device of this family for the plugin host, exposing identity, images, firmware and
 * serial data, settings and diagnostics. Each constructor fixes the variant from the product ID
 * and picks a settings object. Offline identifiers and USB product IDs in firmware update mode get
 * SettingsOffline. A normally running USB device is opened through a HID device factory loaded
 * with embedded parameter definitions, then gets SettingsBasic or SettingsAdvanced. Settings calls
 * are forwarded to that object and followed by a "Settings" change notification, and Dispose
 * releases the opened device and its factory.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using JabraHidDevice;
using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using DiagnosticsDataFeatureInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace LINK230_260
{
    internal class PluginDevice : IDevicePlugin, IDisposable, INotifyPropertyChanged, IFirmwareUpdateFeature, IDiagnosticsDataFeature
    {
        const string LINK230_THUMBNAIL = @"pack://application:,,,/LINK230_260_Part;component/Resources/LINK230_80x80.png";
        const string LINK230_IMAGE = @"pack://application:,,,/LINK230_260_Part;component/Resources/LINK230_380x380.png";
        const string LINK230_PRODUCT_NAME = "Contoso LINK 230";

        const string LINK260_THUMBNAIL = @"pack://application:,,,/LINK230_260_Part;component/Resources/LINK260_80x80.png";
        const string LINK260_IMAGE = @"pack://application:,,,/LINK230_260_Part;component/Resources/LINK260_380x380.png";
        const string LINK260_PRODUCT_NAME = "Contoso LINK 260";

        /// <summary>
        /// GetRealSerialNumber cuts serial numbers down to this many leading characters.
        /// </summary>
        const int SERIAL_NUMBER_LENGTH = 12;

		private JabraHidDeviceFactory jabraHidDeviceFactory;

		private readonly SettingsBase settings;

        /// <summary>
        /// True for product IDs 0x2314 and 0x2315. It picks the LINK230 name and images, turns off
        /// softphone integration and selects SettingsBasic; any other ID takes the LINK260 path.
        /// </summary>
        private readonly bool isSantanaBasic;

        /// <summary>
		/// Device instance
		/// </summary>
		internal IDevice device;

		public IDevicePluginSettings Settings
		{
			get { return settings; }
		}

		public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

		/// <summary>
		/// The event is copied to a local, so a handler removed on another thread between the check
		/// and the call cannot cause a null invoke; the method returns true whether or not anyone
		/// listened.
		/// </summary>
		internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
		{
			var handler = ExceptionFromWorkerThread;
			if (handler != null)
			{
				handler(this, exception, critical);
			}
			return true;
		}

		public DeviceIdentifier Id { get; private set; }

        public string ProductName { get; private set; }

        public bool HasAudioName { get; private set; }

        public string AudioName { get; private set; }

        public Uri ThumbnailImageUri
        {
            get
            {
                // A new Uri is built on each read from the pack URI constants, so the image
                // follows isSantanaBasic.
                return new Uri( isSantanaBasic ? LINK230_THUMBNAIL : LINK260_THUMBNAIL );
            }
        }

        public Uri FullSizeImageUri
        {
            get
            {
                return new Uri( isSantanaBasic ? LINK230_IMAGE : LINK260_IMAGE );
            }
        }

        public bool SupportsFirmwareVersion { get; private set; }
        public Version FirmwareVersion { get; private set; }

        public bool SupportsSerialNumber { get; private set; }
        public string SerialNumber { get; private set; }

        public bool SupportsSoftphoneIntegration
        {
            get
            {
                return !isSantanaBasic;
            }
        }

        /// <summary>
        /// Return true if the device is connected via USB.
        /// </summary>
        public bool SupportsUsbConnection
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Return true if connected (or a FirmwareUpdate is in progress)
        /// </summary>
        public bool IsUsbConnected
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Return true if the device is connected via Bluetooth.
        /// Not supported for LINK230_260
        /// </summary>
        public bool SupportsBluetoothConnection
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Return true if connected (or a FirmwareUpdate is in progress)
        /// Not supported for LINK230_260
        /// </summary>
        public bool IsBluetoothConnected
        {
            get
            {
                return false;
            }
		}

		public void UpdateSettingsFromDevice()
        {
            // Forwarding first and notifying second lets listeners of "Settings" read the already
            // updated values; SetSetting, ApplySettings and Invoke follow the same order.
            settings.UpdateSettingsFromDevice();
            NotifyPropertyChanged( "Settings" );
        }

		/// <summary>
		/// Set a new value for a given setting
		/// </summary>
		/// <param name="id">ID of the setting, e.g. HID page number and usage number</param>
		/// <param name="newValue">New value to be set for the given setting. newValue is of type BaseSettingValue</param>
		public void SetSetting( Guid id, IBaseSettingValue newValue )
        {
            settings.SetSetting( id, newValue );
            NotifyPropertyChanged( "Settings" );
		}

		/// <summary>
		/// Tell the device to apply all previous setters immediately
		/// This method is useful for testing different settings without
		/// having to permanently store the setting to non-volatile memory.
		/// </summary>
		public void ApplySettings()
		{
			settings.ApplySettings();
			NotifyPropertyChanged( "Settings" );
		}

		/// <summary>
		/// Return true if unsaved changes exist
		/// </summary>
		/// <returns></returns>
		public bool HasUnsavedChanges()
        {
            return settings.HasUnsavedChanges();
        }

        public bool IsBusy
        {
            get
            {
                return isBusy;
            }

            private set
            {
                isBusy = value;
                // Raises the notification on every assignment, even when the value is unchanged.
                NotifyPropertyChanged( "IsBusy" );
            }
        }
        private bool isBusy = false;

        /// <summary>
        /// Invoke an action on the device. 
        /// </summary>
        /// <param name="id">ID of the action, e.g. HID page number and usage number</param>
        public void Invoke( Guid id )
        {
            settings.Invoke( id );
            NotifyPropertyChanged( "Settings" );
        }

        public List<int> ProtectedParameterIds
        {
            set
            {
                // Write-only pass-through: the list is stored on the settings object and no change
                // notification is raised.
                settings.ProtectedParameterIds = value;
            }
        }

        /// <summary>
        /// Return if the device has resetting settings to default capabilities 
        /// </summary>
        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return settings.SupportsResetSettingsToDefaultValues;
            }
        }

        /// <summary>
        /// Reset device settings to default values
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
            if ( isSantanaBasic )
            {
                // only basic has a return result for reset that should update GUI
                NotifyPropertyChanged( "Settings" );
            }
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                // Also write-only and handed to the settings object; SettingsBase exposes no
                // public getter for it.
                settings.AvailableSoftphones = value;
            }
        }

        public Guid SoftphoneInFocus { get; internal set; }

        public List<string> DiagnosticsData
        {
            get
            {
                // Read from the device on each access, not cached.
                return GetPanicLogData();
            }
        }

        /// <summary>
        /// INotifyPropertyChanged interface implementation
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        internal void NotifyPropertyChanged( String propertyName )
        {
            if ( PropertyChanged != null )
            {
                PropertyChanged( this, new PropertyChangedEventArgs( propertyName ) );
            }
        }


        internal object deviceAccessLock = new object();

        public PluginDevice(OfflineDeviceIdentifier id)
        {
            this.Id = id;

            Logger.Write("LINK 230_260: Creating offline device factory");
            // A nullable ProductId compares false when null, so an offline identifier without a
            // product ID becomes the LINK260 variant.
            isSantanaBasic = (id.ProductId == 0x2314 || id.ProductId == 0x2315);
            ProductName = isSantanaBasic ? LINK230_PRODUCT_NAME : LINK260_PRODUCT_NAME;

            this.SerialNumber = id.SerialNumber;
            this.SupportsSerialNumber = true;

            this.FirmwareVersion = id.FirmwareVersion;
            this.SupportsFirmwareVersion = true;

            SoftphoneInFocus = Guid.Empty;

            // A null product ID is passed as 0, which matches no case and leaves the update check
            // URL unset.
            InitializeCheckForUpdateUrl(id.ProductId ?? 0 );

            // The offline instance opens no hardware, so device stays null and SettingsOffline
            // serves settings. FirmwareVersion and SerialNumber come only from the stored
            // identifier, and CanStartFirmwareUpdate stays false.
            settings = new SettingsOffline();
        }

        public PluginDevice(UsbHidDeviceIdentifier id)
		{
			this.Id = id;
            isSantanaBasic = (id.ProductId == 0x2314 || id.ProductId == 0x2315);
            SoftphoneInFocus = Guid.Empty;

            InitializeCheckForUpdateUrl(id.ProductId);

            CanStartFirmwareUpdate = true;

            /* If we are already in FirmwareUpdate mode - we don't need/want to create an instance of the device, since __fw__ mode only allows a few HID commands */
            string realSerialNumber;
            // These four IDs are treated as update mode. Because settings is a readonly field,
            // this branch must assign it before the early return; FirmwareVersion stays unset and
            // SupportsFirmwareVersion false. Of these IDs, 0x2314 gets the LINK230 name and the
            // other three get LINK260.
            if ((id.ProductId == 0x2314) || (id.ProductId == 0x2318) || (id.ProductId == 0x02FA) || (id.ProductId == 0x02FB))
            {
                Logger.Write("LINK 230_260: Creating device instance in update mode");
                ProductName = isSantanaBasic ? LINK230_PRODUCT_NAME : LINK260_PRODUCT_NAME;
                IsInFirmwareUpdateMode = true;
                CanStartFirmwareUpdate = true;
                realSerialNumber = GetRealSerialNumber(id.SerialNumber, SERIAL_NUMBER_LENGTH);
                if (!string.IsNullOrEmpty(realSerialNumber))
                {
                    SupportsSerialNumber = true;
                    SerialNumber = realSerialNumber;
                }
                settings = new SettingsOffline();
                return;
            }

            var devicePar = DeviceParametersDoc();
            // User overrides are looked up in the roaming application data folder; the factory
            // receives this path along with the embedded definitions.
            var customParPath = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), @"Contoso\Direct\LINK230_260_DeviceSettings.xml" );

            Logger.Write( "LINK 230_260: Creating HID device factory" );
            jabraHidDeviceFactory = new JabraHidDeviceFactory();
			jabraHidDeviceFactory.Initialize( devicePar, customParPath, false );

			Logger.Write(string.Format("LINK 230_260: Creating device instance for {0}", id.DevicePath));
			device = jabraHidDeviceFactory.CreateInstance(id.DevicePath);
            // The factory is disposed before throwing, since a constructor that throws hands no
            // object back on which Dispose could be called.
            if (device == null)
            {
                jabraHidDeviceFactory.Dispose();
                throw new Exception("CreateInstance could not create an instance");
            }

            ProductName = isSantanaBasic ? LINK230_PRODUCT_NAME : LINK260_PRODUCT_NAME;

            this.FirmwareVersion = device.FirmwareVersion;
            this.SupportsFirmwareVersion = true;

            // Same trimming as in update mode, but applied to the serial reported by the opened
            // device instead of the one in the identifier.
            realSerialNumber = GetRealSerialNumber(device.SerialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                SupportsSerialNumber = true;
                SerialNumber = realSerialNumber;
            }

            HasAudioName = true;
            // Read once at construction; the private setter is used nowhere else in this class, so
            // the value is not refreshed.
            AudioName = device.GetStringParameter((int)ParameterId.AUDIO_NAME);

            /* Create device settings */
			if (isSantanaBasic)
			{
				// The basic variant gets SettingsBasic and the other gets SettingsAdvanced; both
				// receive the open device and this plugin.
				settings = new SettingsBasic(device, this);
			}
			else
			{
				settings = new SettingsAdvanced(device, this);
			}
		}

        void IDevicePlugin.ResetDevicePassword()
        {
            if (device != null)
            {
                device.SetParameter((int)ParameterId.PASSWORD, new byte[16] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            }
        }

        /// <summary>
        ///   Dispose the device and the HID device factory this class may own.
        /// </summary>
        public void Dispose()
        {
            Logger.Write("LINK 230_260: device dispose");
            // Each release sits in its own try, so a failure while disposing the device still lets
            // the factory be disposed. Exceptions are swallowed and the fields are nulled in
            // finally blocks, so a second Dispose does nothing.
            try
            {
                if (device != null)
                {
                    device.Dispose();
                }
            }
            catch {}
            finally
            {
                device = null;
            }

            try
            {
                if (jabraHidDeviceFactory != null)
                {
                    jabraHidDeviceFactory.Dispose();
                }

            }
            catch {}
            finally
            {
                jabraHidDeviceFactory = null;
            }
        }


		/// <summary>
		/// Load DeviceParameters.xml from resource
		/// </summary>
		/// <returns></returns>
		private static XDocument DeviceParametersDoc()
		{
			string parametersPath = "LINK230_260.Resources.DeviceParameters.xml";

			XDocument doc;
			// The manifest name must match the embedded resource exactly; a null stream means the
			// resource is absent and is reported as FileNotFoundException. The reader is disposed
			// before the stream that backs it.
			using ( Stream resStream = Assembly.GetExecutingAssembly().GetManifestResourceStream( parametersPath ) )
			{
				if ( resStream == null )
				{
					throw new FileNotFoundException( "Cannot find DeviceParameters.xml in assembly" );
				}

				using ( XmlReader reader = XmlReader.Create( resStream ) )
				{
					doc = XDocument.Load( reader );
				}
			}

			return doc;
		}


        private List<string> GetPanicLogData()
        {
            var strLst = new List<string>();
            try
            {
                strLst.Add("");

                // Parameter 3711 is read as bytes. On an offline or update-mode instance device is
                // null, and the resulting exception is caught below, which leaves only the two
                // blank lines.
                var panicLog = device.GetByteArrayParameter(3711);

                // error code count
                var errorCount = BitConverter.ToInt32(panicLog, 0);

                if (errorCount == 0)
                {
                    strLst.Add("No headset error codes");
                }
                else
                {
                    strLst.Add("Headset error codes:");
                    strLst.Add("--------------------");

                    // first five panic log entries
                    for (int i = 1; i <= 5; ++i)
                    {
                        // Entries sit at byte offsets 4 to 20 after the count, in machine byte
                        // order. All five are read whatever the count, so a buffer shorter than 24
                        // bytes throws and the listing stops at that entry. A fault of 255 for
                        // entry 2 prints as "2: 0x000000FF".
                        var fault = BitConverter.ToInt32(panicLog, (i * 4));
                        strLst.Add(string.Format("{0}: 0x{1:X08}", i, fault));
                    }

                    strLst.Add("Total headset error codes: " + errorCount);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("LINK 230_260:: GetPanicLogData exception: " + ex);
            }

            // The closing blank line is added even after an exception, so the list always starts
            // and ends with an empty string.
            strLst.Add("");

            return strLst;
        }

        private void InitializeCheckForUpdateUrl(int productId)
        {
            // Only the two normal-mode product IDs get an update check URL; every other ID leaves
            // SupportsFirmwareUpdateCheckUrl false and FirmwareUpdateCheckUrl null.
            switch (productId)
            {
                case 0x2315:
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri( "https://www.contoso.example/firmwareinfo_LINK230.xml" );
                    break;
                case 0x2319:
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri( "https://www.contoso.example/firmwareinfo_LINK260.xml" );
                    break;
            }
        }

        public bool SupportsFirmwareUpdateCheckUrl { get; private set; }
        public Uri FirmwareUpdateCheckUrl { get; private set; }
        /// <summary>
        /// Set to true only by the USB constructor; offline instances keep false.
        /// </summary>
        public bool CanStartFirmwareUpdate { get; private set; }
        /// <summary>
        /// True only for the four update-mode USB product IDs.
        /// </summary>
        public bool IsInFirmwareUpdateMode { get; private set; }


        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            var result = string.Empty;

            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= realSerialNumberLength)
            {
                var preSn = serialNumber.Substring(0, realSerialNumberLength);

                // Rejects a prefix made of one repeated character. For example, "ABC123456789XY"
                // gives "ABC123456789", while "000000000000" or an 11-character input gives an
                // empty string, which callers treat as no serial number.
                if (preSn.Distinct().Count() != 1)
                {
                    result = preSn;
                }
            }

            return result;
        }

    }
}
