using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Tests;

public sealed class UpdateVersionHelperTests
{
    [Fact]
    public void VersionsCompareAsNumbersNotAsText()
    {
        // Text order would rank 1.9.0 above 1.10.0, and the unparsable id must not be picked.
        var versions = new[] { "1.9.0", "1.10.0", "not-a-version" }
            .Select(id => new ClientVersionDto { VersionId = id });

        Assert.Equal("1.10.0", UpdateVersionHelper.GetLatest(versions)?.VersionId);
        Assert.True(UpdateVersionHelper.IsNewerThan("1.10.0", "1.9.0"));
        Assert.False(UpdateVersionHelper.IsNewerThan("1.10.0", "not-a-version"));
    }
}
