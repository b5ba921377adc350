/*
 * Shows every session of a history document as one flat list of buttons, newest first, and tracks
 * a selected date plus an optional session within it. SetDocument rebuilds the buttons, the
 * matching list of display times and the count label, then reapplies the stored selection. Select
 * and SelectDate store a new selection and restyle the buttons through UpdateSelection. Clicking a
 * button selects its session and then raises SessionSelected. Buttons are keyed by date and
 * per-day session index, the same pair that selection uses.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SessionHistorySessionListView : UserControl
{
    /// <summary>
    /// Key is the day and the session's position in that day's Sessions list. UpdateSelection walks
    /// this map to restyle every button.
    /// </summary>
    private readonly Dictionary<(DateOnly Date, int SessionIndex), Button> _buttons;
    /// <summary>
    /// Display strings in the same order as the panel's buttons, newest first.
    /// </summary>
    private readonly List<string> _displayedSessionTimes;
    private DateOnly _selectedDate;
    /// <summary>
    /// Null means the date as a whole is selected, with no single session chosen.
    /// </summary>
    private int? _selectedSessionIndex;

    public SessionHistorySessionListView()
    {
        _buttons = [];
        _displayedSessionTimes = [];
        InitializeComponent();
    }

    internal event Action<SessionHistorySessionReference>? SessionSelected;

    internal int ItemCount => _buttons.Count;

    internal IReadOnlyList<string> DisplayedSessionTimes => _displayedSessionTimes;

    internal DateOnly SelectedDate => _selectedDate;

    internal int? SelectedSessionIndex => _selectedSessionIndex;

    internal void SetDocument(SessionHistoryDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        UiSafe.Do(this, () =>
        {
            _buttons.Clear();
            _displayedSessionTimes.Clear();
            SessionsPanel.Children.Clear();

            // Each session is numbered within its own day before sorting, so SessionIndex stays
            // its position in that day's list. The list is then sorted newest timestamp first. For
            // equal timestamps the higher index comes first, so indexes 0 and 1 at the same time
            // list as 1, then 0.
            List<SessionHistorySessionReference> references = document.Days
                .SelectMany(day => day.Sessions.Select((session, index) =>
                    new SessionHistorySessionReference(day.Date, index, session)))
                .OrderByDescending(SessionHistorySessionTimeFormatter.GetTimestamp)
                .ThenByDescending(reference => reference.SessionIndex)
                .ToList();
            foreach (SessionHistorySessionReference reference in references)
            {
                string displayTime = SessionHistorySessionTimeFormatter.Format(reference);
                Button button = CreateSessionButton(reference, displayTime);
                _buttons[(reference.Date, reference.SessionIndex)] = button;
                _displayedSessionTimes.Add(displayTime);
                SessionsPanel.Children.Add(button);
            }

            // Invariant culture keeps the count as plain digits whatever the UI culture is.
            SessionCountText.Text = references.Count.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            // Applies the stored selection to the rebuilt buttons; false means no scrolling during
            // the rebuild.
            UpdateSelection(false);
        });
    }

    public void SelectDate(DateOnly date, bool bringIntoView = true) =>
        Select(date, null, bringIntoView);

    public void Select(DateOnly date, int? sessionIndex, bool bringIntoView = true)
    {
        // The selection is stored even when no button matches yet, so a later SetDocument applies
        // it to the new buttons.
        _selectedDate = date;
        _selectedSessionIndex = sessionIndex;
        UiSafe.Do(this, () => UpdateSelection(bringIntoView));
    }

    private Button CreateSessionButton(SessionHistorySessionReference reference, string displayTime)
    {
        var timeText = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The text takes its foreground from the enclosing Button, so style classes that recolor
        // the button also recolor the time.
        timeText.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            Mode = BindingMode.Default,
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button)
            }
        });
        UiSafe.Do(timeText, () => timeText.Text = displayTime);

        var button = new Button
        {
            Content = timeText
        };
        button.Classes.Add("session-list-item");
        // Select runs before the event is raised, so handlers already see the new selection; false
        // skips scrolling to the button that was just clicked.
        button.Click += (_, _) =>
        {
            Select(reference.Date, reference.SessionIndex, false);
            SessionSelected?.Invoke(reference);
        };
        return button;
    }

    /// <summary>
    /// Marks the sessions of the selected date and the selected session; the selected session, or
    /// else the newest one of the date, is scrolled into view when asked.
    /// </summary>
    private void UpdateSelection(bool bringIntoView)
    {
        Button? target = null;
        foreach (var ((date, sessionIndex), button) in _buttons)
        {
            var sameDate = date == _selectedDate;
            var selected = sameDate && sessionIndex == _selectedSessionIndex;
            // Classes are exclusive: the selected button gets only "selected", and the other
            // buttons of its date get "same-date".
            SetClass(button, "same-date", sameDate && !selected);
            SetClass(button, "selected", selected);
            // With no session chosen, the first button of the date met in the map becomes the
            // target. A selected button always replaces it.
            if (selected || (sameDate && _selectedSessionIndex is null && target is null))
                target = button;
        }

        if (bringIntoView)
            target?.BringIntoView();
    }

    private static void SetClass(Control control, string className, bool enabled)
    {
        if (enabled)
        {
            // Checks before adding so the class never appears twice on the control.
            if (!control.Classes.Contains(className))
            {
                control.Classes.Add(className);
            }

            return;
        }

        control.Classes.Remove(className);
    }
}
