/*
 * Runs the subscription purchase flow and the chat display settings panel for the settings window.
 * Before buying, it records the end date of the active complex subscription. It then asks the
 * payment API whether to use a coupon: the coupon path asks for a code and applies it, and the
 * other path opens a purchase link in the browser. The browser path parks external page windows
 * and starts two dispatcher timers, one polling payment status every second and one animating dots
 * every 300 ms. When a status of succeeded or canceled arrives, the timers stop, the windows are
 * restored, and on success the balances and the main window are refreshed. The chat panel keeps
 * two combo boxes in sync with config keys through a save callback.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    #region Balance Status

    /// <summary>
    /// Sets text, colour and visibility together through UiSafe.Do. The null check inside the
    /// callback means nothing is set when the status text block has not been created.
    /// </summary>
    private void SetBalanceStatus(string text, IBrush brush, bool visible)
    {
        UiSafe.Do(_balanceStatusText, () =>
        {
            if (_balanceStatusText is null)
                return;

            _balanceStatusText.Text = text;
            _balanceStatusText.Foreground = brush;
            _balanceStatusText.IsVisible = visible;
        });
    }

    /// <summary>
    /// Reads the "Theme" config value (default "Light") and builds a brush from that palette's
    /// positive foreground. The literal colour is handed to CreateBrush as its second argument.
    /// </summary>
    private IBrush GetStatusSuccessBrush()
    {
        var theme = _config.GetString("Theme", "Light");
        var palette = ApplicationThemeService.GetPalette(theme);
        return ApplicationThemeService.CreateBrush(palette.PositiveForeground, "#2F7D32");
    }

    #endregion

    #region Payment Flow

    private async Task OnBuySubscriptionAsync()
    {
        await StartPurchaseAsync();
    }

    /// <summary>
    /// The end date is captured before any payment so the refresh step can later tell whether the
    /// subscription was extended. A null payment-type result goes to the browser path, because
    /// `?.Coupon == true` is false for null.
    /// </summary>
    private async Task StartPurchaseAsync()
    {
        var subscriptionEndDateBeforePayment = GetActiveComplexSubscriptionEndDate();
        var paymentType = await _paymentApiService.CheckPaymentTypeAsync();
        if (paymentType?.Coupon == true)
        {
            await ProcessCouponPaymentAsync(paymentType.Message, subscriptionEndDateBeforePayment);
            return;
        }

        // Polling starts only when the link was actually opened; otherwise an error has already
        // been shown.
        if (await OpenPurchaseLinkInBrowserAsync())
        {
            StartPaymentStatusCheck(subscriptionEndDateBeforePayment);
        }
    }

    /// <summary>
    /// An empty or whitespace entry cancels without any message. The code is trimmed before it is
    /// sent. On failure the status turns red. On success the pre-payment end date is passed on, so
    /// the chat message appears only if the end date changed.
    /// </summary>
    private async Task ProcessCouponPaymentAsync(string? message, DateTime? subscriptionEndDateBeforePayment)
    {
        var coupon = await ShowInputDialogAsync(
            "Купон",
            string.IsNullOrWhiteSpace(message) ? T("Введите код купона") : message);

        if (string.IsNullOrWhiteSpace(coupon))
            return;

        SetBalanceStatus(T("Проверка купона..."), StatusPendingBrush, true);
        var success = await _paymentApiService.ApplyCouponAsync(coupon.Trim());
        if (!success)
        {
            await ShowMessageAsync("Купон", T("Не удалось применить купон."));
            SetBalanceStatus(T("Купон не применен"), StatusErrorBrush, true);
            return;
        }

        await RefreshBalancesAfterPaymentAsync(subscriptionEndDateBeforePayment: subscriptionEndDateBeforePayment);
        await ShowMessageAsync("Купон", T("Подписка обновлена."));
    }

    /// <summary>
    /// Requests a link for the current user and language tag, and a blank link ends with an error
    /// and false. Windows are parked before the browser launches. If Process.Start throws, they are
    /// restored so they do not stay parked.
    /// </summary>
    private async Task<bool> OpenPurchaseLinkInBrowserAsync()
    {
        var lang = TranslationManager.GetCurrentLanguageTag();
        var currentPageUrl = await _paymentApiService.GetPurchaseLinkAsync(AppState.UserId, lang, false);
        if (string.IsNullOrWhiteSpace(currentPageUrl))
        {
            await ShowMessageAsync("Оплата", Tr("error_payment_link_failed"));
            return false;
        }

        try
        {
            var mainWindow = ResolveMainWindow();
            ParkExternalPageWindows(mainWindow);
            Process.Start(new ProcessStartInfo(currentPageUrl) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            RestoreExternalPageWindows();
            await ShowMessageAsync("Оплата", Tr("error_open_link") + $": {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Stops any earlier polling with hideStatus false, so a restart does not blank the status
    /// line. Then it resets the success flags and stores the pre-payment end date for the
    /// completion step.
    /// </summary>
    private void StartPaymentStatusCheck(DateTime? subscriptionEndDateBeforePayment)
    {
        StopPaymentStatusCheck(false);

        _paymentStartTime = DateTime.Now;
        _isCheckingPaymentStatus = true;
        _paymentSucceeded = false;
        _currentPaymentSucceeded = false;
        _subscriptionEndDateBeforePayment = subscriptionEndDateBeforePayment;

        _currentPaymentStatusText = Tr("payment_status_checking");
        _dotAnimationCounter = 0;
        SetBalanceStatus(
            Tr("balance_status_label") + " " + _currentPaymentStatusText,
            StatusPendingBrush,
            true);

        _paymentStatusTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // DispatcherTimer does not await this handler, so the next tick fires on schedule even
        // while a status request is still pending.
        _paymentStatusTimer.Tick += async (_, _) => await CheckPaymentStatusAsync();
        _paymentStatusTimer.Start();

        _dotAnimationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        _dotAnimationTimer.Tick += (_, _) => UpdatePaymentDotAnimation();
        _dotAnimationTimer.Start();
    }

    /// <summary>
    /// Drops both timers and clears the checking flag and the stored end date. The status is hidden
    /// only when asked to and the payment has not succeeded, so a success message stays visible.
    /// </summary>
    private void StopPaymentStatusCheck(bool hideStatus = true)
    {
        _paymentStatusTimer?.Stop();
        _dotAnimationTimer?.Stop();
        _paymentStatusTimer = null;
        _dotAnimationTimer = null;
        _isCheckingPaymentStatus = false;
        _subscriptionEndDateBeforePayment = null;

        if (hideStatus && !_paymentSucceeded)
        {
            SetBalanceStatus(string.Empty, Brushes.Gray, false);
        }
    }

    /// <summary>
    /// Cycles through 0 to 3 trailing dots: counter 1 gives one dot, 3 gives three, and 4 gives
    /// none. The animation pauses once the latest status is a success, so the final text is not
    /// overwritten.
    /// </summary>
    private void UpdatePaymentDotAnimation()
    {
        if (!_isCheckingPaymentStatus || _currentPaymentSucceeded)
            return;

        _dotAnimationCounter++;
        var dotCount = _dotAnimationCounter % 4;
        SetBalanceStatus(
            Tr("balance_status_label") + " " + _currentPaymentStatusText + new string('.', dotCount),
            StatusPendingBrush,
            true);
    }

    /// <summary>
    /// Sends the whole seconds since start, so a purchase begun 12.7 s ago sends 12. A null
    /// response or null status becomes "unknown", which is not completed, so polling continues. The
    /// text and success flag are stored on every tick for the dot animation to use.
    /// </summary>
    private async Task CheckPaymentStatusAsync()
    {
        if (!_isCheckingPaymentStatus)
            return;

        var elapsedSeconds = (long)(DateTime.Now - _paymentStartTime).TotalSeconds;
        var paymentStatus = await _paymentApiService.GetLastPaymentStatusAsync(AppState.UserId, elapsedSeconds);
        var status = paymentStatus?.Status ?? "unknown";
        var statusText = GetPaymentStatusText(status);
        var succeeded = IsPaymentStatusSucceeded(status);
        _currentPaymentStatusText = statusText;
        _currentPaymentSucceeded = succeeded;

        if (!IsPaymentStatusCompleted(status))
        {
            return;
        }

        // The end date is copied before StopPaymentStatusCheck clears the field. _paymentSucceeded
        // is set so later default Stop calls keep the success status visible.
        var subscriptionEndDateBeforePayment = _subscriptionEndDateBeforePayment;
        _paymentSucceeded = succeeded;
        StopPaymentStatusCheck(false);

        SetBalanceStatus(
            Tr("balance_status_label") + " " + statusText,
            succeeded ? GetStatusSuccessBrush() : StatusErrorBrush,
            true);

        // Parked windows come back whether the payment succeeded or was canceled.
        RestoreExternalPageWindows();

        if (succeeded)
        {
            await RefreshBalancesAfterPaymentAsync(
                preserveStatus: true,
                subscriptionEndDateBeforePayment: subscriptionEndDateBeforePayment);
        }
    }

    /// <summary>
    /// The subscription change is checked only if LoadBalancePanelAsync reports a refresh. The main
    /// window's account status is reloaded in any case, but the purchase chat message is posted
    /// only when the subscription end date changed.
    /// </summary>
    private async Task RefreshBalancesAfterPaymentAsync(
        bool preserveStatus = false,
        DateTime? subscriptionEndDateBeforePayment = null)
    {
        var refreshed = await LoadBalancePanelAsync(true, preserveStatus);
        var subscriptionUpdated = refreshed && IsActiveComplexSubscriptionUpdated(subscriptionEndDateBeforePayment);

        var mainWindow = ResolveMainWindow();
        if (mainWindow is not null)
        {
            await mainWindow.LoadAccountStatusAsync(false);

            if (subscriptionUpdated)
            {
                mainWindow.ShowChatSystemMessage(
                    Tr("subscription_purchased_chat_message"),
                    SystemMessageType.Success);
            }
        }
    }

    /// <summary>
    /// Returns the complex subscription's end date only while it lies in the future. A missing or
    /// expired subscription gives null.
    /// </summary>
    private static DateTime? GetActiveComplexSubscriptionEndDate()
    {
        var subscription = SubscriptionService.GetSubscriptionByType(SubscriptionType.COMPLEX);
        return subscription is not null && subscription.EndDate > DateTime.Now
            ? subscription.EndDate
            : null;
    }

    /// <summary>
    /// Counts as updated when a subscription is active now and either none was active before or the
    /// end date moved by more than one second. For example, 10:00:00 before and 10:00:00.5 after is
    /// not an update, while a month later is. If none is active now, the result is false.
    /// </summary>
    private static bool IsActiveComplexSubscriptionUpdated(DateTime? previousEndDate)
    {
        var currentEndDate = GetActiveComplexSubscriptionEndDate();
        if (currentEndDate is null)
        {
            return false;
        }

        if (previousEndDate is null)
        {
            return true;
        }

        return Math.Abs((currentEndDate.Value - previousEndDate.Value).TotalSeconds) > 1;
    }

    /// <summary>
    /// Prefers the owner window when it is a MainWindow, then the desktop lifetime's main window.
    /// Otherwise it returns null, for example under a non-desktop lifetime.
    /// </summary>
    private MainWindow? ResolveMainWindow()
    {
        if (Owner is MainWindow mainWindow)
        {
            return mainWindow;
        }

        if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: MainWindow appMainWindow })
        {
            return appMainWindow;
        }

        return null;
    }

    /// <summary>
    /// Restores any previous session first, so only one session is held at a time. The Restored
    /// handler clears the field only while it still points to this session, so a stale session
    /// finishing later cannot clear a newer one.
    /// </summary>
    private ExternalPageParkingSession ParkExternalPageWindows(MainWindow? mainWindow)
    {
        RestoreExternalPageWindows();
        var session = new ExternalPageParkingSession(this, mainWindow);
        session.Restored += (_, _) =>
        {
            if (ReferenceEquals(_externalPageParkingSession, session))
            {
                _externalPageParkingSession = null;
            }
        };
        _externalPageParkingSession = session;
        session.Start();
        return session;
    }

    /// <summary>
    /// The field is cleared before Restore is called, so a repeated call returns early instead of
    /// restoring the same session twice.
    /// </summary>
    private void RestoreExternalPageWindows()
    {
        var session = _externalPageParkingSession;
        if (session is null)
        {
            return;
        }

        _externalPageParkingSession = null;
        session.Restore();
    }

    /// <summary>
    /// "processing" and "pending" share the pending text. Null or any other value maps to the
    /// unknown text.
    /// </summary>
    private static string GetPaymentStatusText(string? status)
        => status switch
        {
            "processing" => Tr("payment_status_pending"),
            "pending" => Tr("payment_status_pending"),
            "succeeded" => Tr("payment_status_succeeded"),
            "canceled" => Tr("payment_status_canceled"),
            _ => Tr("payment_status_unknown")
        };

    /// <summary>
    /// Only succeeded or canceled end polling, compared without regard to case. Every other status
    /// keeps the timer running.
    /// </summary>
    private static bool IsPaymentStatusCompleted(string? status)
        => IsPaymentStatusSucceeded(status) || string.Equals(status, "canceled", StringComparison.OrdinalIgnoreCase);

    private static bool IsPaymentStatusSucceeded(string? status)
        => string.Equals(status, "succeeded", StringComparison.OrdinalIgnoreCase);

    #endregion

    #region Chat Settings

    /// <summary>
    /// Each combo box preselects through SelectExistingOption with a fallback value. Direction
    /// changes toggle which controls are visible, and the save method is passed to Register.
    /// Visibility is applied once after all controls exist, so the initial layout matches the
    /// stored direction.
    /// </summary>
    private Control BuildChatPanel()
    {
        var panel = Section("Настройки чата");
        var root = Vertical();

        root.Children.Add(SectionTitle("Отображение новых сообщений с ответом"));

        var directions = new[]
        {
            new Option("FROM_DOWN", "Снизу"),
            new Option("FROM_TOP", "Сверху")
        };

        _chatDirectionCombo = new ComboBox
        {
            ItemsSource = directions,
            SelectedItem = SelectExistingOption(directions, _config.GetString("ChatDisplayDirection", "FROM_DOWN"), "FROM_DOWN"),
            Width = 220,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _chatDirectionCombo.SelectionChanged += (_, _) => UpdateChatSettingsVisibility();
        root.Children.Add(LabeledControl("Тип отображения:", _chatDirectionCombo, HotkeyGestureTextBoxWidth));

        // Numeric values are written to ScreenCenterRatio, and "END" switches to AutoScrollToEnd
        // instead.
        var shiftOptions = new[]
        {
            new Option("0.5", Tr("chat_middle")),
            new Option("0.1", Tr("chat_top")),
            new Option("END", "Конца сообщения")
        };

        _chatShiftCombo = new ComboBox
        {
            ItemsSource = shiftOptions,
            SelectedItem = SelectExistingOption(shiftOptions, GetInitialChatShiftValue(), "0.1"),
            Width = 220,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _chatShiftPanel = LabeledControl("Скроллить сообщение до:", _chatShiftCombo, HotkeyGestureTextBoxWidth);
        root.Children.Add(_chatShiftPanel);

        _chatFromTopHintText = Hint(
            "Во время показа сообщения история исчезнет, но появится кнопка для возврата истории.");
        root.Children.Add(_chatFromTopHintText);

        Register(SaveChatDisplaySettings);
        UpdateChatSettingsVisibility();

        panel.Children.Add(Frame(root));
        return panel;
    }

    /// <summary>
    /// AutoScrollToEnd set to true wins and gives "END". A ratio within 0.01 of 0.5 gives "0.5".
    /// Every other ratio, such as 0.3, maps to "0.1".
    /// </summary>
    private string GetInitialChatShiftValue()
    {
        var autoScrollToEnd = _config.GetBool("AutoScrollToEnd", false);
        if (autoScrollToEnd)
        {
            return "END";
        }

        var screenCenterRatio = _config.GetDouble("ScreenCenterRatio", 0.5);
        if (Math.Abs(screenCenterRatio - 0.5) < 0.01)
        {
            return "0.5";
        }

        return Math.Abs(screenCenterRatio - 0.1) < 0.01 ? "0.1" : "0.1";
    }

    /// <summary>
    /// A missing combo or selection counts as FROM_DOWN. The shift row shows only for FROM_DOWN,
    /// and the hint shows only for the other direction.
    /// </summary>
    private void UpdateChatSettingsVisibility()
    {
        var direction = (_chatDirectionCombo?.SelectedItem as Option)?.Value ?? "FROM_DOWN";
        var isFromDown = string.Equals(direction, "FROM_DOWN", StringComparison.OrdinalIgnoreCase);

        if (_chatShiftPanel is not null)
        {
            UiSafe.Do(_chatShiftPanel, () => _chatShiftPanel.IsVisible = isFromDown);
        }

        if (_chatFromTopHintText is not null)
        {
            UiSafe.Do(_chatFromTopHintText, () => _chatFromTopHintText.IsVisible = !isFromDown);
        }
    }

    /// <summary>
    /// Choosing "END" sets AutoScrollToEnd and leaves ScreenCenterRatio as it was. Numbers are
    /// parsed with the invariant culture, so "0.5" reads as 0.5 even where the system uses decimal
    /// commas. If parsing fails, only the direction is saved.
    /// </summary>
    private void SaveChatDisplaySettings()
    {
        _config.SetString(
            "ChatDisplayDirection",
            (_chatDirectionCombo?.SelectedItem as Option)?.Value ?? "FROM_DOWN");

        var shiftValue = (_chatShiftCombo?.SelectedItem as Option)?.Value ?? "0.1";
        if (string.Equals(shiftValue, "END", StringComparison.OrdinalIgnoreCase))
        {
            _config.SetBool("AutoScrollToEnd", true);
            return;
        }

        if (double.TryParse(
                shiftValue,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var ratio))
        {
            _config.SetBool("AutoScrollToEnd", false);
            _config.SetDouble("ScreenCenterRatio", ratio);
        }
    }

    #endregion
}
