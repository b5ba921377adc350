/*
 * A month calendar in which only dates from a supplied set can be clicked. SetDates, SelectDate,
 * the month arrows and day clicks all update the selected date and the visible month, then call
 * RebuildCalendar, which redraws the title and the whole day grid from those two fields.
 * Navigation is limited to the months between the earliest and latest available dates. Only a day
 * click raises DateSelected; SetDates and SelectDate do not.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views
{
    public partial class SessionHistoryCalendarView : UserControl
    {
        private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");
        private readonly HashSet<DateOnly> _availableDates = [];
        /// <summary>
        /// Always the first day of a month, because every assignment goes through StartOfMonth or
        /// AddMonths applied to a first day.
        /// </summary>
        private DateOnly _visibleMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
        private DateOnly _selectedDate;

        public SessionHistoryCalendarView()
        {
            InitializeComponent();

            PreviousMonthButton.Click += (_, _) => ChangeMonth(-1);
            NextMonthButton.Click += (_, _) => ChangeMonth(1);

            RebuildCalendar();
        }

        public event Action<DateOnly>? DateSelected;

        internal DateOnly SelectedDate => _selectedDate;

        internal DateOnly DisplayedMonth => _visibleMonth;

        internal int AvailableDateCount => _availableDates.Count;

        public void SetDates(IEnumerable<DateOnly> dates, DateOnly selectedDate)
        {
            _availableDates.Clear();

            foreach (var date in dates)
                _availableDates.Add(date);

            // An unavailable requested date falls back to the latest available one. An empty set
            // yields default, so the visible month is left unchanged.
            _selectedDate = _availableDates.Contains(selectedDate) ? selectedDate : _availableDates.Order().LastOrDefault();

            if (_selectedDate != default)
                _visibleMonth = StartOfMonth(_selectedDate);

            RebuildCalendar();
        }

        public void SelectDate(DateOnly date)
        {
            if (!_availableDates.Contains(date))
                return;

            _selectedDate = date;
            _visibleMonth = StartOfMonth(date);
            RebuildCalendar();
        }

        private void ChangeMonth(int monthDelta)
        {
            var nextMonth = _visibleMonth.AddMonths(monthDelta);
            if (!CanDisplayMonth(nextMonth))
                return;

            _visibleMonth = nextMonth;
            RebuildCalendar();
        }

        private void RebuildCalendar() => UiSafe.Do(this, () =>
        {
            MonthTitle.Text = _visibleMonth.ToDateTime(TimeOnly.MinValue)
                                           .ToString("MMMM yyyy", RussianCulture);
            DaysGrid.Children.Clear();

            // Shifts DayOfWeek (Sunday = 0) so that weeks start on Monday. Sunday gives (0+6)%7 =
            // 6, and Wednesday gives 2, so the grid starts two days before the 1st.
            var mondayOffset = ((int)_visibleMonth.DayOfWeek + 6) % 7;
            var firstVisibleDate = _visibleMonth.AddDays(-mondayOffset);

            // Six weeks of seven cells covers any month, since the largest offset of 6 plus 31
            // days is 37, which is within 42.
            for (var dayIndex = 0; dayIndex < 42; dayIndex++)
            {
                var date = firstVisibleDate.AddDays(dayIndex);
                DaysGrid.Children.Add(CreateDayButton(date));
            }

            // With no available dates, CanDisplayMonth returns false and both arrows are disabled.
            PreviousMonthButton.IsEnabled = CanDisplayMonth(_visibleMonth.AddMonths(-1));
            NextMonthButton.IsEnabled = CanDisplayMonth(_visibleMonth.AddMonths(1));
        });

        private Button CreateDayButton(DateOnly date)
        {
            var isAvailable = _availableDates.Contains(date);
            var button = new Button
            {
                IsEnabled = isAvailable,
                Tag = date,
            };

            button.Classes.Add("calendar-day");

            if (isAvailable)
            {
                button.Classes.Add("available");
                // Updates the same state as SelectDate and redraws before notifying listeners.
                // Rebuilding replaces this button.
                button.Click += (_, _) =>
                {
                    _selectedDate = date;
                    _visibleMonth = StartOfMonth(date);
                    RebuildCalendar();
                    DateSelected?.Invoke(date);
                };
            }

            if (date == _selectedDate)
                button.Classes.Add("selected");

            // Year is checked as well, so cells from neighbouring months get the outside class
            // even across a year boundary.
            if (date.Month != _visibleMonth.Month || date.Year != _visibleMonth.Year)
                button.Classes.Add("outside");

            UiSafe.Do(button, () => button.Content = date.Day.ToString(
                CultureInfo.InvariantCulture));

            return button;
        }

        private bool CanDisplayMonth(DateOnly month)
        {
            // Guards the Min and Max calls below, which need at least one element.
            if (_availableDates.Count == 0)
                return false;

            var candidateMonth = StartOfMonth(month);
            var firstMonth = StartOfMonth(_availableDates.Min());
            var lastMonth = StartOfMonth(_availableDates.Max());

            // Compares whole months, so a month is reachable even when its 1st is earlier than the
            // first available date.
            return candidateMonth >= firstMonth && candidateMonth <= lastMonth;
        }

        private static DateOnly StartOfMonth(DateOnly date) => new(date.Year, date.Month, 1);
    }
}
