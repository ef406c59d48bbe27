/*
 * Sizes a window to a fraction of the primary screen and centers it there.
 */
using System.Windows;

namespace TellaLor.Resolution
{
    public static class ResolutionHelper
    {
        public static void AdjustWindowSize(Window window, double WidthRatio, double HeightRatio)
        {
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;

            // With a ratio of 0.5 on a screen 1920 wide, Width is 960 and Left is (1920 − 960) / 2
            // = 480.
            window.Width = screenWidth * WidthRatio;
            window.Height = screenHeight * HeightRatio;

            // Center the window on the screen
            window.Left = (screenWidth - window.Width) / 2;
            window.Top = (screenHeight - window.Height) / 2;
        }
    }
}
