/*
 * One-way binding converter that scales a value by WindowHeight / 15: with WindowHeight 300, a
 * value of 4 becomes 80.
 */
using TellaLor;
using System;
using System.Windows.Data;

namespace TellaLor.Pages
{
    public class HeightConverter : IValueConverter
    {
        public double WindowHeight { get; set; }
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed double; a boxed int fails this cast.
            return (WindowHeight / 15) * (double)value;
        }
        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
