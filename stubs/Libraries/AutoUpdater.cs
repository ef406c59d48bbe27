// Stand-in for AutoUpdater.NET, which NuGet does not serve here: reads the update XML in the background
// and, when it names a newer version than the running program, offers to open its download address.
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public class UpdateInfoEventArgs : EventArgs
    {
    }

    public static class AutoUpdater
    {
        /// <summary>
        /// Fetches the XML (item/version, item/url); any failure is silent, as an update check must not
        /// stop the program.
        /// </summary>
        public static void Start(string appCast)
        {
            var dispatcher = Application.Current?.Dispatcher;
            Task.Run(async () =>
            {
                try
                {
                    var item = XDocument.Parse(await new HttpClient().GetStringAsync(appCast)).Element("item");
                    var version = new Version(item.Element("version").Value);
                    var url = item.Element("url").Value;
                    if (version > Assembly.GetEntryAssembly().GetName().Version)
                    {
                        dispatcher.Invoke(() =>
                        {
                            if (MessageBox.Show($"Version {version} is available. Open its download page?", "Update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                            {
                                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                            }
                        });
                    }
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
