// Stand-in for SharePoint 2013's server object model (Microsoft.SharePoint.Administration): the farm, its web
// services, web applications, zones, web.config modifications and timer jobs, loaded from a farm file (an XML
// description, see README) instead of the configuration database. Update() writes the persisted objects'
// properties and web.config modifications back into the farm file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
	/// <summary>An object stored in the configuration database (here: the farm file).</summary>
	public class SPPersistedObject
	{
		private readonly Hashtable properties = new Hashtable();
		internal XElement Element;

		/// <summary>Name of the object.</summary>
		public string Name { get; set; }

		/// <summary>The farm the object belongs to.</summary>
		public SPFarm Farm { get; internal set; }

		/// <summary>Property bag of the object.</summary>
		public Hashtable Properties
		{
			get { return properties; }
		}

		/// <summary>Writes the object's state back into the farm file.</summary>
		public virtual void Update()
		{
			if (Element == null || Farm == null)
			{
				return;
			}
			Element.Elements("Property").Remove();
			foreach (DictionaryEntry entry in properties)
			{
				Element.AddFirst(new XElement("Property", new XAttribute("key", entry.Key), new XAttribute("value", Convert.ToString(entry.Value, CultureInfo.InvariantCulture))));
			}
			WriteState();
			Farm.Save();
		}

		internal virtual void WriteState()
		{
		}

		internal void ReadProperties(XElement element)
		{
			Element = element;
			ReadProperties(element, properties);
		}

		/// <summary>Reads the element's Property children into the bag.</summary>
		internal static void ReadProperties(XElement element, Hashtable bag)
		{
			foreach (XElement property in element.Elements("Property"))
			{
				bag[(string)property.Attribute("key")] = (string)property.Attribute("value");
			}
		}
	}

	/// <summary>The farm, loaded from a farm file.</summary>
	public sealed class SPFarm : SPPersistedObject
	{
		private static SPFarm local;
		private XDocument document;
		private string filePath;
		private readonly SPServiceCollection services = new SPServiceCollection();
		internal readonly List<SPWebApplication> WebApplications = new List<SPWebApplication>();

		private SPFarm()
		{
		}

		/// <summary>The loaded farm; loads the farm file named by appSetting FarmFile when none is loaded.</summary>
		public static SPFarm Local
		{
			get
			{
				lock (typeof(SPFarm))
				{
					if (local != null)
					{
						return local;
					}
					string file = ConfigurationManager.AppSettings["FarmFile"];
					if (!string.IsNullOrEmpty(file))
					{
						Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));
					}
				}
				return local;
			}
		}

		/// <summary>Build version of the farm.</summary>
		public Version BuildVersion { get; private set; }

		/// <summary>The hive folder (SPUtility.GetGenericSetupPath's root).</summary>
		internal string HivePath { get; private set; }

		/// <summary>The farm's services.</summary>
		public SPServiceCollection Services
		{
			get { return services; }
		}

		/// <summary>Loads the farm file and makes it the local farm.</summary>
		public static SPFarm Load(string farmFilePath)
		{
			SPFarm farm = new SPFarm();
			farm.filePath = Path.GetFullPath(farmFilePath);
			string folder = Path.GetDirectoryName(farm.filePath);
			farm.document = XDocument.Load(farm.filePath);
			XElement root = farm.document.Root;
			farm.Farm = farm;
			farm.Name = "SharePoint_Config";
			farm.ReadProperties(root);
			farm.BuildVersion = new Version((string)root.Attribute("buildVersion") ?? "15.0.4569.1000");
			farm.HivePath = Path.Combine(folder, (string)root.Attribute("hive") ?? "hive");
			farm.services.Add(new SPWebService(farm, string.Empty));
			farm.services.Add(new SPWebService(farm, SPWebService.AdministrationName));
			foreach (XElement element in root.Elements("WebApplication"))
			{
				farm.WebApplications.Add(new SPWebApplication(farm, element, folder));
			}
			local = farm;
			return farm;
		}

		internal void Save()
		{
			document.Save(filePath);
		}

		/// <summary>The site collection that holds an absolute URL (host matched with loopback names alike).</summary>
		internal SiteData FindSite(Uri url)
		{
			SiteData found = null;
			foreach (SPWebApplication application in WebApplications)
			{
				if (application.Url.Port != url.Port || !(string.Equals(application.Url.Host, url.Host, StringComparison.OrdinalIgnoreCase) || (application.Url.IsLoopback && url.IsLoopback)))
				{
					continue;
				}
				foreach (SiteData site in application.Sites)
				{
					if (UrlPath.IsUnder(Uri.UnescapeDataString(url.AbsolutePath), site.ServerRelativeUrl) && (found == null || site.ServerRelativeUrl.Length > found.ServerRelativeUrl.Length))
					{
						found = site;
					}
				}
			}
			if (found == null)
			{
				throw new FileNotFoundException(string.Format("The site {0} could not be found in the Web application.", url));
			}
			return found;
		}
	}

	/// <summary>A service of the farm.</summary>
	public class SPService : SPPersistedObject
	{
	}

	/// <summary>The farm's services.</summary>
	public sealed class SPServiceCollection : Collection<SPService>
	{
		/// <summary>The service of that type with an empty name.</summary>
		public T GetValue<T>() where T : SPService
		{
			return GetValue<T>(string.Empty);
		}

		/// <summary>The service of that type and name, or null.</summary>
		public T GetValue<T>(string name) where T : SPService
		{
			return this.OfType<T>().FirstOrDefault(s => s.Name == name);
		}
	}

	/// <summary>A web service: the content service (name "") or the administration service.</summary>
	public sealed class SPWebService : SPService
	{
		internal const string AdministrationName = "WSS_Administration";

		internal SPWebService(SPFarm farm, string name)
		{
			Farm = farm;
			Name = name;
		}

		/// <summary>The service of Central Administration.</summary>
		public static SPWebService AdministrationService
		{
			get { return SPFarm.Local.Services.GetValue<SPWebService>(AdministrationName); }
		}

		/// <summary>The web applications of this service.</summary>
		public SPWebApplicationCollection WebApplications
		{
			get { return new SPWebApplicationCollection(Farm.WebApplications.Where(a => a.IsAdministrationWebApplication == (Name == AdministrationName)).ToList()); }
		}

		/// <summary>
		/// Writes each web application's web.config modifications into the web.config of each of its zones and
		/// removes the nodes of modifications applied before that are no longer in the collection.
		/// </summary>
		public void ApplyWebConfigModifications()
		{
			foreach (SPWebApplication application in WebApplications)
			{
				List<SPWebConfigModification> removed = application.Applied.Where(a => !application.WebConfigModifications.Any(m => m.Key == a.Key)).ToList();
				foreach (SPIisSettings settings in application.IisSettings.Values)
				{
					string file = Path.Combine(settings.Path.FullName, "web.config");
					if (!File.Exists(file))
					{
						continue;
					}
					XmlDocument config = new XmlDocument();
					config.Load(file);
					foreach (SPWebConfigModification modification in removed.Where(m => m.Type == SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode))
					{
						foreach (XmlNode parent in Select(config, modification.Path))
						{
							foreach (XmlNode node in parent.SelectNodes(modification.Name).Cast<XmlNode>().ToList())
							{
								parent.RemoveChild(node);
							}
						}
					}
					// EnsureAttribute modifications are never applied in this stub, unlike
					// SharePoint, which sets the named attribute on the parent node.
					foreach (SPWebConfigModification modification in application.WebConfigModifications.OrderBy(m => m.Type == SPWebConfigModification.SPWebConfigModificationType.EnsureSection ? 0 : 1))
					{
						foreach (XmlNode parent in Select(config, modification.Path))
						{
							if (parent.SelectSingleNode(modification.Name) != null)
							{
								continue;
							}
							if (modification.Type == SPWebConfigModification.SPWebConfigModificationType.EnsureSection)
							{
								parent.AppendChild(config.CreateElement(modification.Name));
							}
							else if (modification.Type == SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode)
							{
								XmlDocumentFragment fragment = config.CreateDocumentFragment();
								fragment.InnerXml = modification.Value;
								parent.AppendChild(fragment);
							}
						}
					}
					config.Save(file);
				}
				application.Applied.Clear();
				application.Applied.AddRange(application.WebConfigModifications.Select(m => m.Clone()));
				application.Update();
			}
		}

		/// <summary>Nodes an XPath names, from the document or else from its root element.</summary>
		private static List<XmlNode> Select(XmlDocument config, string path)
		{
			List<XmlNode> nodes = config.SelectNodes(path).Cast<XmlNode>().ToList();
			return nodes.Count > 0 ? nodes : config.DocumentElement.SelectNodes(path).Cast<XmlNode>().ToList();
		}
	}

	/// <summary>The web applications of a web service.</summary>
	public sealed class SPWebApplicationCollection : ReadOnlyCollection<SPWebApplication>
	{
		internal SPWebApplicationCollection(IList<SPWebApplication> list) : base(list)
		{
		}
	}

	/// <summary>Zones of a web application.</summary>
	public enum SPUrlZone
	{
		Default = 0,
		Intranet = 1,
		Internet = 2,
		Custom = 3,
		Extranet = 4
	}

	/// <summary>IIS settings of a zone: the folder of its IIS web site.</summary>
	public sealed class SPIisSettings
	{
		internal SPIisSettings(DirectoryInfo path)
		{
			Path = path;
		}

		/// <summary>Folder of the zone's IIS web site (holds web.config).</summary>
		public DirectoryInfo Path { get; private set; }
	}

	/// <summary>A web application of the farm.</summary>
	public sealed class SPWebApplication : SPPersistedObject
	{
		private readonly Dictionary<SPUrlZone, SPIisSettings> iisSettings = new Dictionary<SPUrlZone, SPIisSettings>();
		private readonly Collection<SPWebConfigModification> modifications = new Collection<SPWebConfigModification>();
		internal readonly List<SPWebConfigModification> Applied = new List<SPWebConfigModification>();
		internal readonly List<SiteData> Sites = new List<SiteData>();

		internal SPWebApplication(SPFarm farm, XElement element, string folder)
		{
			Farm = farm;
			ReadProperties(element);
			Name = (string)element.Attribute("name");
			Url = new Uri((string)element.Attribute("url"));
			IsAdministrationWebApplication = (bool?)element.Attribute("admin") ?? false;
			Features = new SPFeatureCollection(element);
			foreach (XElement zone in element.Elements("Zone"))
			{
				iisSettings[(SPUrlZone)Enum.Parse(typeof(SPUrlZone), (string)zone.Attribute("name"), true)] = new SPIisSettings(new DirectoryInfo(System.IO.Path.Combine(folder, (string)zone.Attribute("path"))));
			}
			foreach (XElement modification in element.Elements("WebConfigModification"))
			{
				modifications.Add(SPWebConfigModification.Read(modification));
			}
			foreach (XElement modification in element.Elements("AppliedWebConfigModification"))
			{
				Applied.Add(SPWebConfigModification.Read(modification));
			}
			foreach (XElement site in element.Elements("Site"))
			{
				Sites.Add(new SiteData(this, site, folder));
			}
		}

		/// <summary>Root URL of the web application.</summary>
		internal Uri Url { get; private set; }

		/// <summary>True for Central Administration.</summary>
		public bool IsAdministrationWebApplication { get; private set; }

		/// <summary>IIS settings by zone.</summary>
		public Dictionary<SPUrlZone, SPIisSettings> IisSettings
		{
			get { return iisSettings; }
		}

		/// <summary>Features activated on the web application.</summary>
		public SPFeatureCollection Features { get; private set; }

		/// <summary>The web.config modifications of the web application.</summary>
		public Collection<SPWebConfigModification> WebConfigModifications
		{
			get { return modifications; }
		}

		internal override void WriteState()
		{
			Element.Elements("WebConfigModification").Remove();
			Element.Elements("AppliedWebConfigModification").Remove();
			foreach (SPWebConfigModification modification in modifications)
			{
				Element.Add(modification.Write("WebConfigModification"));
			}
			foreach (SPWebConfigModification modification in Applied)
			{
				Element.Add(modification.Write("AppliedWebConfigModification"));
			}
		}
	}

	/// <summary>A change SharePoint makes to the web.config files of a web application.</summary>
	public sealed class SPWebConfigModification
	{
		/// <summary>Kinds of modification.</summary>
		public enum SPWebConfigModificationType
		{
			EnsureChildNode = 0,
			EnsureAttribute = 1,
			EnsureSection = 2
		}

		/// <summary>A modification of the node <paramref name="name"/> under the XPath <paramref name="xpath"/>.</summary>
		public SPWebConfigModification(string name, string xpath)
		{
			Name = name;
			Path = xpath;
		}

		/// <summary>XPath (relative to Path) of the node the modification ensures.</summary>
		public string Name { get; set; }

		/// <summary>XPath of the parent node.</summary>
		public string Path { get; set; }

		/// <summary>Owner of the modification.</summary>
		public string Owner { get; set; }

		/// <summary>XML of the node (EnsureChildNode).</summary>
		public string Value { get; set; }

		/// <summary>Kind of modification.</summary>
		public SPWebConfigModificationType Type { get; set; }

		internal string Key
		{
			get { return string.Join("\n", Name, Path, Owner, Value, Type); }
		}

		internal SPWebConfigModification Clone()
		{
			return (SPWebConfigModification)MemberwiseClone();
		}

		internal static SPWebConfigModification Read(XElement element)
		{
			SPWebConfigModification modification = new SPWebConfigModification((string)element.Attribute("name"), (string)element.Attribute("path"));
			modification.Owner = (string)element.Attribute("owner");
			modification.Value = (string)element.Attribute("value");
			modification.Type = (SPWebConfigModificationType)Enum.Parse(typeof(SPWebConfigModificationType), (string)element.Attribute("type"));
			return modification;
		}

		internal XElement Write(string elementName)
		{
			return new XElement(elementName, new XAttribute("name", Name ?? string.Empty), new XAttribute("path", Path ?? string.Empty), new XAttribute("owner", Owner ?? string.Empty),
				new XAttribute("value", Value ?? string.Empty), new XAttribute("type", Type));
		}
	}

	/// <summary>Lock kinds of a timer job.</summary>
	public enum SPJobLockType
	{
		None = 0,
		ContentDatabase = 1,
		Job = 2
	}

	/// <summary>A server of the farm (not modelled further).</summary>
	public sealed class SPServer : SPPersistedObject
	{
		private SPServer()
		{
		}
	}

	/// <summary>Marks a field that the configuration database stores with its object.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class PersistedAttribute : Attribute
	{
	}

	/// <summary>A timer job; the stand-in's timer runs it at RunNow(), loaded from what Update() saved.</summary>
	public abstract class SPJobDefinition : SPPersistedObject
	{
		private readonly Dictionary<FieldInfo, byte[]> saved = new Dictionary<FieldInfo, byte[]>();

		/// <summary>Used when the timer service loads the job from the configuration database.</summary>
		protected SPJobDefinition()
		{
		}

		protected SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
		{
			// The server and lockType arguments are ignored in this stub, while SharePoint's
			// SPJobDefinition keeps them as Server and LockType. The web application is used only
			// to find the farm.
			Name = name;
			Farm = webApplication != null ? webApplication.Farm : SPFarm.Local;
		}

		/// <summary>Saves the job as the configuration database does: its [Persisted] fields, serialized.</summary>
		public override void Update()
		{
			saved.Clear();
			for (Type type = GetType(); type != typeof(SPJobDefinition); type = type.BaseType)
			{
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.IsDefined(typeof(PersistedAttribute), false))
					{
						using (MemoryStream stream = new MemoryStream())
						{
							new BinaryFormatter().Serialize(stream, field.GetValue(this));
							saved[field] = stream.ToArray();
						}
					}
				}
			}
		}

		/// <summary>The job's work.</summary>
		public virtual void Execute(Guid targetInstanceId)
		{
		}

		/// <summary>Removes the job from the farm: the stand-in keeps no job between runs.</summary>
		public void Delete()
		{
		}

		/// <summary>Runs the job at once, as the timer service does: a new instance filled from what Update() saved.</summary>
		public void RunNow()
		{
			SPJobDefinition loaded = (SPJobDefinition)Activator.CreateInstance(GetType(), true);
			loaded.Name = Name;
			loaded.Farm = Farm;
			foreach (KeyValuePair<FieldInfo, byte[]> entry in saved)
			{
				entry.Key.SetValue(loaded, new BinaryFormatter().Deserialize(new MemoryStream(entry.Value)));
			}
			loaded.Execute(Guid.Empty);
		}
	}
}
