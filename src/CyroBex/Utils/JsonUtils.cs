/*
 * Serializes any value to JSON text with shared options, either compact or indented. Null gives
 * the literal text null, and any serialization exception is swallowed and replaced by a
 * placeholder string that names the static type T. ToCompactJson is the only extension method.
 */
using System.Text.Json;

namespace CyroBex.Utils;

public static class JsonUtils
{
    private static readonly JsonSerializerOptions _compactOptions = new()
    {
        WriteIndented = false
    };

    private static readonly JsonSerializerOptions _prettyOptions = new()
    {
        WriteIndented = true
    };

    public static string ToCompactJson<T>(this T obj)
    {
        if (obj == null)
            return "null";
        try
        {
            return JsonSerializer.Serialize(obj, _compactOptions);
        }
        catch
        {
            return "<ошибка сериализации: " + typeof(T).Name + ">";
        }
    }

    public static string ToPrettyJson<T>(T obj)
    {
        if (obj == null)
            return "null";
        try
        {
            return JsonSerializer.Serialize(obj, _prettyOptions);
        }
        catch
        {
            return "<ошибка сериализации: " + typeof(T).Name + ">";
        }
    }
}
