using System;

namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// Interface to encapsulate logic for configuration settings type conversions
	/// This needs to be subclassed approporiately for implementing other types of
	/// property storage mechanisms
	/// </summary>
	public interface IConfigSettingSerializer
	{
		/// <summary>
		/// Serializer function to perform serialize in to the targeted string instance.
		/// </summary>
		/// <param name="type"> Targeed type for serialization </param>
		/// <param name="value"> Value instance from which serialization should performed </param>
		/// <returns> Serialized string output </returns>
		string Serialize(Type type, object value);

		/// <summary>
		/// Deserializer function to perform deserialization from the input string instance.
		/// </summary>
		/// <param name="type"> Targeted type for deserialization </param>
		/// <param name="value"> String instance from which deserialization should be performed </param>
		/// <returns> Deserialized string output </returns>
		object Deserialize(Type type, String value);
	}
}
