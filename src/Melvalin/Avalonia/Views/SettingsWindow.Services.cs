using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ChatWindow.Localization;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal static class LoginTelemetryService
{
    /// <summary>
    /// Tells the server the user signed out; a failure is only logged, so logout always goes on.
    /// </summary>
    public static async Task SendLogoutAsync()
    {
        try
        {
            using var response = await HttpClientProvider.GetClient()
                .PostAsJsonAsync(Const.REST_SERVER_URI + "/api/auth/logout", new { userId = AppState.UserId })
                .ConfigureAwait(false);
            LogHelper.Log("[Logout] Сервер ответил на выход: " + (int)response.StatusCode);
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Logout] Не удалось сообщить серверу о выходе: " + ex.Message, ex);
        }
    }
}

/// <summary>
/// The personal account pages on the site, opened in the browser for the signed-in user.
/// </summary>
internal static class PersonalAccountLinkService
{
    private static readonly string[] SupportedLanguages = ["ru", "en"];

    public static bool IsSupportedLanguage(string? language)
        => SupportedLanguages.Contains(language ?? string.Empty, StringComparer.OrdinalIgnoreCase);

    public static async Task<string> BuildOpenUrlAsync()
    {
        if (string.IsNullOrWhiteSpace(AppState.UserId))
            throw new InvalidOperationException("Войдите в аккаунт, чтобы открыть личный кабинет.");

        var uiUserId = await new UserService().GetUiUserIdAsync(AppState.UserId).ConfigureAwait(false);
        var language = TranslationManager.GetCurrentLanguageTag();
        return $"{Const.REST_SERVER_URI}/account?lang={Uri.EscapeDataString(language)}&uid={Uri.EscapeDataString(uiUserId)}";
    }

    public static void OpenUrl(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}

/// <summary>
/// Sends the saved session history files to the server and opens the page it makes of them.
/// </summary>
internal sealed class SessionShareService
{
    public static IEnumerable<string> FindSessionFiles()
        => Directory.Exists(UserDataPaths.SessionHistoryDirectory)
            ? Directory.EnumerateFiles(UserDataPaths.SessionHistoryDirectory, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal)
            : [];

    public async Task<string> SendAndBuildUrlAsync(IReadOnlyList<string> files)
    {
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(AppState.UserId), "userId");
        foreach (var file in files)
            content.Add(new ByteArrayContent(await File.ReadAllBytesAsync(file).ConfigureAwait(false)), "files", Path.GetFileName(file));
        using var response = await HttpClientProvider.GetClient().PostAsync(Const.REST_SERVER_URI + "/api/session-history/share", content).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var link = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim().Trim('"');
        return string.IsNullOrWhiteSpace(link) ? throw new InvalidOperationException("Сервер не вернул ссылку на историю.") : link;
    }

    public static void OpenUrl(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}

internal static class KnowledgeFilesService
{
    public static string FormatKnowledgeStatus(KnowledgeStatusResponse? status)
        => status?.Status switch
        {
            "IN_PROGRESS" => TranslationManager.GetUiTranslation("knowledge_processing_long"),
            "ERROR" => TranslationManager.GetUiTranslation("knowledge_processing_error"),
            "FINISHED" => TranslationManager.FormatUi("knowledge_processing_finished", (status.DataSizeBytes / (1024.0 * 1024.0)).ToString("F2")),
            _ => TranslationManager.GetUiTranslation("knowledge_no_data")
        };

    public static string FormatTotalSize(long totalSize)
        => totalSize > 0 ? (totalSize / (1024.0 * 1024.0)).ToString("F2") + " " + TranslationManager.GetUiTranslation("mb") : string.Empty;

    /// <summary>
    /// Fills the list with one line per file and returns their total size.
    /// </summary>
    public static long ReplaceKnowledgeFiles(global::Avalonia.Controls.Controls children, KnowledgeFilesResponse? response)
    {
        children.Clear();
        if (response?.Success != true)
            return 0;
        foreach (var file in response.Files)
            children.Add(new TextBlock { Text = file.Filename + "  " + FormatTotalSize(file.DataSizeBytes) });
        return response.Files.Sum(x => x.DataSizeBytes);
    }
}

internal sealed record MacStealthAppBundleResult(string AppName, string BundlePath);

/// <summary>
/// macOS: a copy of the running app bundle under another name and icon in ~/Applications, so the
/// program shows there under that name.
/// </summary>
internal static class MacStealthAppBundleService
{
    public static MacStealthAppBundleResult CreateBundle(string appName, string? iconPath)
    {
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("Маскировка приложения доступна только в macOS.");

        var name = string.Concat(appName.Trim().Split(Path.GetInvalidFileNameChars())).Trim();
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Недопустимое имя приложения.");

        var sourceBundle = FindRunningBundle() ?? throw new InvalidOperationException("Программа запущена не из пакета .app.");
        var targetBundle = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications", name + ".app");
        if (Directory.Exists(targetBundle))
            Directory.Delete(targetBundle, true);
        Directory.CreateDirectory(Path.GetDirectoryName(targetBundle)!);
        MacProcessRunner.RunOrThrow("/bin/cp", "-R", sourceBundle, targetBundle);

        var plist = Path.Combine(targetBundle, "Contents", "Info.plist");
        MacProcessRunner.RunOrThrow("/usr/bin/plutil", "-replace", "CFBundleName", "-string", name, plist);
        MacProcessRunner.RunOrThrow("/usr/bin/plutil", "-replace", "CFBundleDisplayName", "-string", name, plist);
        MacProcessRunner.RunOrThrow("/usr/bin/plutil", "-replace", "CFBundleIdentifier", "-string", "local.stealth." + Guid.NewGuid().ToString("N"), plist);
        if (!string.IsNullOrWhiteSpace(iconPath))
        {
            var icon = Path.Combine(targetBundle, "Contents", "Resources", "StealthIcon.icns");
            MacProcessRunner.RunOrThrow("/usr/bin/sips", "-s", "format", "icns", iconPath, "--out", icon);
            MacProcessRunner.RunOrThrow("/usr/bin/plutil", "-replace", "CFBundleIconFile", "-string", "StealthIcon.icns", plist);
        }

        MacProcessRunner.RunOrThrow("/usr/bin/codesign", "--force", "--deep", "--sign", "-", targetBundle);
        return new MacStealthAppBundleResult(name, targetBundle);
    }

