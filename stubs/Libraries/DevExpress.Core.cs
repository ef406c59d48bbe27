// Stand-in for DevExpress.Xpf.Core (DevExpress WPF), which NuGet does not serve here: the message box
// and theme names that the program calls. Themes are not drawn; the name is only kept.
using System.Windows;

namespace DevExpress.Xpf.Core
{
    public static class ThemedMessageBox
    {
        /// <summary>
        /// Title first, as the program calls it; shows a plain WPF message box and returns its answer.
        /// </summary>
        public static MessageBoxResult Show(string title, string text, MessageBoxButton button)
        {
            return MessageBox.Show(text, title, button);
        }
    }

    public static class ApplicationThemeHelper
    {
        public static string ApplicationThemeName { get; set; }
    }

    public class Theme
    {
        public static readonly Theme Office2019Black = new Theme("Office2019Black");

        private Theme(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
    }
}
