using System.Runtime.CompilerServices;

// The windows share one headless UI thread and the tests one stand-in server: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melvalin.Tests;

/// <summary>
/// Points the program's user data folder (config, logs) at a temporary folder for the whole test
/// run, before any test touches it, so tests never write into the real user's folders. Tests that
/// change the config file or the current server host join the "UserData" collection, which runs
/// them one at a time.
/// </summary>
internal static class UserDataFolder
{
    [ModuleInitializer]
    internal static void Redirect()
    {
        var root = Path.Combine(Path.GetTempPath(), "melvalin-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        Environment.SetEnvironmentVariable("APPDATA", root);
    }
}

[CollectionDefinition("UserData", DisableParallelization = true)]
public sealed class UserDataCollection
{
}
