/*
 * Fetches per-mode AI model options from the REST endpoint and validates them into two
 * dictionaries keyed by response mode, one for standard models and one for shot models. The
 * dictionaries are held in static state that is swapped under a lock. LoadAndApplyAsync runs the
 * whole chain: fetch, validate and store, then write every mode's models to the config store under
 * prefixed keys, mirror the selected mode's models under unprefixed keys, and save. SelectMode and
 * GetMaxTemplateSize only read the stored dictionaries, so they throw until a load has succeeded.
 */
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;

namespace Melvalin.Avalonia.Services;

internal static class AiResponseModeConfigurationService
{
    private static readonly object SyncRoot = new();
    private static readonly AiResponseModeApiService ApiService = new();
    /// <summary>
    /// Both dictionaries start empty rather than null, so calls made before a load fail in
    /// TryGetValue or FirstOrDefault with an InvalidOperationException instead of a
    /// NullReferenceException.
    /// </summary>
    private static IReadOnlyDictionary<AiResponseMode, AiResponseModeOptionDto> _standardOptions =
        new Dictionary<AiResponseMode, AiResponseModeOptionDto>();
    private static IReadOnlyDictionary<AiResponseMode, AiResponseModeOptionDto> _shotOptions =
        new Dictionary<AiResponseMode, AiResponseModeOptionDto>();

    public static async Task LoadAndApplyAsync()
    {
        var response = await ApiService.GetOptionsAsync().ConfigureAwait(false);
        // The validated dictionaries are kept locally so the persistence below writes exactly this
        // set, even if another call replaces the static fields in the meantime.
        var (standardOptions, shotOptions) = SetOptions(response);
        var selectedMode = GetSelectedMode(AppState.Config);
        PersistOptions(standardOptions, shotOptions, selectedMode);
        LogHelper.Log(
            "[AI Response Mode] Domain configuration loaded. " +
            $"domain={ClientDomainSettings.CurrentDomain}, selectedMode={selectedMode}");
    }

    public static AiResponseMode GetSelectedMode(JsonConfigStore config)
    {
        // The parse ignores case. A missing key falls back to the "FAST" default string, and a
        // value that cannot be parsed also yields FAST.
        return Enum.TryParse(
            config.GetString("AiResponseMode", AiResponseMode.FAST.ToString()),
            true,
            out AiResponseMode mode)
            ? mode
            : AiResponseMode.FAST;
    }

    public static void SelectMode(AiResponseMode mode)
    {
        // This lookup throws before anything is changed, so an unloaded configuration leaves both
        // the runtime and the persisted settings untouched.
        var (standardOption, shotOption) = GetRequiredOptions(mode);
        (AppState.RuntimeConfig
            ?? throw new InvalidOperationException("Runtime configuration is not loaded."))
            .SetAiResponseMode(mode, standardOption, shotOption);
        // The persisted selection is written only after the runtime configuration has accepted the
        // mode. A missing runtime configuration therefore throws before the store is modified.
        PersistSelectedOptions(AppState.Config, mode, standardOption, shotOption);
        AppState.Config.Save();
    }

    public static int GetMaxTemplateSize(string modelName)
    {
        lock (SyncRoot)
        {
            // Only the standard options are searched, and the model name is matched without regard
            // to case. If several modes share a model, the first match supplies the size.
            var option = _standardOptions.Values.FirstOrDefault(
                x => string.Equals(x.TechnicalName, modelName, StringComparison.OrdinalIgnoreCase));
            // An unknown model name throws, and so does any name looked up before the first load,
            // because the dictionary is then empty.
            if (option == null || option.MaxTemplateSize <= 0)
                throw new InvalidOperationException(
                    $"AI model configuration is not loaded for model {modelName}.");
            return option.MaxTemplateSize;
        }
    }

    internal static IReadOnlyDictionary<AiResponseMode, AiResponseModeOptionDto> Validate(
        IEnumerable<AiResponseModeOptionDto>? options,
        string requestKind)
    {
        var result = new Dictionary<AiResponseMode, AiResponseModeOptionDto>();
        // A null list is treated as empty. The completeness check below then throws for the first
        // mode.
        foreach (var option in options ?? Enumerable.Empty<AiResponseModeOptionDto>())
        {
            // Whitespace-only names are rejected here, before Copy trims them, so a stored
            // TechnicalName is never empty.
            if (string.IsNullOrWhiteSpace(option.TechnicalName) || option.MaxTemplateSize <= 0)
                throw new InvalidOperationException(
                    $"The AI response mode endpoint returned an invalid {requestKind} model configuration.");
            // Options are keyed by their Mode. A second entry for the same mode throws instead of
            // overwriting the first.
            if (!result.TryAdd(option.Mode, Copy(option)))
                throw new InvalidOperationException(
                    $"The AI response mode endpoint returned duplicate {requestKind} mode {option.Mode}.");
        }

        // Every enum value must be present, so any later lookup indexed by mode cannot miss.
        foreach (var mode in Enum.GetValues<AiResponseMode>())
        {
            if (!result.ContainsKey(mode))
                throw new InvalidOperationException(
                    $"The AI response mode endpoint did not return {requestKind} mode {mode}.");
        }

        return result;
    }

