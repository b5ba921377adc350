/*
 * Asks the update API for newer versions and decides whether to show the announcement. The request
 * sends the app version, user id, language tag, a fixed "mac" source, domain and stored token. The
 * decision rests on the ShowUpdates and LastIgnoredUpdateVersion config keys. MarkUpdatesShown
 * turns ShowUpdates off and records the latest version as ignored, and a later check turns showing
 * back on once IsNewerThan reports a release beyond the ignored one. Any exception is logged and
 * yields UpdateCheckResult.None.
 */
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Services;

internal sealed class UpdateCheckService
{
    private const string UpdateSource = "mac";
    private readonly UpdateApiService _apiService = new();

    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        try
        {
            var response = await _apiService.GetUpdatesAsync(
                    Const.VERSION,
                    AppState.UserId ?? string.Empty,
                    TranslationManager.GetCurrentLanguageTag(),
                    UpdateSource,
                    ClientDomainSettings.CurrentDomain,
                    UserInfoStore.LoadUserInfo()?.Token)
                .ConfigureAwait(false);

            if (response?.NewVersionAvailable != true ||
                response.AvailableVersions == null ||
                response.AvailableVersions.Count == 0)
            {
                return UpdateCheckResult.None;
            }

            var sortedVersions = UpdateVersionHelper.SortVersions(response.AvailableVersions);
            // Element 0 of the sorted list is treated as the latest version.
            var latest = sortedVersions.Count > 0 ? sortedVersions[0] : null;

            if (latest == null)
            {
                return UpdateCheckResult.None;
            }

            var showUpdates = AppState.Config.GetBool("ShowUpdates", true);
            var lastIgnoredVersion = AppState.Config.GetString("LastIgnoredUpdateVersion", string.Empty);
            // While hidden, showing resumes only when the latest version is newer than the ignored
            // one. The config is saved at once, so the reset persists even if the announcement is
            // never displayed.
            if (!showUpdates && !string.IsNullOrEmpty(lastIgnoredVersion))
            {
                if (UpdateVersionHelper.IsNewerThan(latest.VersionId, lastIgnoredVersion))
                {
                    AppState.Config.SetBool("ShowUpdates", true);
                    AppState.Config.SetString("LastIgnoredUpdateVersion", string.Empty);
                    AppState.Config.Save();
                    showUpdates = true;
                }
            }
            else if (showUpdates && !string.IsNullOrEmpty(lastIgnoredVersion) && UpdateVersionHelper.IsNewerThan(latest.VersionId, lastIgnoredVersion))
            {
                AppState.Config.SetString("LastIgnoredUpdateVersion", string.Empty);
                AppState.Config.Save();
            }

            return showUpdates ? new UpdateCheckResult(true, sortedVersions) : UpdateCheckResult.None;
        }
        catch (Exception ex)
        {
            LogHelper.Log("Error checking updates.", ex);
            return UpdateCheckResult.None;
        }
    }

    public void MarkUpdatesShown(IEnumerable<ClientVersionDto> availableVersions)
    {
        // An empty list changes nothing; otherwise the latest version is recorded as ignored and
        // showing is turned off.
        var latest = UpdateVersionHelper.GetLatest(availableVersions);
        if (latest == null)
        {
            return;
        }

        AppState.Config.SetString("LastIgnoredUpdateVersion", latest.VersionId);
        AppState.Config.SetBool("ShowUpdates", false);
        AppState.Config.Save();
        LogHelper.Log($"[Updates] Update announcement marked as shown. version={latest.VersionId}", null);
    }
}

internal sealed class UpdateCheckResult
{
    public UpdateCheckResult(bool shouldShow, List<ClientVersionDto> availableVersions)
    {
        ShouldShow = shouldShow;
        AvailableVersions = availableVersions;
    }

    public bool ShouldShow { get; }
    public List<ClientVersionDto> AvailableVersions { get; }
    /// <summary>
    /// Shared "don't show" result with an empty version list.
    /// </summary>
    public static readonly UpdateCheckResult None = new(false, []);
}
