/*
 * Hands out XmlSerializer instances from one shared static factory, and falls back to constructing
 * a serializer directly if the factory returns null.
 */
using System;
using System.Xml.Serialization;

namespace Tordatia.SharePoint.Common
{
    internal static class SerializerProvider
    {
        private static XmlSerializerFactory serializerFactory = new XmlSerializerFactory();

        internal static XmlSerializer CreateSerializer(Type type)
        {
            return serializerFactory.CreateSerializer(type) ?? new XmlSerializer(type);
        }
    }
}
