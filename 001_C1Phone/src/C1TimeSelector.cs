/*
 * A time picker control keeps a SelectedTime value in sync with three looping lists taken from its
 * template: hours, minutes and AM/PM. OnApplyTemplate fetches the lists and adds each to a shared
 * group. It fills their items from the current culture, then pushes SelectedTime into their
 * selections. A selection change in any list rebuilds SelectedTime, and its change callback
 * rechecks the culture and reselects the lists. The culture's long time pattern decides 12- or
 * 24-hour mode, which sets the hour count, the hour index mapping and whether the AM/PM list
 * shows.
 */
namespace C1.Phone
{
	using System.Linq;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Globalization;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Media.Animation;

	/// <summary>
	/// All three parts are required by OnApplyTemplate, not just declared; a template lacking any
	/// of them fails outside design mode.
	/// </summary>
	[TemplatePart(Name = AMPMListElementName, Type = typeof(C1LoopingList))]
	[TemplatePart(Name = MinutesListElementName, Type = typeof(C1LoopingList))]
	[TemplatePart(Name = HoursListElementName, Type = typeof(C1LoopingList))]
	[StyleTypedProperty(Property = "ItemStyle", StyleTargetType = typeof(C1LoopingListItem))]
	public class C1TimeSelector : Control, ILoopingListGroupOwner
	{
		/// <summary>
		/// The only reaction to a change is the static callback below; until a template has loaded,
		/// that callback does nothing visible.
		/// </summary>
		public static readonly DependencyProperty SelectedTimeProperty =
			 DependencyProperty.Register("SelectedTime", typeof(TimeSpan), typeof(C1TimeSelector),
			 new PropertyMetadata(OnSelectedTimePropertyChanged));

		public static readonly DependencyProperty ItemStyleProperty =
			DependencyProperty.Register("ItemStyle", typeof(Style), typeof(C1TimeSelector), null);

		internal const string HoursListElementName = "HoursList";
		internal const string MinutesListElementName = "MinutesList";
		internal const string AMPMListElementName = "AMPMList";

		/// <summary>
		/// Culture last used to fill the lists, compared by reference; it stays null until the
		/// first rebuild, so the first visible load always rebuilds.
		/// </summary>
		private CultureInfo _lastCulture;

		/// <summary>
		/// Guards every method that touches the list fields; it stays false when a template part is
		/// missing.
		/// </summary>
		internal bool _isLoaded;

		internal C1LoopingList _elementHoursList;

		internal C1LoopingList _elementMinutesList;

		internal C1LoopingList _elementAMPMList;

		/// <summary>
		/// Lists registered through ManageInput and exposed as Group; cleared on each template so
		/// it never holds lists from an old template.
		/// </summary>
		private IList<C1LoopingList> _lists = new List<C1LoopingList>();

		public C1TimeSelector()
		{
			this.DefaultStyleKey = typeof(C1TimeSelector);
			this.SetCustomDefaultValues();
		}

		private void SetCustomDefaultValues()
		{
			// Runs before any template exists, so the change callback sees _isLoaded false and
			// only stores the value, seconds included.
			this.SelectedTime = DateTime.Now.TimeOfDay;
			this.Loaded += (obj, e) =>
			{
				this.UpdateCulture();
			};
		}

		internal void UpdateCulture()
		{
			// Rebuilds only when the culture object differs from the last one applied and the
			// control is visible; a hidden selector picks up the change on a later Loaded or
			// SelectedTime change. The lists are refilled first, as the hour count, the number
			// formats and the AM/PM names follow the culture.
			if (_isLoaded && _lastCulture != this.Culture && this.Visibility == System.Windows.Visibility.Visible)
			{
				_lastCulture = this.Culture;
				this.UpdateHours();
				this.UpdateMinutes();
				this.UpdateAMPM();
				this.OnAfterApplyTemplate();
			}
		}

		private bool UsesTwentyFourHourClock
		{
			get
			{
				// A 't' in the pattern marks the AM/PM designator: "h:mm:ss tt" gives 12-hour,
				// "HH:mm:ss" gives 24-hour.
				return !this.Culture.DateTimeFormat.LongTimePattern.Contains("t");
			}
		}

		private void OnAfterApplyTemplate()
		{
			// Needs _elementAMPMList to be set, which holds whenever _isLoaded is true after a
			// successful template.
			this._elementAMPMList.Visibility = this.UsesTwentyFourHourClock ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
			this.UpdateSelectionInLists();
		}

