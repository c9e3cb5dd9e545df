/*
 * Converts a nullable decimal to WPF visibility: null or zero collapses the element, and any other
 * number shows it. Converting back throws.
 */
using System;
using System.Windows;
using System.Windows.Data;



namespace Solvelin.Ace.UI
{
    [ValueConversion(typeof(bool?), typeof(Visibility))]
    public class VisibilityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A bool or any other non-decimal value becomes null here, so it also collapses.
            decimal? fValue = value as decimal?;
            if (fValue == null || fValue == 0)
            {
                return System.Windows.Visibility.Collapsed;
            }
            return System.Windows.Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
