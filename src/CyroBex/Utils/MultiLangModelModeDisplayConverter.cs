/*
 * Maps stored segmentation-mode codes to Russian display labels for Avalonia bindings and maps the
 * labels back. The two switch tables mirror each other, so a new code needs an entry in both. The
 * empty string stands for "not selected". Unknown strings and non-string values pass through as
 * their ToString text, and null becomes an empty string.
 */
using System;
using Avalonia.Data.Converters;
using System.Globalization;

namespace CyroBex.Utils;

public class MultiLangModelModeDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string stringValue)
        {
            return stringValue switch
            {
                "" => "Не выбрано",
                "BY_SILENCE" => "По тишине (BY_SILENCE)",
                "BY_PERIOD" => "По периоду (BY_PERIOD)",
                _ => value?.ToString() ?? string.Empty
            };
        }
        // Non-strings are returned as text, so a null binding value yields "" rather than null.
        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string stringValue)
        {
            // The "not selected" label turns back into "", which keeps the round trip exact for
            // all three known values.
            return stringValue switch
            {
                "Не выбрано" => "",
                "По тишине (BY_SILENCE)" => "BY_SILENCE",
                "По периоду (BY_PERIOD)" => "BY_PERIOD",
                _ => value?.ToString() ?? string.Empty
            };
        }
        return value?.ToString() ?? string.Empty;
    }
}
