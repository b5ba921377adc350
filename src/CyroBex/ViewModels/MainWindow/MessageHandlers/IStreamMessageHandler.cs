/*
 * Handlers for typed stream messages: each exposes its Type and handles a type and payload
 * asynchronously.
 */
using CyroBex.ViewModels.MainWindow;
using System.Threading.Tasks;

namespace CyroBex.ViewModels.MainWindow.MessageHandlers
{
    public interface IStreamMessageHandler
    {
        string Type { get; }
        Task HandleAsync(string type, string payload);
    }
}
