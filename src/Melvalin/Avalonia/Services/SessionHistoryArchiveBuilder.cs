/*
 * Packs the given transcript files into an in-memory ZIP and returns its bytes. Paths that do not
 * exist or lack a .txt extension (in any case) are skipped, and each kept file becomes one entry
 * named by its file name, using fastest compression. Files whose text has no screenshot references
 * are copied byte for byte. The rest are rewritten as UTF-8 without a BOM after their reference
 * lines are removed.
 */
using System.IO.Compression;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryArchiveBuilder
{
    public static async Task<byte[]> CreateZipAsync(
        IEnumerable<string> filePaths,
        CancellationToken cancellationToken)
    {
        await using MemoryStream memory = new();
        // leaveOpen true keeps the memory stream usable after the archive is disposed. Disposal at
        // the end of this block writes the ZIP directory, so the bytes are complete only after the
        // block closes.
        using (ZipArchive archive = new(memory, ZipArchiveMode.Create, true))
        {
            foreach (string path in filePaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!File.Exists(path) || !string.Equals(
                        Path.GetExtension(path),
                        ".txt",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                ZipArchiveEntry entry = archive.CreateEntry(
                    Path.GetFileName(path),
                    CompressionLevel.Fastest);
                await using Stream entryStream = entry.Open();
                string content = await File.ReadAllTextAsync(path, System.Text.Encoding.UTF8, cancellationToken)
                    .ConfigureAwait(false);
                if (!SessionScreenshotReference.ContainsReferences(content))
                {
                    await using FileStream source = File.OpenRead(path);
                    await source.CopyToAsync(entryStream, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                string withoutScreenshots = SessionScreenshotReference.RemoveReferenceLines(content);
                await using StreamWriter writer = new(
                    entryStream,
                    new System.Text.UTF8Encoding(false),
                    bufferSize: 81920,
                    leaveOpen: true);
                await writer.WriteAsync(withoutScreenshots.AsMemory(), cancellationToken).ConfigureAwait(false);
                await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        return memory.ToArray();
    }
}
