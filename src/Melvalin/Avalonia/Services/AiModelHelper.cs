namespace Melvalin.Avalonia.Services;


using Melvalin.Avalonia.Models;

// Разрешает размер шаблона выбранной модели.
internal static class AiModelHelper
{
	// Возвращает максимальный размер шаблона из серверного описания модели.
	public static int GetMaxTemplateSize(string modelName)
	{
		// With the user's own API key, the template size is never limited.
		if (AppState.RuntimeConfig?.UseCustomApiKey ?? false)
			return int.MaxValue;

		return AiResponseModeConfigurationService.GetMaxTemplateSize(modelName);
	}
}