    internal static (
        IReadOnlyDictionary<AiResponseMode, AiResponseModeOptionDto> StandardOptions,
        IReadOnlyDictionary<AiResponseMode, AiResponseModeOptionDto> ShotOptions) SetOptions(
        AiResponseModeOptionsDto response)
    {
        ArgumentNullException.ThrowIfNull(response);
        var standardOptions = Validate(response.StandardModels, "standard");
        var shotOptions = Validate(response.ShotModels, "shot");
        // Both fields are replaced inside a single lock. Readers never see new standard options
        // paired with old shot options. If validation fails, the previous options stay in place.
        lock (SyncRoot)
        {
            _standardOptions = standardOptions;
            _shotOptions = shotOptions;
        }
        return (standardOptions, shotOptions);
    }

    private static (AiResponseModeOptionDto StandardOption, AiResponseModeOptionDto ShotOption)
        GetRequiredOptions(AiResponseMode mode)
    {
        lock (SyncRoot)
        {
            // A mode counts as loaded only when both the standard and the shot option exist for
            // it.
            if (!_standardOptions.TryGetValue(mode, out var standardOption) ||
                !_shotOptions.TryGetValue(mode, out var shotOption))
            {
                throw new InvalidOperationException(
                    "AI response mode configuration is not loaded.");
            }
            return (standardOption, shotOption);
        }
    }

    private static void PersistOptions(
        IReadOnlyDictionary<AiResponseMode, AiResponseModeOptionDto> standardOptions,
        IReadOnlyDictionary<AiResponseMode, AiResponseModeOptionDto> shotOptions,
        AiResponseMode selectedMode)
    {
        // For example, FAST writes "FastAiModel" and "FastShotAiModelEffort", while other modes
        // write keys beginning with "Smart".
        foreach (var mode in Enum.GetValues<AiResponseMode>())
        {
            var prefix = GetConfigPrefix(mode);
            var standardOption = standardOptions[mode];
            var shotOption = shotOptions[mode];
            AppState.Config.SetString($"{prefix}AiModel", standardOption.TechnicalName);
            AppState.Config.SetString($"{prefix}AiModelEffort", standardOption.ThinkingLevel);
            AppState.Config.SetString($"{prefix}ShotAiModel", shotOption.TechnicalName);
            AppState.Config.SetString($"{prefix}ShotAiModelEffort", shotOption.ThinkingLevel);
        }
        // The selected mode's models are also copied to the unprefixed keys that SelectMode
        // writes.
        PersistSelectedOptions(
            AppState.Config,
            selectedMode,
            standardOptions[selectedMode],
            shotOptions[selectedMode]);
        // All keys are written first and then saved once.
        AppState.Config.Save();
    }

    private static void PersistSelectedOptions(
        JsonConfigStore config,
        AiResponseMode mode,
        AiResponseModeOptionDto standardOption,
        AiResponseModeOptionDto shotOption)
    {
        config.SetString("AiResponseMode", mode.ToString());
        config.SetString("AiModel", standardOption.TechnicalName);
        config.SetString("AiModelEffort", standardOption.ThinkingLevel);
        config.SetString("ShotAiModel", shotOption.TechnicalName);
        config.SetString("ShotAiModelEffort", shotOption.ThinkingLevel);
    }

    /// <summary>
    /// Every mode other than FAST maps to the "Smart" prefix.
    /// </summary>
    private static string GetConfigPrefix(AiResponseMode mode)
        => mode == AiResponseMode.FAST ? "Fast" : "Smart";
    /// <summary>
    /// The copy detaches the stored options from the response objects. It trims the names and turns
    /// a null ThinkingLevel into an empty string.
    /// </summary>
    private static AiResponseModeOptionDto Copy(AiResponseModeOptionDto option)
        => new()
        {
            Mode = option.Mode,
            TechnicalName = option.TechnicalName.Trim(),
            ThinkingLevel = option.ThinkingLevel?.Trim() ?? string.Empty,
            MaxTemplateSize = option.MaxTemplateSize
        };
}
