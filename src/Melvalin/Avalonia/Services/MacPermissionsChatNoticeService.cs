using ChatWindow.Localization;
using System;
using System.Linq;
using System.Text;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// Builds the first-chat notice that asks users to enable required macOS privacy permissions.
/// </summary>
internal static class MacPermissionsChatNoticeService
{
    /// <summary>
    /// Returns a chat notice for missing macOS privacy permissions, or null when nothing is missing.
    /// </summary>
    public static string? BuildMissingPermissionsMessage()
    {
        // Off macOS this returns null, the same as when nothing is missing.
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }

        var missing = MacPermissionService
            .GetRequiredPermissionStates()
            .Where(permission => !permission.IsGranted)
            .ToArray();

        if (missing.Length == 0)
        {
            return null;
        }

        var builder = new StringBuilder();
        builder.AppendLine(TranslationManager.GetUiTranslation("mac_permissions_chat_missing_title"));

        // Each missing permission gets one line of the form "- Name: [link text](settings uri)".
        foreach (var permission in missing)
        {
            var linkText = TranslationManager.GetUiTranslation("mac_permissions_chat_open_settings");
            var linkUri = MacPermissionService.GetSystemSettingsUri(permission.Kind);
            builder.Append("- ")
                .Append(permission.DisplayName)
                .Append(": [")
                .Append(linkText)
                .Append("](")
                .Append(linkUri)
                .AppendLine(")");
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }
}
