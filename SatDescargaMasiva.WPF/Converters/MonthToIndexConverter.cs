/*
 * Converts a 1-based month number to a 0-based list index for a WPF binding and back, so a value
 * that is not an int falls back to index 0 or month 1.
 */
using System.Globalization;
using System.Windows.Data;

namespace SatDescargaMasiva.WPF.Converters;

public class MonthToIndexConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // For example, month 3 becomes index 2, and ConvertBack turns index 2 back into 3.
        if (value is int month)
        {
            // Convierte 1-indexed (Enero=1) a 0-indexed (Enero=0)
            return month - 1;
        }
        return 0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int index)
        {
            // Convierte 0-indexed a 1-indexed
            return index + 1;
        }
        return 1;
    }
}
