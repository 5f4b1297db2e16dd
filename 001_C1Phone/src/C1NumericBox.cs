using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Threading;

namespace C1.Phone
{
	/// <summary>
	/// Represents the control that allows editing of the double value.
	/// </summary>
	[TemplatePart(Name = C1NumericBox.TextElementName, Type = typeof(C1TextBoxBase))]
	[TemplatePart(Name = C1NumericBox.IncreaseElementName, Type = typeof(RepeatButton))]
	[TemplatePart(Name = C1NumericBox.DecreaseElementName, Type = typeof(RepeatButton))]
	[TemplateVisualState(Name = "Valid", GroupName = "ValidationStatesStates")]
    [TemplateVisualState(Name = "ShowButtons", GroupName = "ButtonsVisibilityStates")]
    [TemplateVisualState(Name = "HideButtons", GroupName = "ButtonsVisibilityStates")]
    [TemplateVisualState(Name = "MouseOver", GroupName = "CommonStates")]
    [StyleTypedProperty(Property = "ValidationDecoratorStyle", StyleTargetType = typeof(C1ValidationDecorator))]
    [TemplateVisualState(Name = "Disabled", GroupName = "CommonStates")]
    [TemplateVisualState(Name = "Focused", GroupName = "FocusStates")]
    [TemplateVisualState(Name = "Unfocused", GroupName = "FocusStates")]
    [TemplateVisualState(Name = "InvalidUnfocused", GroupName = "ValidationStatesStates")]
    [TemplateVisualState(Name = "InvalidFocused", GroupName = "ValidationStatesStates")]
    [TemplateVisualState(Name = "Normal", GroupName = "CommonStates")]
    public class C1NumericBox : Control
	{
		internal const string TextElementName = "Text";

		internal const string IncreaseElementName = "Increase";

		internal const string DecreaseElementName = "Decrease";

		/// <summary>
		/// Defines an <see cref="ExpFormatRegex"/> <see cref="Regex"/>
		/// that is used in parsing double value for exp format.
		/// </summary>
		private static readonly Regex ExpFormatRegex = new Regex(@"^(e|E)(\+|\-)?0+");

		// Contains a number group separator delimiter.
		private string _numberGroupSeparator;

		// Contains a number decimal separator delimiter.
		private string _numberDecimalSeparator;

		// Contains a percent sign delimiter.
		private string _percentSymbol;

		// Contains a per-mille symbol delimiter.
		private string _perMilleSymbol;

        // Contains a currency symbol.
        private string _currencySymbol;

		// Contains a display format.
		private string _format = String.Empty;

		// Contains number of decimal points.
		private int _decimals;

		// Specifies the coefficient to scale values.
		private double _valueScale = 1;

		private int _textUpdateCounter;

		#region Hexadecimal format support

		// Boolean flag that indicates whether current display format is hexadecimal.
		private bool _isHex;

		// Contains a last parseable symbols.
		private IList<string> _lastCorrectSymbols = new List<string>();

		#endregion

		// If true will retain decimal separator even if format is an empty string
		private bool _retainDecimalSeparator;

		// Stores last key pressed in order to ignore text translation calculations.
		private Key _lastInputKey;

		internal C1TextBoxBase _elementText;

		internal RepeatButton _elementIncrease;

		internal RepeatButton _elementDecrease;

        /// <summary>
        /// Occurs when the double value has changed.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs<double>> ValueChanged;

		/// <summary>
		/// Identifies the <see cref="Culture"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty CultureProperty =
			DependencyProperty.Register(
			"Culture",
			typeof(CultureInfo),
			typeof(C1NumericBox),
			new PropertyMetadata(CultureInfo.CurrentCulture, OnCulturePropertyChanged));

		/// <summary>
		/// Identifies the <see cref="Format"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty FormatProperty =
			DependencyProperty.Register(
			"Format",
			typeof(string),
			typeof(C1NumericBox),
			new PropertyMetadata("F0", OnFormatPropertyChanged));

		/// <summary>
		/// Identifies the <see cref="Maximum"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty MaximumProperty =
			DependencyProperty.Register(
			"Maximum",
			typeof(double),
			typeof(C1NumericBox),
			new PropertyMetadata(Double.PositiveInfinity, OnMaximumPropertyChanged));

		/// <summary>
		/// Identifies the <see cref="Minimum"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty MinimumProperty =
			DependencyProperty.Register(
			"Minimum",
			typeof(double),
			typeof(C1NumericBox),
			new PropertyMetadata(Double.NegativeInfinity, OnMinimumPropertyChanged));

		/// <summary>
		/// Identifies the <see cref="Increment"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty IncrementProperty =
			DependencyProperty.Register(
			"Increment",
			typeof(double),
			typeof(C1NumericBox),
			new PropertyMetadata(1.0));

		/// <summary>
		/// Identifies the <see cref="Value"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register(
			"Value",
			typeof(double),
			typeof(C1NumericBox),
			new PropertyMetadata(0.0, OnValuePropertyChanged));

		/// <summary>
		/// Identifies the <see cref="ShowButtons"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty ShowButtonsProperty =
			DependencyProperty.Register(
			"ShowButtons",
			typeof(bool),
			typeof(C1NumericBox),
			new PropertyMetadata(true, OnShowButtonsPropertyChanged));

		/// <summary>
		/// Identifies the <see cref="IsReadOnly"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty IsReadOnlyProperty =
			DependencyProperty.Register(
			"IsReadOnly",
			typeof(bool),
			typeof(C1NumericBox),
			new PropertyMetadata(OnIsReadOnlyPropertyChanged));

		/// <summary>
		/// Identifies the <see cref="TextAlignment"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty TextAlignmentProperty =
			DependencyProperty.Register(
			"TextAlignment",
			typeof(TextAlignment),
			typeof(C1NumericBox),
            new PropertyMetadata(TextAlignment.Right));

		/// <summary>
		/// Identifies the <see cref="Text"/> dependency property.
		/// </summary>
		internal static readonly DependencyProperty TextProperty =
			DependencyProperty.Register(
			"Text",
			typeof(string),
			typeof(C1NumericBox),
			null);
		
		/// <summary>
		/// Identifies the <see cref="SelectionStart"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty SelectionStartProperty =
			DependencyProperty.Register(
			"SelectionStart",
			typeof(int),
			typeof(C1NumericBox),
			new PropertyMetadata(0));

		/// <summary>
		/// Identifies the <see cref="SelectionLength"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty SelectionLengthProperty =
			DependencyProperty.Register(
			"SelectionLength",
			typeof(int),
			typeof(C1NumericBox),
			new PropertyMetadata(0));

		/// <summary>
		/// Identifies the <see cref="AllowNull"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty AllowNullProperty =
			DependencyProperty.Register(
			"AllowNull",
			typeof(bool),
			typeof(C1NumericBox),
			new PropertyMetadata(false));

		/// <summary>
		/// Identifies the <see cref="Delay"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty DelayProperty =
			DependencyProperty.Register(
			"Delay", 
			typeof(int), 
			typeof(C1NumericBox),
			new PropertyMetadata(300));

		/// <summary>
		/// Identifies the Interval dependency property.
		/// </summary>
		public static readonly DependencyProperty IntervalProperty =
			DependencyProperty.Register(
			"Interval", 
			typeof(int), 
			typeof(C1NumericBox),
			new PropertyMetadata(50, OnIntervalPropertyChanged));

		/// <summary>
		/// Identifies the InputScope dependency property.
		/// </summary>
		public static readonly DependencyProperty InputScopeProperty =
			DependencyProperty.Register(
			"InputScope", 
			typeof(InputScope), 
			typeof(C1NumericBox),
			null);

		/// <summary>
		/// Specifies the current state of the <see cref="Watermark"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty WatermarkProperty =
			DependencyProperty.Register(
			"Watermark",
			typeof(object),
			typeof(C1NumericBox),
			null);

		/// <summary>
		/// Identifies the <see cref="RangeValidationMode"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty RangeValidationModeProperty =
			DependencyProperty.Register(
			"RangeValidationMode",
			typeof(RangeValidationMode),
			typeof(C1NumericBox),
			new PropertyMetadata(RangeValidationMode.OnLostFocus));

		/// <summary>
		/// Gets or sets <see cref="CornerRadius" /> property.
		/// </summary>
		public static readonly DependencyProperty CornerRadiusProperty =
			DependencyProperty.Register(
			"CornerRadius",
			typeof(CornerRadius),
			typeof(C1NumericBox),
			null);

		/// <summary>
		/// Identifies the <see cref="SelectOnFocus"/> dependency property.
		/// </summary>
		public static readonly DependencyProperty SelectOnFocusProperty =
			DependencyProperty.Register(
			"SelectOnFocus", 
			typeof(SelectOnFocusCondition),
			typeof(C1NumericBox),
			new PropertyMetadata(SelectOnFocusCondition.OnDefaultSelection));

