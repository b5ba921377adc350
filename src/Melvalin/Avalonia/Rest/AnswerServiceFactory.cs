using System.Net.Http;
using Melvalin.Avalonia.Services;
namespace Melvalin.Avalonia.Rest;

/// <summary>
/// Фабрика для создания сервиса ответов
/// </summary>
internal static class AnswerServiceFactory {

    /// <summary>
    /// Создает сервис ответов
    /// </summary>
    public static IAnswerService Create(ITemplateProvider templateProvider) {
        // Each call makes a new service with its own HttpClient, which the caller must dispose.
        return new AnswerRequestRestService(templateProvider);
    }
}
