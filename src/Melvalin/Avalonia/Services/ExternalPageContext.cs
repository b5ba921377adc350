/*
 * Exposes the configured server base URI and the UI language (default "ru"), each also
 * percent-encoded for use as a URI data value.
 */
namespace Melvalin.Avalonia.Services
{
    internal static class ExternalPageContext
    {
        public static string CurrentServerUri => NormalizeBaseUri(Const.REST_SERVER_URI);

        public static string CurrentLanguageTag => AppState.Config.GetString("Language", "ru");

        public static string EncodeServerUri()
        {
            return Uri.EscapeDataString(CurrentServerUri);
        }

        public static string EncodeLanguageTag()
        {
            return Uri.EscapeDataString(CurrentLanguageTag);
        }

        private static string NormalizeBaseUri(string value)
        {
            // Turns null into an empty string and trims whitespace and trailing slashes, so "a/b/"
            // gives "a/b".
            return (value ?? string.Empty).Trim().TrimEnd('/');
        }
    }
}
