/*
 * Drives one or more audio-source toggle buttons that cycle the capture source between microphone,
 * speaker and both, and keeps every registered button's icon and enabled state in line with the
 * runtime config. A click passes a non-blocking semaphore and a 250 ms debounce. It then picks the
 * next source from the current one, writes it to both the stored and runtime config, and redraws
 * the buttons. If a recognition session is running, it also asks the recognize service to reload
 * its audio sources. Header buttons marked as mini get stroked vector icons, and the others get
 * emoji text in a Viewbox.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Recognize;

namespace Melvalin.Avalonia.Services;

internal sealed class AudioSourceToggleController
{
    /// <summary>
    /// Font sizes for the emoji content: regular buttons use 24 for one icon and 18 for the pair;
    /// mini buttons use 28 and 20.
    /// </summary>
    private const double SingleIconFontSize = 24;
    private const double DualIconFontSize = 18;
    private const double MiniSingleIconFontSize = 28;
    private const double MiniDualIconFontSize = 20;
    /// <summary>
    /// Viewbox edge lengths for the vector icons on mini buttons: 22 for a single icon, 18 for each
    /// of the two icons shown side by side.
    /// </summary>
    private const double MiniSingleIconSize = 22;
    private const double MiniDualIconSize = 18;
    private const double IconTextMargin = 0;
    private const string SpeakerIcon = "🔊";
    private const string MicrophoneIcon = "🎙";
    private const string DualIcon = "🔊🎙";
    /// <summary>
    /// Clicks closer together than this are ignored; for example, clicks at 0 ms and 200 ms switch
    /// only once, since 200 &lt; 250.
    /// </summary>
    private static readonly TimeSpan SwitchDebounceInterval = TimeSpan.FromMilliseconds(250);
    private static readonly Geometry MiniSpeakerIconData = Geometry.Parse("M11,5 L6,9 H2 V15 H6 L11,19 Z M15.5,8.5 A5,5 0 0 1 15.5,15.5 M19,5 A10,10 0 0 1 19,19");
    private static readonly Geometry MiniMicrophoneIconData = Geometry.Parse("M12,2 A3,3 0 0 0 9,5 V11 A3,3 0 0 0 15,11 V5 A3,3 0 0 0 12,2 M19,10 V11 A7,7 0 0 1 5,11 V10 M12,18 V22 M8,22 H16");

    /// <summary>
    /// Every button here is restyled together on each refresh, so all of them always show the same
    /// source.
    /// </summary>
    private readonly List<Button> _toggleAudioSourceButtons;
    private readonly Func<RecognizeService?> _recognizeServiceAccessor;
    /// <summary>
    /// One permit, taken with a zero timeout, so a click arriving while a switch is still running
    /// is dropped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _switchGate = new(1, 1);
    /// <summary>
    /// MinValue means the first click always clears the debounce check.
    /// </summary>
    private DateTime _lastSwitchAt = DateTime.MinValue;
    /// <summary>
    /// While true, UpdateButtonContent disables the buttons. It is set only for the duration of an
    /// in-session source reload.
    /// </summary>
    private bool _isSwitching;

    public AudioSourceToggleController(Button toggleAudioSourceButton, Func<RecognizeService?> recognizeServiceAccessor)
    {
        _toggleAudioSourceButtons = new List<Button>();
        _recognizeServiceAccessor = recognizeServiceAccessor;

        AddButton(toggleAudioSourceButton);
        // AddButton has already refreshed, so this second call only re-reads the config.
        RefreshFromConfig();
    }

    public void AddButton(Button button)
    {
        // A button that is already registered is ignored, so registering the same control twice
        // adds no duplicate entry.
        if (_toggleAudioSourceButtons.Any(x => x == button))
        {
            return;
        }

        _toggleAudioSourceButtons.Add(button);
        // Refreshes all buttons, which gives the new button its icon, font and enabled state
        // straight away.
        RefreshFromConfig();
    }

    public void RefreshFromConfig()
    {
        // Falls back to reloading the runtime config when none is loaded yet, so it can be read
        // before any session has started.
        var runtimeConfig = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
        UpdateButtonContent(runtimeConfig.AudioSourceType);
    }

    public async Task HandleClickAsync()
    {
        // WaitAsync(0) returns at once. The return below comes before the try, so Release in the
        // finally only runs when the permit was actually taken.
        if (!await _switchGate.WaitAsync(0).ConfigureAwait(false))
        {
            LogHelper.Log("[UserAction] Audio source switch skipped: previous switch is still running");
            return;
        }

        try
        {
            // When speaker capture isn't supported, a click just forces microphone and saves it
            // synchronously, skipping the debounce and cycling.
            if (!AudioCaptureBackendFactory.SupportsSpeakerCapture)
            {
                SaveAudioSource(AudioSourceType.MICROPHONE, true);
                UpdateButtonContent(AudioSourceType.MICROPHONE);
                return;
            }

            var now = DateTime.UtcNow;
            if (now - _lastSwitchAt < SwitchDebounceInterval)
            {
                LogHelper.Log("[UserAction] Audio source switch skipped: debounce");
                return;
            }

            // The timestamp is set before the combined-session check below, so a click rejected
            // there still starts a new debounce window.
            _lastSwitchAt = now;
            var runtimeConfig = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig();
            // Mid-session, combined capture cannot be switched from; the button is just redrawn in
            // its current state.
            if (AppState.SessionInProgress && runtimeConfig.AudioSourceType == AudioSourceType.SPEAKER_AND_MICROPHONE)
            {
                LogHelper.Log("[UserAction] Audio source switch skipped during active combined-source session");
                UpdateButtonContent(runtimeConfig.AudioSourceType);
                return;
            }

            var sessionInProgress = AppState.SessionInProgress;
            // In a session the source only alternates between microphone and speaker. When idle it
            // cycles microphone → speaker → both → microphone.
            var nextSource = sessionInProgress ? NextActiveSessionSource(runtimeConfig.AudioSourceType) : NextIdleSource(runtimeConfig.AudioSourceType);

            LogHelper.Log($"[UserAction] Audio source changed. from={runtimeConfig.AudioSourceType}, to={nextSource}, sessionInProgress={sessionInProgress}");
            // When idle the config is written to disk before returning. During a session the write
            // goes to a background task, so the click isn't held up.
            SaveAudioSource(nextSource, !sessionInProgress);
            UpdateButtonContent(nextSource);

            if (sessionInProgress)
            {
                var recognizeService = _recognizeServiceAccessor();
                if (recognizeService != null)
                {
                    LogHelper.Log("[ProgramAction] Reloading recognition audio sources after user switch");
                    _isSwitching = true;
                    // Redrawing after setting the flag disables the buttons while the reload runs.
                    UpdateButtonContent(nextSource);
                    // Waits for the reload on a pool thread. The permit stays held until it
                    // finishes, so further clicks are dropped until then.
                    await Task.Run(() => recognizeService.ReloadAudioSourcesFromConfigAsync(nextSource)).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _isSwitching = false;
            // Clears the switching flag and redraws from the saved config, which re-enables the
            // buttons on both normal and failed exits.
            RefreshFromConfig();
            _switchGate.Release();
        }
    }

    private void UpdateButtonContent(AudioSourceType source)
    {
        // Any unlisted source value is shown with the microphone icon.
        var icon = source switch
        {
            AudioSourceType.MICROPHONE => MicrophoneIcon,
            AudioSourceType.SPEAKER => SpeakerIcon,
            AudioSourceType.SPEAKER_AND_MICROPHONE => DualIcon,
            _ => MicrophoneIcon
        };

        // Iterates over a snapshot, so a button added while this runs cannot break the loop.
        foreach (var button in _toggleAudioSourceButtons.ToArray())
        {
            UiSafe.Do(button, () =>
            {
                var isDual = string.Equals(icon, DualIcon, StringComparison.Ordinal);
                // The mini-header-button style class alone decides between vector and emoji
                // content.
                var isMiniButton = button.Classes.Contains("mini-header-button");
                button.FontFamily = new FontFamily("Segoe UI");
                button.FontSize = isMiniButton
                    ? isDual ? MiniDualIconFontSize : MiniSingleIconFontSize
                    : isDual ? DualIconFontSize : SingleIconFontSize;
                button.Padding = new Thickness(0);
                button.Content = isMiniButton
                    ? CreateMiniIconContent(source)
                    : CreateIconContent(icon, false, isDual);
                // Disabled when speaker capture is unsupported, while a reload is running, or
                // while a session runs with combined capture, matching the cases HandleClickAsync
                // refuses.
                button.IsEnabled = AudioCaptureBackendFactory.SupportsSpeakerCapture && !_isSwitching && (!AppState.SessionInProgress || source != AudioSourceType.SPEAKER_AND_MICROPHONE);
            });
        }
    }

    /// <summary>
    /// Wraps the emoji in a uniform-stretch Viewbox (30×30 for mini, 38×34 otherwise). That way the
    /// icon scales to the box, whatever the font size.
    /// </summary>
    private static Viewbox CreateIconContent(string icon, bool isMiniButton, bool isDualIcon)
    {
        var fontSize = isMiniButton
            ? isDualIcon ? MiniDualIconFontSize : MiniSingleIconFontSize
            : isDualIcon ? DualIconFontSize : SingleIconFontSize;
        var iconTextBlock = new TextBlock
        {
            Text = icon,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = fontSize,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, IconTextMargin)
        };

        return new Viewbox
        {
            Width = isMiniButton ? 30 : 38,
            Height = isMiniButton ? 30 : 34,
            Stretch = Stretch.Uniform,
            Child = iconTextBlock
        };
    }

    private static Control CreateMiniIconContent(AudioSourceType source)
    {
        // Both the single and the paired mini icons are stroked with the theme's configured header
        // accent brush.
        var iconBrush = ApplicationThemeService.CreateConfiguredMainHeaderAccentBrush();
        if (source == AudioSourceType.SPEAKER_AND_MICROPHONE)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(CreateMiniIcon(MiniSpeakerIconData, MiniDualIconSize, iconBrush));
            panel.Children.Add(CreateMiniIcon(MiniMicrophoneIconData, MiniDualIconSize, iconBrush));
            return panel;
        }

        // Any source other than speaker or combined draws the microphone path.
        return CreateMiniIcon(source == AudioSourceType.SPEAKER ? MiniSpeakerIconData : MiniMicrophoneIconData, MiniSingleIconSize, iconBrush);
    }

    /// <summary>
    /// The path is drawn on a 24×24 canvas, which matches the geometry's coordinate grid, and the
    /// Viewbox scales it to the requested size. Transparent fill with a round-capped 2-unit stroke
    /// gives an outline icon.
    /// </summary>
    private static Viewbox CreateMiniIcon(Geometry data, double size, IBrush iconBrush)
    {
        return new Viewbox
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            Child = new global::Avalonia.Controls.Shapes.Path
            {
                Width = SingleIconFontSize,
                Height = SingleIconFontSize,
                Data = data,
                Fill = Brushes.Transparent,
                Stroke = iconBrush,
                StrokeThickness = 2,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round
            }
        };
    }

    /// <summary>
    /// Combined capture maps to microphone here. HandleClickAsync rejects that case before calling
    /// this during a session.
    /// </summary>
    private static AudioSourceType NextActiveSessionSource(AudioSourceType source)
    {
        return source == AudioSourceType.MICROPHONE
            ? AudioSourceType.SPEAKER
            : AudioSourceType.MICROPHONE;
    }

    private static AudioSourceType NextIdleSource(AudioSourceType source)
    {
        return source switch
        {
            AudioSourceType.MICROPHONE => AudioSourceType.SPEAKER,
            AudioSourceType.SPEAKER => AudioSourceType.SPEAKER_AND_MICROPHONE,
            AudioSourceType.SPEAKER_AND_MICROPHONE => AudioSourceType.MICROPHONE,
            _ => AudioSourceType.MICROPHONE
        };
    }

    /// <summary>
    /// Updates the persisted config and the in-memory runtime config together, so later reads of
    /// either see the new source before the file is written.
    /// </summary>
    private static void SaveAudioSource(AudioSourceType source, bool saveImmediately)
    {
        AppState.Config.SetInt("AudioSourceType", (int)source);
        AppState.RuntimeConfig.AudioSourceType = source;
        if (saveImmediately)
        {
            AppState.Config.Save();
        }
        else
        {
            // The background save runs through SafeTask under this method's name, so the click
            // returns without waiting for the disk write.
            SafeTask.Run(() => AppState.Config.Save(), nameof(AudioSourceToggleController) + "." + nameof(SaveAudioSource));
        }
    }
}
