/*
 * Translates speech-model codes to Russian labels for display and maps a chosen label back to its
 * code. For the two known codes each direction inverts the other. Any other string passes through
 * unchanged, non-strings become their ToString text, and null becomes "".
 */
using System;
using Avalonia.Data.Converters;
using System.Globalization;

namespace CyroBex.Utils;

public class SttModelDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string stringValue)
        {
            // For example, "RU" is shown as the Russian-only label, while an unrecognised code is
            // shown as it is.
            return stringValue switch
            {
                "MULTI_LANG_STREAM" => "Русский + Иностранный",
                "RU" => "Русский",
                _ => value?.ToString() ?? string.Empty
            };
        }
        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string stringValue)
        {
            return stringValue switch
            {
                "Русский + Иностранный" => "MULTI_LANG_STREAM",
                "Русский" => "RU",
                _ => value?.ToString() ?? string.Empty
            };
        }
        // A null value yields "" here, not null.
        return value?.ToString() ?? string.Empty;
    }
}
