/*
 * The enumerations the controls of this library share: what the date time picker edits, when the
 * numeric box checks its range, the validation states a decorator shows, and when a text box
 * selects its text on focus.
 */
namespace C1.Phone
{
    /// <summary>
    /// Specifies which part of the value a <see cref="C1DateTimePicker"/> shows and edits.
    /// </summary>
    public enum C1DateTimePickerEditMode
    {
        /// <summary>Only the date.</summary>
        Date,
        /// <summary>Only the time.</summary>
        Time,
        /// <summary>The date and the time.</summary>
        DateTime
    }

    /// <summary>
    /// Specifies when a <see cref="C1NumericBox"/> checks its value against Minimum and Maximum.
    /// </summary>
    public enum RangeValidationMode
    {
        /// <summary>Typed values out of range are kept until the text part loses focus, then clamped.</summary>
        OnLostFocus,
        /// <summary>A value out of range is refused as soon as it is set.</summary>
        Immediately
    }

    /// <summary>
    /// The validation states a <see cref="C1ValidationDecorator"/> shows.
    /// </summary>
    public enum ValidationState
    {
        /// <summary>The value is valid.</summary>
        Valid,
        /// <summary>The value is invalid and the target has no focus.</summary>
        InvalidUnfocused,
        /// <summary>The value is invalid and the target has focus.</summary>
        InvalidFocused
    }

    /// <summary>
    /// Specifies when a text box selects all its text as it gets focus.
    /// </summary>
    public enum SelectOnFocusCondition
    {
        /// <summary>The text is never selected.</summary>
        Never,
        /// <summary>The text is always selected.</summary>
        Always,
        /// <summary>The text is selected when nothing was selected before.</summary>
        OnDefaultSelection
    }
}
