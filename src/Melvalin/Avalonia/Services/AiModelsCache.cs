/*
 * Keeps snapshots of the answer and shot model lists per user and language, fetched through
 * AiModelsApiService. EnsureLoadedAsync returns a stored snapshot, joins a load already in
 * progress, or starts a new one. LoadAsync fetches both lists in parallel, stores the result on
 * success and always clears its in-progress entry. Both dictionaries are shared static state
 * guarded by SyncRoot. A failed load returns the empty snapshot without storing it, so a later
 * call tries again.
 */
namespace Melvalin.Avalonia.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;

/// <summary>
/// Holds copies of both lists; null strings become empty, so readers need no null checks.
/// </summary>
internal sealed class AiModelsSnapshot
{
	public AiModelsSnapshot(
		IEnumerable<AiModelDto> answerModels,
		IEnumerable<AiModelDto> shotModels)
	{
		AnswerModels = CopyModels(answerModels);
		ShotModels = CopyModels(shotModels);
	}

	/// <summary>
	/// Shared empty instance, returned on a cache miss and on a failed load.
	/// </summary>
	public static AiModelsSnapshot Empty { get; } = new([], []);

	public IReadOnlyList<AiModelDto> AnswerModels { get; }

	public IReadOnlyList<AiModelDto> ShotModels { get; }

	private static IReadOnlyList<AiModelDto> CopyModels(IEnumerable<AiModelDto>? models)
	{
		// Each DTO is copied into a new instance, so later changes to the source objects or lists
		// do not reach the snapshot.
		return
			(models ?? Enumerable.Empty<AiModelDto>())
			.Select(model => new AiModelDto
			{
				TechnicalName = model.TechnicalName ?? string.Empty,
				HumanName = model.HumanName ?? string.Empty,
				Description = model.Description ?? string.Empty,
				ThinkingLevel = model.ThinkingLevel ?? string.Empty,
				ResponseTimeMs = model.ResponseTimeMs,
				MaxTemplateSize = model.MaxTemplateSize
			})
			.ToList();
	}
}

/// <summary>
/// Cache for AI models, warmed ahead of time from startup.
/// Snapshots are stored per user/language; concurrent loads for the same key share one task.
/// </summary>
internal static class AiModelsCache
{
	private static readonly object SyncRoot = new();
	private static readonly AiModelsApiService ApiService = new();
	private static readonly Dictionary<CacheKey, AiModelsSnapshot> Snapshots = [];
	private static readonly Dictionary<CacheKey, Task<AiModelsSnapshot>> LoadTasks = [];

	public static void StartWarmup(string userId, string language)
	{
		// Runs without the caller waiting; later readers reach the result through TryGetCached or
		// EnsureLoadedAsync with the same key.
		SafeTask.Run(async () =>
		{
			LogHelper.Log("[Startup] Loading AI models in background", null);
			AiModelsSnapshot snapshot = await EnsureLoadedAsync(
				userId,
				language).ConfigureAwait(false);
			LogHelper.Log($"[Startup] AI models loaded in background. " +
				$"answerModels={snapshot.AnswerModels.Count}, shotModels={snapshot.ShotModels.Count}", null);
		}, "Startup AI models");
	}

	public static bool TryGetCached(string userId, string language, out AiModelsSnapshot snapshot)
	{
		CacheKey key = CreateKey(userId, language);
		lock (SyncRoot)
			if (Snapshots.TryGetValue(key, out snapshot))
				return true;

		// On a miss, the out value is the shared empty snapshot rather than null.
		snapshot = AiModelsSnapshot.Empty;
		return false;
	}

	/// <summary>
	/// Возвращает снимок моделей. Если кэш прогрет, отдаёт его сразу;
	/// если загрузка уже идёт, возвращает её задачу.
	/// </summary>
	public static Task<AiModelsSnapshot> EnsureLoadedAsync(string userId, string language)
	{
		CacheKey key = CreateKey(userId, language);
		lock (SyncRoot)
		{
			// The lookups and the registration happen under one lock, so two callers with the same
			// key get the same task, and only one pair of requests is made.
			if (Snapshots.TryGetValue(key, out AiModelsSnapshot cached))
				return Task.FromResult(cached);

			if (LoadTasks.TryGetValue(key, out Task<AiModelsSnapshot>? existingTask))
				return existingTask;

			Task<AiModelsSnapshot> task = LoadAsync(key);
			LoadTasks[key] = task;
			return task;
		}
	}

	public static int GetCachedMaxTemplateSize(string modelName, string userId, string language, int defaultValue)
	{
		if (string.IsNullOrWhiteSpace(modelName))
			return defaultValue;

		if (!TryGetCached(userId, language, out AiModelsSnapshot snapshot))
			return defaultValue;

		AiModelDto? model = snapshot.AnswerModels.FirstOrDefault(item =>
			string.Equals(item.TechnicalName, modelName, StringComparison.OrdinalIgnoreCase));
		// Only a positive size counts: a MaxTemplateSize of 0, or no model matching the name
		// case-insensitively, yields defaultValue.
		return model?.MaxTemplateSize is > 0 and var size ? size : defaultValue;
	}

	private static async Task<AiModelsSnapshot> LoadAsync(CacheKey key)
	{
		try
		{
			Task<List<AiModelDto>> answerTask = ApiService.GetAnswerModelsAsync(
				key.UserId,
				key.Language);
			Task<List<AiModelDto>> shotTask = ApiService.GetShotModelsAsync(
				key.UserId,
				key.Language);
			// Both requests run at the same time; if either one throws, the await rethrows and the
			// catch below handles it.
			await Task.WhenAll(answerTask, shotTask).ConfigureAwait(false);

			AiModelsSnapshot snapshot = new(
				answerModels: await answerTask.ConfigureAwait(false),
				shotModels: await shotTask.ConfigureAwait(false));

			lock (SyncRoot)
				Snapshots[key] = snapshot;

			return snapshot;
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			LogHelper.Log(
				"[AI Models] Failed to load AI models: " + ex.Message,
				ex);
			// Not stored in Snapshots, so a later call starts a fresh load.
			return AiModelsSnapshot.Empty;
		}
		finally
		{
			// Runs on both success and failure so the key is free for a new load; after a success,
			// the key is served from Snapshots instead.
			lock (SyncRoot)
				LoadTasks.Remove(key);
		}
	}

	private static CacheKey CreateKey(string userId, string language)
	{
		// A blank language maps to "ru" and a null user id maps to empty, so null, "" and " "
		// languages share one entry. Keys compare by value, with case-sensitive strings.
		string normalizedLanguage = string.IsNullOrWhiteSpace(language) ? "ru" : language.Trim();
		return new CacheKey(userId?.Trim() ?? string.Empty, normalizedLanguage);
	}

	private readonly record struct CacheKey(string UserId, string Language);
}
