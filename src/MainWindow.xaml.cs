/*
 * Sets up the main window at startup. It sizes the window, carries user settings forward when the
 * assembly version changes, applies the DevExpress theme, starts the update check and shows the
 * login page in the frame. The version check runs before InitializeComponent, so migrated settings
 * are in place before the XAML loads.
 */
using AutoUpdaterDotNET;
using TellaLor;
using TellaLor.Pages;
using DevExpress.Xpf.Core;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace TellaLor
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            TellaLor.Resolution.ResolutionHelper.AdjustWindowSize(this, .8, .9);
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Globals.LogInfo(version);
            Globals.LogInfo(TellaLor.Properties.Settings.Default.Version);
            // Settings.Upgrade copies user settings saved by an earlier version. Storing and
            // saving the new Version makes this run once per version change.
            if (TellaLor.Properties.Settings.Default.Version != version)
            {
                Globals.LogInfo("Calling Upgrade");
                TellaLor.Properties.Settings.Default.Upgrade();
                TellaLor.Properties.Settings.Default.Version = version;
                TellaLor.Properties.Settings.Default.Save();
            }

            InitializeComponent();
            ApplicationThemeHelper.ApplicationThemeName = Theme.Office2019Black.Name;
            // Appends the assembly version to the title set in XAML.
            this.Title = Title + " " + version;
            // Starts the AutoUpdater.NET check against the hosted version file.
            AutoUpdater.Start("https://updates.example/tsupdates/ts-version-info-83.xml");
            // The app opens on sign-in inside the frame defined in the XAML. Pages are only left
            // forward, so no back entry is kept.
            frame.Navigated += (s, e) => frame.NavigationService.RemoveBackEntry();
            frame.Navigate(new LoginPage());
        }

        void AutoUpdater_CheckForUpdateEvent(UpdateInfoEventArgs args)
        {
        }
    }
}
