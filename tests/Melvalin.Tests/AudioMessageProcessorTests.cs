using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Models;

namespace Melvalin.Tests;

public sealed class AudioMessageProcessorTests
{
    private static async Task<T> Within<T>(TaskCompletionSource<T> source)
    {
        // Five seconds bound the wait, so an event that is never raised fails the test instead of
        // hanging it.
        return await source.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task ResultsAreRaisedByTypeAndNoticesUpdateTheStatus()
    {
        var partial = new TaskCompletionSource<SpeechRecognizeResultMessage>();
        var final = new TaskCompletionSource<SpeechRecognizeResultMessage>();
        var status = new TaskCompletionSource<string>();
        // These messages never touch the chat, so the processor runs without one.
        var processor = new AudioMessageProcessor(null!, text => status.TrySetResult(text), () => Task.CompletedTask, AudioSourceType.MICROPHONE);
        processor.PartialMessageReceived += message => partial.TrySetResult(message);
        processor.FinalMessageReceived += message => final.TrySetResult(message);

        // The quoted alternative keeps its inner comma.
        processor.ProcessServerMessage("type=PARTIAL, alternatives=[\"hello, wor\"]");
        // The JSON form is parsed too; a lowercase final_refinement is raised as a final message.
        processor.ProcessServerMessage("{\"type\":\"final_refinement\",\"alternatives\":[{\"text\":\"hello, world\"}]}");
        // Surrounding spaces are trimmed; only the status change is checked, not its text.
        processor.ProcessServerMessage(" [START_RECOGNIZE] ");

        var partialMessage = await Within(partial);
        Assert.Equal(("PARTIAL", AudioSourceType.MICROPHONE), (partialMessage.Type, partialMessage.Source));
        Assert.Equal(["hello, wor"], partialMessage.Alternatives);
        Assert.Equal(["hello, world"], (await Within(final)).Alternatives);
        Assert.False(string.IsNullOrEmpty(await Within(status)));
    }
}
