/*
 * Shows the "light" and "dark" theme keys as Russian labels and maps the labels back, passing
 * other strings through unchanged. Unlike the other converters, it returns non-string values, null
 * included, exactly as received.
 */
using System;
using Avalonia.Data.Converters;
using System.Globalization;

namespace CyroBex.Utils;

public class ThemeDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string stringValue)
        {
            return stringValue switch
            {
                "light" => "Светлая",
                "dark" => "Темная",
                _ => stringValue
            };
        }
        // The null-forgiving operator lets a null value reach the binding despite the non-nullable
        // return type.
        return value!;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string stringValue)
        {
            return stringValue switch
            {
                "Светлая" => "light",
                "Темная" => "dark",
                _ => stringValue
            };
        }
        return value!;
    }
}
