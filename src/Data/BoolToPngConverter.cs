using System;
using System.Globalization;
using System.Windows.Data;

namespace FidoKeyManager.Data;

/// <summary>
/// Converts a C# bool into the corresponding pack://application:,,,/Resources/... PNG path.
/// - True => "pack://application:,,,/Resources/Success.png"
/// - False => "pack://application:,,,/Resources/Fail.png"
/// </summary>
public class BoolToPngConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a real bool maps to an image path. Null and every other type fall through to the
        // empty string.
        if (value is bool b)
        {
            string name = b ? "Success" : "Fail";
            return $"pack://application:,,,/Resources/{name}.png";
        }

        // IconImage treats an empty path as having no mask.
        return "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // This converter only converts one way.
        throw new NotSupportedException();
    }
}
