using System.Windows;

namespace TellaLor
{
    /// <summary>
    /// The program's start: opens MainWindow, which signs the user in.
    /// </summary>
    public partial class App : Application
    {
    }
}
