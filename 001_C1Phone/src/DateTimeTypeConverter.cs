namespace C1.Phone
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;

	/// <summary>
	/// Provides a type converter to convert objects to and from DateTime values.
	/// </summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Required for this class.")]
	public sealed class DateTimeTypeConverter : TypeConverter
	{
		/// <summary>
		/// Returns whether this converter can convert an object of the given type to the type of this converter.
		/// </summary>
		/// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that provides a format context.</param>
		/// <param name="sourceType">A <see cref="T:System.Type"/> that represents the type you want to convert from.</param>
		/// <returns>true if this converter can perform the conversion; otherwise, false.</returns>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			// A null type throws instead of returning false.
			if (sourceType == null)
			{
				throw new ArgumentNullException("sourceType");
			}

			// A DateTime source is accepted, and so is a string, which gets parsed.
			return sourceType == typeof(string) ||
									typeof(DateTime).IsAssignableFrom(sourceType) ||
									sourceType == typeof(DateTime);
		}

		/// <summary>
		/// Converts the given value to the type of this converter.
		/// </summary>
		/// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that provides a format context.</param>
		/// <param name="culture">The <see cref="T:System.Globalization.CultureInfo"/> to use as the current culture.</param>
		/// <param name="value">The value to convert.</param>
		/// <returns>An object that represents the converted value.</returns>
		/// <exception cref="T:System.ArgumentNullException">value is null.</exception>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is DateTime)
			{
				// A DateTime passes through unchanged; culture is ignored.
				return (DateTime)value;
			}
			else
			{
				if (value == null)
				{
					// Null throws here, while the nullable converter turns null into no date.
					throw new ArgumentNullException("value");
				}

				string convertString = value as string;
				if (!string.IsNullOrEmpty(convertString))
				{
					// Always parsed with the invariant culture whatever culture is passed in, so
					// "2011-03-05" reads the same on every device. Text that cannot be parsed
					// throws FormatException.
					return DateTime.Parse(convertString, CultureInfo.InvariantCulture);
				}

				// Empty text, or any value that is neither a string nor a DateTime, gives null.
				return null;
			}
		}

		/// <summary>
		/// Converts the given value object to the specified type, using the specified context and culture information.
		/// </summary>
		/// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that provides a format context.</param>
		/// <param name="culture">A <see cref="T:System.Globalization.CultureInfo"/>. If null is passed, the current culture is assumed.</param>
		/// <param name="value">The <see cref="T:System.Object"/> to convert.</param>
		/// <param name="destinationType">The <see cref="T:System.Type"/> to convert the value parameter to.</param>
		/// <returns>An <see cref="T:System.Object"/> that represents the converted value.</returns>
		/// <exception cref="T:System.ArgumentNullException">
		/// 	<paramref name="destinationType"/> is null.
		/// </exception>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			// This cast throws InvalidCastException for any value that is not a DateTime or null.
			DateTime? date = (DateTime?)value;
			if (destinationType == typeof(string))
			{
				if (date.HasValue && date.HasValue)
				{
					// "d" with the invariant culture gives month/day/year, so 5 March 2011 becomes
					// "03/05/2011" on any device.
					return date.Value.ToString("d", CultureInfo.InvariantCulture);
				}
				// A null value becomes an empty string instead of being passed on to the base
				// converter.
				return "";
			}

			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
