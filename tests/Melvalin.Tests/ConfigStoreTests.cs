using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Tests;

/// <summary>
/// Shares the saved user config with the other UserData tests.
/// </summary>
[Collection("UserData")]
public sealed class ConfigStoreTests
{
    [Fact]
    public void SavedSettingsComeBackAfterReloadAndReachRuntimeConfiguration()
    {
        var store = JsonConfigStore.Load();
        store.SetString("SttModel", "RU");
        // The stored 0 comes back as SPEAKER in the runtime configuration.
        store.SetInt("AudioSourceType", 0);
        store.SetBool("SaveRequestHistory", true);
        store.SetDouble("ScreenCenterRatio", 0.25);
        store.SetList("DefaultForeignInterviewAudioLanguages", new List<string> { "English", "Русский" });
        store.Save();

        // A fresh Load reads what Save wrote, not the first store's memory.
        var reloaded = JsonConfigStore.Load();
        Assert.Equal("RU", reloaded.GetString("SttModel", string.Empty));
        Assert.True(reloaded.GetBool("SaveRequestHistory", false));
        Assert.Equal(0.25, reloaded.GetDouble("ScreenCenterRatio", 0));
        Assert.Equal(["English", "Русский"], reloaded.GetList<string>("DefaultForeignInterviewAudioLanguages"));

        var runtime = AppState.ReloadRuntimeConfig();
        Assert.Equal(SttModel.RU, runtime.SttModel);
        Assert.Equal(AudioSourceType.SPEAKER, runtime.AudioSourceType);
        Assert.True(runtime.SaveRequestHistory);
        Assert.Equal(0.25, runtime.ScreenCenterRatio);
    }
}
