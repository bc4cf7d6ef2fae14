// Stand-in for Windows Installer's DTF (Microsoft.Deployment.WindowsInstaller): the installer session that
// Windows Installer hands to a custom action. Here the host (RunCustomAction, the tests) creates it with its
// properties and reads the installer log back from Log.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public sealed class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> log = new List<string>();

        public Session(IDictionary<string, string> properties)
        {
            foreach (KeyValuePair<string, string> property in properties)
            {
                this[property.Key] = property.Value;
            }
        }

        /// <summary>An installer property; an unset one reads as "", and null stores "".</summary>
        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : string.Empty;
            }
            set { properties[property] = value ?? string.Empty; }
        }

        /// <summary>Writes a line to the installer log.</summary>
        public void Log(string msg)
        {
            log.Add(msg);
        }

        /// <summary>The lines written to the installer log so far.</summary>
        public IList<string> LogLines
        {
            get { return log.AsReadOnly(); }
        }

        /// <summary>Every property that is set, by name.</summary>
        public IDictionary<string, string> Properties
        {
            get { return new SortedDictionary<string, string>(properties, StringComparer.Ordinal); }
        }
    }
}
