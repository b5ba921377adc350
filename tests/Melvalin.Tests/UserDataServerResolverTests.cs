using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Tests;

/// <summary>
/// Tests in the UserData collection run one at a time, since AppState and ServerUriManager are
/// static.
/// </summary>
[Collection("UserData")]
public sealed class UserDataServerResolverTests
{
    [Fact]
    public async Task SavedUserDataHostBecomesCurrentWithoutProbing()
    {
        AppState.Config = JsonConfigStore.Load();
        AppState.Config.SetString("ApiWithUserData", "http://127.0.0.1:1");

        await UserDataServerResolver.EnsureServerForUserByUserIdAsync("user-1");

        Assert.Equal("http://127.0.0.1:1", ServerUriManager.RestServerUri);
    }
}