		/// <summary>
		/// Gets or sets the <see cref="FocusCuesVisibility"/> property.
		/// </summary>
		public static readonly DependencyProperty FocusCuesVisibilityProperty =
            DependencyProperty.Register(
            "FocusCuesVisibility",
            typeof(Visibility),
            typeof(C1NumericBox),
            new PropertyMetadata(Visibility.Visible));

		/// <summary>
		/// Gets or sets <see cref="DisabledCuesVisibility" /> property.
		/// </summary>
		public static readonly DependencyProperty DisabledCuesVisibilityProperty =
            DependencyProperty.Register(
            "DisabledCuesVisibility",
            typeof(Visibility),
            typeof(C1NumericBox),
            new PropertyMetadata(Visibility.Visible));


		/// <summary>
		/// Gets or sets the <see cref="IsMouseOver" /> property.
		/// </summary>
		public static readonly DependencyProperty IsMouseOverProperty =
			DependencyProperty.Register(
			"IsMouseOver",
			typeof(bool),
			typeof(C1NumericBox),
			new PropertyMetadata(OnIsMouseOverPropertyChanged));

		/// <summary>
		/// Identifies the <see cref="IsMouseOver"/> property.
		/// </summary>
		private static void OnIsMouseOverPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			C1NumericBox p = d as C1NumericBox;
            if (p != null)
            {
                if (p.IsMouseOverChanged != null && p._throwIsMouseOverChanged)
                {
                    p.IsMouseOverChanged(p,
                        new PropertyChangedEventArgs<bool>
                        {
                            OldValue = (bool)e.OldValue,
                            NewValue = (bool)e.NewValue
                        });
                }
                p.ChangeVisualStateCommon(true);
            }
		}

		/// <summary>
		/// Gets or sets the <see cref="ForceMouseOver" /> property.
		/// </summary>
		internal static readonly DependencyProperty ForceMouseOverProperty =
			DependencyProperty.Register(
			"ForceMouseOver",
			typeof(bool),
			typeof(C1NumericBox),
			new PropertyMetadata(OnForceMouseOverPropertyChanged));

		/// <summary>
		/// Identifies the <see cref="ForceMouseOver"/> property.
		/// </summary>
		private static void OnForceMouseOverPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			C1NumericBox p = d as C1NumericBox;
            if (p != null)
                p.ChangeVisualStateCommon(true);
		}

		/// <summary>
		/// Gets or sets the <see cref="IsFocused" /> property.
		/// </summary>
		public static readonly DependencyProperty IsFocusedProperty =
			DependencyProperty.Register(
			"IsFocused",
			typeof(bool),
			typeof(C1NumericBox),
            new PropertyMetadata(OnIsFocusedPropertyChanged));

		/// <summary>
		/// Identifies the <see cref="IsFocused"/> property.
		/// </summary>
		private static void OnIsFocusedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			C1NumericBox p = d as C1NumericBox;
            if (p != null)
                p.ChangeVisualStateFocus(true);
		}

		/// <summary>
		/// Gets or sets the <see cref="ValidationDecoratorStyle" /> property.
		/// </summary>
		public static readonly DependencyProperty ValidationDecoratorStyleProperty =
			DependencyProperty.Register(
			"ValidationDecoratorStyle",
			typeof(Style),
			typeof(C1NumericBox),
			null);

		/// <summary>
		/// Gets or sets the <see cref="MouseOverBrush" /> property.
		/// </summary>
		public static readonly DependencyProperty MouseOverBrushProperty =
			DependencyProperty.Register(
			"MouseOverBrush",
			typeof(Brush),
			typeof(C1NumericBox),
			null);

		/// <summary>
		/// Gets or sets the <see cref="SelectionBackground" /> property.
		/// </summary>
		public static readonly DependencyProperty SelectionBackgroundProperty =
			DependencyProperty.Register(
			"SelectionBackground",
			typeof(Brush),
			typeof(C1NumericBox),
			null);

		/// <summary>
		/// Gets or sets the <see cref="SelectionForeground" /> property.
		/// </summary>
		public static readonly DependencyProperty SelectionForegroundProperty =
			DependencyProperty.Register(
			"SelectionForeground",
			typeof(Brush),
			typeof(C1NumericBox),
			null);

		/// <summary>
		/// Gets or sets the <see cref="CaretBrush"/> property.
		/// </summary>
		public static readonly DependencyProperty CaretBrushProperty =
			DependencyProperty.Register(
			"CaretBrush",
			typeof(Brush),
			typeof(C1NumericBox),
			null);

		/// <summary>
		/// Gets or sets the <see cref="PressedBrush" /> property.
		/// </summary>
		public static readonly DependencyProperty PressedBrushProperty =
			DependencyProperty.Register(
			"PressedBrush",
			typeof(Brush),
			typeof(C1NumericBox),
			null);

		/// <summary>
		/// Gets or sets the <see cref="FocusBrush"/> property.
		/// </summary>
		public static readonly DependencyProperty FocusBrushProperty =
			DependencyProperty.Register(
			"FocusBrush",
			typeof(Brush),
			typeof(C1NumericBox),
			null);

		/// <summary>
		/// Gets or sets the <see cref="ButtonBackground"/> property.
		/// </summary>
		public static readonly DependencyProperty ButtonBackgroundProperty =
			DependencyProperty.Register(
			"ButtonBackground",
			typeof(Brush),
			typeof(C1NumericBox),
			null);

		/// <summary>
		/// Gets or sets the <see cref="ButtonForeground"/> property.
		/// </summary>
		public static readonly DependencyProperty ButtonForegroundProperty =
			DependencyProperty.Register(
			"ButtonForeground",
			typeof(Brush),
			typeof(C1NumericBox),
			null);

		/// <summary>
		/// Initializes a new instance of the <see cref="C1NumericBox"/> class.
		/// </summary>
		public C1NumericBox()
		{
			DefaultStyleKey = typeof(C1NumericBox);
			Loaded += (s, e) =>
			{
				ChangeVisualStateButtonsVisibility(false);
				ChangeVisualStateCommon(false);
				ChangeVisualStateFocus(false);
			};
			IsEnabledChanged += (s, e) => ChangeVisualStateCommon(true);
			GotFocus += C1Control_GotFocus;
			LostFocus += C1Control_LostFocus;
			SetCustomDefaultValues();
		}

        private void SetCustomDefaultValues()
        {
			// The licensing call runs before defaults are applied.
			C1.Util.Licensing.LicenseHelper.License(typeof(C1NumericBox), this);
            // The outer control stays out of tab order, and focus goes to the inner text part.
            IsTabStop = false;
            UpdateFormat(Format);
            OnCultureChanged(Culture);
            InputScope = new InputScope() 
            { 
                Names = 
                { 
                    new InputScopeName() { NameValue = InputScopeNameValue.Number } 
                } 
            };
        }

		// Configures text part. 
		private void InitializeTextPart()
		{
			GotFocus += C1NumericBox_GotFocus;
			LostFocus += C1NumericBox_LostFocus;
			MouseEnter += C1NumericBox_MouseEnter;
			MouseLeave += C1NumericBox_MouseLeave;
			_elementText.GotFocus += ElementText_GotFocus;
			_elementText.LostFocus += ElementText_LostFocus;
			_elementText.TextTranslation += ElementText_TextTranslation;
			// Select-on-focus is handled here by ElementText_GotFocus, so the inner box must not
			// also select.
			_elementText.SelectOnFocus = SelectOnFocusCondition.Never;
			_elementText.KeyDown += ElementText_KeyDown;
			// Initial text and selection are set before SelectionChanged is subscribed, so they do
			// not feed back into the selection properties.
			UpdateTextFromValue();
			UpdateSelection();
			_elementText.SelectionChanged += ElementText_SelectionChanged;
		}

		// Configures decrease button. 
		private void InitializeDecreasePart()
		{
            _elementDecrease.Click += ElementDecrease_Click;
		}

		// Configures increase button. 
		private void InitializeIncreasePart()
		{
            _elementIncrease.Click += ElementIncrease_Click;
		}

		private void OnIntervalChanged(int oldValue)
		{
		}

		// Resets the internal storage of editor properties and causes a 
		// data binding to reevaluate and display the format specified.
		private void OnFormatChanged(string oldValue)
		{
			// UpdateFormat always returns true. If it ever returned false, Format would
			// be restored before the exception so the control keeps a usable format.
			if (!UpdateFormat(Format))
			{
				string format = Format;
				Format = oldValue;
				throw new ArgumentException(String.Format("Invalid format {0}", format));
			}
		}

		private bool AllowOutOfRangeValues
		{
			get;
			set;
		}

		/// <summary>
		/// Used when a value is required but missing. It is 0 when the range contains 0, otherwise
		/// the limit nearest to 0. For example Min 5, Max 10 gives 5, and Min -10, Max -3 gives -3.
		/// </summary>
		private double DefaultValue
		{
			get
			{
				if (Minimum <= 0)
				{
					if (Maximum >= 0)
					{
						return 0;
					}

					return Maximum;
				}

				return Minimum;
			}
		}

		/// <summary>
		/// Sets <see cref="Value"/> property with parameter controlling validation after the set operation.
		/// </summary>
		/// <param name="value">Value to set.</param>
		/// <param name="checkRange">Indicates whether to check range validation.</param>
		internal void SetValue(double value, bool checkRange)
		{
			// When an out-of-range value is reverted, the Value property ends up unchanged and
			// raises no change callback. OnValueChanged is called here directly so the text is
			// still refreshed from the reverted value.
			if (checkRange && !IsInRange(value))
			{
				double oldValue = Value;
				Value = value;
				if (Value == oldValue)
				{
					OnValueChanged(oldValue);
				}
			}
			else
			{
				AllowOutOfRangeValues = true;
				Value = value;
				AllowOutOfRangeValues = false;
			}
		}

		// Editor value is changed.
		private void OnValueChanged(double oldValue)
		{
			double newValue = Value;
			// SetValue(value, false) sets this flag for the duration of the assignment so that
			// value is stored without NaN, range or clamp coercion.
			if (!AllowOutOfRangeValues)
			{
				if (Double.IsNaN(newValue))
				{
					if (!AllowNull)
					{
						newValue = DefaultValue;
					}
				}
				else if (RangeValidationMode == C1.Phone.RangeValidationMode.Immediately)
				{
					if (!IsInRange(newValue))
					{
						newValue = oldValue;
					}
				}
				else
				{
					if (newValue < Minimum)
					{
						newValue = Minimum;
					}
					if (newValue > Maximum)
					{
						newValue = Maximum;
					}
				}
			}

			// Two NaNs never compare equal, so NaN is tested separately. Without that check a NaN
			// value would be written back forever. When coercion changes the value, writing it
			// back re-enters this method. Only the settled pass updates the text and raises
			// ValueChanged.
			if (!(Double.IsNaN(newValue) && Double.IsNaN(Value)) && (newValue != Value))
			{
				SetValue(ValueProperty, newValue);
			}
			else
			{
				UpdateTextFromValue();
				OnValueChanged(new PropertyChangedEventArgs<double>() { OldValue = oldValue, NewValue = Value });
			}
		}

		/// <summary>
		/// Called when value of an Maximum property has changed.
		/// </summary>
		/// <param name="oldValue">Old value of the property.</param>
		private void OnMaximumChanged(double oldValue)
		{
			// Maximum is never allowed below Minimum. Assigning Minimum here runs this callback
			// again, and that second pass takes the else branch.
			if (Maximum < Minimum)
			{
				Maximum = Minimum;
			}
			else
			{
				// In OnLostFocus mode an out-of-range value is left alone until focus leaves the
				// text part.
				if (RangeValidationMode != C1.Phone.RangeValidationMode.OnLostFocus)
				{
					if (!IsInRange(Value))
					{
						Value = Maximum;
					}
				}
			}
		}

		/// <summary>
		/// Called when value of an Minimum property has changed.
		/// </summary>
		/// <param name="oldValue">Old value of the property.</param>
		private void OnMinimumChanged(double oldValue)
		{
			// Mirrors OnMaximumChanged: Minimum is never allowed above Maximum.
			if (Minimum > Maximum)
			{
				Minimum = Maximum;
			}
			else
			{
				if (RangeValidationMode != C1.Phone.RangeValidationMode.OnLostFocus)
				{
					if (!IsInRange(Value))
					{
						Value = Minimum;
					}
				}
			}
		}

		private bool IsInRange(double value)
		{
			// NaN counts as in range only when AllowNull is set. Otherwise NaN fails both
			// comparisons.
			return (AllowNull && Double.IsNaN(value))
				|| (value >= Minimum && value <= Maximum);
		}

		// Culture is changed.
		private void OnCultureChanged(CultureInfo oldValue)
		{
			// A null culture is refused by restoring the previous one. The callback then runs
			// again with that restored value.
			if (Culture == null)
			{
				Culture = oldValue;
				return;
			}

			NumberFormatInfo numberFormat = Culture.NumberFormat;

			_numberGroupSeparator = numberFormat.NumberGroupSeparator;
			_numberDecimalSeparator = numberFormat.NumberDecimalSeparator;
			_percentSymbol = numberFormat.PercentSymbol;
			_perMilleSymbol = numberFormat.PerMilleSymbol;
            _currencySymbol = numberFormat.CurrencySymbol;

			// Separators and symbols may have changed, so the format is recomputed. That also
			// recalculates the decimal count for the standard formats.
			if (Format != null)
			{
				UpdateFormat(Format);
			}
		}

		private void OnAfterApplyTemplate()
		{
		    HandleIsReadOnlyProperty();
		}

		/// <summary>
		/// Returns current value in the editor.
		/// </summary>
		/// <returns>Current value.</returns>
		private string GetTextValue()
		{
			return _elementText.Text;
		}

		/// <summary>
		/// Occurs when value of the <see cref="Value"/> property has changed.
		/// </summary>
		/// <param name="e">Describes event parameters.</param>
		protected virtual void OnValueChanged(PropertyChangedEventArgs<double> e)
		{
			if (ValueChanged != null)
				ValueChanged(this, e);
		}

		private bool ProcessInputKey(Key key, bool ctrlPressed)
		{
			return false;
		}

		/// <summary>
		/// Calculates cursor position without group and decimal separator symbol.
		/// </summary>
		/// <param name="text">Text value in NumericBox.</param>
		/// <param name="position">Current cursor position with separator symbols.</param>
		/// <returns>Cursor position.</returns>
		private int GetCursorPositionWithoutSymbols(string text, int position)
		{
            int cursorPosition = 0;
			for (int i = 0; i < position; i++)
			{
				if (Char.IsDigit(text[i])
					|| text[i] == '-'
					|| text[i] == _numberDecimalSeparator[0])
				{
					cursorPosition++;
				}
			}
			return cursorPosition;
		}

		/// <summary>
		/// Returns decimal separator position and indicates cursor before and after separator.
		/// </summary>
		/// <param name="afterDecimalSeparator">True - after separator, 
		/// False - before separator.</param>
		/// <returns>Decimal separator position.</returns>
		private int GetDecimalSeparatorPosition(out bool afterDecimalSeparator)
		{
			string text = _elementText.Text;
			afterDecimalSeparator = (text.IndexOf(_numberDecimalSeparator) + 1) == this.SelectionStart;
			return GetCursorPositionWithoutSymbols(text, text.IndexOf(_numberDecimalSeparator));
		}

		/// <summary>
		/// Sets cursor position. Cursor will be set to numbers, new numbers are added before the cursor.
		/// </summary>
		/// <param name="position">Cursor position.</param>
		/// <param name="beforeThousandSeparator">Indicates whether cursor on grade digits separator sign.</param>
		private void SetCursorPosition(int position, bool beforeThousandSeparator)
		{
			int digitsCount = 0;

			string text = _elementText.Text;
			if (!String.IsNullOrEmpty(text))
			{
				// A trailing percent sign is not counted, so the caret cannot land after it.
				text = text.TrimEnd(_percentSymbol[0]);
			}
			_elementText.SelectionLength = 0;
			for (int i = 0; i < text.Length; i++)
			{
				if (Char.IsDigit(text[i])
					|| text[i] == '-'
					|| text[i] == _numberDecimalSeparator[0])
				{
					digitsCount++;
					// Counts digits, minus and separator until position is reached, and the caret
					// goes before the next such character.
					if (digitsCount > position)
					{
						_elementText.SelectionStart = i;
						return;
					}
				}
				if (digitsCount == position)
				{
                    // When requested, the caret stays before a group separator that follows the
                    // counted digits.
                    if (beforeThousandSeparator && text[i] == _numberGroupSeparator[0])
					{
						_elementText.SelectionStart = i;
						return;
					}
				}
			}
			_elementText.SelectionStart = text.Length;
		}

		/// <summary>
		/// Updates to internal text element with currently generated value.
		/// </summary>
		private void UpdateTextFromValue()
		{
			SuspendTextUpdate();
			try
			{
				if (_elementText != null)
				{
					// The editing format (_format) applies only while the inner text box holds
					// focus and is editable. Otherwise the display Format is used.
					bool focusWithinDescendantExists = (PlatformIndependent.C1GetLogicalFocusedElement(this) == _elementText) && !IsReadOnly;
					bool retainDecimalSeparator = _retainDecimalSeparator ? focusWithinDescendantExists : false;

					string format = focusWithinDescendantExists ? _format : Format;

					string text;
					if (Double.IsNaN(Value))
					{
						text = String.Empty;
					}
					else
					{
						// Hex formats cannot format a double, so the value is truncated to int
						// first.
						text = _isHex
							? ((int)Value).ToString(format, Culture.NumberFormat)
							: Value.ToString(format, Culture.NumberFormat);
					}
					if (focusWithinDescendantExists)
					{
						// A leading "0" before the separator is removed while editing. For example
						// "0.5" is shown as ".5".
						if (!retainDecimalSeparator
							&& (text.Length > 1)
							&& Char.IsDigit(text[0])
							&& Char.GetNumericValue(text[0]) == 0
							&& (text[1] == _numberDecimalSeparator[0]))
						{
							text = text.Substring(1);
						}
						if (retainDecimalSeparator)
						{
							if (_elementText.Text.Contains(_numberDecimalSeparator)
                                || _elementText.Text.Contains("."))
							{
								if (!text.Contains(_numberDecimalSeparator))
								{
									text += _numberDecimalSeparator;
								}
							}
						}
						// This becomes the baseline that the next TextTranslation diffs against
						// and that undo restores.
						_lastCorrectSymbols = CompositeTextUtils.ConvertToSymbolList(text);
					}
					_elementText.Text = text;
					UpdateSelection();
				}
			}
			finally
			{
				ResumeTextUpdate();
			}
		}

		private void UpdateText(string newText)
		{
			if (_elementText == null)
			{
				return;
			}
			SuspendTextUpdate();
			try
			{
				_elementText.Text = newText;
				// Keeps the baseline in step with text written directly, so the next edit is
				// diffed against it.
				_lastCorrectSymbols = CompositeTextUtils.ConvertToSymbolList(newText);
			}
			finally
			{
				ResumeTextUpdate();
			}
		}

		/// <summary>
		/// Updates the currently active format based on the specified format
		/// string, the valid numeric display types, the currently specified
		/// culture, and the currently active input type.
		/// </summary>
		private bool UpdateFormat(string format)
		{
			// Store a safe default
			_format = "0";
			_isHex = false;

			int percentCount = 0;
			int perMilleCount = 0;
			int groupSeparatorCount = 0;

			// An empty format sets _decimals to -1, which makes CutDecimals leave the fraction
			// untouched.
			if (format.Length == 0)
			{
				// No validation necessary
				_decimals = -1;
				_format = String.Empty;
			}
			else if (Regex.IsMatch(format, @"^(F|N|C|P|D|E|G|R|X)\d?$", RegexOptions.IgnoreCase))
			{
				// Format string refers to an explicit numeric format
				char formatChar = Char.ToUpper(format[0]);
				switch (formatChar)
				{
					case 'C':
						_decimals = Culture.NumberFormat.CurrencyDecimalDigits;
						break;
					case 'P':
						_decimals = Culture.NumberFormat.PercentDecimalDigits;
						percentCount = 1;
						break;
					case 'E':
						_decimals = 6;
						break;
					default:
						_decimals = Culture.NumberFormat.NumberDecimalDigits;
						break;
				}

				// Calculate # of decimal places
				if (format.Length > 1)
				{
					if (Char.IsDigit(format[1]))
					{
						try
						{
							// A precision digit overrides the culture's default number of
							// decimals. For example "N3" gives 3.
							_decimals = Int32.Parse(format.Substring(1));
						}
						catch
						{
							// (suppress parsing exception)
						}
					}
				}

				if (formatChar == 'E')
				{
					//use "0.#" for scientific formatting
					format = (_decimals > 0 ? "#." + new String('0', _decimals) : "0") + format[0] + "0";
				}

				// Hex?
				if (formatChar == 'X')
				{
					_isHex = true;
				}

				_format = format;
			}
			else
			{
				// Custom numeric format specified - analyze the format
				_decimals = 0;

				string strExpFormat = null;
				bool ignoreNext = false;
				bool hasA0 = false;
				bool hasDecimal = false;
				bool hasExp = false;
				bool has0 = false;
				int comaCount = 0;
				int step;

				// Custom format scan. Only the first section, up to ';', is read. A backslash
				// skips the next character. The exponent token is consumed whole through step.
				for (int pos = 0; pos < format.Length; pos += step)
				{
					step = 1;
					if (ignoreNext)
					{
						ignoreNext = false;
						continue;
					}
					if (format[pos] == ';')
					{
						break;
					}
					switch (format[pos])
					{
						case '\\':
							ignoreNext = true;
							break;
						case '0':
						case '#':
							if (hasExp) break;
							if (hasDecimal)
							{
								_decimals++;
							}
							else if (has0)
							{
								// A comma placed between digit placeholders is a thousands
								// separator, not a scale. hasA0 records that, and the counted
								// commas are discarded.
								if (comaCount > 0)
								{
									hasA0 = true;
									comaCount = 0;
								}
							}
							else
							{
								has0 = true;
							}
							break;
						case '.':
							if (hasDecimal || hasExp)
								break;
							// Commas that directly precede '.' or the exponent are scaling commas.
							// Each divides the displayed value by 1000.
							groupSeparatorCount = comaCount;
							hasDecimal = true;
							break;
						case 'E':
						case 'e':
							if (!hasExp)
							{
								Match matchExp = ExpFormatRegex.Match(format.Substring(pos));
								if (matchExp.Success)
								{
									if (!hasDecimal)
										groupSeparatorCount = comaCount;
									strExpFormat = matchExp.Value;
									step = strExpFormat.Length;
									hasExp = true;
								}
							}
							break;
						case ',':
							comaCount++;
							break;
						case '%':
							percentCount++;
							break;
						case '‰':
							perMilleCount++;
							break;
						case '-':
						case '£':
						case '¥':
						case '$':
						case '/':
						default:
							break;
					}
				}
				// The rebuilt format, for example "#,##0.00%", becomes "#,0.00" plus the percent
				// symbol, with 2 decimals, grouping and percent scale 2.
				bool leadingZero = _decimals == 0;
				bool endZero = (hasA0 && strExpFormat == null);
				StringBuilder sb = new StringBuilder((leadingZero && !endZero) ? "0" : "#");
				if (endZero)
					sb.Append(leadingZero ? ",0" : ",#");
				if (groupSeparatorCount > 0)
					sb.Append(',', groupSeparatorCount);
				if (!leadingZero)
				{
					sb.Append('.');
					sb.Append('0', _decimals);
				}
				if (strExpFormat != null)
					sb.Append(strExpFormat);

				if (percentCount > 0)
				{
					sb.Insert(sb.Length, _percentSymbol, percentCount);
				}
				if (perMilleCount > 0)
				{
					sb.Insert(sb.Length, _perMilleSymbol, perMilleCount);
				}
				_format = sb.ToString();
			}

			// Value scale as a power of ten: each percent sign adds 2, each per-mille sign adds 3,
			// and each trailing group separator before the decimal point subtracts 3. For example
			// "P" gives 10^2 = 100, "0.0‰" gives 10^3 = 1000, and "0,," gives 10^-6. TryParseValue
			// divides parsed text by this scale, and the buttons divide Increment by it.
			int powerOf10 = (percentCount * 2) + ((perMilleCount - groupSeparatorCount) * 3);

			// A scale of exactly 1 is kept when the power is zero, so the common case never goes
			// through Math.Pow.
			_valueScale = (powerOf10 == 0) ? 1 : Math.Pow(10, powerOf10);

			UpdateTextFromValue();
			return true;
		}

		/// <summary>
		/// Selects the text in the active editor.
		/// </summary>
		internal void SelectDefaultText()
		{
			SelectionStart = 0;
			SelectionLength = _elementText.Text.Length;
			UpdateSelection();
		}

		/// <summary>
		/// Selects all text within the control from a text substring.
		/// </summary>
		public void Select(int start, int length)
		{
			SelectionStart = start;
			SelectionLength = length;
			UpdateSelection();
		}

		/// <summary>
		/// Updates selection in text element.
		/// </summary>
		private void UpdateSelection()
		{
			if (_elementText != null)
			{
				if (_elementText.SelectionStart != SelectionStart || _elementText.SelectionLength != SelectionLength)
				{
					_elementText.Select(SelectionStart, SelectionLength);
				}
			}
		}

		private void C1NumericBox_MouseEnter(object sender, MouseEventArgs e)
		{
			IsMouseOver = true;
		}

		private void C1NumericBox_MouseLeave(object sender, MouseEventArgs e)
		{
			IsMouseOver = false;
		}

		private void C1NumericBox_GotFocus(object sender, RoutedEventArgs e)
		{
			IsFocused = true;
		}

		private void C1NumericBox_LostFocus(object sender, RoutedEventArgs e)
		{
			IsFocused = false;
		}

		/// <summary>
		/// Event handler for <see cref="UIElement.KeyDown"/> event of a template text element.
		/// </summary>
		private void ElementText_KeyDown(object sender, KeyEventArgs e)
		{
			if (IsReadOnly)
			{
				e.Handled = true;
				return;
			}
			_lastInputKey = e.Key;
            // ProcessInputKey always returns false, so keys are never swallowed here and reach
            // TextTranslation.
            e.Handled = ProcessInputKey(e.Key, KeyboardUtil.Ctrl);
		}

		// Process key stroke. Handles some special logic.
		internal bool OnKeyDown(Key key, int platformKeyCode, string keyString, bool ctrlPressed)
		{
			return false;
		}

		/// <summary>
		/// Event handler for TextTranslation event of a template text element.
		/// </summary>
		private void ElementText_TextTranslation(object sender, EventArgs e)
		{
			// The key is consumed before any early return, so a stale key is never applied to a
			// later translation.
			Key key = _lastInputKey;
			_lastInputKey = 0;
			// Text written by UpdateTextFromValue or UpdateText (see SuspendTextUpdate) must not
			// be parsed again as user input.
			if (IsTextUpdateSuspended)
			{
				return;
			}
			if (PlatformIndependent.C1GetLogicalFocusedElement(this) != _elementText)
			{
				// Workaround of FindUIElementAtPoint issue in case of unapplied ControlTemplate.
				return;
			}

			string newText = _elementText.Text;

			//if text values is 0 skip parsing of text
			if (Regex.IsMatch(newText, @"^-0*(\.|\" + _numberDecimalSeparator + @")?0*$"))
			{
				return;
			}

			string lastCorrectText = CompositeTextUtils.ConvertSymbolListToString(_lastCorrectSymbols);
			// An empty format means free-form input. In that mode the typed text is kept as
			// written instead of being reformatted from Value.
			bool empty = _format == "";
			IList<string> symbols = CompositeTextUtils.ConvertToSymbolList(newText);
			TextChangeInfo info = CompositeTextUtils.GetTextChange(_lastCorrectSymbols, symbols, _elementText.SelectionStart);
			// This is read by UpdateTextFromValue during this translation so a trailing decimal
			// separator survives reformatting. It is always reset in the finally block.
			_retainDecimalSeparator = empty;
			RangeValidationMode rangeValidationMode = RangeValidationMode;
			bool validateRange = rangeValidationMode != RangeValidationMode.OnLostFocus;

			try
			{
				string[] selectCharacters = null;

				// The user deleted only the decimal separator. The value is re-rendered and the
				// caret is placed just after the separator that comes back, so the separator
				// cannot be erased in a formatted mode.
				if (!empty && info.AddedLength == 0 && info.RemovedLength == 1 && _lastCorrectSymbols[info.Offset] == _numberDecimalSeparator)
				{
					UpdateTextFromValue();
					// Text here is read from the inner text box, so the caret index matches the
					// text just rendered.
					Select(Text.IndexOf(_numberDecimalSeparator) + 1, 0);
					return;
				}
				else if (IsDecimalSeparatorTyped(newText, key))
				{
					if (Value == 0)
					{
						UpdateTextFromValue();
					}
					else
					{
						SetValue(0, validateRange);
					}
					int selIndex = _elementText.Text.IndexOf(_numberDecimalSeparator);
					if (selIndex >= 0)
					{
						selIndex += 1;
					}
					else
					{
						selIndex = _elementText.Text.IndexOfAny(new[] { 'E', 'e' });
						if (selIndex < 0)
							selIndex = _elementText.Text.Length;
					}
					Select(selIndex, 0);
					return;
				}
				else if (info.AddedLength == 1)
				{
					string addedSymbol = symbols[info.Offset];
					if (IsDecimalSeparatorTyped(addedSymbol, key))
					{
						selectCharacters = new[] { _numberDecimalSeparator };
					}
					else if (!_isHex)
					{
						if (addedSymbol.ToLower() == "e" || key == Key.E)
						{
							selectCharacters = new[] { "E", "e" };
						}
					}
					if (selectCharacters != null)
					{
						if (empty && selectCharacters[0] == _numberDecimalSeparator)
						{
							// In free-form mode a '.' typed where the culture uses another
							// separator is converted, but only when the previous text had no
							// separator yet.
							if (!_lastCorrectSymbols.Contains(selectCharacters[0]) && addedSymbol == ".")
							{
								newText = newText.Replace(".", _numberDecimalSeparator);
							}
						}
						UpdateTextFromValue();
						foreach (string s in selectCharacters)
						{
							int selIndex = _lastCorrectSymbols.IndexOf(s);
							if (selIndex >= 0)
							{
								Select(selIndex + 1, 0);
								break;
							}
						}
						// Only free-form mode goes on to parse. A formatted mode has already
						// re-rendered the text and repositioned the caret.
						if (empty)
						{
							if (newText == _numberDecimalSeparator)
								newText = lastCorrectText + _numberDecimalSeparator;
						}
						else
						{
							return;
						}
					}
				}
				double newValue;
				// In free-form mode text containing an exponent letter is rejected outright and
				// falls to the restore branch below.
				if ((!empty
					|| newText.IndexOfAny(new[] { 'e', 'E' }) < 0)
					&& TryParseValue(newText, out newValue))
				{
                    // Empty text parses to NaN. Without AllowNull it is replaced by the
                    // range-derived default.
                    if (Double.IsNaN(newValue) && !AllowNull)
                    {
                        newValue = DefaultValue;
                    }

                    if (newValue != Value)
                    {
                        string textBeforeProcessing = newText;
                        int cursorPositionBeforeProcessing = _elementText.SelectionStart;
                        SetValue(newValue, validateRange);
                        // In immediate validation an out-of-range entry was rejected by SetValue,
                        // so the caret is left where it is.
                        if (validateRange)
                        {
                            if (!IsInRange(newValue))
                            {
                                return;
                            }
                        }

                        int correctCursorPosition;
                        if (empty && selectCharacters != null && selectCharacters[0] == _numberDecimalSeparator)
                        {
                            correctCursorPosition = _elementText.Text.IndexOf(_numberDecimalSeparator) + 1;
                        }
                        else
                        {
                            correctCursorPosition = GetTranslatedCursorPosition(textBeforeProcessing, _elementText.Text, cursorPositionBeforeProcessing);
                        }

                        Select(correctCursorPosition, 0);
                    }
                    else
                    {
                        // The parsed value did not change, for example because of extra zeros, so
                        // only the text is normalized. The free-form text is kept instead of being
                        // re-rendered from Value.
                        if (empty)
                        {
                            UpdateText(NormalizeEmptyFormatText(newText));
                        }
                        else
                        {
                            int selectionStart = _elementText.SelectionStart;
                            UpdateTextFromValue();
                            Select(selectionStart, 0);
                        }
                    }
                }
                else
                {
                    // Unparsable input is undone by restoring the last accepted text, or the
                    // rendered value in a formatted mode.
                    if (empty)
                    {
                        UpdateText(lastCorrectText);
                        UpdateSelection();
                    }
                    else
                    {
                        UpdateTextFromValue();
                    }
                }
			}
			finally
			{
				// The reset is in finally so that an early return or an exception never leaves
				// separator retention on for unrelated updates.
				_retainDecimalSeparator = false;
			}
		}

		/// <summary>
		/// Event handler to template increase button click event.
		/// </summary>
		internal void ElementIncrease_Click(object sender, RoutedEventArgs e)
		{
			// A null value first steps to the default instead of applying the increment to NaN.
			if (Double.IsNaN(Value))
			{
				SetValue(DefaultValue, true);
			}
			else
			{
				SetValue(Value + (Increment / _valueScale), true);
			}
			SelectDefaultText();
		}

		/// <summary>
		/// Event handler to template decrease button click event.
		/// </summary>
		internal void ElementDecrease_Click(object sender, RoutedEventArgs e)
		{
			if (Double.IsNaN(Value))
			{
				SetValue(DefaultValue, true);
			}
			else
			{
				SetValue(Value - (Increment / _valueScale), true);
			}
			SelectDefaultText();
		}

		/// <summary>
		/// Event handler to template text element selection changed.
		/// </summary>
		private void ElementText_SelectionChanged(object sender, RoutedEventArgs e)
		{
			SelectionStart = _elementText.SelectionStart;
			SelectionLength = _elementText.SelectionLength;
		}

		/// <summary>
		/// Event handler to template text element gotfocus event.
		/// </summary>
		private void ElementText_GotFocus(object sender, RoutedEventArgs e)
		{
			UpdateTextFromValue();

			if (SelectOnFocus == SelectOnFocusCondition.Always)
			{
				SelectDefaultText();
			}
			else
			{
				if (SelectOnFocus == SelectOnFocusCondition.OnDefaultSelection)
				{
                    // Selects all only when no selection was made before, so a caret the user
                    // placed is kept.
                    if ((SelectionStart == 0) && (SelectionLength == 0))
                    {
                        SelectDefaultText();
                    }
				}
			}
		}

		/// <summary>
		/// Event handler to template text element LostFocus event.
		/// </summary>
		private void ElementText_LostFocus(object sender, RoutedEventArgs e)
		{
			// Deferred range validation happens here. In OnLostFocus mode this is where clamping
			// finally applies.
			SetValue(Value, true);
			UpdateTextFromValue();
		}

		/// <summary>
		/// Called when value of an ReadOnly property has changed.
		/// </summary>
		/// <param name="oldValue">Old value of the property.</param>
		private void OnIsReadOnlyChanged(bool oldValue)
		{
			HandleIsReadOnlyProperty();
		}

        private void HandleIsReadOnlyProperty()
        {
            if (_elementDecrease != null)
                _elementDecrease.IsEnabled = !IsReadOnly;
            if (_elementIncrease != null)
                _elementIncrease.IsEnabled = !IsReadOnly;
        }

		private void SuspendTextUpdate()
		{
			_textUpdateCounter++;
		}

		private void ResumeTextUpdate()
		{
			// The counter is decremented on a later dispatcher pass, not right away, so a
			// TextTranslation raised by the text assignment just made still sees updates as
			// suspended and returns early. A synchronous decrement would let the control's own
			// text writes be re-parsed as user input.
			Dispatcher.BeginInvoke((Action)ResumeTextUpdateImpl);
		}

		private void ResumeTextUpdateImpl()
		{
			// Guards against going below zero, since increments and deferred decrements do not run
			// strictly paired.
			if (_textUpdateCounter > 0)
			{
				_textUpdateCounter--;
			}
		}

		private bool IsTextUpdateSuspended
		{
			get
			{
				return _textUpdateCounter > 0;
			}
		}

		// Parses provided string and converts it to a double value
		// indicating whether conversion was successful.
		private bool TryParseValue(string value, out double result)
		{
			result = 0.0;
			// Percent, per-mille, currency and group symbols are removed first, so "1,234%"
			// reaches the parser as "1234".
			value = PrepareForParsing(value);

			bool isParsed;
			if (String.IsNullOrEmpty(value))
			{
				isParsed = true;
				result = Double.NaN;
			}
			else if (_isHex)
			{
				int intResult;
				isParsed = int.TryParse(value, NumberStyles.HexNumber, Culture.NumberFormat, out intResult);
				if (isParsed)
				{
					result = intResult;
				}
			}
			else if (value == _numberDecimalSeparator)
			{// only the decimal separator in the text
				isParsed = true;
				result = 0.0;
			}
			else
			{
				isParsed = Double.TryParse(value, NumberStyles.Any, Culture.NumberFormat, out result);
				if (isParsed)
				{
					// Extra typed decimals are truncated, not rounded, to the current format's
					// count. For example with 2 decimals, "1.239" becomes "1.23".
					string cutDecVal = CutDecimals(value);
					if (value == String.Empty)
					{
						result = 0;
					}
					else
					{
						double result2;
						if (Double.TryParse(cutDecVal, NumberStyles.Any, Culture.NumberFormat, out result2))
						{
							result = result2;
						}
					}
				}
			}
			if (isParsed)
			{
				// The scale is divided out, so "50" typed under a percent format stores 0.5.
				result /= _valueScale;
			}
			return isParsed;
		}

		private string PrepareForParsing(string value)
		{
			if (String.IsNullOrEmpty(value))
			{
				return value;
			}

			value = value.Replace(_percentSymbol, String.Empty)
				.Replace(_perMilleSymbol, String.Empty)
                .Replace(_currencySymbol, String.Empty)
				.Replace(_numberGroupSeparator, String.Empty);

			//-.1 HOTFIX:
			//NumberDecimalSeparator works not in all cases. Sometimes decimal separator will be another, for example "," insted of ".".
			value = ConvertToInvariantNumber(value);
			// Parsers reject a bare "-.5", so a zero is inserted to give "-0.5". A '.' is mapped
			// to the culture's separator.
			if (value.StartsWith("-" + _numberDecimalSeparator) || value.StartsWith("-."))
			{
				value = value.Insert(1, "0").Replace(".", _numberDecimalSeparator);
			}

			return value;
		}

		/// <summary>
		/// Truncates text value to the number of decimal places of the current format. 
		/// </summary>
		/// <param name="value">Translation text.</param>
		/// <returns>Truncated value.</returns>
		private string CutDecimals(string value)
		{
			if (String.IsNullOrEmpty(value) || _decimals < 0)
			{
				return value;
			}

			value = value.Trim();
			int sepIdx = value.IndexOf(_numberDecimalSeparator);
			if (sepIdx < 0)
			{
				return value;
			}

			StringBuilder builder = new StringBuilder(value.Length);
			builder.Append(value.Substring(0, sepIdx));
			int decimalCapacity = _decimals;
			int i = 0;
			// Any non-digit after the fraction, such as an exponent, is copied unchanged.
			for (int idx = sepIdx + _numberDecimalSeparator.Length; idx < value.Length; idx++)
			{
				char c = value[idx];
				if (Char.IsDigit(c))
				{
					i++;
					if (i <= decimalCapacity)
					{
						if (i == 1)
						{
							builder.Append(_numberDecimalSeparator);
						}
						builder.Append(c);
					}
				}
				else
				{
					builder.Append(value.Substring(idx));
					break;
				}
			}
			return builder.ToString();
		}

		private string ConvertToInvariantNumber(string str)
		{
			if (String.IsNullOrEmpty(str))
			{
				return str;
			}
			StringBuilder sb = new StringBuilder(str.Length);

			foreach (char cInput in str)
			{
				// Non-ASCII decimal digits are mapped to ASCII by numeric value so the culture
				// parser accepts them.
				sb.Append((Char.IsDigit(cInput) && cInput > '9')//case of arabic or other culture numbers
					? (char)('0' + (int)Char.GetNumericValue(cInput))
					: cInput);
			}
			return sb.ToString();
		}

		private static bool SubstrEqual(string substr, string str, int idx)
		{
			return string.Compare(substr, 0, str, idx, substr != null ? substr.Length : 0) == 0;
		}

		private int GetTranslatedCursorPosition(string originalText, string translatedText, int originalPosition)
		{
			// Maps the caret from the typed text to the reformatted text by counting significant
			// digits, ignoring leading zeros and symbols.
			if (String.IsNullOrEmpty(originalText) || String.IsNullOrEmpty(translatedText) || originalPosition == 0)
			{
				return originalPosition;
			}
			int correctCursorPosition = originalPosition;

			bool isExpFormatEnabled = translatedText.ToUpper().IndexOf("E") >= 0;
			// When only one side shows an exponent, digit counts are not comparable, and the
			// position is kept.
			if (((originalText.ToUpper().IndexOf("E") >= 0) ? true : false) != isExpFormatEnabled)
			{
				return originalPosition;
			}

			originalText = originalText.Trim();
			translatedText = translatedText.Trim();

			bool insertedBeforeDigit = originalPosition == originalText.Length;

			int start = Math.Min(originalPosition + 1, originalText.Length);
			originalText = originalText.Substring(0, start);

			char critSymbol = originalText[start - 1];
			int expIdx = originalText.ToUpper().IndexOf("E");
			if (expIdx < 0)
			{
				// If the caret follows a sign, it goes after the sign in the new text, or to the
				// start if the sign is gone.
				if (IsSign(critSymbol))
				{
					if (!IsSign(translatedText[0]))
					{
						return 0;
					}
					return 1;
				}
				int digitCount;
				int origDigitsIdx;
				CalculateDigits(originalText, true, -1, out digitCount, out origDigitsIdx);
				if (digitCount > 0)
				{
					int newDigitCount;
					int newDigitsIdx;
					CalculateDigits(translatedText, true, digitCount, out newDigitCount, out newDigitsIdx);
					if (newDigitsIdx >= 0)
					{
						correctCursorPosition = newDigitsIdx;
						// The caret goes after the matching digit unless it was inside the digits
						// or digits were lost.
						if (insertedBeforeDigit
							|| !Char.IsDigit(critSymbol)
							|| newDigitCount < digitCount)
						{
							correctCursorPosition++;
						}
					}
				}
			}
			return correctCursorPosition;
		}

		private static bool IsSign(char ch)
		{
			return ch == '+' || ch == '-';
		}

		private int SkipLeadingZeros(string str)
		{
			if (String.IsNullOrEmpty(str))
			{
				return 0;
			}
			for (int i = 0; i < str.Length; i++)
			{
				if (SubstrEqual(_numberDecimalSeparator, str, i))
				{
					return i;
				}

				char c = str[i];
				if (Char.IsDigit(c) && Char.GetNumericValue(c) != 0)
				{
					return i;
				}
			}
			return str.Length;
		}

		private void CalculateDigits(string str, bool skipLeadingZeros, int stopAtDigitCount, out int digitCount, out int digitIdx)
		{
			digitCount = 0;
			digitIdx = -1;
			if (String.IsNullOrEmpty(str))
			{
				return;
			}

			int curIdx = 0;
			if (skipLeadingZeros)
			{
				curIdx = SkipLeadingZeros(str);
			}

			for (;
				curIdx < str.Length;
				curIdx++)
			{
				if (Char.IsDigit(str[curIdx]))
				{
					digitCount++;
					digitIdx = curIdx;
					if (stopAtDigitCount > 0 && digitCount == stopAtDigitCount)
					{
						return;
					}
				}
			}
		}

		private string NormalizeEmptyFormatText(string strVal)
		{
			if (String.IsNullOrEmpty(strVal))
			{
				return strVal;
			}
			strVal = strVal.Trim();
			StringBuilder result = new StringBuilder(strVal.Length);
			bool zeroDigits = false;

			bool seporatorCapacity = true;
			// Free-form normalization: leading zeros collapse to one before the separator and go
			// before another digit, so "007" gives "7", "-07" gives "-7" and "00.5" gives "0.5".
			for (int i = 0; i < strVal.Length && seporatorCapacity != false; i++)
			{
				char c = strVal[i];
				if (Char.IsDigit(c))
				{
					seporatorCapacity = Char.GetNumericValue(c) == 0;
					if (seporatorCapacity && !zeroDigits)
					{
						result.Append(c);
						zeroDigits = true;
					}
					else if (!seporatorCapacity && zeroDigits)
					{
						result.Length--;
					}
				}
				else
				{
					seporatorCapacity = c != _numberDecimalSeparator[0];
					if (seporatorCapacity && !zeroDigits)
					{
						result.Append(c);
					}
				}
				if (!seporatorCapacity)
				{
					result.Append(strVal.Substring(i));
				}
			}
			return result.ToString();
		}

		private bool IsDecimalSeparatorTyped(string symbol, Key lastKey)
		{
			// The numeric keypad Decimal key counts as the separator even when it produces '.' in
			// a culture with another separator.
			return (lastKey == Key.Decimal && symbol == ".")
				|| symbol == _numberDecimalSeparator;
		}

        /// <summary>
        /// Change the visual state of the <see cref="C1NumericBox"/>.
        /// </summary>
        /// <param name="useTransitions">
        /// A value indicating whether to use transitions when updating the
        /// visual state.
        /// </param>
        protected void ChangeVisualStateButtonsVisibility(bool useTransitions)
        {
            if (ShowButtons != true)
            {
                VisualStateHelper.GoToState(this, "HideButtons", useTransitions);
            }

            if (ShowButtons == true)
            {
                VisualStateHelper.GoToState(this, "ShowButtons", useTransitions);
            }
        }

        /// <summary>
        /// Change the visual state of the <see cref="C1NumericBox"/>.
        /// </summary>
        /// <param name="useTransitions">
        /// A value indicating whether to use transitions when updating the
        /// visual state.
        /// </param>
        protected void ChangeVisualStateCommon(bool useTransitions)
        {
            if (!IsEnabled)
            {
                VisualStateHelper.GoToState(this, "Disabled", useTransitions);
            }
            // MouseOver is entered first and then replaced by Normal when neither hover nor
            // ForceMouseOver holds.
            if (IsEnabled)
            {
                VisualStateHelper.GoToState(this, "MouseOver", useTransitions);
            }
            if (IsEnabled && !IsMouseOver && !ForceMouseOver)
            {
                VisualStateHelper.GoToState(this, "Normal", useTransitions);
            }
        }

        /// <summary>
        /// Change the visual state of the <see cref="C1NumericBox"/>.
        /// </summary>
        /// <param name="useTransitions">
        /// A value indicating whether to use transitions when updating the
        /// visual state.
        /// </param>
        protected void ChangeVisualStateFocus(bool useTransitions)
        {
            if (!(IsFocused))
            {
                VisualStateHelper.GoToState(this, "Unfocused", useTransitions);
            }
            if (IsFocused)
            {
                VisualStateHelper.GoToState(this, "Focused", useTransitions);
            }
        }

        /// <summary>
        /// Gets or sets the culture used to format and parse the value.
        /// </summary>
        public CultureInfo Culture
        {
            get { return (CultureInfo)GetValue(CultureProperty); }
            set { SetValue(CultureProperty, value); }
        }

		private static void OnCulturePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			C1NumericBox p = d as C1NumericBox;
			CultureInfo oldValue = (CultureInfo)e.OldValue;
			p.OnCultureChanged(oldValue);
		}

        /// <summary>
        /// Gets or sets the format used to display the value.
        /// </summary>
        public string Format
        {
            get { return (string)GetValue(FormatProperty); }
            set { SetValue(FormatProperty, value); }
        }

		private static void OnFormatPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			C1NumericBox p = d as C1NumericBox;
			string oldValue = (string)e.OldValue;
			p.OnFormatChanged(oldValue);
		}

        /// <summary>
        /// Gets or sets the maximum value
        /// that can be set to the <see cref="Value"/> property.
        /// </summary>
        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

		private static void OnMaximumPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			C1NumericBox p = d as C1NumericBox;
			double oldValue = (double)e.OldValue;
			p.OnMaximumChanged(oldValue);
		}

        /// <summary>
        /// Gets or sets the minimum value
        /// that can be set to the <see cref="Value"/> property.
        /// </summary>
        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

		private static void OnMinimumPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			C1NumericBox p = d as C1NumericBox;
			double oldValue = (double)e.OldValue;
			p.OnMinimumChanged(oldValue);
		}

		/// <summary>
		/// Gets or sets the amount to increase or decrease the value with each button click.
		/// </summary>
		public double Increment
		{
			get { return (double)GetValue(IncrementProperty); }
			set { SetValue(IncrementProperty, value); }
		}

        /// <summary>
        /// Gets or sets the double value to display.
        /// </summary>
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

		private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			C1NumericBox p = d as C1NumericBox;
			double oldValue = (double)e.OldValue;
			p.OnValueChanged(oldValue);
		}

		/// <summary>
		/// Gets or sets a value indicating whether to display decrease/increase buttons.
		/// </summary>
		public bool ShowButtons
		{
			get { return (bool)GetValue(ShowButtonsProperty); }
			set { SetValue(ShowButtonsProperty, value); }
		}

		private static void OnShowButtonsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			C1NumericBox p = d as C1NumericBox;
			p.ChangeVisualStateButtonsVisibility(true);
		}

		/// <summary>
		/// Gets or sets a value indicating whether to allow editing the value in the text input part.
		/// </summary>
		public bool IsReadOnly
		{
			get { return (bool)GetValue(IsReadOnlyProperty); }
			set { SetValue(IsReadOnlyProperty, value); }
		}

		private static void OnIsReadOnlyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			C1NumericBox p = d as C1NumericBox;
			bool oldValue = (bool)e.OldValue;
			p.OnIsReadOnlyChanged(oldValue);
		}

		/// <summary>
		/// Gets or sets the horizontal alignment of the contents.
		/// </summary>
		public TextAlignment TextAlignment
		{
			get { return (TextAlignment)GetValue(TextAlignmentProperty); }
			set { SetValue(TextAlignmentProperty, value); }
		}

		/// <summary>
		/// Gets or sets the text of the text editing part.
		/// </summary>
		internal String Text
		{
			get
			{
				return this.GetTextValue();
			}
			set
			{
				SetValue(TextProperty, value);
			}
		}

		/// <summary>
		/// Gets or sets a value indicating the start of the text selection in the text editing part.
		/// </summary>
		public int SelectionStart
		{
			get { return (int)GetValue(SelectionStartProperty); }
			set { SetValue(SelectionStartProperty, value); }
		}

		/// <summary>
		/// Gets or sets a value indicating the length of the text selection in the text editing part.
		/// </summary>
		public int SelectionLength
        {
			get { return (int)GetValue(SelectionLengthProperty); }
			set { SetValue(SelectionLengthProperty, value); }
		}

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="Value"/> can be null, 
        /// and whether the text editing part displays empty text, if value is null.
        /// </summary>
        public bool AllowNull
        {
            get { return (bool)GetValue(AllowNullProperty); }
            set { SetValue(AllowNullProperty, value); }
        }

		/// <summary>
		/// Gets or sets a value indicating the time duration in milliseconds 
		/// between mouse down events on buttons, before the decrease/increase 
		/// value results automatically repeat. 
		/// </summary>
		public int Delay
		{

			get { return (int)(GetValue(DelayProperty)); }
			set { SetValue(DelayProperty, value); }
		}

		/// <summary>
		/// Gets or sets the time, in milliseconds, between automatic 
		/// decrement/increment of the <see cref="C1.Phone.C1NumericBox"/> value.
		/// </summary>
		public int Interval
		{
			get { return (int)(GetValue(IntervalProperty)); }
			set { SetValue(IntervalProperty, value); }
		}

		private static void OnIntervalPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			C1NumericBox p = d as C1NumericBox;
			int oldValue = (int)e.OldValue;
			p.OnIntervalChanged(oldValue);
		}

		/// <summary>
		/// Gets or sets the input scope of the text editing part.
		/// </summary>
		public InputScope InputScope
		{
			get { return (System.Windows.Input.InputScope)GetValue(InputScopeProperty); }
			set { SetValue(InputScopeProperty, value); }
		}

		/// <summary>
		/// Gets or sets a value that contains information to display when the control’s value is not set.
		/// </summary>
		public Object Watermark
		{
			get { return GetValue(WatermarkProperty); }
			set { SetValue(WatermarkProperty, value); }
		}
        
		/// <summary>
		/// Gets or sets a value that determines the <see cref="C1.Phone.RangeValidationMode"/>.
		/// </summary>
		public RangeValidationMode RangeValidationMode
		{
			get { return (RangeValidationMode)GetValue(RangeValidationModeProperty); }
			set { SetValue(RangeValidationModeProperty, value); }
		}

		/// <summary>
		///	Gets or sets the <see cref="CornerRadius"/> of the button background.
		/// </summary>
		public CornerRadius CornerRadius
		{
			get { return (CornerRadius)GetValue(CornerRadiusProperty); }
			set { SetValue(CornerRadiusProperty, value); }
		}

		/// <summary>
		/// Gets or sets a value that determines whether text content is automatically selected
		/// when the <see cref="C1.Phone.C1NumericBox"/> control gets focus via user input events.
		/// </summary>
		public SelectOnFocusCondition SelectOnFocus
		{
			get { return (SelectOnFocusCondition)GetValue(SelectOnFocusProperty); }
			set { SetValue(SelectOnFocusProperty, value); }
		}

		/// <summary>
		/// Gets or sets the visibility of the focus cues visual.
		/// </summary>
		public Visibility FocusCuesVisibility
		{
			get { return (Visibility)GetValue(FocusCuesVisibilityProperty); }
			set { SetValue(FocusCuesVisibilityProperty, value); }
		}

		/// <summary>
		///  Gets or sets the visibility of the disabled cues visual when control is disabled.
		/// </summary>
		public Visibility DisabledCuesVisibility
		{
			get { return (Visibility)GetValue(DisabledCuesVisibilityProperty); }
			set { SetValue(DisabledCuesVisibilityProperty, value); }
		}

		/// <summary>
		/// Gets a value that determines whether mouse pointer is over the <see cref="C1.Phone.C1NumericBox"/> control.
		/// </summary>
		public Boolean IsMouseOver
		{
			get { return (Boolean)GetValue(IsMouseOverProperty); }
			internal set { SetValue(IsMouseOverProperty, value); }
		}

		/// <summary>
		/// Occurs when the <see cref="IsMouseOver"/> property has changed.
		/// </summary>
		public event EventHandler<PropertyChangedEventArgs<bool>> IsMouseOverChanged;

        bool _throwIsMouseOverChanged = true;

		/// <summary>
		/// Gets or sets a value determining whether mouse pointer is over the element, always.
		/// </summary>
		internal bool ForceMouseOver
		{
			get { return (bool)GetValue(ForceMouseOverProperty); }
			set { SetValue(ForceMouseOverProperty, value); }
		}

		/// <summary>
		/// Gets a value that determines whether the control has focus, i.e. keyboard events are sent to the control.
		/// </summary>
		public Boolean IsFocused
		{
			get { return (Boolean)GetValue(IsFocusedProperty); }
			internal set { SetValue(IsFocusedProperty, value); }
		}

		/// <summary>
		/// Gets or sets <see cref="ValidationDecoratorStyle" /> property.
		/// </summary>
		public Style ValidationDecoratorStyle
		{
			get { return (Style)GetValue(ValidationDecoratorStyleProperty); }
			set { SetValue(ValidationDecoratorStyleProperty, value); }
		}

        /// <summary>
        /// Gets or sets the background <see cref="Brush"/> which shows when the mouse is hovering over the control.
        /// </summary>
        public Brush MouseOverBrush
        {
            get { return (Brush)GetValue(MouseOverBrushProperty); }
            set { SetValue(MouseOverBrushProperty, value); }
        }

        /// <summary>
		/// Gets or sets the <see cref="Brush" /> with which the text selection is filled.
        /// </summary>
        public Brush SelectionBackground
        {
            get { return (Brush)GetValue(SelectionBackgroundProperty); }
            set { SetValue(SelectionBackgroundProperty, value); }
        }

        /// <summary>
		/// Gets or sets the <see cref="Brush" /> of the foreground of a selected text in a text box.
        /// </summary>
		public Brush SelectionForeground
        {
            get { return (Brush)GetValue(SelectionForegroundProperty); }
            set { SetValue(SelectionForegroundProperty, value); }
        }

        /// <summary>
        /// Gets or sets the <see cref="Brush"/> of the caret.
        /// </summary>
        public Brush CaretBrush
        {
            get { return (Brush)GetValue(CaretBrushProperty); }
            set { SetValue(CaretBrushProperty, value); }
        }

		/// <summary>
		/// Gets or sets the <see cref="Brush"/> used to paint the pressed visual.
		/// </summary>
		public Brush PressedBrush
		{
			get { return (Brush)GetValue(PressedBrushProperty); }
			set { SetValue(PressedBrushProperty, value); }
		}

        /// <summary>
        /// Gets or sets the <see cref="Brush"/> used to paint the focus visual of the <see cref="C1.Phone.C1NumericBox"/> control.
        /// </summary>
        public Brush FocusBrush
        {
            get { return (Brush)GetValue(FocusBrushProperty); }
            set { SetValue(FocusBrushProperty, value); }
        }

		/// <summary>
		/// Gets or sets the <see cref="Brush"/> used to paint the buttons.
		/// </summary>
		public Brush ButtonBackground
		{
			get { return (Brush)GetValue(ButtonBackgroundProperty); }
			set { SetValue(ButtonBackgroundProperty, value); }
		}

        /// <summary>
        /// Gets or sets the <see cref="Brush"/> of text content inside buttons of the <see cref="C1.Phone.C1NumericBox"/> control.
        /// </summary>
        public Brush ButtonForeground
        {
            get { return (Brush)GetValue(ButtonForegroundProperty); }
            set { SetValue(ButtonForegroundProperty, value); }
        }

		void C1Control_LostFocus(object sender, RoutedEventArgs e)
        {
            IsFocused = false;
        }

        void C1Control_GotFocus(object sender, RoutedEventArgs e)
        {
            IsFocused = true;
        }

        void C1Control_MouseLeave(object sender, MouseEventArgs e)
        {
            IsMouseOver = false;
        }

        void C1Control_MouseEnter(object sender, MouseEventArgs e)
        {
            IsMouseOver = true;
        }

        /// <summary>
        /// Called after <see cref="Control.ApplyTemplate"/> - used to initialize parts.
        /// </summary>
        public override void OnApplyTemplate()
        {
            string errors = string.Empty;

            base.OnApplyTemplate();

            // get 'Text' (Required) part
            _elementText = GetTemplateChild<C1TextBoxBase>(TextElementName, true, ref errors);
            if (_elementText != null)
            {
                InitializeTextPart();
            }

            // get 'Increase' (Optional) part
            _elementIncrease = GetTemplateChild<RepeatButton>(IncreaseElementName, false, ref errors);
            if (_elementIncrease != null)
            {
                InitializeIncreasePart();
            }

            // get 'Decrease' (Optional) part
            _elementDecrease = GetTemplateChild<RepeatButton>(DecreaseElementName, false, ref errors);
            if (_elementDecrease != null)
            {
                InitializeDecreasePart();
            }


            if (!String.IsNullOrEmpty(errors))
            {
                // Missing template parts throw only at run time. The designer tolerates a partial
                // template.
                if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                {

                    throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "Template cannot be applied to C1NumericBox.\nDetails: {0}", errors));
                }
            }
            else
            {
                // Apply the appropriate visual states based on all state properties
                ChangeVisualStateButtonsVisibility(false);
                ChangeVisualStateCommon(false);
                ChangeVisualStateFocus(false);

                // Perform additional actions after ApplyTemplate
                OnAfterApplyTemplate();
            }
        }

        /// <summary>
        /// Gets the named template part and records an error if it is missing when required or has a wrong type.
        /// </summary>
        /// <param name="childName">Template child name.</param>
        /// <returns>The template part, or null if it is missing or of a wrong type.</returns>
        private T GetTemplateChild<T>(string childName, bool required, ref string errors) where T : class
        {
            T result = GetTemplateChild(childName) as T;

            // Verification fetches the part again so an error records a wrong type as well as a
            // missing part.
            ApplyTemplateHelper.VerifyTemplateChild(typeof(T), "template part", childName, GetTemplateChild(childName), required, ref errors);

            return result;
        }

        /// <summary>
        /// Gets the named resource of the root element and records an error if it is missing when required or has a wrong type.
        /// </summary>
        /// <param name="resourceName">Resource name.</param>
        /// <returns>The resource, or null if it is missing or of a wrong type.</returns>
        private static T GetTemplateChildResource<T>(FrameworkElement root, string resourceName, bool required, ref string errors) where T : class
        {
            var value = root.Resources[resourceName];

            ApplyTemplateHelper.VerifyTemplateChild(typeof(T), "resource", resourceName, value, required, ref errors);

            return value as T;
        }

        /// <summary>
        /// Gets the named <see cref="Storyboard"/> resource of the root element.
        /// </summary>
        /// <param name="resourceName">Resource name.</param>
        /// <returns>The storyboard, or null if it is missing or of a wrong type.</returns>
        private static Storyboard GetTemplateChildResource(FrameworkElement root, string resourceName, bool required, ref string errors)
        {
            return GetTemplateChildResource<Storyboard>(root, resourceName, required, ref errors);
        }
    }
}
