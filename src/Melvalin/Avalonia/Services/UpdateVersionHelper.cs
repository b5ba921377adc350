/*
 * Orders release entries newest first by numeric version and tests whether one version string is
 * newer than another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class UpdateVersionHelper
{
    public static List<ClientVersionDto> SortVersions(IEnumerable<ClientVersionDto>? versions)
    {
     return (versions ?? Enumerable.Empty<ClientVersionDto>())
      .Where(static version => version is not null)
      .OrderByDescending(static version => TryParse(version.VersionId, out var parsed) ? parsed : new Version(0, 0, 0, 0))
      .ThenByDescending(static version => version.VersionId, StringComparer.OrdinalIgnoreCase)
      .ToList();
    }

    public static ClientVersionDto? GetLatest(IEnumerable<ClientVersionDto>? versions)
    {
     return SortVersions(versions).FirstOrDefault();
    }

    /// <summary>
    /// False if either string fails to parse.
    /// </summary>
    public static bool IsNewerThan(string? candidateVersion, string? referenceVersion)
    {
     return TryParse(candidateVersion, out var candidate)
         && TryParse(referenceVersion, out var reference)
         && candidate > reference;
    }

    private static bool TryParse(string? value, out Version version)
    {
     return Version.TryParse(value, out version!);
    }
}
