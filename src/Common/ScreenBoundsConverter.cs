/*
 * Converts a rectangle in device pixels to WPF device-independent units with the visual's
 * device-to-logical matrix, read once at construction; at 144 DPI, 300x150 becomes 200x100.
 */
using System.Windows;
using System.Windows.Media;

namespace TellaLor.Common
{
    public class ScreenBoundsConverter
    {
        private Matrix _transform;
        public ScreenBoundsConverter(Visual visual)
        {
            _transform = PresentationSource.FromVisual(visual).CompositionTarget.TransformFromDevice;
        }

        public Rect ConvertBounds(System.Drawing.Rectangle bounds)
        {
            Rect r = new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            r.Transform(_transform);
            return r;
        }
    }
}
