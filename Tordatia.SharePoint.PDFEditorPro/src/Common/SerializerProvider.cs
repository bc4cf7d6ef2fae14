using System;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration.Health;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Tordatia.SharePoint.Common;
using Tordatia.SharePoint.Diagnostics;
using System.IO.Compression;
using Microsoft.SharePoint.Administration.Claims;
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
