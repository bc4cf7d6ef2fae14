using System;
using System.Globalization;
using System.IO;
using Tordatia.SharePoint.Common;

namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// Stores settings as text: strings as they are, primitives and enums in the invariant culture, any other
	/// type as XML (XmlSerializer).
	/// </summary>
	public class ConfigSettingSerializer : IConfigSettingSerializer
	{
		/// <summary>
		/// Text form of a value (null for null).
		/// </summary>
		public string Serialize(Type type, object value)
		{
			if (value == null)
			{
				return null;
			}
			// Decimal and DateTime are not primitive, so they go through XML. A double 1.5 becomes
			// "1.5" whatever the server culture.
			if (type == typeof(string) || type.IsPrimitive || type.IsEnum)
			{
				return System.Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			using (StringWriter writer = new StringWriter(CultureInfo.InvariantCulture))
			{
				SerializerProvider.CreateSerializer(type).Serialize(writer, value);
				return writer.ToString();
			}
		}

		/// <summary>
		/// Value of the type from its text form; null for a missing or empty text of any type but string.
		/// </summary>
		public object Deserialize(Type type, string value)
		{
			if (type == typeof(string))
			{
				return value;
			}
			// For non-string types, empty text means "no value". HierarchicalConfig turns that
			// into the type's default.
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}
			if (type.IsEnum)
			{
				// Names are matched case-insensitively. Numeric text such as "2" is accepted as
				// well.
				return Enum.Parse(type, value, true);
			}
			if (type.IsPrimitive)
			{
				// With the invariant culture, "1.5" becomes 1.5. Text such as "abc" throws
				// FormatException.
				return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			}
			using (StringReader reader = new StringReader(value))
			{
				return SerializerProvider.CreateSerializer(type).Deserialize(reader);
			}
		}
	}
}
