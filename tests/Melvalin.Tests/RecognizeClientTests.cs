using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Recognize;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;

namespace Melvalin.Tests;

[Collection("UserData")]
public sealed class RecognizeClientTests
{
    [Fact]
    public async Task AClientDisposedRightAfterItsHandshakeLeavesNoFaultedTask()
    {
        var faults = new List<Exception>();
        EventHandler<UnobservedTaskExceptionEventArgs> record = (_, e) => { lock (faults) faults.Add(e.Exception); };
        TaskScheduler.UnobservedTaskException += record;
        try
        {
            ServerUriManager.SetCurrentHost(StandInAccount.Host);
            AppState.UserId = "1";
            var config = new RuntimeConfiguration();
            // Disposed on the thread that connected, as a session that fails to start does: the
            // receive loop then often starts after the dispose, so the close is repeated.
            for (var i = 0; i < 100; i++)
            {
                var client = new RecognizeClient(null!, new RuntimeTemplateProvider(config));
                Assert.True(await client.ConnectAsync(config, AudioSourceType.MICROPHONE).ConfigureAwait(false));
                client.Dispose();
            }

            await HeadlessUi.WaitUntilAsync(() => ThreadPool.PendingWorkItemCount == 0);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        finally
        {
            TaskScheduler.UnobservedTaskException -= record;
        }

        // Only this client's faults: another test's unobserved task may be collected here too.
        lock (faults)
            Assert.DoesNotContain(faults, e => e.ToString().Contains(nameof(RecognizeClient)));
    }
}
