/*
 * A phone input control that holds one nullable DateTime and shows it as separate date and time
 * labels inside a button. Tapping the button opens a popup with either a date selector or a time
 * selector. OK writes the chosen part back and keeps the other part of the current value. Every
 * route that can change the value ends in OnSelectedDateChanged, which clamps the value, re-sets
 * it if needed, raises SelectedDateChanged and announces the computed display strings. Those
 * routes are setting SelectedDate, MinDate, MaxDate or AllowNull, and a culture change. Until
 * OnApplyTemplate succeeds, _isLoaded is false and the editors are null, so handlers check them
 * first.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Globalization;

namespace C1.Phone
{
    /// <summary>
    /// Represents a <see cref="Control"/> which enables the user to select date and time.
    /// </summary>
    [TemplatePart(Name = "Popup", Type = typeof(C1Popup))]
    [TemplatePart(Name = "TimeLabel", Type = typeof(TextBlock))]
    [TemplatePart(Name = "Button", Type = typeof(Button))]
    [TemplatePart(Name = "Separator", Type = typeof(FrameworkElement))]
    [TemplatePart(Name = "DateEditor", Type = typeof(C1DateSelector))]
    [TemplatePart(Name = "TimeEditor", Type = typeof(C1TimeSelector))]
    [TemplatePart(Name = "ButtonOK", Type = typeof(Button))]
    [TemplatePart(Name = "ButtonCancel", Type = typeof(Button))]
    [TemplatePart(Name = "DateLabel", Type = typeof(TextBlock))]
    public class C1DateTimePicker : Control, INotifyPropertyChanged
    {
        /// <summary>
        /// The culture last applied to the display. It is compared with the current culture to
        /// detect a change and to recognise a time format that was derived from it.
        /// </summary>
        private CultureInfo _lastCulture;

        #region Part name constants
        /// <summary>
        /// The name of the template Popup part.
        /// </summary>
        internal const string PopupElementName = "Popup";

        /// <summary>
        /// The name of the template DateEditor part.
        /// </summary>
        internal const string DateEditorElementName = "DateEditor";

        /// <summary>
        /// The name of the template ButtonOK part.
        /// </summary>
        internal const string ButtonOKElementName = "ButtonOK";

        /// <summary>
        /// The name of the template ButtonCancel part.
        /// </summary>
        internal const string ButtonCancelElementName = "ButtonCancel";

        /// <summary>
        /// The name of the template DateLabel part.
        /// </summary>
        internal const string DateLabelElementName = "DateLabel";

        /// <summary>
        /// The name of the template TimeLabel part.
        /// </summary>
        internal const string TimeLabelElementName = "TimeLabel";

        /// <summary>
        /// The name of the TimeEditor part.
        /// </summary>
        internal const string TimeEditorElementName = "TimeEditor";

        /// <summary>
        /// The name of the Button part.
        /// </summary>
        internal const string ButtonElementName = "Button";

        /// <summary>
        /// The name of the Seperator part.
        /// </summary>
        internal const string SeparatorElementName = "Separator";
        #endregion

        #region Part fields
        /// <summary>
        /// True only after OnApplyTemplate has found every required part; UpdateCulture does
        /// nothing while it is false.
        /// </summary>
        internal bool _isLoaded;
        internal C1Popup _elementPopup;
        internal C1DateSelector _elementDateEditor;
        internal Button _elementButtonOK;
        internal Button _elementButtonCancel;
        internal TextBlock _elementDateLabel;
        internal TextBlock _elementTimeLabel;
        internal C1TimeSelector _elementTimeEditor;
        internal Button _elementButton;
        internal FrameworkElement _elementSeparator;
        #endregion

        /// <summary>
        /// Chooses which editor the popup shows and which part of the value OK replaces: true means
        /// the date selector, false the time selector.
        /// </summary>
        private bool _editingDate = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="C1DateTimePicker"/> class.
        /// </summary>
        public C1DateTimePicker()
        {
            DefaultStyleKey = typeof(C1DateTimePicker);
            // The default time format depends on the current culture, so it is set per instance
            // here. This overrides the "t" default in the property metadata.
            SetCustomDefaultValues();
        }

        #region SelectedDate
        /// <summary>
        /// Identifies the <see cref="SelectedDate"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SelectedDateProperty = DependencyProperty.Register("SelectedDate", typeof(DateTime?), typeof(C1DateTimePicker), new PropertyMetadata(null, OnSelectedDatePropertyChanged));

        /// <summary>
        /// Gets or sets the selected <see cref="DateTime"/>.
        /// </summary>
        [TypeConverter(typeof(NullableDateTimeConverter))]
        public DateTime? SelectedDate
        {
            get { return (DateTime?)GetValue(SelectedDateProperty); }
            set { this.SetValue(SelectedDateProperty, value); }
        }

        // handles SelectedDate property value changes: CoerceValue
        private static void OnSelectedDatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Forwards the previous value to the instance handler, which does all the coercion.
            var self = d as C1DateTimePicker;
            DateTime? oldValue = (DateTime?)e.OldValue;
            self.OnSelectedDateChanged(oldValue);
        }

        /// <summary>
        /// Handles SelectedDate property value changes.
        /// </summary>
        /// <param name="oldValue">The previous value.</param>
        private void OnSelectedDateChanged(DateTime? oldValue)
        {
            // The culture is checked first, so a change since the last pass can refresh TimeFormat
            // before the strings are re-announced.
            UpdateCulture();
            DateTime? Date = SelectedDate;

            // With AllowNull false, a null value becomes today; it is not clamped in this pass but
            // is in the nested pass started below. With AllowNull true, null skips the clamping,
            // because comparisons with a null nullable are false.
            if (Date == null && AllowNull == false)
            {
                Date = DateTime.Today;
            }
            else
            {
                // Example: a value earlier than MinDate is replaced by MinDate itself, including
                // its time of day.
                if (Date < MinDate)
                {
                    Date = MinDate;
                }
                if (Date > MaxDate)
                {
                    Date = MaxDate;
                }
            }

            // When clamping changed the value, setting it re-enters this method through the
            // property callback with the corrected value. Returning here stops this outer pass
            // from raising the event and notifications a second time. In the nested pass the old
            // value is the rejected one, so SelectedDateChanged reports it as OldValue.
            if (Date != null && Date != SelectedDate)
            {
                SetValue(SelectedDateProperty, Date);
                return;
            }
            // The limit, AllowNull and culture handlers pass the current value as oldValue. So the
            // event fires from those paths only when coercion actually moved the value.
            if (oldValue != SelectedDate)
            {
                OnSelectedDateChanged(new NullablePropertyChangedEventArgs<DateTime>() { OldValue = oldValue, NewValue = SelectedDate });
            }

            //this two options are calculated now because in xaml they cannot have different binding modes
            RaisePropertyChanged("SelectedDateString");
            RaisePropertyChanged("SelectedTimeString");
        }

        #endregion

        #region MinDate
        /// <summary>
        /// Identifies the <see cref="MinDate"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MinDateProperty = DependencyProperty.Register("MinDate", typeof(DateTime), typeof(C1DateTimePicker), new PropertyMetadata(DateTime.MinValue, OnMinDatePropertyChanged));

        /// <summary>
        /// Gets or sets the minimum date that can be selected.
        /// </summary>
        [TypeConverter(typeof(DateTimeTypeConverter))]
        public DateTime MinDate
        {
            get
            {
                return (DateTime)GetValue(MinDateProperty);
            }
            set { this.SetValue(MinDateProperty, value); }
        }

        // handles MinDate property value changes; CoerceValueCallback
        private static void OnMinDatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as C1DateTimePicker;
            DateTime oldValue = (DateTime)e.OldValue;
            self.OnMinDateChanged(oldValue);
        }

        // handles MinDate property value changes
        private void OnMinDateChanged(DateTime oldValue)
        {
            // A MinDate above MaxDate pulls MaxDate up to it, and that assignment runs
            // OnMaxDateChanged, which also re-clamps the value.
            if (MinDate > MaxDate)
            {
                MaxDate = MinDate;
            }
            if (_elementDateEditor != null)
            {
                // The date selector's year range follows the limits. The editor is null until the
                // template is applied, and OnAfterApplyTemplate pushes both years at that point.
                _elementDateEditor.FirstYear = MinDate.Year;
            }
            // Re-runs coercion so the current value obeys the new lower bound.
            OnSelectedDateChanged(SelectedDate);
        }

        #endregion

        #region MaxDate
        /// <summary>
        /// Identifies the <see cref="MaxDate"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MaxDateProperty = DependencyProperty.Register("MaxDate", typeof(DateTime), typeof(C1DateTimePicker), new PropertyMetadata(DateTime.MaxValue, OnMaxDatePropertyChanged));

        /// <summary>
        /// Gets or sets the maximum date that can be selected.
        /// </summary>
        [TypeConverter(typeof(DateTimeTypeConverter))]
        public DateTime MaxDate
        {
            get { return (DateTime)GetValue(MaxDateProperty); }
            set { this.SetValue(MaxDateProperty, value); }
        }

        // handles MaxDate property value changes; CoerceValueCallback
        private static void OnMaxDatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as C1DateTimePicker;
            DateTime oldValue = (DateTime)e.OldValue;
            self.OnMaxDateChanged(oldValue);
        }

        // handles MaxDate property value changes
        private void OnMaxDateChanged(DateTime oldValue)
        {
            // MaxDate cannot stay below MinDate. A new maximum earlier than MinDate is replaced by
            // MinDate, and that assignment re-enters this handler once more with equal limits.
            if (MinDate > MaxDate)
            {
                MaxDate = MinDate;
            }
            if (_elementDateEditor != null)
            {
                // Mirrors the FirstYear update in OnMinDateChanged.
                _elementDateEditor.LastYear = MaxDate.Year;
            }
            OnSelectedDateChanged(SelectedDate);
        }

        #endregion

        #region AllowNull
        /// <summary>
        /// Identifies the <see cref="AllowNull"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty AllowNullProperty = DependencyProperty.Register("AllowNull", typeof(bool), typeof(C1DateTimePicker), new PropertyMetadata(false, OnAllowNullPropertyChanged));

        /// <summary>
        /// Gets or sets whether the selected date can be null.
        /// </summary>
        public bool AllowNull
        {
            get { return (bool)GetValue(AllowNullProperty); }
            set { this.SetValue(AllowNullProperty, value); }
        }

        private static void OnAllowNullPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Forwards to the instance handler, which acts only when nulls are switched off.
            var self = d as C1DateTimePicker;
            bool oldValue = (bool)e.OldValue;
            self.OnAllowNullChanged(oldValue);
        }
        #endregion

        #region Header
        /// <summary>
        /// Identifies the <see cref="Header"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(object), typeof(C1DateTimePicker), null);

        /// <summary>
        /// Gets or sets the header of the control.
        /// </summary>
        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { this.SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// Identifies the <see cref="HeaderTemplate"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty HeaderTemplateProperty = DependencyProperty.Register("HeaderTemplate", typeof(DataTemplate), typeof(C1DateTimePicker), null);

        /// <summary>
        /// Gets or sets the template used to display the header.
        /// </summary>
        public DataTemplate HeaderTemplate
        {
            get { return (DataTemplate)GetValue(HeaderTemplateProperty); }
            set { this.SetValue(HeaderTemplateProperty, value); }
        }
        #endregion

        #region Title
        /// <summary>
        /// Identifies the <see cref="Title"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(C1DateTimePicker), null);

        /// <summary>
        /// Gets or sets the title of the control.
        /// </summary>
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { this.SetValue(TitleProperty, value); }
        }
        #endregion

        #region DateFormat
        /// <summary>
        /// Identifies the <see cref="DateFormat"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty DateFormatProperty = DependencyProperty.Register("DateFormat", typeof(string), typeof(C1DateTimePicker), new PropertyMetadata("d", OnDateFormatPropertyChanged));

        /// <summary>
        /// Gets or sets the format used to display the date.
        /// </summary>
        public string DateFormat
        {
            get { return (string)GetValue(DateFormatProperty); }
            set { this.SetValue(DateFormatProperty, value); }
        }

        private static void OnDateFormatPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as C1DateTimePicker;
            string oldValue = (string)e.OldValue;
            self.OnDateFormatChanged(oldValue);
        }
        #endregion

        #region TimeFormat
        /// <summary>
        /// Identifies the <see cref="TimeFormat"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TimeFormatProperty = DependencyProperty.Register("TimeFormat", typeof(string), typeof(C1DateTimePicker), new PropertyMetadata("t", OnTimeFormatPropertyChanged));

        /// <summary>
        /// Gets or sets the format used to display the time.
        /// </summary>
        public string TimeFormat
        {
            get { return (string)GetValue(TimeFormatProperty); }
            set { this.SetValue(TimeFormatProperty, value); }
        }

        private static void OnTimeFormatPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as C1DateTimePicker;
            string oldValue = (string)e.OldValue;
            self.OnTimeFormatChanged(oldValue);
        }
        #endregion

        #region EditMode
        /// <summary>
        /// Identifies the <see cref="EditMode"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty EditModeProperty = DependencyProperty.Register("EditMode", typeof(C1DateTimePickerEditMode), typeof(C1DateTimePicker), new PropertyMetadata(C1DateTimePickerEditMode.DateTime, OnEditModePropertyChanged));

        /// <summary>
        /// Gets or sets whether the date, the time or both can be edited.
        /// </summary>
        public C1DateTimePickerEditMode EditMode
        {
            get { return (C1DateTimePickerEditMode)GetValue(EditModeProperty); }
            set { this.SetValue(EditModeProperty, value); }
        }

        private static void OnEditModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as C1DateTimePicker;
            C1DateTimePickerEditMode oldValue = (C1DateTimePickerEditMode)e.OldValue;
            self.OnEditModeChanged(oldValue);
        }
        #endregion

        #region IsPopupAnimationEnabled
        /// <summary>
        /// Identifies the <see cref="IsPopupAnimationEnabled"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty IsPopupAnimationEnabledProperty = DependencyProperty.Register("IsPopupAnimationEnabled", typeof(bool), typeof(C1DateTimePicker), new PropertyMetadata(true));

        /// <summary>
        /// Gets or sets whether the popup is animated.
        /// </summary>
        public bool IsPopupAnimationEnabled
        {
            get { return (bool)GetValue(IsPopupAnimationEnabledProperty); }
            set { this.SetValue(IsPopupAnimationEnabledProperty, value); }
        }
        #endregion

        #region DateWatermark
        /// <summary>
        /// Identifies the <see cref="DateWatermark"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty DateWatermarkProperty = DependencyProperty.Register("DateWatermark", typeof(string), typeof(C1DateTimePicker), new PropertyMetadata(OnDateWatermarkPropertyChanged));

        /// <summary>
        /// Gets or sets the text displayed when no date is selected.
        /// </summary>
        public string DateWatermark
        {
            get { return (string)GetValue(DateWatermarkProperty); }
            set { this.SetValue(DateWatermarkProperty, value); }
        }

        private static void OnDateWatermarkPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as C1DateTimePicker;
            string oldValue = (string)e.OldValue;
            self.OnDateWatermarkChanged(oldValue);
        }
        #endregion

        #region TimeWatermark
        /// <summary>
        /// Identifies the <see cref="TimeWatermark"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TimeWatermarkProperty = DependencyProperty.Register("TimeWatermark", typeof(string), typeof(C1DateTimePicker), new PropertyMetadata(OnTimeWatermarkPropertyChanged));

        /// <summary>
        /// Gets or sets the text displayed when no time is selected.
        /// </summary>
        public string TimeWatermark
        {
            get { return (string)GetValue(TimeWatermarkProperty); }
            set { this.SetValue(TimeWatermarkProperty, value); }
        }

        private static void OnTimeWatermarkPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as C1DateTimePicker;
            string oldValue = (string)e.OldValue;
            self.OnTimeWatermarkChanged(oldValue);
        }
        #endregion

        private void SetCustomDefaultValues()
        {
            // The culture is recorded before TimeFormat is set, so UpdateCulture can later
            // recognise this derived format. Example: a long time pattern "h:mm:ss tt" becomes
            // "h:mm tt", and a pattern without ":ss" is kept whole.
            _lastCulture = Culture;
            var timeFormat = Culture.DateTimeFormat.LongTimePattern.Replace(":ss", ""); // without seconds
            TimeFormat = timeFormat;

            // The culture is checked again every time the control is loaded.
            Loaded += (a, b) =>
            {
                UpdateCulture();
            };
        }

        #region Template
        /// <summary>
        /// Builds the visual tree of the control when a new template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // errors is passed by ref to every part lookup and collects the problems. _isLoaded is
            // set before the lookups and cleared if anything was collected.
            string errors = string.Empty;
            base.OnApplyTemplate();
            _isLoaded = true;

            _elementPopup = GetTemplateChild<C1Popup>(PopupElementName, true, ref errors);
            _elementDateEditor = GetTemplateChild<C1DateSelector>(DateEditorElementName, true, ref errors);
            _elementButtonOK = GetTemplateChild<Button>(ButtonOKElementName, true, ref errors);
            // Each button's events are wired as soon as it is found, even if a later part then
            // fails.
            if (_elementButtonOK != null)
            {
                InitializeButtonOKPart();
            }
            _elementButtonCancel = GetTemplateChild<Button>(ButtonCancelElementName, true, ref errors);
            if (_elementButtonCancel != null)
            {
                InitializeButtonCancelPart();
            }
            // The date and time labels and the separator are optional; every other part is
            // required.
            _elementDateLabel = GetTemplateChild<TextBlock>(DateLabelElementName, false, ref errors);
            _elementTimeLabel = GetTemplateChild<TextBlock>(TimeLabelElementName, false, ref errors);
            _elementTimeEditor = GetTemplateChild<C1TimeSelector>(TimeEditorElementName, true, ref errors);
            _elementButton = GetTemplateChild<Button>(ButtonElementName, true, ref errors);
            if (_elementButton != null)
            {
                InitializeButtonPart();
            }
            _elementSeparator = GetTemplateChild<FrameworkElement>(SeparatorElementName, false, ref errors);

            if (!string.IsNullOrEmpty(errors))
            {
                _isLoaded = false;
                // In the designer, a bad template leaves the control inactive instead of throwing.
                if (!DesignerProperties.GetIsInDesignMode(this))
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Template cannot be applied to C1DateTimePicker.\nDetails: {0}", errors));
                }
            }
            else
            {
                // Runs only when all required parts exist, so the handlers it calls can reach the
                // editors.
                OnAfterApplyTemplate();
            }
        }

        private T GetTemplateChild<T>(string childName, bool required, ref string errors) where T : class
        {
            // Checks each part against the expected type and the required flag before casting; a
            // part of the wrong type becomes null through the as cast.
            DependencyObject child = base.GetTemplateChild(childName);
            ApplyTemplateHelper.VerifyTemplateChild(typeof(T), "template part", childName, child, required, ref errors);
            return child as T;
        }

        private static T GetTemplateChildResource<T>(FrameworkElement root, string resourceName, bool required, ref string errors) where T : class
        {
            // Reads a named resource from the given element's resources rather than from the
            // template; the Storyboard overload fixes the type.
            object resource = root.Resources[resourceName];
            ApplyTemplateHelper.VerifyTemplateChild(typeof(T), "resource", resourceName, resource, required, ref errors);
            return resource as T;
        }

        private static Storyboard GetTemplateChildResource(FrameworkElement root, string resourceName, bool required, ref string errors)
        {
            return GetTemplateChildResource<Storyboard>(root, resourceName, required, ref errors);
        }
        #endregion

        // initialize template parts, hook up events, etc
        private void OnAfterApplyTemplate()
        {
            // Replays both limit handlers with the current values so the new date editor gets its
            // year range; their arguments are not read. It then sets the visibility of the labels
            // and separator.
            OnMaxDateChanged(MaxDate);
            OnMinDateChanged(MinDate);
            UpdateEditMode();
        }

        //update culture
        public void UpdateCulture()
        {
            // Acts only after a successful template, when the current culture differs from the
            // last one seen, and while the control is visible; otherwise the change waits for a
            // later call.
            if (_isLoaded && _lastCulture != Culture && Visibility == Visibility.Visible)
            {
                if (_lastCulture != null)
                {
                    // TimeFormat is replaced only if it still equals the format derived from the
                    // old culture, so a format set by the app survives a culture change.
                    var cultureTimeFormat = _lastCulture.DateTimeFormat.LongTimePattern.Replace(":ss", "");
                    if (TimeFormat == cultureTimeFormat)
                    {
                        cultureTimeFormat = Culture.DateTimeFormat.LongTimePattern.Replace(":ss", "");
                        TimeFormat = cultureTimeFormat;
                    }
                }

                _lastCulture = Culture;
                // Re-runs coercion, which re-announces both display strings under the new culture.
                OnSelectedDateChanged(SelectedDate);
            }
        }

        /// <summary>
        /// Gets the string which represents the selected Date.
        /// </summary>
        /// <value>The selected Date in string representation.</value>
        public string SelectedDateString
        {
            // Shows the watermark when there is no value; otherwise the date is formatted with
            // DateFormat under the current culture.
            get { return SelectedDate == null ? DateWatermark : SelectedDate.Value.ToString(DateFormat); }
        }

        /// <summary>
        /// Gets the string which represents the selected Time.
        /// </summary>
        /// <value>The selected Time in string representation.</value>
        public string SelectedTimeString
        {
            // Works like the date string, but uses TimeFormat on the same value.
            get { return SelectedDate == null ? TimeWatermark : SelectedDate.Value.ToString(TimeFormat); }
        }

        #region INotifyPropertyChanged implementation

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies the element when one of the properties changes.
        /// </summary>
        /// <param name="propertyName">The name of the changed property.</param>
        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// Event that is triggered when the Date property has been changed.
        /// </summary>
        public event EventHandler<NullablePropertyChangedEventArgs<DateTime>> SelectedDateChanged;

        /// <summary>
        /// Raises the SelectedDateChanged event.
        /// </summary>
        /// <param name="e">The event data.</param>
        protected virtual void OnSelectedDateChanged(NullablePropertyChangedEventArgs<DateTime> e)
        {
            if (SelectedDateChanged != null)
            {
                SelectedDateChanged(this, e);
            }
        }

        // handles EditMode property value changes
        private void OnEditModeChanged(C1DateTimePickerEditMode oldValue)
        {
            UpdateEditMode();
        }

        /// <summary>
        /// Handles AllowNull property value changes.
        /// </summary>
        /// <param name="oldValue">The previous value.</param>
        private void OnAllowNullChanged(bool oldValue)
        {
            // Only switching AllowNull off matters here. A null value is then replaced by today
            // through the coercion pass, which raises SelectedDateChanged.
            if (AllowNull == false && SelectedDate == null)
            {
                OnSelectedDateChanged((DateTime?)null);
            }
        }

        // handles DateWatermark property value changes
        private void OnDateWatermarkChanged(string oldValue)
        {
            // The watermark is seen only through SelectedDateString, so the computed string is
            // re-announced.
            RaisePropertyChanged("SelectedDateString");
        }

        // handles TimeWatermark property value changes
        private void OnTimeWatermarkChanged(string oldValue)
        {
            RaisePropertyChanged("SelectedTimeString");
        }

        // handles DateFormat property value changes
        private void OnDateFormatChanged(string oldValue)
        {
            // The date selector also gets the new format; it is null before the template is
            // applied.
            RaisePropertyChanged("SelectedDateString");
            if (_elementDateEditor != null)
            {
                _elementDateEditor.UpdateEditMode(DateFormat);
            }
        }

        // handles TimeFormat property value changes
        private void OnTimeFormatChanged(string oldValue)
        {
            RaisePropertyChanged("SelectedTimeString");
        }

        private System.Globalization.CultureInfo Culture
        {
            // Read fresh on every access, so it reflects the thread's current culture at that
            // moment.
            get { return System.Globalization.CultureInfo.CurrentCulture; }
        }

        private void InitializeButtonPart()
        {
            // hook up the click event to show the popup
            _elementButton.Tap += (s, e) =>
                {
                    // Time mode always opens the time editor. Date and DateTime modes open the
                    // date editor, unless in DateTime mode the tap landed on the time label.
                    _editingDate = EditMode != C1DateTimePickerEditMode.Time;

                    // initially the Date/Time display is clicked
                    // if the control is in the DateTime mode, 
                    // then determine which one is clicked
                    if (EditMode == C1DateTimePickerEditMode.DateTime && e.OriginalSource == _elementTimeLabel)
                    {
                        _editingDate = false;
                    }

                    if (_elementDateEditor != null)
                    {
                        if (SelectedDate != null)
                        {
                            // With no value, the editors are not reset and keep whatever they
                            // showed last.
                            _elementDateEditor.SelectedDate = SelectedDate.Value;
                        }
                        // Exactly one of the two editors is visible in the popup.
                        _elementDateEditor.Visibility = _editingDate ? Visibility.Visible : Visibility.Collapsed;
                    }

                    if (_elementTimeEditor != null)
                    {
                        if (SelectedDate != null)
                        {
                            _elementTimeEditor.SelectedTime = SelectedDate.Value.TimeOfDay;
                        }
                        _elementTimeEditor.Visibility = _editingDate ? Visibility.Collapsed : Visibility.Visible;
                    }

                    // The popup opens only after the editors have been seeded and shown or hidden.
                    _elementPopup.IsOpen = true;
                };
        }

        private void InitializeButtonOKPart()
        {
            // hook up the Click event for the OK button to close the popup and accept the new date
            _elementButtonOK.Click += (s, e) =>
                {
                    // Date of day going to be set
                    DateTime now = SelectedDate ?? DateTime.Today;
                    if (_editingDate)
                    {
                        var selectedDate = _elementDateEditor.SelectedDate;
                        // Only the calendar date changes: hour and minute are kept and seconds are
                        // dropped. Example: a value at 14:35:20 with a new day picked becomes that
                        // day at 14:35:00. The assignment runs coercion, so a day outside
                        // MinDate–MaxDate is clamped.
                        SelectedDate = new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, now.Hour, now.Minute, 0);
                    }
                    else
                    {
                        var selectedTime = _elementTimeEditor.SelectedTime;
                        // Only hour and minute change; the day comes from the current value or
                        // today, and seconds become 0.
                        SelectedDate = new DateTime(now.Year, now.Month, now.Day, selectedTime.Hours, selectedTime.Minutes, 0);
                    }

                    // The popup closes only after the new value has been written and coerced.
                    _elementPopup.IsOpen = false;
                };
        }

        private void InitializeButtonCancelPart()
        {
            // hook up the Click event for the cancel button to close the popup
            _elementButtonCancel.Click += (s, e) =>
                {
                    // Cancel only closes the popup and leaves SelectedDate as it was.
                    _elementPopup.IsOpen = false;
                };
        }

        // Update the DateEditor EditMode according to DateFormat
        // Update visibility of the date/time label according to the EditMode
        private void UpdateEditMode()
        {
            // The date editor is reconfigured from DateFormat. The separator shows only in
            // DateTime mode, the time label is hidden only in Date mode, and the date label is
            // hidden only in Time mode.
            if (_elementDateEditor != null)
            {
                _elementDateEditor.UpdateEditMode(DateFormat);
            }
            if (_elementSeparator != null)
            {
                _elementSeparator.Visibility = EditMode == C1DateTimePickerEditMode.DateTime ? Visibility.Visible : Visibility.Collapsed;
            }
            if (_elementTimeLabel != null)
            {
                _elementTimeLabel.Visibility = EditMode == C1DateTimePickerEditMode.Date ? Visibility.Collapsed : Visibility.Visible;
            }
            if (_elementDateLabel != null)
            {
                _elementDateLabel.Visibility = EditMode == C1DateTimePickerEditMode.Time ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}
