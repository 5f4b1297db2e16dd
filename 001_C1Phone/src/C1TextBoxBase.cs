/*
 * The text box inside the numeric box's template. It raises TextTranslation for each change of its
 * text, whether typed or set by code, once the work that made the change is done on the UI thread,
 * so the caret has moved too; its owner then reads the new text and puts it in its own form.
 * SelectOnFocus chooses whether gaining focus selects the whole text.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace C1.Phone
{
    /// <summary>
    /// Represents a text box that reports every change of its text through <see cref="TextTranslation"/>.
    /// </summary>
    public class C1TextBoxBase : TextBox
    {
        /// <summary>
        /// Occurs after the text has changed, once the change is complete.
        /// </summary>
        public event EventHandler TextTranslation;

        /// <summary>
        /// Gets or sets when the text is selected as the box gets focus.
        /// </summary>
        public SelectOnFocusCondition SelectOnFocus { get; set; }

        /// <summary>
        /// Raises <see cref="TextTranslation"/> for each change of the text.
        /// </summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            Dispatcher.BeginInvoke(() =>
            {
                if (TextTranslation != null)
                {
                    TextTranslation(this, EventArgs.Empty);
                }
            });
        }

        /// <summary>
        /// Selects the whole text on focus when <see cref="SelectOnFocus"/> asks for it.
        /// </summary>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            if (SelectOnFocus == SelectOnFocusCondition.Always
                || (SelectOnFocus == SelectOnFocusCondition.OnDefaultSelection && SelectionStart == 0 && SelectionLength == 0))
            {
                SelectAll();
            }
        }
    }
}
