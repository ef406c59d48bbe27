/*
 * Declares a bare Visibility enum and an empty abstract Brush under the WPF namespaces.
 */
namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }
}

namespace System.Windows.Media
{
    public abstract class Brush
    {
    }
}
