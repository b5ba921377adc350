using System.IO;
using System.Text.Json;

namespace Melvalin.Avalonia.Services;

internal sealed class UserInfo
{
    public string UserId { get; set; } = string.Empty;
    public string Nickname { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}

/// <summary>
/// The signed-in user and the token, kept in user.json beside the config so a restart skips the
/// login window while the token is valid.
/// </summary>
internal static class UserInfoStore
{
    private static string FilePath => Path.Combine(UserDataPaths.ConfigDirectory, "user.json");

    public static UserInfo? LoadUserInfo()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<UserInfo>(File.ReadAllText(FilePath))
                : null;
        }
        catch (Exception ex)
        {
            LogHelper.Log("Не удалось прочитать данные пользователя: " + ex.Message, ex);
            return null;
        }
    }

    public static void SaveUserInfo(UserInfo info)
    {
        UserDataPaths.CreateDirectory(UserDataPaths.ConfigDirectory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(info));
        if (OperatingSystem.IsMacOS())
            MacDirectoryPermissionHelper.SetUserFilePermissions(FilePath);
    }

    public static void ClearUserInfo()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}

internal static class JwtTokenHelper
{
    /// <summary>
    /// True when the token's "exp" claim (seconds since 1970) is still ahead; a token that cannot
    /// be read counts as expired.
    /// </summary>
    public static bool IsTokenValid(string? token)
    {
        var parts = token?.Split('.') ?? [];
        if (parts.Length < 2)
            return false;

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Convert.FromBase64String(payload));
            return document.RootElement.TryGetProperty("exp", out var exp)
                   && exp.TryGetInt64(out var seconds)
                   && DateTimeOffset.FromUnixTimeSeconds(seconds) > DateTimeOffset.UtcNow;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentOutOfRangeException)
        {
            return false;
        }
    }
}
