/*
 * Maps the two raw audio source codes to Russian display labels for a binding, and maps the labels
 * back. Any other string passes through unchanged, a non-string value becomes its ToString text,
 * and null becomes an empty string, so unknown values round-trip as they are.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace CyroBex.Utils;

/// <summary>
/// Преобразует значение AudioSourceType («SPEAKER»/«MICROPHONE») в читаемую подпись на русском
/// и обратно — для ComboBox с выбором источника аудио.
/// </summary>
public class AudioSourceTypeDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string raw)
        {
            return raw switch
            {
                "SPEAKER" => "Динамики",
                "MICROPHONE" => "Микрофон",
                _ => value?.ToString() ?? string.Empty
            };
        }
        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string raw)
        {
            // This switch must stay the exact inverse of the one in Convert, or an edited label
            // would be written back to the source as plain text.
            return raw switch
            {
                "Динамики" => "SPEAKER",
                "Микрофон" => "MICROPHONE",
                _ => value?.ToString() ?? string.Empty
            };
        }
        return value?.ToString() ?? string.Empty;
    }
}
