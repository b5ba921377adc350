using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Tests;

public sealed class SessionHistoryReaderTests
{
    [Fact]
    public async Task SavedHistoryReadsBackAsSessionsWithStoredScreenshots()
    {
        // Each test gets its own fresh temporary folder, so history files from other runs never
        // end up among the files being read.
        var folder = Directory.CreateTempSubdirectory("melvalin-history-").FullName;
        var screenshot = Path.Combine(folder, "shot.png");
        await File.WriteAllBytesAsync(screenshot, [1, 2, 3]);
        // The file name carries the day. The second test shows that a header without a date takes
        // its date from this name.
        var historyFile = Path.Combine(folder, "2026-01-02.txt");
        await File.WriteAllLinesAsync(historyFile,
        [
            "Старт сессии: 2026-01-02 10:00:00",
            "Окончание сессии: 2026-01-02 10:30:00",
            "",
            "2026-01-02 10:00:05 Интервьюер: Расскажите о себе",
            $"2026-01-02 10:00:10 {SessionScreenshotReference.CreateLocalMarkdown(screenshot)}",
            $"2026-01-02 10:00:15 {SessionScreenshotReference.CreateLocalMarkdown(Path.Combine(folder, "deleted.png"))}",
            "2026-01-02 10:00:20 ИИ: Я разработчик",
            ""
        ]);

        var document = await SessionHistoryReader.ReadAsync([historyFile]);

        var day = Assert.Single(document.Days);
        Assert.Equal(new DateOnly(2026, 1, 2), day.Date);
        var session = Assert.Single(day.Sessions);
        // Only three entries come back, not four. The reference to deleted.png, which was never
        // written, leaves no entry.
        Assert.Collection(session.Entries,
            entry => Assert.Equal((SessionHistorySpeaker.Interviewer, "Расскажите о себе"), (entry.Speaker, entry.Text)),
            entry => Assert.Equal(screenshot, entry.ScreenshotPath),
            entry => Assert.Equal((SessionHistorySpeaker.Ai, "Я разработчик"), (entry.Speaker, entry.Text)));
    }

    [Fact]
    public async Task ATimeWithoutSecondsTakesTheDateOfItsFile()
    {
        var folder = Directory.CreateTempSubdirectory("melvalin-history-").FullName;
        var historyFile = Path.Combine(folder, "2024-03-01.txt");
        await File.WriteAllLinesAsync(historyFile, ["Старт сессии: 10:15", "", "Интервьюер: Расскажите о себе", ""]);

        var day = Assert.Single((await SessionHistoryReader.ReadAsync([historyFile])).Days);

        var reference = new SessionHistorySessionReference(day.Date, 0, Assert.Single(day.Sessions));
        // The header gives only 10:15. The formatted value takes its day from the file name and
        // shows zero seconds.
        Assert.Equal("01.03.2024 10:15:00", SessionHistorySessionTimeFormatter.Format(reference));
    }
}
