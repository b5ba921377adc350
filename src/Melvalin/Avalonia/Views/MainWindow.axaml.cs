/*
 * Sets up and runs the main window: the constructor loads the markup, builds the helper
 * controllers around its named controls, hooks pointer and cursor handling, applies startup
 * settings, then calls InitializeSessionPipeline and WireWindowControls. Global hotkeys and the
 * Chrome WebSocket service start later, at most once, from a queued background step. Account
 * status loading runs three balance and subscription loads at the same time, then may post a
 * startup subscription note to the chat. System messages reach the chat through the chat handler,
 * and queued messages from AppState are drained the same way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Recognize;
using Avalonia.Markup.Xaml;
using AvaloniaGraphControl;
using ChatWindow.Localization;
using CSharpMath.Avalonia;
using LiveMarkdown.Avalonia;
using Microsoft.Win32;
using LogHelper = Melvalin.Avalonia.Services.LogHelper;
using Point = Avalonia.Point;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
{
    /// <summary>
    /// Starting value of _questionMaxLength.
    /// </summary>
    private const int DefaultQuestionMaxLength = 100;

    private const string AutomaticAnswersGlyphData =
        "M12,6 V3 M10,3 H14 M7,6 H17 C18.7,6 20,7.3 20,9 V17 C20,18.7 18.7,20 17,20 H7 C5.3,20 4,18.7 4,17 V9 C4,7.3 5.3,6 7,6 Z M8,11 H8.1 M15.9,11 H16 M9,15 H15 M4,11 H2 V15 H4 M20,11 H22 V15 H20";

    private const string ManualAnswersGlyphData =
        "M5,3 L19,12 L13,14 L10,20 Z";

    private const string WindowMaximizeIconData =
        "M7,7 L17,7 L17,17 L7,17 Z";

    private const string WindowRestoreIconData =
        "M9,7 L17,7 L17,15 L15,15 L15,9 L9,9 Z M7,9 L15,9 L15,17 L7,17 Z";

    /// <summary>
    /// Win32 virtual-key codes, with the same values as the standard VK_ constants, for matching
    /// raw key messages.
    /// </summary>
    private const int VkBack = 0x08;
    private const int VkEnter = 0x0D;
    private const int VkEscape = 0x1B;
    private const int VkEnd = 0x23;
    private const int VkHome = 0x24;
    private const int VkLeft = 0x25;
    private const int VkRight = 0x27;
    private const int VkDelete = 0x2E;
    private const int VkA = 0x41;
    private const int VkC = 0x43;
    private const int VkV = 0x56;
    private const int VkX = 0x58;
    private const double QuestionInputDoubleClickMaxDistance = 5.0;
    private const double TemplateComboBoxPopupHitPadding = 2.0;
    private const int QuestionInputBaseFontSize = 12;
    private const double QuestionInputMinControlHeight = 24.0;
    private const double QuestionInputLineHeightMultiplier = 1.25;
    private const double QuestionInputVerticalPadding = 8.0;
    private const double QuestionInputBorderHeight = 2.0;
    private const double QuestionInputBaseCounterPadding = 60.0;
    private const double QuestionInputCounterPaddingPerExtraFontPixel = 3.5;
    private const string ClearContextHintText = "Очистка контекста";
    private const string ClearChatHintText = "Очистка чата";
    private const string ScrollToBottomHintText = "Промотать в конец чата";
    private const string ScreenshotHintText = "Снимок экрана";
    private const string CodeReviewHintText = "Код-ревью с экрана";
    private const string AudioSourceHintText = "Смена источника звука для распознавания";

    /// <summary>
    /// Field initializers run before the constructor body, so these timers already exist when
    /// InitializeComponent and the wiring steps run.
    /// </summary>
    private readonly DispatcherTimer _windowSizeSaveTimer = new() { Interval = WindowSizeSaveDelay };
    private readonly DispatcherTimer _windowPositionSaveTimer = new() { Interval = WindowPositionSaveDelay };
    private readonly DispatcherTimer _questionInputFocusClearTimer = new() { Interval = QuestionInputFocusClearDelay };
    private readonly DispatcherTimer _clipboardToastTimer = new() { Interval = ClipboardToastVisibleDuration };
    private readonly UpdateCheckService _updateCheckService = new();

    /// <summary>
    /// Mutable, so the limit can move away from the default after construction.
    /// </summary>
    private int _questionMaxLength = DefaultQuestionMaxLength;
    private bool _questionCounterWired;
    private bool _transparencySliderWired;
    private bool _syncingTransparencySlider;
    private ProtectedSliderDragController? _protectedToolbarSliderDragController;
    private bool _mouseCursorProtectionEnabled;
    private bool _resizeEnabled;
    /// <summary>
    /// Readonly, so it can only be assigned in the constructor; the factory receives this window.
    /// </summary>
    private readonly IWindowResizeModeController _windowResizeModeController;
    private bool _templateComboBoxWired;
    private bool _miniTemplateComboBoxWired;
    private bool _syncingTemplateComboBox;
    private string _currentLanguage = "ru";
    private StartupVisualSettings _currentVisualSettings = new();
    private List<ClientVersionDto> _availableUpdateVersions = new();
    private string _switchTabGesture = GetDefaultSwitchTabGesture();
    private bool _closingAfterSessionStop;
    private bool _restoreMouseCursorProtectionAfterNotes;
    private bool _restoreNonActivatingAfterNotes;
    private readonly WindowBoundsMaximizer _windowBoundsMaximizer;
    private RuntimeTemplateProvider? _templateProvider;
    private AvaloniaChatMessageHandler? _chatMessageHandler;
    private AnswerProcessor? _answerProcessor;
    private RecognizeService? _recognizeService;
    private SttRestService? _sttRestService;
    private SessionController? _sessionController;
    private RecordingStatusController? _recordingStatusController;
    private AudioBalanceUpdater? _audioBalanceUpdater;
    private AudioSourceToggleController? _audioSourceToggleController;
    private CpuUsageHeaderIndicator? _cpuUsageHeaderIndicator;
    private ScreenShotService? _screenShotService;
    private MainTabKind _selectedMainTab;
    private bool _miniInterfaceMode;
    private bool _notesEditing;
    private bool _skipNextNotesLostFocusForContextMenu;
    private bool _updatesCheckedOnStart;
    private bool _startupAudioDeviceAvailabilityChecked;
    private bool _startupMacPermissionsNoticeShown;
    private bool _deferredStartupServicesStarted;
    private bool _startupNoSubscriptionMessageShown;
    private bool _startupSubscriptionRemainingMessageShown;
    private HoverActionController? _hoverActionController;
    private readonly PopupHintController _popupHintController;
    private Control? _activeDiagramPanningControl;
    private IDiagramPanZoomView? _activeDiagramPanningView;
    private Control? _activeDiagramHoverControl;
    private IDiagramHoverView? _activeDiagramHoverView;
    /// <summary>
    /// Volatile, so a thread other than the UI thread reads the latest value written here instead
    /// of a cached one.
    /// </summary>
    private volatile bool _questionInputCaptureActive;
    private bool _questionInputFocusClearPendingOnMouseUp;
    private bool _questionInputFocusClearPendingAfterOutsideClick;
    private bool _questionInputWindowMovedAfterPendingFocusClear;
    private bool _answerModePopupOpenBeforeHeaderClick;
    private PixelPoint _questionInputFocusClearStartPosition;
    /// <summary>
    /// DateTime.MinValue means no earlier click, so the first click can never count as the second
    /// half of a double click.
    /// </summary>
    private DateTime _lastQuestionInputClickAtUtc = DateTime.MinValue;
    private PixelPoint _lastQuestionInputClickPoint;
    private Point _lastQuestionInputClickWindowPoint;
    /// <summary>
    /// Null means no selection anchor is set.
    /// </summary>
    private int? _questionInputSelectionAnchor;
    private int _externalPageWindowPositionSaveSuspendCount;

    private const int HotkeyWindowStep = 50;
    private const double HotkeyMinWindowSize = 100;
    private const int CursorProtectionHiddenWindowCoordinate = -10000;
    private const string BrowserPluginComplexMode = "smart";
    private const string PhantomWindowHeaderColor = "#8A2BE2";
    private const string InvisibilityDisabledHeaderColor = "#DC2626";
    private GlobalHotkeyService? _hotkeyService;
    /// <summary>
    /// A 33 ms interval gives about 30 ticks per second (1000 / 33 ≈ 30).
    /// </summary>
    private readonly DispatcherTimer _clickThroughMirrorUpdateTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private bool _restoreMouseCursorProtectionAfterVisibility;
    private bool _phantomWindowEnabled;
    private bool _mouseCursorProtectionBeforePhantom;
    private bool _invisibilityDisabledVisualState;
    private IBrush? _headerBackgroundBeforePhantom;
    private RenderTargetBitmapMirrorWindow? _clickThroughMirrorWindow;
    private bool _sourceWindowParkedForCursorProtection;
    private PixelPoint? _sourceWindowPositionBeforeCursorProtection;
    private PixelPoint? _cursorProtectionMirrorStartPosition;
    private bool _virtualCursorEnabled;
    private bool _mouseCursorProtectionForcedByVirtualCursor;
    private bool _pendingVirtualCursorHotkeyShotRestore;
    private bool _chromeWebSocketStarting;
    private VirtualCursorService? _virtualCursorService;
    private ChromeWebSocketService? _chromeWebSocketService;

    public MainWindow()
    {
        LogHelper.Log("[MainWindow] Creating main window");
        // Must run first: the controllers created below take named controls such as CpuUsagePanel
        // and HeaderTransparencySlider, which exist only after the markup loads.
        InitializeComponent();

        _windowBoundsMaximizer = new WindowBoundsMaximizer(this);
        _popupHintController = new PopupHintController();
        _cpuUsageHeaderIndicator = new CpuUsageHeaderIndicator(CpuUsagePanel, CpuUsageText);
        _windowResizeModeController = WindowResizeModeControllerFactory.Create(this);
        _protectedToolbarSliderDragController = new ProtectedSliderDragController(this, HeaderTransparencySlider);
        InitializeNotesTab();
        // The lambda reads AppState.SessionInProgress each time it is called, so the controller
        // sees the current session state rather than its value at construction.
        _hoverActionController = new HoverActionController(this, () => AppState.SessionInProgress);
        // The first lambda reads _mouseCursorProtectionEnabled on every call, so later changes to
        // the field take effect without attaching again. HandleProtectedMouseDown and
        // HandleProtectedLeftMouseUp each fill two parameter slots.
        MouseCursorProtection.Attach(
            this,
            () => _mouseCursorProtectionEnabled,
            IsProtectedWindowDragPoint,
            HandleProtectedClick,
            HandleProtectedPointerMove,
            HandleProtectedPointerLeave,
            HandleProtectedMouseDown,
            HandleProtectedLeftMouseUp,
            HandleProtectedWheel,
            HandleProtectedMouseDown,
            HandleProtectedLeftMouseUp,
            HandleProtectedRightClick,
            shouldKeepVirtualCursorVisible: () => OperatingSystem.IsMacOS() && _phantomWindowEnabled);

        ApplyStartupSettings();
        // Runs after ApplyStartupSettings, so !ShowInTaskbar is read from the window as that call
        // left it.
        NonActivatingWindowHelper.Attach(this, !ShowInTaskbar);
        // The helper gets a predicate rather than a rectangle, so the test follows the question
        // input's current position and size.
        NonActivatingWindowHelper.AttachArrowCursorOverride(this, IsScreenPointInsideQuestionInput);
        // Runs after settings are applied and before WireWindowControls, so the wiring step comes
        // after the session pipeline set up here.
        InitializeSessionPipeline();
        WireWindowControls();

        LogHelper.Log("[MainWindow] Main window created");
    }

    /// <summary>
    /// Hotkeys are global OS resources on macOS, so registering them inside Avalonia's first
    /// Show() native activation can destabilize WebSocket image replay. Publish the window
    /// first, then register global hotkeys in a later UI turn.
    /// </summary>
    internal void StartDeferredStartupServices()
    {
        // The flag is set before the post, so a second call made before the queued work runs also
        // returns here and hotkeys are registered only once.
        if (_deferredStartupServicesStarted)
            return;

        _deferredStartupServicesStarted = true;
        // Background priority puts this work behind higher-priority dispatcher work such as input
        // and rendering, so it runs in a later UI turn than the call.
        Dispatcher.UIThread.Post(() =>
        {
            LogHelper.Log("[MainWindow] Starting deferred startup services");
            RefreshChromeWebSocketService();
            InitializeHotkeys();
        }, DispatcherPriority.Background);
    }

    public async Task LoadAccountStatusAsync(bool showStartupSubscriptionMessage = false)
    {
        // Returns without touching the one-time message flags, so a later call made after sign-in
        // can still show the startup messages.
        if (!AppState.IsAuthenticated)
        {
            LogHelper.Log("[MainWindow] Account status load skipped: user is not authenticated");
            return;
        }

        LogHelper.Log("[MainWindow] Loading account status. userId=" + LogSanitizer.ShortId(AppState.UserId));
        // The task is kept so its result can be read after WhenAll; awaiting it again returns the
        // stored result and does not run the load a second time.
        var subscriptionStatusTask = LoadSubscriptionAccountStatusAsync();

        // If any of the three loads throws, WhenAll rethrows, the method stops here and neither
        // subscription message is shown.
        await Task.WhenAll(
            LoadAudioBalanceAsync(),
            subscriptionStatusTask,
            LoadShotBalanceAsync());

        var subscriptionStatus = await subscriptionStatusTask;
        // HasActiveSubscription is compared with true and false, so null matches neither block.
        // For example, true with an EndDate shows the remaining-time note, false shows the
        // warning, and null or true without an EndDate shows nothing.
        if (showStartupSubscriptionMessage &&
            !_startupSubscriptionRemainingMessageShown &&
            subscriptionStatus.HasActiveSubscription == true &&
            subscriptionStatus.EndDate.HasValue)
        {
            // The flag is set before the message is shown, so repeated startup calls add the note
            // at most once.
            _startupSubscriptionRemainingMessageShown = true;
            // The end date is compared with local DateTime.Now, not UTC.
            var remainingLabel = SubscriptionRemainingFormatter.Format(subscriptionStatus.EndDate.Value, DateTime.Now);
            var message = TranslationManager.FormatUi("startup_subscription_remaining_chat_message", remainingLabel);
            ShowChatSystemMessage(message, SystemMessageType.Info);
        }

        // Independent of the block above, with its own flag; since one condition needs true and
        // this one needs false, a single call shows at most one of the two messages.
        if (showStartupSubscriptionMessage &&
            !_startupNoSubscriptionMessageShown &&
            subscriptionStatus.HasActiveSubscription == false)
        {
            _startupNoSubscriptionMessageShown = true;
            ShowChatSystemMessage(TranslationManager.GetUiTranslation("startup_no_active_subscription_chat_message"), SystemMessageType.Warning);
        }

        LogHelper.Log("[MainWindow] Account status load completed");
    }
    /// <summary>
    /// Other code can post to the chat through this method without touching the chat handler.
    /// </summary>
    internal void ShowChatSystemMessage(string text, SystemMessageType type = SystemMessageType.Default)
    {
        // The null-conditional call does nothing if the chat handler has not been created yet.
        UiSafe.Do(this, () => _chatMessageHandler?.ShowSystemMessage(text, type));
    }

    private void FlushPendingSystemMessages()
    {
        // Loops until TryDequeue returns false, emptying the queue. If _chatMessageHandler is
        // null, each item is still dequeued, and the null-conditional call skips it, so it is not
        // shown.
        while (AppState.PendingSystemMessages.TryDequeue(out var pending))
        {
            _chatMessageHandler?.ShowSystemMessage(pending.text, pending.type);
        }
    }

}
