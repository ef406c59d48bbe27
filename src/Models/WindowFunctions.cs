/*
 * Searches the application's open windows for the first whose Uid equals the given code, returning
 * null if none does.
 */
using TellaLor.Pages;
using System.Windows;

namespace TellaLor.Models
{
    public class WindowFunctions
    {
        public static Window GetPopupWindow(string code)
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window.Uid == code)
                {
                    return window;
                }
            }
            return null;
        }
    }
}
