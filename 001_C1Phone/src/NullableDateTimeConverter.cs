namespace C1.Phone
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;

	/// <summary>
	/// Provides a type converter to convert objects to and from nullable DateTime values.
	/// </summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Required for this class.")]
	public sealed class NullableDateTimeConverter : TypeConverter
	{
		/// <summary>
		/// Returns whether this converter can convert an object of the given type to the type of this converter.
		/// </summary>
		/// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that provides a format context.</param>
		/// <param name="sourceType">A <see cref="T:System.Type"/> that represents the type you want to convert from.</param>
		/// <returns>true if this converter can perform the conversion; otherwise, false.</returns>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == null)
			{
				throw new ArgumentNullException("sourceType");
			}

			// The source types match DateTimeTypeConverter; null is let through by ConvertFrom
			// rather than checked for here.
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
		/// <returns>An <see cref="T:System.Object"/> that represents the converted value.</returns>
		/// <exception cref="T:System.ArgumentNullException">value is null.</exception>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is DateTime)
			{
				// A DateTime is returned wrapped as a nullable so callers always receive a
				// DateTime? result.
				return (DateTime?)value;
			}
			else
			{
				string convertString = value as string;
				// Null input and empty text both map to no date; non-empty text is parsed with the
				// invariant culture and throws FormatException if it cannot be read.
				if (convertString != null || value == null)
				{
					return string.IsNullOrEmpty(convertString) ? (DateTime?)null : (DateTime?)DateTime.Parse(convertString, CultureInfo.InvariantCulture);
				}

				if (value == null)
				{
					// This check is reached only for a value that is not null, so it never throws;
					// such values go to the base converter.
					throw new ArgumentNullException("value");
				}

				return base.ConvertFrom(value);
			}
		}

		/// <summary>
		/// Converts the specified value object to the specified type, using the specified context and culture information.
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
			// As in DateTimeTypeConverter, any value that is not a DateTime or null fails this
			// cast.
			DateTime? date = (DateTime?)value;
			if (destinationType == typeof(string))
			{
				// Only a real date takes the invariant "d" form; null goes to the base converter
				// instead of becoming an empty string.
				if (date != null && date.HasValue)
				{
					return date.Value.ToString("d", CultureInfo.InvariantCulture);
				}
			}

			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
