/*
 * Builds and parses hotkey action ids that carry an AI model selection, and makes a display label
 * for each one. An id is one of two prefixes followed by base64url-encoded UTF-8 text. The plain
 * prefix carries only the trimmed model name. The effort prefix carries a JSON object holding both
 * the model and the effort. CreateActionId and TryGetSelection mirror each other after trimming,
 * and parsing returns false instead of throwing on malformed ids.
 */
namespace Melvalin.Avalonia.Services;

using System;
using System.Text;
using System.Text.Json;

using Melvalin.Avalonia.Models;

// Регистрирует отдельную горячую клавишу для каждой модели ИИ.
internal static class AiModelHotkeyActions
{
	// Префиксы action id динамических моделей ИИ.
	public const string ActionIdPrefix = "SelectAiModel:";

	/// <summary>
	/// Ids with this prefix carry a JSON payload; neither prefix starts with the other, so an id
	/// matches at most one of them.
	/// </summary>
	public const string ActionIdWithEffortPrefix = "SelectAiModelEffort:";

	// Категория динамических действий в менеджере горячих клавиш.
	public const string Category = "Модели ИИ";

	// Формирует стабильный action id для технического имени модели.
	public static string CreateActionId(string aiModel)
	{
		// An empty effort always yields the plain-prefix form.
		return CreateActionId(aiModel, string.Empty);
	}

	public static string CreateActionId(string aiModel, string aiModelEffort)
	{
		string modelName = NormalizeModelName(aiModel);
		// The name is trimmed first, so a name made only of spaces is rejected as empty.
		if (string.IsNullOrWhiteSpace(modelName))
			throw new ArgumentException("AI model name cannot be empty.", nameof(aiModel));

		string effort = NormalizeEffort(aiModelEffort);
		// A blank or whitespace-only effort falls through to the plain form, so "x" with effort "
		// " gives the same id as "x" with no effort.
		if (!string.IsNullOrWhiteSpace(effort))
		{
			// The record is serialized with the property names AiModel and AiModelEffort, which
			// TryGetSelectionWithEffort reads back.
			string payload = JsonSerializer.Serialize(new ActionPayload(modelName, effort));
			return ActionIdWithEffortPrefix + EncodeText(payload);
		}

		return ActionIdPrefix + EncodeModelName(modelName);
	}

	// Проверяет, относится ли action id к динамическим моделям ИИ.
	public static bool IsActionId(string actionId)
	{
		// The comparison ignores case, so an id whose prefix differs only in letter case is still
		// recognized and parsed.
		return !string.IsNullOrWhiteSpace(actionId) &&
			(actionId.StartsWith(ActionIdPrefix, StringComparison.OrdinalIgnoreCase) ||
			 actionId.StartsWith(ActionIdWithEffortPrefix, StringComparison.OrdinalIgnoreCase));
	}

	// Извлекает техническое имя модели из action id.
	public static bool TryGetModel(string actionId, out string aiModel)
	{
		if (TryGetSelection(actionId, out AiModelHotkeySelection selection))
		{
			aiModel = selection.AiModel;
			return true;
		}

		aiModel = string.Empty;
		return false;
	}

	public static bool TryGetSelection(
		string actionId,
		out AiModelHotkeySelection selection)
	{
		// Null, blank or unprefixed ids end here without throwing.
		if (!IsActionId(actionId))
		{
			selection = default;
			return false;
		}

		if (actionId.StartsWith(ActionIdWithEffortPrefix, StringComparison.OrdinalIgnoreCase))
			return TryGetSelectionWithEffort(actionId, out selection);

		string encoded = actionId.Substring(ActionIdPrefix.Length);
		if (string.IsNullOrWhiteSpace(encoded))
		{
			selection = default;
			return false;
		}

		try
		{
			// Restores the padding and the standard alphabet before decoding; invalid base64
			// throws FormatException, which is caught below.
			byte[] bytes = Convert.FromBase64String(
				FromBase64Url(encoded));
			string modelName = NormalizeModelName(Encoding.UTF8.GetString(bytes));
			// A payload that decodes to only whitespace counts as no model.
			if (string.IsNullOrWhiteSpace(modelName))
			{
				selection = default;
				return false;
			}

			selection = new AiModelHotkeySelection(modelName, string.Empty);
			return true;
		}
		catch (FormatException)
		{
			selection = default;
			return false;
		}
		catch (ArgumentException)
		{
			selection = default;
			return false;
		}
	}

	// Формирует отображаемое имя горячей клавиши без технического action id.
	public static string CreateDisplayName(string aiModel, string aiModelEffort = "")
	{
		string effort = NormalizeEffort(aiModelEffort);
		string suffix = string.IsNullOrWhiteSpace(effort) ? string.Empty : " / " + effort;
		// The model name is trimmed the same way as in the id, so the label matches what
		// TryGetSelection returns.
		return "Выбрать модель ИИ: " + NormalizeModelName(aiModel) + suffix;
	}

	// Убирает пробелы и переносы строк по краям имени модели перед использованием в UI и action id.
	private static string NormalizeModelName(string aiModel)
	{
		return (aiModel ?? string.Empty).Trim();
	}

	private static string NormalizeEffort(string effort)
	{
		return (effort ?? string.Empty).Trim();
	}

	// Кодирует техническое имя в compact-safe action id.
	private static string EncodeModelName(string aiModel)
	{
		return EncodeText(aiModel);
	}

	private static string EncodeText(string text)
	{
		// Padding is dropped and '+' and '/' are replaced, so the encoded part holds only letters,
		// digits, '-' and '_'.
		return Convert.ToBase64String(Encoding.UTF8.GetBytes(text))
			.TrimEnd('=')
			.Replace('+', '-')
			.Replace('/', '_');
	}

	private static string FromBase64Url(string encoded)
	{
		string value = encoded.Replace('-', '+').Replace('_', '/');
		// Pads back to a multiple of four: a 6-character value has mod 2 and gets two '=' to reach
		// 8. A remainder of 1 never comes from real base64, and such input fails to decode.
		int mod = value.Length % 4;
		return mod == 0 ? value : value.PadRight(value.Length + (4 - mod), '=');
	}

	private static bool TryGetSelectionWithEffort(
		string actionId,
		out AiModelHotkeySelection selection)
	{
		// Assigned up front so every early return leaves selection at its default.
		selection = default;
		string encoded = actionId.Substring(ActionIdWithEffortPrefix.Length);
		if (string.IsNullOrWhiteSpace(encoded))
			return false;

		try
		{
			byte[] bytes = Convert.FromBase64String(FromBase64Url(encoded));
			string payload = Encoding.UTF8.GetString(bytes);
			// Deserialize returns null for a literal null payload; the null-conditional reads then
			// give an empty name, and the method returns false.
			ActionPayload? value = JsonSerializer.Deserialize<ActionPayload>(payload);
			string modelName = NormalizeModelName(value?.AiModel);
			if (string.IsNullOrWhiteSpace(modelName))
				return false;

			selection = new AiModelHotkeySelection(
				modelName,
				NormalizeEffort(value?.AiModelEffort));
			return true;
		}
		catch (JsonException)
		{
			return false;
		}
		catch (FormatException)
		{
			return false;
		}
		catch (ArgumentException)
		{
			return false;
		}
	}

	private sealed record ActionPayload(string AiModel, string AiModelEffort);
}

/// <summary>
/// Result of parsing an action id; AiModelEffort is empty for plain-prefix ids.
/// </summary>
internal readonly record struct AiModelHotkeySelection(
	string AiModel,
	string AiModelEffort);
