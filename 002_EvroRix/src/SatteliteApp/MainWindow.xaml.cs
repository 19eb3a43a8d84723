/*
 * Shows the satellite device's connection, scan and bioinductor state, and keeps that state in
 * step with a satellite service. Two background loops run every 500 ms while IsRunning is true.
 * One reconnects when no device is held. The other refreshes the window on the UI thread, then,
 * under LockObject, pushes device status to the service and sends a measure command while the
 * service reports a scan in progress and phones are connected. Any device or service failure
 * clears Satellite, which hands control back to the reconnect loop. Closing the window stops both
 * loops and waits briefly for each.
 */
using iolib;

using System.Windows;
using System.Threading;
using System;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using EvroRix.Localization;

using SatteliteApp.SatelliteService;

namespace SatteliteApp
{
    /// <summary>
    /// Main window for satellite app
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Currently connected device, or null when none is held. It is set by the constructor or
        /// the search loop, cleared by either loop on failure, and read by UpdateIcons to pick what
        /// to show.
        /// </summary>
        public ICyvotroDevice Satellite;

        public MainWindow()
        {
            InitializeComponent();
            Title = EvroRix.Localization.Language.GetInterfaceString("AppTitle");
            // App.InitDevice sets Device.Instance at startup. When it is set, that device is
            // registered with the service, marked connected, and its serial is added to the title.
            if (Device.Instance != null)
            {
                Satellite = Device.Instance;
                var serial = Satellite.GetSerial();
                using (var client = new SatelliteServiceClient())
                {
                    client.AddSatellite(serial);
                    client.SetDeviceConnection(serial, true);
                }
                Title = EvroRix.Localization.Language.GetInterfaceString("AppTitle") + " [" + serial + "]";
            }

            InitLanguageList();
            UpdateIcons();
            // Each loop starts at once on its own worker thread and runs until OnClosing clears
            // IsRunning.
            InitDeviceSearcher();
            InitDeviceWorker();
        }

        /// <summary>
        /// Device search thread
        /// </summary>
        private AutoResetEvent DeviceSearchResetEvent { get; set; }

        /// <summary>
        /// Device worker
        /// </summary>
        private AutoResetEvent DeviceWorkerResetEvent { get; set; }

        /// <summary>
        /// Device search worker
        /// </summary>
        private System.ComponentModel.BackgroundWorker DeviceSearchWorker { get; set; }

        /// <summary>
        /// Device worker
        /// </summary>
        private System.ComponentModel.BackgroundWorker DeviceWorker { get; set; }

        /// <summary>
        /// Разделяемый объект для блокировки при работе с Device
        /// </summary>
        object LockObject { get; set; } = new object();

        /// <summary>
        /// Poll interval in milliseconds for both loops. OnClosing waits up to twice this, 1000 ms,
        /// for each loop to finish.
        /// </summary>
        private int DefaultWaitTime { get; set; } = 500;

        /// <summary>
        /// Written on the UI thread by OnClosing and read by both worker loops as their stop
        /// condition.
        /// </summary>
        private bool IsRunning { get; set; } = true;

