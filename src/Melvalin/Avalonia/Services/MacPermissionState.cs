namespace Melvalin.Avalonia.Services;

/// <summary>
/// Represents one platform permission shown by the macOS permission center.
/// </summary>
internal sealed record MacPermissionState(
    MacPermissionKind Kind,
    string DisplayName,
    string Description,
    bool IsGranted);
