using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;

namespace Melvalin.Tests;

[Collection("UserData")]
public sealed class SessionHistoryWindowTests
{
    [Fact]
    public Task SavedHistoryOpensOnItsDayAndExportsAndCountsStatistics() => HeadlessUi.Run(async () =>
    {
        AppState.Config = JsonConfigStore.Load();
        ServerUriManager.SetCurrentHost("https://api.melvalin.com");
        Directory.CreateDirectory(UserDataPaths.ChatHistoryDirectory);
        // Files left by earlier tests are removed first, so the export below holds exactly one
        // entry.
        foreach (var old in Directory.GetFiles(UserDataPaths.ChatHistoryDirectory))
            File.Delete(old);
        await File.WriteAllLinesAsync(Path.Combine(UserDataPaths.ChatHistoryDirectory, "2026-03-04.txt"),
        [
            "Старт сессии: 2026-03-04 09:00:00",
            "Окончание сессии: 2026-03-04 09:20:00",
            "",
            "2026-03-04 09:00:05 Интервьюер: Что такое индекс",
            "2026-03-04 09:00:09 ИИ: Структура для быстрого поиска",
            ""
        ]);
        var owner = new Window();
        owner.Show();

        // sessionDate chooses the day the window opens on; ShownDate is checked against it.
        await SessionHistoryWindowService.OpenAsync(owner, sessionDate: new DateOnly(2026, 3, 4));

        var window = Assert.Single(owner.OwnedWindows.OfType<SessionHistoryWindow>());
        Assert.Equal(new DateOnly(2026, 3, 4), window.ShownDate);

        // A new GUID name keeps concurrent or repeated runs from writing into the same archive.
        var archive = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        await window.ExportArchiveAsync(archive);
        using (var zip = ZipFile.OpenRead(archive))
            Assert.Equal("2026-03-04.txt", Assert.Single(zip.Entries).Name);

        await window.ShowStatisticsAsync();
        // Seven words in total: three in the question and four in the answer.
        Assert.Contains(window.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.Contains("words: 7") == true);
        window.Close();
        owner.Close();
    });
}
