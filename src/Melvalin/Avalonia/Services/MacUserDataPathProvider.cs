using System.IO;

namespace Melvalin.Avalonia.Services;

/// <summary>
/// ~/Library/Application Support/Melvalin; data left beside the bundle is moved here by
/// LegacyUserDataImporter.
/// </summary>
internal sealed class MacUserDataPathProvider : UserDataPathLayout
{
    public MacUserDataPathProvider()
        : base(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", Const.APP_NAME))
    {
    }
}
