/*
 * Lets the user pick the positive and negative strike colours and switch the meter popups off or
 * on. Each change is written to Settings.Default and saved at once. Switching meters off closes
 * every open Popup window. Switching them back on asks the main page to recreate a popup for each
 * user selection of each active instrument.
 */
using DevExpress.Xpf.Core;
using TellaLor.Properties;
using TellaLor.Resolution;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Window = System.Windows.Window;


namespace TellaLor.Pages
{
    /// <summary>
    /// Interaction logic for AppSettings.xaml
    /// </summary>
    public partial class AppSettings : Window
    {
        /// <summary>
        /// These are the same hex values as the PostiveColor and NegativeColor defaults, converted
        /// to OLE colour integers for the dialog's custom colours.
        /// </summary>
        private int[] standardTSColors = new int[] { System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#00ff00")), System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#ff6347")) };

        public AppSettings()
        {
            InitializeComponent();

            // CenterOwner positions the window relative to the Owner set on the next line.
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Set the owner of this window to the main window
            this.Owner = System.Windows.Application.Current.MainWindow;

            // The stored strings are parsed as "#RRGGBB" or "#AARRGGBB" colours.
            PositiveStrikeColor.Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom(Settings.Default.PostiveColor);
            NegativeStrikeColor.Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom(Settings.Default.NegativeColor);
            cbTurnOffMeters.IsChecked = Settings.Default.TurnOffMeters;
        }

        private void PositiveStrikeColor_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.ColorDialog ColorPicker = new System.Windows.Forms.ColorDialog();
            ColorPicker.CustomColors = standardTSColors;

            if (ColorPicker.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var color = System.Windows.Media.Color.FromArgb(ColorPicker.Color.A, ColorPicker.Color.R, ColorPicker.Color.G, ColorPicker.Color.B);
                PositiveStrikeColor.Background = new System.Windows.Media.SolidColorBrush(color);
                // ToArgb of opaque green is 0xFF00FF00, which is a negative int, and "x8" prints
                // it as "ff00ff00". The result "#ff00ff00" keeps the alpha for BrushConverter. A
                // cancelled dialog changes nothing.
                Settings.Default.PostiveColor = "#" + ColorPicker.Color.ToArgb().ToString("x8");
                Settings.Default.Save();

            }
        }

        /// <summary>
        /// Wired to the negative colour button in XAML.
        /// </summary>
        private void NegativeStrikeColor_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.ColorDialog ColorPicker = new System.Windows.Forms.ColorDialog();
            ColorPicker.CustomColors = standardTSColors;

            if (ColorPicker.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var color = System.Windows.Media.Color.FromArgb(ColorPicker.Color.A, ColorPicker.Color.R, ColorPicker.Color.G, ColorPicker.Color.B);
                NegativeStrikeColor.Background = new System.Windows.Media.SolidColorBrush(color);
                // Stored in the same "#aarrggbb" form as the positive colour.
                Settings.Default.NegativeColor = "#" + ColorPicker.Color.ToArgb().ToString("x8");
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Branches on IsChecked, so one handler covers both states. Errors are logged rather than
        /// raised.
        /// </summary>
        private void cbTurnOffMeters_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cbTurnOffMeters.IsChecked == true)
                {
                    foreach (Window window in Application.Current.Windows)
                    {
                        if (window is Popup)
                        {
                            window.Close();
                        }
                    }

                    Settings.Default.TurnOffMeters = true;
                    Settings.Default.Save();
                }
                else
                {
                    Settings.Default.TurnOffMeters = false;
                    Settings.Default.Save();

                    foreach (var instrument in Globals.ActiveInstruments)
                    {
                        foreach (var selection in instrument.UserSelections)
                        {
                            // Popups are recreated with 0 as the last argument, once per user
                            // selection.
                            Globals.MainPage.AddSeries_Popup(instrument, selection.ID, 0);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                Globals.LogError(ex, "Error turning off meters ");
            }
        }

    }
}
