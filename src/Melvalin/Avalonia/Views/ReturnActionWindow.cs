/*
 * Shows a window with two segments along its bottom, a wide return segment and a narrower
 * close-program segment, each labelled with UI translation text. The base class reports a clicked
 * segment through ActionRequested with that segment's id, and the handler maps the id to
 * ReturnRequested or CloseProgramRequested. Each of those two events fires at most once per window
 * instance.
 */
using System;

using Avalonia;

namespace Melvalin.Avalonia.Views;

sealed class ReturnActionWindow : BottomSegmentedActionWindow
{
    private const string ReturnActionId = "return";
    private const string CloseProgramActionId = "close-program";
    private const double BottomStartShare = 0.25;
    private const double BottomEndShare = 0.75;
    /// <summary>
    /// Set on the first return request and never cleared, so later return clicks on this instance
    /// are ignored.
    /// </summary>
    private bool _returnRequested;
    private bool _closeProgramRequested;

    /// <summary>
    /// Private, so instances come only from the two factory methods, which differ only in the
    /// translation key for the return label.
    /// </summary>
    private ReturnActionWindow(string returnTextKey)
        : base(CreateActionRegions(returnTextKey))
    {
        ActionRequested += OnActionRequested;
    }

    public event EventHandler? ReturnRequested;
    public event EventHandler? CloseProgramRequested;

    public static ReturnActionWindow CreateProgramReturn()
    {
        return new ReturnActionWindow("return_to_program");
    }

    public static ReturnActionWindow CreateMacPermissionsReturn()
    {
        return new ReturnActionWindow("mac_permissions_return_to_window");
    }

    public void PlaceAtBottom(global::Avalonia.Controls.Window anchor)
    {
        // Forwards the fixed 0.25 and 0.75 shares to the base overload.
        PlaceAtBottom(anchor, BottomStartShare, BottomEndShare);
    }

    private void OnActionRequested(
        object? sender,
        BottomSegmentedActionRequestedEventArgs e)
    {
        // An id other than the two constants matches no case and has no effect.
        switch (e.ActionId)
        {
            case ReturnActionId:
                RequestReturn();
                break;
            case CloseProgramActionId:
                RequestCloseProgram();
                break;
        }
    }

    private void RequestReturn()
    {
        if (_returnRequested)
        {
            return;
        }

        // The flag is set before invoking, so a repeat request made while a handler is still
        // running is also ignored.
        _returnRequested = true;
        ReturnRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RequestCloseProgram()
    {
        if (_closeProgramRequested)
        {
            return;
        }

        _closeProgramRequested = true;
        CloseProgramRequested?.Invoke(this, EventArgs.Empty);
    }

    private static BottomSegmentedActionRegion[] CreateActionRegions(
        string returnTextKey)
    {
        // Return covers 0 to 0.8 and close program covers 0.8 to 1, so the return segment takes
        // four fifths of the range.
        return new[]
        {
            new BottomSegmentedActionRegion(
                ReturnActionId,
                ChatWindow.Localization.TranslationManager.GetUiTranslation(returnTextKey),
                0d,
                0.8d,
                true),
            new BottomSegmentedActionRegion(
                CloseProgramActionId,
                ChatWindow.Localization.TranslationManager.GetUiTranslation("close_program"),
                0.8d,
                1d,
                false)
        };
    }
}
