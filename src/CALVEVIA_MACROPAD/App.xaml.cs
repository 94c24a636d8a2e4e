/*
 * Starts the application and, when MacropadVersionManager.IsPro is set, keeps the main window
 * closed until three steps pass: a license loads from the store, the activation dialog runs if
 * none loads, and an online validation returns Allowed. After the main window is shown, an hourly
 * DispatcherTimer repeats the online check and shuts the app down with a message if a check is
 * refused. ShutdownMode stays OnExplicitShutdown while these dialogs run, so closing one does not
 * end the process. It is then switched to OnLastWindowClose.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using CalveVia.Licensing;
using SYRETOR;

namespace CALVEVIA_MACROPAD
{
    public partial class App : Application
    {
        private DispatcherTimer onlineLicenseTimer;
        private LicenseInfo proLicenseInfo;
        /// <summary>
        /// Prevents overlapping checks: the tick handler is async void, so a new tick can fire
        /// while an earlier await is still pending.
        /// </summary>
        private bool onlineCheckRunning;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Language and version state load from the command-line arguments first, because IsPro
            // and the translated texts are read by everything that follows.
            LanguageManager.Load(e.Args);
            MacropadVersionManager.Load(e.Args);
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            if (MacropadVersionManager.IsPro)
            {
                if (!LicenseStore.Default.TryLoad(out var licenseInfo))
                {
                    var activation = new LicenseActivationWindow();
                    var activated = activation.ShowDialog() == true;
                    if (!activated)
                    {
                        Shutdown();
                        return;
                    }
                    // A true dialog result is not trusted on its own; the license is read back
                    // from the store, and a failed or null load also ends startup.
                    if (!LicenseStore.Default.TryLoad(out licenseInfo) || licenseInfo == null)
                    {
                        Shutdown();
                        return;
                    }
                }

                proLicenseInfo = licenseInfo;
                // GetResult blocks the UI thread on the async validation, so the main window is
                // not built until the result is known; an exception from validation propagates out
                // of OnStartup.
                var onlineStatus = OnlineLicenseValidation.ValidateIfDueAsync(proLicenseInfo).GetAwaiter().GetResult();
                if (!onlineStatus.Allowed)
                {
                    new SaveConfirmationWindow(onlineStatus.MessagePt, onlineStatus.MessageEn, false).ShowDialog();
                    Shutdown();
                    return;
                }
            }

            MainWindow = new MainWindow();
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            MainWindow.Show();
            // The timer starts only after the window is shown, and only when a license was loaded
            // during this startup.
            if (MacropadVersionManager.IsPro && proLicenseInfo != null)
                StartOnlineLicenseTimer();
        }

        private void StartOnlineLicenseTimer()
        {
            onlineLicenseTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            onlineLicenseTimer.Tick += OnlineLicenseTimer_Tick;
            onlineLicenseTimer.Start();
        }

        private async void OnlineLicenseTimer_Tick(object sender, EventArgs e)
        {
            // Skips a tick while a check is still awaiting, so at most one validation runs at a
            // time; finally clears the flag even when validation throws.
            if (onlineCheckRunning || proLicenseInfo == null) return;
            onlineCheckRunning = true;
            try
            {
                var result = await OnlineLicenseValidation.ValidateIfDueAsync(proLicenseInfo);
                if (!result.Allowed)
                {
                    // Stops the timer before the modal message so that no further checks are
                    // scheduled once access has been refused.
                    onlineLicenseTimer?.Stop();
                    new SaveConfirmationWindow(result.MessagePt, result.MessageEn, false) { Owner = MainWindow }.ShowDialog();
                    Shutdown();
                }
            }
            finally
            {
                onlineCheckRunning = false;
            }
        }
    }
}