        /// <summary>
        /// Окно закрывается
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);

            // Each loop sees the flag after its current sleep and pass, then sets its reset event.
            // If a wait times out after 1000 ms, the window closes anyway.
            IsRunning = false;

            DeviceSearchResetEvent.WaitOne(2 * DefaultWaitTime);
            DeviceWorkerResetEvent.WaitOne(2 * DefaultWaitTime);
        }

        /// <summary>
        /// Init list of languages
        /// </summary>
        private void InitLanguageList()
        {
            LanguageList.Items.Clear();
            var installedLanguages = EvroRix.Localization.Language.GetLanguageList();
            foreach (var lang in installedLanguages.OrderBy(x => x.Name).ToArray())
            {
                LanguageList.Items.Add(lang);
                if (lang.Id == EvroRix.Localization.Language.CurrentLanguage.Id)
                {
                    LanguageList.SelectedItem = lang;
                }
            }

            // The handler is attached only after the list is filled, so selecting the current
            // language in the loop above does not fire a download.
            LanguageList.SelectionChanged += LanguageList_SelectionChanged;
        }

        /// <summary>
        /// Language list changing - read not downloaded language - set default language
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LanguageList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selectedLanguage = (language.LanguageService.Language)LanguageList.SelectedItem;
            // Acts only when a current language exists and differs from the selection. The chosen
            // language is downloaded and made the default, and UpdateIcons then reapplies the
            // localized button and status text.
            if (EvroRix.Localization.Language.CurrentLanguage != null && EvroRix.Localization.Language.CurrentLanguage.Id != selectedLanguage.Id)
            {
                EvroRix.Localization.Language.DownloadLanguage(selectedLanguage.Id);
                EvroRix.Localization.Language.MakeDefaultLanguage(selectedLanguage.Id);

                UpdateIcons();
            }
        }

        /// <summary>
        /// Update icons in window
        /// </summary>
        private void UpdateIcons()
        {
            bClose.Content = EvroRix.Localization.Language.GetInterfaceString("CloseButton");
            // Held while the device and service are queried, so this never runs at the same time
            // as the device loop's status push, which takes the same lock.
            lock (LockObject)
            {
                var deviceIcon = new Uri($"pack://application:,,,/SatelliteApp;component/Images/Disconnected.png");
                var bioinductorIcon = new Uri($"pack://application:,,,/SatelliteApp;component/Images/BioinductorOff.png");
                var statusText = string.Empty;

                // Later checks override earlier ones. A connected device gives Ready, and a
                // service state of InProgress then gives Scanning. If phones are not connected,
                // the status text is replaced while the device icon stays. For example, a
                // connected device in InProgress with no phones shows the Scanning icon, the
                // bioinductor-off icon and the Status_Bioinductor text.
                if (Satellite == null)
                {
                    deviceIcon = new Uri($"pack://application:,,,/SatelliteApp;component/Images/Disconnected.png");
                    statusText = EvroRix.Localization.Language.GetInterfaceString("Status_Disconnected");
                }
                else
                {
                    deviceIcon = new Uri($"pack://application:,,,/SatelliteApp;component/Images/Ready.png");
                    statusText = EvroRix.Localization.Language.GetInterfaceString("Status_Ready");
                }

                if (Satellite != null)
                {
                    var serial = Satellite.GetSerial();
                    var status = Satellite.GetStatus();
                    SatelliteInfo si;
                    using (var client = new SatelliteServiceClient())
                    {
                        si = client.GetInfo(serial);
                    }
                    if (si != null && si.State == SatelliteState.InProgress)
                    {
                        deviceIcon = new Uri($"pack://application:,,,/SatelliteApp;component/Images/Scanning.png");
                        statusText = EvroRix.Localization.Language.GetInterfaceString("Status_Scanning");
                    }
                    // A null status counts as no phones connected.
                    if ((status != null) && status.IsPhonesConnected)
                    {
                        bioinductorIcon = new Uri($"pack://application:,,,/SatelliteApp;component/Images/Bioinductor.png");
                    }
                    else
                    {
                        bioinductorIcon = new Uri($"pack://application:,,,/SatelliteApp;component/Images/BioinductorOff.png");
                        statusText = EvroRix.Localization.Language.GetInterfaceString("Status_Bioinductor");
                    }
                }

                StateIcon.Source = new BitmapImage(deviceIcon);
                BioinductorIcon.Source = new BitmapImage(bioinductorIcon);
                StatusText.Text = statusText;
            }
        }

        /// <summary>
        /// Init device searcher
        /// </summary>
        private void InitDeviceSearcher()
        {
            // Both reset events start unset and are set only when their loop exits, which is what
            // OnClosing waits for.
            DeviceSearchResetEvent = new AutoResetEvent(false);
            DeviceSearchWorker = new System.ComponentModel.BackgroundWorker();
            DeviceSearchWorker.DoWork += DeviceSearchWorker_DoWork;
            DeviceSearchWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Init device worker
        /// </summary>
        private void InitDeviceWorker()
        {
            DeviceWorkerResetEvent = new AutoResetEvent(false);
            DeviceWorker = new System.ComponentModel.BackgroundWorker();
            DeviceWorker.DoWork += DeviceWorker_DoWork;
            DeviceWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Do search device work
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeviceSearchWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Search first device in for and connect to it
            // Reconnect to device
            while (IsRunning)
            {
                Thread.Sleep(DefaultWaitTime);
                // Reconnects only while no device is held; a held device is left to the device
                // loop.
                if (Satellite == null)
                {
                    try
                    {
                        // Same opening sequence as App.InitDevice: take the first matching device,
                        // open it, do the AES setup from the native key and salt plus the serial
                        // bytes, then call InitUrmium.
                        DeviceNameDefines.ValidDeviceNames = new string[] { "Cyvotro-Lite-Satellite" };

                        IEnumerable<DeviceDescription> devices = DeviceSearcher.GetList();
                        if (devices.Count() > 0)
                        {
                            ICyvotroDevice device = Device.CreateInstance(devices.ElementAt(0));
                            device.Open();
                            var serial = device.GetSerial();
                            var serialbytes = device.GetSerialBytes();
                            device.SetAesKey(dcLib.GetAesKeyBytes(), dcLib.GetAesDefaultSaltBytes(), serialbytes);
                            device.InitUrmium();
                            // Satellite is assigned only after setup has finished, so the device
                            // loop never sees a device mid-setup. The device is then registered
                            // with the service.
                            Satellite = device;
                            using (var client = new SatelliteServiceClient())
                            {
                                client.AddSatellite(serial);
                                client.SetDeviceConnection(serial, true);
                            }
                            // Invoke blocks this loop until the UI thread has refreshed the icons
                            // and the title.
                            this.Dispatcher.Invoke(() =>
                            {
                                UpdateIcons();
                                Title = EvroRix.Localization.Language.GetInterfaceString("AppTitle") + " [" + serial + "]";
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure during search or setup leaves no device held, so the next
                        // pass retries after another 500 ms.
                        Satellite = null;
                        this.Dispatcher.Invoke(() =>
                        {
                            Title = EvroRix.Localization.Language.GetInterfaceString("AppTitle");
                        });
                    }
                }
            }

            DeviceSearchResetEvent.Set();
        }

        private void DeviceWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            while (IsRunning)
            {
                Thread.Sleep(DefaultWaitTime);
                // UpdateIcons takes LockObject on the UI thread. This call must stay outside the
                // lock below, or the worker would block on the UI thread while holding the lock it
                // needs. A device or service failure here is met again below, where it drops the
                // device.
                try
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        UpdateIcons();
                    });
                }
                catch { }

                lock (LockObject)
                {
                    // With no device, continue releases the lock and moves on to the next pass.
                    if (Satellite == null)
                        continue;
                    try
                    {
                        var status = Satellite.GetStatus();
                        var serial = Satellite.GetSerial();
                        SatelliteInfo si;
                        using (var client = new SatelliteServiceClient())
                        {
                            // The raw status data is sent first, then the service's info is read
                            // back to decide whether to measure.
                            client.SetStatus(serial, status.Data);

                            si = client.GetInfo(serial);
                        }
                        // A measure command goes out only while the service reports a scan in
                        // progress and phones are connected. A BioInductorException from it is
                        // ignored and keeps the device.
                        if (si != null && si.State == SatelliteState.InProgress && status.IsPhonesConnected)
                        {
                            try
                            {
                                Satellite.WriteMeasureCommand();
                            }
                            catch (BioInductorException) { }
                        }
                    }
                    catch
                    {
                        // Any other failure drops the device so the search loop reconnects.
                        Satellite = null;
                        
                        // Not waited for: the lock is held here, and UpdateIcons may be waiting
                        // for it on the UI thread.
                        this.Dispatcher.InvokeAsync(() =>
                        {
                            SatelliteMainWindow.Title = "Cyvotro Satellite";
                        });
                        
                        continue;
                    }
                }
                
            }

            // Signals OnClosing that this loop has ended.
            DeviceWorkerResetEvent.Set();
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
