/*
 * Event data for the controls' value change events: the value before and after a change, for
 * plain values and for nullable ones.
 */
using System;

namespace C1.Phone
{
    /// <summary>
    /// Provides the old and new values of a property that changed.
    /// </summary>
    public class PropertyChangedEventArgs<T> : EventArgs
    {
        /// <summary>Gets or sets the value before the change.</summary>
        public T OldValue { get; set; }

        /// <summary>Gets or sets the value after the change.</summary>
        public T NewValue { get; set; }
    }

    /// <summary>
    /// Provides the old and new values of a nullable property that changed.
    /// </summary>
    public class NullablePropertyChangedEventArgs<T> : EventArgs where T : struct
    {
        /// <summary>Gets or sets the value before the change.</summary>
        public T? OldValue { get; set; }

        /// <summary>Gets or sets the value after the change.</summary>
        public T? NewValue { get; set; }
    }
}
