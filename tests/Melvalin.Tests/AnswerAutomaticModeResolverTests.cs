using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Tests;

public sealed class AnswerAutomaticModeResolverTests
{
    [Fact]
    public void OnlyAutomaticRecognitionAnswersByItself()
    {
        Assert.True(AnswerAutomaticModeResolver.IsEnabled(RecognizeMode.AUTO));
        Assert.False(AnswerAutomaticModeResolver.IsEnabled(RecognizeMode.MANUAL));
    }
}
