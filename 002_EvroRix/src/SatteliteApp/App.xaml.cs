/*
 * Starts the satellite application in three steps: an optional update check that can hand off to
 * an updater, then opening the first matching device, then loading the interface language. The
 * main window is shown only after all three succeed. Device setup must come before localization
 * because the serial it stores becomes the salt for language encryption. Each failing step shows a
 * message and shuts the application down. The native helper class supplies the key and salt bytes
 * used for the device's AES setup.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows;

using iolib;

using EvroRix.Updater.Classes;
using EvroRix.Localization;

namespace SatteliteApp
{
    /// <summary>
    /// App.xaml logic
    /// Scan and connect devices
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Serial text of the opened device. InitDevice sets it and InitLocalization reads it, so
        /// it is still null if localization runs first.
        /// </summary>
        public string DeviceSerial;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // While the startup checks run, no main window exists. The application therefore stays
            // alive until one of the explicit Shutdown calls below, or until the switch to
            // main-window mode.
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // When an update is needed, the updater is launched with this executable's folder and
            // path, and this process ends without touching the device.
            if (UpdateApp.UseInternet && IsUpdateNeeded())
            {
                StartUpdater();
                Shutdown();
                return;
            }

            if (!InitDevice())
            {
                MessageBox.Show("Device init fail");
                Shutdown();
                return;
            }

            if (!InitLocalization())
            {
                MessageBox.Show("Localization init fail");
                Shutdown();
                return;
            }

            // From here on, closing the main window ends the application.
            Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

            Current.MainWindow = new MainWindow();
            Current.MainWindow.Show();
        }

        /// <summary>
        /// Is update needed
        /// </summary>
        /// <returns></returns>
        private bool IsUpdateNeeded()
        {
            var baseLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var uc = new UpdateChecker(baseLocation, "satellite");

            return uc.IsUpdateNeed();
        }

        /// <summary>
        /// Start updater
        /// </summary>
        private void StartUpdater()
        {
            UpdateApp.CheckAndDownloadUpdater();
            UpdateApp.StartUpdater("satellite", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Init device
        /// </summary>
        /// <returns></returns>
        private bool InitDevice()
        {
            try
            {
                DeviceNameDefines.ValidDeviceNames = new string[] { "Cyvotro-Lite-Satellite" };

                // Only the first device found is used. An empty list returns false without a
                // message here, and OnStartup then reports the failure.
                var devices = DeviceSearcher.GetList().ToArray();
                if (devices.Length == 0)
                    return false;

                Device.SetInstance(devices[0]);

                Device.Instance.Open();

                DeviceSerial = Device.Instance.GetSerial();
                var serial = Device.Instance.GetSerialBytes();
                // The device's AES setup takes the 32-byte key and the 32-byte salt read from the
                // native library, together with this device's serial bytes.
                Device.Instance.SetAesKey(dcLib.GetAesKeyBytes(), dcLib.GetAesDefaultSaltBytes(), serial);

                Device.Instance.InitUrmium();

                return true;
            }
            catch (Exception ex)
            {
                // An exception shows this detailed message, and OnStartup then shows its own
                // general message as well.
                MessageBox.Show($"Device init fail. Inner message: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Init localization
        /// </summary>
        /// <returns></returns>
        private bool InitLocalization()
        {
            try
            {
                // The salt for language encryption is the device serial stored by InitDevice.
                LanguageEncrypt.EncryptionSalt = DeviceSerial;
                Language.MergedProjects.Add(LanguageProject.Satellite);

                // When no default language loads, one must be chosen and downloaded. Startup fails
                // if there is no internet or if Ask returns null. Otherwise the chosen language is
                // downloaded and made the default.
                if (!Language.LoadDefaultLanguage())
                {
                    if (!Language.UseInternet)
                    {
                        MessageBox.Show("Language needs to be downloaded. Check internet connection and try again");
                        return false;
                    }

                    var selectedLanguage = Language.Ask();
                    if (selectedLanguage == null)
                    {
                        MessageBox.Show("Language needs to be downloaded.");
                        return false;
                    }

                    Language.DownloadLanguage(selectedLanguage.Id);
                    Language.MakeDefaultLanguage(selectedLanguage.Id);
                }

                // Applies the loaded language to the application's resource dictionary.
                Language.UpdateInterfaceDictioanary(Resources);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Localization init fail. Inner message: {ex.Message}");
                return false;
            }
        }
    }

    internal static class dcLib
    {
        [System.Runtime.InteropServices.DllImport("dclib.dll", EntryPoint = "?CalcEtalon@@YANNPAN00@Z", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern double CalcEtalon(double organPack, double[] organGraph, double[] processGraph, double[] pfTable);

        [System.Runtime.InteropServices.DllImport("dclib.dll", EntryPoint = "?GetAesKey@@YAPAEXZ", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern IntPtr GetAesKey();

        [System.Runtime.InteropServices.DllImport("dclib.dll", EntryPoint = "?GetAesSalt@@YAPAEXZ", CharSet = System.Runtime.InteropServices.CharSet.Unicode, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern IntPtr GetAesSalt();

        /// <summary>
        /// Copies exactly 32 bytes from the pointer the native library returns, so that memory must
        /// hold at least 32 bytes. The same holds for the salt below.
        /// </summary>
        public static byte[] GetAesKeyBytes()
        {
            var bytes = new byte[32];
            System.Runtime.InteropServices.Marshal.Copy(GetAesKey(), bytes, 0, bytes.Length);

            return bytes;
        }

        public static byte[] GetAesDefaultSaltBytes()
        {
            var bytes = new byte[32];
            System.Runtime.InteropServices.Marshal.Copy(GetAesSalt(), bytes, 0, bytes.Length);

            return bytes;
        }
    }
}