		private CultureInfo Culture
		{
			get
			{
				return CultureInfo.CurrentCulture;
			}
		}

		private void InitializeAMPMListPart()
		{
			this.ManageInput(_elementAMPMList);
			this._elementAMPMList.SelectionChanged += new SelectionChangedEventHandler(this.OnAMPMListSelectionChanged);
			this.UpdateAMPM();
		}

		private void InitializeMinutesListPart()
		{
			this.ManageInput(_elementMinutesList);
			this._elementMinutesList.IsVirtualizing = true;
			this.UpdateMinutes();
			this._elementMinutesList.SelectionChanged += new SelectionChangedEventHandler(this.OnMinutesListSelectionChanged);
		}

		private void InitializeHoursListPart()
		{
			this.ManageInput(_elementHoursList);
			this._elementHoursList.IsVirtualizing = true;
			this.UpdateHours();
			this._elementHoursList.SelectionChanged += new SelectionChangedEventHandler(this.OnHoursListSelectionChanged);
		}

		private void OnHoursListSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.UpdateSelectedTime();
		}

		private void OnMinutesListSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.UpdateSelectedTime();
		}

		private void OnAMPMListSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.UpdateSelectedTime();
		}


		private void OnSelectedTimeChanged(TimeSpan oldValue)
		{
			this.UpdateCulture();
			this.UpdateSelectionInLists();
		}

		private void UpdateSelectionInLists()
		{
			if (this._isLoaded)
			{
				// In 12-hour mode, 15:40 selects hour index 3, and the AM/PM line below picks
				// index 1. Midnight and noon both select index 0.
				this._elementHoursList.SelectedIndex = this.UsesTwentyFourHourClock ? this.SelectedTime.Hours : this.SelectedTime.Hours % 12;
				this._elementMinutesList.SelectedIndex = this.SelectedTime.Minutes;
				if (!this.UsesTwentyFourHourClock)
				{
					this._elementAMPMList.SelectedIndex = this.SelectedTime.Hours < 12 ? 0 : 1;
				}
			}
		}

		private void UpdateSelectedTime()
		{
			// A negative index means a list has no selection yet, so no time is built from it.
			if (this._isLoaded && this._elementHoursList.SelectedIndex >= 0 && this._elementMinutesList.SelectedIndex >= 0)
			{
				if (this.UsesTwentyFourHourClock || this._elementAMPMList.SelectedIndex >= 0)
				{
					// Index 3 with PM index 1 and minute 40 gives 3 + 1 * 12 = 15, so 15:40:00;
					// seconds are always reset to zero here.
					this.SelectedTime = new System.TimeSpan(this._elementHoursList.SelectedIndex +
																((this.UsesTwentyFourHourClock ? 0 : this._elementAMPMList.SelectedIndex) * 12),
																this._elementMinutesList.SelectedIndex,
																0);
				}
			}
		}

		private void UpdateHours()
		{
			if (this._elementHoursList != null)
			{
				// Counts 'H' and 'h' together: "HH:mm" has two and shows "07" with D2, while "h:mm
				// tt" has one and shows "7" with N0.
				var hourNumberFormat = this.Culture.DateTimeFormat.ShortTimePattern.ToUpperInvariant().Count(c => c == 'H') > 1 ? "D2" : "N0";
				this._elementHoursList.ItemsSource = Enumerable.Range(0, this.UsesTwentyFourHourClock ? 24 : 12).Select(i => new HourItem(i, hourNumberFormat));
			}
		}

		private void UpdateMinutes()
		{
			if (this._elementMinutesList != null)
			{
				// Uppercasing turns minute 'm' into 'M', so "h:mm" counts two and pads minutes to
				// two digits.
				var minuteNumberFormat = this.Culture.DateTimeFormat.ShortTimePattern.ToUpperInvariant().Count(c => c == 'M') > 1 ? "D2" : "N0";
				this._elementMinutesList.ItemsSource = Enumerable.Range(0, 60).Select(i => new MinuteItem(i, minuteNumberFormat));
			}
		}

		private void UpdateAMPM()
		{
			if (this._elementAMPMList != null)
			{
				// Order matters: index 0 must be AM and index 1 PM, matching the mapping used when
				// reading and setting the AM/PM selection.
				this._elementAMPMList.ItemsSource = new AMPMItem[] { new AMPMItem(this.Culture.DateTimeFormat.AMDesignator), new AMPMItem(this.Culture.DateTimeFormat.PMDesignator) };
			}
		}

		/// <summary>
		/// Joins the list to this selector's group so the lists can find their owner and one
		/// another.
		/// </summary>
		private void ManageInput(C1LoopingList list)
		{
			this._lists.Add(list);
			list.GroupOwner = this;
		}

		public IList<C1LoopingList> Group
		{
			get
			{
				return this._lists;
			}
		}

		public TimeSpan SelectedTime
		{
			get { return (TimeSpan)GetValue(SelectedTimeProperty); }
			set { SetValue(SelectedTimeProperty, value); }
		}

		static void OnSelectedTimePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			C1TimeSelector ve = d as C1TimeSelector;
			System.TimeSpan oldValue = (System.TimeSpan)(e.OldValue);
			ve.OnSelectedTimeChanged(oldValue);
		}

		public Style ItemStyle
		{
			get { return (Style)GetValue(ItemStyleProperty); }
			set { SetValue(ItemStyleProperty, value); }
		}

		/// <summary>
		/// Parts are fetched in a fixed order and each missing one appends to errors. Selection is
		/// only pushed into the lists once all three exist.
		/// </summary>
		public override void OnApplyTemplate()
		{
			var errors = string.Empty;
			base.OnApplyTemplate();
			// Set before the parts are initialised and reset to false if any part is missing.
			this._isLoaded = true;
			// The group holds the lists of this template only.
			this._lists.Clear();
			this._elementHoursList = this.GetTemplateChild<C1LoopingList>(HoursListElementName, true, ref errors);
			if (this._elementHoursList != null)
			{
				this.InitializeHoursListPart();
			}
			this._elementMinutesList = this.GetTemplateChild<C1LoopingList>(MinutesListElementName, true, ref errors);
			if (this._elementMinutesList != null)
			{
				this.InitializeMinutesListPart();
			}
			this._elementAMPMList = this.GetTemplateChild<C1LoopingList>(AMPMListElementName, true, ref errors);
			if (this._elementAMPMList != null)
			{
				this.InitializeAMPMListPart();
			}
			if (!string.IsNullOrEmpty(errors))
			{
				this._isLoaded = false;
				if (!DesignerProperties.GetIsInDesignMode(this))
				{
					throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
						"Template cannot be applied to C1TimeSelector.\nDetails: {0}", errors));
				}
			}
			else
			{
				this.OnAfterApplyTemplate();
			}
		}

		/// <summary>
		/// Returns null when the child is absent or of the wrong type; the helper adds to the error
		/// text passed by reference.
		/// </summary>
		private T GetTemplateChild<T>(string childName, bool required, ref string errors) where T : class
		{
			var child = this.GetTemplateChild(childName);
			ApplyTemplateHelper.VerifyTemplateChild(typeof(T), "template part", childName, child, required, ref errors);
			return child as T;
		}

		private static T GetTemplateChildResource<T>(FrameworkElement root, string resourceName, bool required, ref string errors) where T : class
		{
			// Looks the key up only in the given element's own Resources dictionary.
			object child = root.Resources[resourceName];
			ApplyTemplateHelper.VerifyTemplateChild(typeof(T), "resource", resourceName, child, required, ref errors);
			return child as T;
		}

		private static Storyboard GetTemplateChildResource(FrameworkElement root, string resourceName,
			bool required, ref string errors)
		{
			return GetTemplateChildResource<Storyboard>(root, resourceName, required, ref errors);
		}
	}

	/// <summary>
	/// Pairs the hour index with its display text, formatted once when the list is built.
	/// </summary>
	internal class HourItem
	{
		public HourItem(int hourNumber, string format)
		{
			this.Hour = hourNumber;
			this.HourNumber = hourNumber.ToString(format);
		}

		public int Hour
		{
			get;
			private set;
		}

		public string HourNumber
		{
			get;
			private set;
		}
	}

	/// <summary>
	/// Pairs the minute value 0 to 59 with its display text, formatted once when the list is built.
	/// </summary>
	internal class MinuteItem
	{
		public MinuteItem(int minuteNumber, string format)
		{
			this.Minute = minuteNumber;
			this.MinuteNumber = minuteNumber.ToString(format);
		}

		public int Minute
		{
			get;
			private set;
		}

		public string MinuteNumber
		{
			get;
			private set;
		}
	}

	/// <summary>
	/// Carries the culture's AM or PM designator as the text shown in the list.
	/// </summary>
	internal class AMPMItem
	{
		public AMPMItem(string AMPM)
		{
			this.AMPMName = AMPM;
		}

		public string AMPMName
		{
			get;
			private set;
		}
	}
}