    private static string? FindRunningBundle()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory != null && !directory.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            directory = directory.Parent;
        return directory?.FullName;
    }
}

internal static class MacStealthIconPreviewService
{
    /// <summary>
    /// A 64-pixel PNG of the picked icon: macOS converts any image format with sips; elsewhere the
    /// file is read as an image directly.
    /// </summary>
    public static byte[] CreatePngBytes(string iconPath)
    {
        if (OperatingSystem.IsMacOS())
        {
            var output = Path.Combine(Path.GetTempPath(), "stealth-icon-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                MacProcessRunner.RunOrThrow("/usr/bin/sips", "-s", "format", "png", "-Z", "64", iconPath, "--out", output);
                return File.ReadAllBytes(output);
            }
            finally
            {
                File.Delete(output);
            }
        }

        using var bitmap = new Bitmap(iconPath);
        using var stream = new MemoryStream();
        bitmap.Save(stream);
        return stream.ToArray();
    }
}

/// <summary>
/// The system colour picker: "choose color" on macOS, ChooseColor on Windows. Elsewhere there is
/// none and the colour stays as typed in its box.
/// </summary>
internal static class SystemColorDialog
{
    public static async Task<(bool Success, string Color)> TryShowAsync(Window owner, string? currentColor)
    {
        var current = ColorDialogColorHelper.ParseOrDefault(currentColor);
        try
        {
            if (OperatingSystem.IsMacOS())
                return await Task.Run(() => ShowMac(current));
            if (OperatingSystem.IsWindows())
                return ShowWindows(owner, current);
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Settings] Color dialog failed: " + ex.Message, ex);
            return (false, string.Empty);
        }

        LogHelper.Log("[Settings] Системный диалог выбора цвета недоступен на этой платформе");
        return (false, string.Empty);
    }

    private static (bool, string) ShowMac(Color current)
    {
        using var process = Process.Start(new ProcessStartInfo("/usr/bin/osascript")
        {
            ArgumentList = { "-e", $"choose color default color {{{ColorDialogColorHelper.ToMacComponent(current.R)}, {ColorDialogColorHelper.ToMacComponent(current.G)}, {ColorDialogColorHelper.ToMacComponent(current.B)}}}" },
            RedirectStandardOutput = true,
            UseShellExecute = false
        })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 && ColorDialogColorHelper.TryParseMacColorOutput(output, out var color)
            ? (true, ColorDialogColorHelper.ToHex(color))
            : (false, string.Empty);
    }

    private static (bool, string) ShowWindows(Window owner, Color current)
    {
        var customColors = Marshal.AllocCoTaskMem(16 * sizeof(int));
        try
        {
            for (var i = 0; i < 16; i++)
                Marshal.WriteInt32(customColors, i * sizeof(int), 0xFFFFFF);
            var choose = new ChooseColorInfo
            {
                lStructSize = Marshal.SizeOf<ChooseColorInfo>(),
                hwndOwner = owner.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero,
                rgbResult = current.R | (current.G << 8) | (current.B << 16),
                lpCustColors = customColors,
                Flags = 0x1 | 0x2 // CC_RGBINIT | CC_FULLOPEN
            };
            if (!ChooseColor(ref choose))
                return (false, string.Empty);
            var result = Color.FromRgb((byte)(choose.rgbResult & 0xFF), (byte)((choose.rgbResult >> 8) & 0xFF), (byte)((choose.rgbResult >> 16) & 0xFF));
            return (true, ColorDialogColorHelper.ToHex(result));
        }
        finally
        {
            Marshal.FreeCoTaskMem(customColors);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ChooseColorInfo
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public int rgbResult;
        public IntPtr lpCustColors;
        public int Flags;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public IntPtr lpTemplateName;
    }

    [DllImport("comdlg32.dll", EntryPoint = "ChooseColorW")]
    private static extern bool ChooseColor(ref ChooseColorInfo chooseColor);
}
