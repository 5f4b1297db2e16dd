/*
 * The date editor of the date time picker: three looping lists, of days, months and years, that
 * set SelectedDate and follow it. The years list runs from FirstYear to LastYear. A day past the
 * end of the chosen month is taken as the month's last day. UpdateEditMode shows only the lists
 * whose part appears in the picker's date format. Until OnApplyTemplate has found the lists,
 * _isLoaded is false and they are left alone.
 */
namespace C1.Phone
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Represents a control which lets the user select a date from lists of days, months and years.
    /// </summary>
    [TemplatePart(Name = DaysListElementName, Type = typeof(C1LoopingList))]
    [TemplatePart(Name = MonthsListElementName, Type = typeof(C1LoopingList))]
    [TemplatePart(Name = YearsListElementName, Type = typeof(C1LoopingList))]
    public class C1DateSelector : Control, ILoopingListGroupOwner
    {
        internal const string DaysListElementName = "DaysList";
        internal const string MonthsListElementName = "MonthsList";
        internal const string YearsListElementName = "YearsList";

        public static readonly DependencyProperty SelectedDateProperty =
            DependencyProperty.Register("SelectedDate", typeof(DateTime), typeof(C1DateSelector),
            new PropertyMetadata((d, e) => ((C1DateSelector)d).UpdateSelectionInLists()));

        public static readonly DependencyProperty FirstYearProperty =
            DependencyProperty.Register("FirstYear", typeof(int), typeof(C1DateSelector),
            new PropertyMetadata(DateTime.MinValue.Year, (d, e) => ((C1DateSelector)d).UpdateYears()));

        public static readonly DependencyProperty LastYearProperty =
            DependencyProperty.Register("LastYear", typeof(int), typeof(C1DateSelector),
            new PropertyMetadata(DateTime.MaxValue.Year, (d, e) => ((C1DateSelector)d).UpdateYears()));

        internal bool _isLoaded;
        internal C1LoopingList _elementDaysList;
        internal C1LoopingList _elementMonthsList;
        internal C1LoopingList _elementYearsList;
        private IList<C1LoopingList> _lists = new List<C1LoopingList>();

        public C1DateSelector()
        {
            this.DefaultStyleKey = typeof(C1DateSelector);
            this.SelectedDate = DateTime.Today;
        }

        /// <summary>
        /// Gets or sets the selected date.
        /// </summary>
        public DateTime SelectedDate
        {
            get { return (DateTime)GetValue(SelectedDateProperty); }
            set { SetValue(SelectedDateProperty, value); }
        }

        /// <summary>
        /// Gets or sets the first year of the years list.
        /// </summary>
        public int FirstYear
        {
            get { return (int)GetValue(FirstYearProperty); }
            set { SetValue(FirstYearProperty, value); }
        }

        /// <summary>
        /// Gets or sets the last year of the years list.
        /// </summary>
        public int LastYear
        {
            get { return (int)GetValue(LastYearProperty); }
            set { SetValue(LastYearProperty, value); }
        }

        public IList<C1LoopingList> Group
        {
            get { return this._lists; }
        }

        /// <summary>
        /// Shows the lists of the parts that the date format shows. A standard format such as "d" is
        /// read through the current culture's pattern for it, so "Y" (month and year) hides the days.
        /// </summary>
        public void UpdateEditMode(string dateFormat)
        {
            var pattern = dateFormat ?? string.Empty;
            if (pattern.Length == 1)
            {
                try
                {
                    pattern = CultureInfo.CurrentCulture.DateTimeFormat.GetAllDateTimePatterns(pattern[0])[0];
                }
                catch (FormatException)
                {
                }
            }
            Show(this._elementDaysList, pattern.Contains("d"));
            Show(this._elementMonthsList, pattern.Contains("M"));
            Show(this._elementYearsList, pattern.Contains("y"));
        }

        private static void Show(UIElement list, bool visible)
        {
            if (list != null)
            {
                list.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public override void OnApplyTemplate()
        {
            var errors = string.Empty;
            base.OnApplyTemplate();
            this._isLoaded = true;
            this._elementDaysList = this.GetTemplateChild<C1LoopingList>(DaysListElementName, true, ref errors);
            this._elementMonthsList = this.GetTemplateChild<C1LoopingList>(MonthsListElementName, true, ref errors);
            this._elementYearsList = this.GetTemplateChild<C1LoopingList>(YearsListElementName, true, ref errors);
            if (!string.IsNullOrEmpty(errors))
            {
                this._isLoaded = false;
                if (!DesignerProperties.GetIsInDesignMode(this))
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                        "Template cannot be applied to C1DateSelector.\nDetails: {0}", errors));
                }
                return;
            }
            var culture = CultureInfo.CurrentCulture;
            this.ManageInput(this._elementDaysList, Enumerable.Range(1, 31).Select(i => i.ToString(culture)));
            this.ManageInput(this._elementMonthsList, culture.DateTimeFormat.AbbreviatedMonthNames.Take(12));
            this.ManageInput(this._elementYearsList, null);
            this.UpdateYears();
        }

        private T GetTemplateChild<T>(string childName, bool required, ref string errors) where T : class
        {
            var child = this.GetTemplateChild(childName);
            ApplyTemplateHelper.VerifyTemplateChild(typeof(T), "template part", childName, child, required, ref errors);
            return child as T;
        }

        private void ManageInput(C1LoopingList list, IEnumerable<string> items)
        {
            this._lists.Add(list);
            list.GroupOwner = this;
            list.IsVirtualizing = true;
            if (items != null)
            {
                list.ItemsSource = items.ToList();
            }
            list.SelectionChanged += (s, e) => this.UpdateSelectedDate();
        }

        private void UpdateYears()
        {
            if (this._isLoaded)
            {
                this._elementYearsList.ItemsSource = Enumerable.Range(this.FirstYear, Math.Max(0, this.LastYear - this.FirstYear + 1))
                    .Select(i => i.ToString(CultureInfo.CurrentCulture)).ToList();
                this.UpdateSelectionInLists();
            }
        }

        private void UpdateSelectionInLists()
        {
            if (this._isLoaded)
            {
                // 5 March 2011 with FirstYear 2000 selects day index 4, month index 2, year index 11;
                // a year outside the list selects nothing there.
                this._elementDaysList.SelectedIndex = this.SelectedDate.Day - 1;
                this._elementMonthsList.SelectedIndex = this.SelectedDate.Month - 1;
                this._elementYearsList.SelectedIndex = this.SelectedDate.Year - this.FirstYear;
            }
        }

        private void UpdateSelectedDate()
        {
            // SelectedDate is left unchanged until every list has a selection; the time of day is kept.
            if (this._isLoaded && this._elementDaysList.SelectedIndex >= 0 && this._elementMonthsList.SelectedIndex >= 0 && this._elementYearsList.SelectedIndex >= 0)
            {
                int year = this.FirstYear + this._elementYearsList.SelectedIndex;
                int month = this._elementMonthsList.SelectedIndex + 1;
                int day = Math.Min(this._elementDaysList.SelectedIndex + 1, DateTime.DaysInMonth(year, month));
                this.SelectedDate = new DateTime(year, month, day).Add(this.SelectedDate.TimeOfDay);
                // A clamped day that leaves the date as it was raises no change, so the lists are put back here.
                this.UpdateSelectionInLists();
            }
        }
    }
}
