// Stand-in for SharePoint 2013's server object model (Microsoft.SharePoint): lists, items, files, folders,
// fields and field values. A document library is backed by a folder on disk: file content is read from and
// written to it; item values and check-out state live in the in-memory farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Taxonomy;

namespace Microsoft.SharePoint
{
	/// <summary>An item of a list in the farm file (shared by every SPListItem opened on it).</summary>
	internal sealed class ItemData
	{
		public int Id;
		public string Relative;
		public bool IsFolder;
		public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public Hashtable Properties = new Hashtable();
		public string CheckedOutLogin;
		public DateTime CheckedOutDate;
	}

	/// <summary>A list of the farm file.</summary>
	internal sealed class ListData
	{
		public readonly Hashtable RootProperties = new Hashtable();
		public readonly List<SPField> Fields = new List<SPField>();
		public readonly List<ItemData> Items = new List<ItemData>();

		public ListData(XElement element, string folder)
		{
			Id = element.Attribute("id") != null ? new Guid((string)element.Attribute("id")) : Guid.NewGuid();
			Title = (string)element.Attribute("title");
			Url = ((string)element.Attribute("url") ?? Title).Trim('/');
			if (element.Attribute("folder") != null)
			{
				Folder = Path.GetFullPath(Path.Combine(folder, (string)element.Attribute("folder")));
				Directory.CreateDirectory(Folder);
			}
			Library = (bool?)element.Attribute("library") ?? Folder != null;
			ForceCheckout = (bool?)element.Attribute("forceCheckout") ?? false;
			Administration.SPPersistedObject.ReadProperties(element, RootProperties);
			foreach (XElement field in element.Elements("Field"))
			{
				Fields.Add((string)field.Attribute("type") == "TaxonomyFieldType" ? new TaxonomyField(field) : new SPField(field));
			}
			foreach (XElement item in element.Elements("Item"))
			{
				ItemData data = new ItemData();
				data.Id = (int)item.Attribute("id");
				data.IsFolder = item.Attribute("folder") != null;
				data.Relative = ((string)item.Attribute(data.IsFolder ? "folder" : "file") ?? string.Empty).Trim('/');
				foreach (XElement value in item.Elements("Value"))
				{
					SPField field = FindField((string)value.Attribute("field"));
					data.Values[field != null ? field.InternalName : (string)value.Attribute("field")] = value.Value;
				}
				XElement checkOut = item.Element("CheckOut");
				if (checkOut != null)
				{
					data.CheckedOutLogin = (string)checkOut.Attribute("user");
					data.CheckedOutDate = (DateTime?)checkOut.Attribute("date") ?? DateTime.Now;
				}
				if (data.IsFolder && Folder != null)
				{
					Directory.CreateDirectory(DiskPath(data.Relative));
				}
				Items.Add(data);
			}
			Sync();
		}

		public Guid Id { get; private set; }

		public string Title { get; private set; }

		/// <summary>Web-relative URL of the list.</summary>
		public string Url { get; private set; }

		/// <summary>Folder on disk of a document library (null for other lists).</summary>
		public string Folder { get; private set; }

		public bool Library { get; private set; }

		public bool ForceCheckout { get; private set; }

		public SPField FindField(string name)
		{
			return Fields.FirstOrDefault(f => f.InternalName == name) ?? Fields.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(f.Title, name, StringComparison.OrdinalIgnoreCase));
		}

		public string DiskPath(string relative)
		{
			return Folder == null ? null : Path.Combine(Folder, relative.Replace('/', Path.DirectorySeparatorChar));
		}

		/// <summary>The item of a path in the list (files and folders on disk without one get one first).</summary>
		public ItemData FindItem(string relative)
		{
			ItemData item = Items.FirstOrDefault(i => string.Equals(i.Relative, relative, StringComparison.OrdinalIgnoreCase));
			if (item == null && Folder != null)
			{
				Sync();
				item = Items.FirstOrDefault(i => string.Equals(i.Relative, relative, StringComparison.OrdinalIgnoreCase));
			}
			return item;
		}

		public ItemData AddItem(string relative, bool isFolder)
		{
			ItemData item = new ItemData();
			item.Id = Items.Count == 0 ? 1 : Items.Max(i => i.Id) + 1;
			item.Relative = relative;
			item.IsFolder = isFolder;
			Items.Add(item);
			return item;
		}

		/// <summary>Gives every folder and file on disk that has no item one, with the next free id.</summary>
		public void Sync()
		{
			if (Folder == null || !Directory.Exists(Folder))
			{
				return;
			}
			foreach (string path in Directory.GetFileSystemEntries(Folder, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
			{
				string relative = path.Substring(Folder.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
				if (!Items.Any(i => string.Equals(i.Relative, relative, StringComparison.OrdinalIgnoreCase)))
				{
					AddItem(relative, Directory.Exists(path));
				}
			}
		}
	}

	/// <summary>A list, opened through a web.</summary>
	public class SPList
	{
		internal SPList(SPWeb web, ListData data)
		{
			ParentWeb = web;
			Data = data;
			Items = new SPListItemCollection(this);
			Fields = new SPFieldCollection(data.Fields);
		}

		internal ListData Data { get; private set; }

		public Guid ID
		{
			get { return Data.Id; }
		}

		public bool ForceCheckout
		{
			get { return Data.ForceCheckout; }
		}

		public SPWeb ParentWeb { get; private set; }

		public SPListItemCollection Items { get; private set; }

		public SPFieldCollection Fields { get; private set; }

		/// <summary>Root folder of the list (its Properties are the list's property bag).</summary>
		public SPFolder RootFolder
		{
			get { return new SPFolder(ParentWeb, Data, string.Empty, UrlPath.Combine(ParentWeb.ServerRelativeUrl, Data.Url)); }
		}

		/// <summary>The item of that id; ArgumentException when there is none.</summary>
		public SPListItem GetItemById(int id)
		{
			ItemData item = Data.Items.FirstOrDefault(i => i.Id == id);
			if (item == null)
			{
				Data.Sync();
				item = Data.Items.FirstOrDefault(i => i.Id == id);
			}
			if (item == null)
			{
				throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
			}
			return new SPListItem(this, item, null);
		}

		/// <summary>Adding, editing and deleting need the user's addItems; reading is allowed.</summary>
		public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissionMask)
		{
			return user.Has(permissionMask);
		}
	}

	/// <summary>A document library.</summary>
	public class SPDocumentLibrary : SPList
	{
		internal SPDocumentLibrary(SPWeb web, ListData data) : base(web, data)
		{
		}
	}

	/// <summary>The lists of a web.</summary>
	public sealed class SPListCollection
	{
		private readonly SPWeb web;

		internal SPListCollection(SPWeb web)
		{
			this.web = web;
		}

		/// <summary>The list of that id; ArgumentException when the web has none.</summary>
		public SPList this[Guid uniqueID]
		{
			get { return Wrap(web.Data.Lists.FirstOrDefault(l => l.Id == uniqueID), uniqueID.ToString()); }
		}

		internal SPList Wrap(ListData data, string name)
		{
			if (data == null)
			{
				throw new ArgumentException(string.Format("List '{0}' does not exist at site with URL '{1}'.", name, web.Url));
			}
			return data.Library ? new SPDocumentLibrary(web, data) : new SPList(web, data);
		}
	}

	/// <summary>The items of a list.</summary>
	public sealed class SPListItemCollection
	{
		private readonly SPList list;

		internal SPListItemCollection(SPList list)
		{
			this.list = list;
		}

		public SPListItem GetItemById(int id)
		{
			return list.GetItemById(id);
		}
	}

	/// <summary>An item opened through a list: its values are kept by Update()/SystemUpdate().</summary>
	public class SPListItem
	{
		private readonly ItemData data;
		private readonly Dictionary<string, string> values;
		private readonly Hashtable properties;
		private SPFile file;

		internal SPListItem(SPList list, ItemData data, SPFile file)
		{
			ParentList = list;
			this.data = data;
			this.file = file;
			values = new Dictionary<string, string>(data.Values, StringComparer.OrdinalIgnoreCase);
			properties = new Hashtable(data.Properties);
		}

		public int ID
		{
			get { return data.Id; }
		}

		public SPList ParentList { get; private set; }

		public SPWeb Web
		{
			get { return ParentList.ParentWeb; }
		}

		public SPFieldCollection Fields
		{
			get { return ParentList.Fields; }
		}

		public SPContentType ContentType
		{
			get { return new SPContentType(Fields); }
		}

		/// <summary>Property bag of the item.</summary>
		public Hashtable Properties
		{
			get { return properties; }
		}

		/// <summary>The file of a document library item (null for folders and other lists).</summary>
		public SPFile File
		{
			get
			{
				if (file == null && ParentList.Data.Library && !data.IsFolder)
				{
					file = new SPFile(Web, ParentList.Data, data.Relative, UrlPath.Combine(Web.ServerRelativeUrl, ParentList.Data.Url + "/" + data.Relative), this);
				}
				return file;
			}
		}

		/// <summary>Value of a field given by internal name or title; ArgumentException for an unknown field.</summary>
		public object this[string fieldName]
		{
			get
			{
				SPField field = Field(fieldName);
				string value;
				return values.TryGetValue(field.InternalName, out value) ? field.GetFieldValue(value, Web) : null;
			}
			set
			{
				SPField field = Field(fieldName);
				string text = SPField.ToStorage(value);
				if (text == null)
				{
					values.Remove(field.InternalName);
				}
				else
				{
					values[field.InternalName] = text;
				}
			}
		}

		/// <summary>Adding, editing and deleting need the user's addItems; reading is allowed.</summary>
		public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissionMask)
		{
			return user.Has(permissionMask);
		}

		/// <summary>Keeps the item's values and properties.</summary>
		public void Update()
		{
			// In this stub, Update sets no Modified or Editor value and makes no new version,
			// unlike SharePoint. So it does the same as SystemUpdate.
			data.Values = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
			data.Properties = new Hashtable(properties);
		}

		/// <summary>Keeps the item's values and properties (without a new version).</summary>
		public void SystemUpdate()
		{
			Update();
		}

		private SPField Field(string name)
		{
			SPField field = ParentList.Data.FindField(name);
			if (field == null)
			{
				throw new ArgumentException(string.Format("Field '{0}' does not exist. Value does not fall within the expected range.", name));
			}
			return field;
		}
	}

	/// <summary>A file at a URL of a web (Exists false when nothing is there).</summary>
	public class SPFile
	{
		/// <summary>Check-out kinds.</summary>
		public enum SPCheckOutType
		{
			Online = 0,
			Offline = 1,
			None = 2
		}

		private readonly ListData list;
		private readonly string relative;
		private SPListItem item;

		internal SPFile(SPWeb web, ListData list, string relative, string serverRelativeUrl, SPListItem item)
		{
			Web = web;
			this.list = list;
			this.relative = relative ?? string.Empty;
			ServerRelativeUrl = serverRelativeUrl;
			this.item = item;
		}

		public SPWeb Web { get; private set; }

		public string ServerRelativeUrl { get; private set; }

		public string Name
		{
			get { return ServerRelativeUrl.Substring(ServerRelativeUrl.LastIndexOf('/') + 1); }
		}

		/// <summary>Web-relative URL of the file.</summary>
		public string Url
		{
			get { return ServerRelativeUrl.Substring(Web.ServerRelativeUrl.TrimEnd('/').Length).TrimStart('/'); }
		}

		public bool Exists
		{
			get { return DiskPath != null && System.IO.File.Exists(DiskPath); }
		}

		/// <summary>Item of the file; SPException when the file does not exist.</summary>
		public SPListItem Item
		{
			get
			{
				if (item == null)
				{
					RequireExists();
					item = new SPListItem(Web.Lists.Wrap(list, null), Data, this);
				}
				return item;
			}
		}

		public SPFolder ParentFolder
		{
			get
			{
				int file = relative.LastIndexOf('/');
				return new SPFolder(Web, list, file < 0 ? string.Empty : relative.Substring(0, file), ServerRelativeUrl.Substring(0, ServerRelativeUrl.LastIndexOf('/')));
			}
		}

		public long Length
		{
			get { return new FileInfo(DiskPath).Length; }
		}

		/// <summary>Time of the last write (UTC).</summary>
		public DateTime TimeLastModified
		{
			get { return System.IO.File.GetLastWriteTimeUtc(DiskPath); }
		}

		public SPCheckOutType CheckOutType
		{
			get { return Data != null && Data.CheckedOutLogin != null ? SPCheckOutType.Online : SPCheckOutType.None; }
		}

		/// <summary>User who checked the file out, or null.</summary>
		public SPUser CheckedOutByUser
		{
			get { return CheckOutType == SPCheckOutType.None ? null : Web.Site.Data.EnsureUser(Data.CheckedOutLogin); }
		}

		public DateTime CheckedOutDate
		{
			get { return CheckOutType == SPCheckOutType.None ? DateTime.MinValue : Data.CheckedOutDate; }
		}

		internal ListData List
		{
			get { return list; }
		}

		internal string DiskPath
		{
			get { return list == null || relative.Length == 0 ? null : list.DiskPath(relative); }
		}

		internal ItemData Data
		{
			get { return list == null || relative.Length == 0 ? null : list.FindItem(relative); }
		}

		/// <summary>Checks the file out to the web's user; SPException when another user has it.</summary>
		public void CheckOut()
		{
			RequireExists();
			RequireNotCheckedOutByOther();
			Data.CheckedOutLogin = Web.CurrentUser.LoginName;
			Data.CheckedOutDate = DateTime.Now;
		}

		/// <summary>Checks the file in; SPException when it is not checked out to the web's user.</summary>
		public void CheckIn(string comment)
		{
			RequireExists();
			if (CheckOutType == SPCheckOutType.None)
			{
				throw new SPException(string.Format("The file \"{0}\" is not checked out.", ServerRelativeUrl));
			}
			RequireNotCheckedOutByOther();
			// The check-in comment is ignored and no version is made in this stub, while
			// SharePoint stores the comment with the checked-in version.
			Data.CheckedOutLogin = null;
		}

		/// <summary>Replaces the content on disk (the library may demand a check-out by the web's user first).</summary>
		public void SaveBinary(Stream file)
		{
			RequireExists();
			RequireNotCheckedOutByOther();
			if (list.ForceCheckout && CheckOutType == SPCheckOutType.None)
			{
				throw new SPException(string.Format("The file \"{0}\" must be checked out before it can be saved.", ServerRelativeUrl));
			}
			Write(file);
		}

		public byte[] OpenBinary()
		{
			RequireExists();
			return System.IO.File.ReadAllBytes(DiskPath);
		}

		internal void Write(Stream content)
		{
			MemoryStream buffer = new MemoryStream();
			content.CopyTo(buffer);
			System.IO.File.WriteAllBytes(DiskPath, buffer.ToArray());
		}

		internal void RequireNotCheckedOutByOther()
		{
			if (Data != null && Data.CheckedOutLogin != null && !string.Equals(Data.CheckedOutLogin, Web.CurrentUser.LoginName, StringComparison.OrdinalIgnoreCase))
			{
				throw new SPException(string.Format("The file \"{0}\" is checked out for editing by {1}.", ServerRelativeUrl, Data.CheckedOutLogin));
			}
		}

		private void RequireExists()
		{
			if (!Exists)
			{
				throw new SPException(string.Format("The file {0} does not exist.", ServerRelativeUrl));
			}
		}
	}

	/// <summary>The files of a web.</summary>
	public sealed class SPFileCollection
	{
		private readonly SPWeb web;

		internal SPFileCollection(SPWeb web)
		{
			this.web = web;
		}

		/// <summary>Writes the file (on disk) and gives its item the properties (field values where a key names a field).</summary>
		public SPFile Add(string urlOfFile, Stream file, Hashtable properties, bool overwrite)
		{
			SPFile target = web.GetFile(urlOfFile);
			if (target.DiskPath == null || !Directory.Exists(Path.GetDirectoryName(target.DiskPath)))
			{
				throw new SPException(string.Format("There is no document library folder for {0}.", target.ServerRelativeUrl));
			}
			if (target.Exists && !overwrite)
			{
				throw new SPException(string.Format("A file with the name {0} already exists.", target.ServerRelativeUrl));
			}
			target.RequireNotCheckedOutByOther();
			target.Write(file);
			ItemData data = target.Data;
			if (properties != null)
			{
				foreach (DictionaryEntry entry in properties)
				{
					data.Properties[entry.Key] = entry.Value;
					SPField field = target.List.FindField(entry.Key.ToString());
					if (field != null && !field.ReadOnlyField)
					{
						string text = SPField.ToStorage(entry.Value);
						if (text == null)
						{
							data.Values.Remove(field.InternalName);
						}
						else
						{
							data.Values[field.InternalName] = text;
						}
					}
				}
			}
			return target.Web.GetFile(target.ServerRelativeUrl);
		}
	}

	/// <summary>A folder at a URL of a web: a list's root folder or a sub folder on disk.</summary>
	public class SPFolder
	{
		private readonly ListData list;
		private readonly string relative;

		internal SPFolder(SPWeb web, ListData list, string relative, string serverRelativeUrl)
		{
			ParentWeb = web;
			this.list = list;
			this.relative = relative ?? string.Empty;
			ServerRelativeUrl = serverRelativeUrl;
		}

		public SPWeb ParentWeb { get; private set; }

		public string ServerRelativeUrl { get; private set; }

		/// <summary>Web-relative URL of the folder.</summary>
		public string Url
		{
			get { return ServerRelativeUrl.Substring(ParentWeb.ServerRelativeUrl.TrimEnd('/').Length).TrimStart('/'); }
		}

		public bool Exists
		{
			get { return list != null && (relative.Length == 0 || (list.Folder != null && Directory.Exists(list.DiskPath(relative)))); }
		}

		/// <summary>Id of the list the folder belongs to (Guid.Empty for none).</summary>
		public Guid ParentListId
		{
			get { return list == null ? Guid.Empty : list.Id; }
		}

		/// <summary>Item of the folder; null for a list's root folder.</summary>
		public SPListItem Item
		{
			get
			{
				ItemData data = list == null || relative.Length == 0 ? null : list.FindItem(relative);
				return data == null ? null : new SPListItem(ParentWeb.Lists.Wrap(list, null), data, null);
			}
		}

		/// <summary>Property bag of the list's root folder.</summary>
		public Hashtable Properties
		{
			get { return list.RootProperties; }
		}
	}

	/// <summary>Field types.</summary>
	public enum SPFieldType
	{
		Invalid = 0,
		Text = 2,
		URL = 11,
		Computed = 12,
		User = 20
	}

	/// <summary>A field of a list (from the farm file's Field element).</summary>
	public class SPField
	{
		internal SPField(XElement element)
		{
			InternalName = (string)element.Attribute("internalName");
			Title = (string)element.Attribute("title") ?? InternalName;
			TypeAsString = (string)element.Attribute("type") ?? "Text";
			SPFieldType type;
			Type = Enum.TryParse(TypeAsString, true, out type) ? type : SPFieldType.Invalid;
			ReadOnlyField = (bool?)element.Attribute("readOnly") ?? false;
			Required = (bool?)element.Attribute("required") ?? false;
			AllowMultiple = (bool?)element.Attribute("allowMultipleValues") ?? false;
			XElement schema = new XElement("Field", new XAttribute("Type", TypeAsString), new XAttribute("Name", InternalName), new XAttribute("DisplayName", Title),
				new XAttribute("Required", Required ? "TRUE" : "FALSE"), new XAttribute("ReadOnly", ReadOnlyField ? "TRUE" : "FALSE"));
			string[] known = { "internalName", "title", "type", "readOnly", "required", "allowMultipleValues" };
			schema.Add(element.Attributes().Where(a => !known.Contains(a.Name.LocalName)));
			SchemaXml = schema.ToString(SaveOptions.DisableFormatting);
		}

		public string InternalName { get; private set; }

		public string Title { get; private set; }

		public SPFieldType Type { get; private set; }

		public string TypeAsString { get; private set; }

		public bool ReadOnlyField { get; private set; }

		public bool Required { get; private set; }

		/// <summary>CAML of the field (further attributes of the farm file's Field element are kept).</summary>
		public string SchemaXml { get; private set; }

		internal bool AllowMultiple { get; private set; }

		/// <summary>Type of the field's values.</summary>
		public Type FieldValueType
		{
			get
			{
				if (Type == SPFieldType.User)
				{
					return AllowMultiple ? typeof(SPFieldUserValueCollection) : typeof(SPFieldUserValue);
				}
				return Type == SPFieldType.URL ? typeof(SPFieldUrlValue) : typeof(string);
			}
		}

		/// <summary>The item value from its stored text: a user field with several values as SPFieldUserValueCollection, else the text.</summary>
		internal virtual object GetFieldValue(string text, SPWeb web)
		{
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			return Type == SPFieldType.User && AllowMultiple ? (object)new SPFieldUserValueCollection(web, text) : text;
		}

		/// <summary>Text form of a value as the item stores it.</summary>
		internal static string ToStorage(object value)
		{
			if (value == null)
			{
				return null;
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>The fields of a list or content type.</summary>
	public sealed class SPFieldCollection : IEnumerable<SPField>
	{
		private readonly List<SPField> fields;

		internal SPFieldCollection(List<SPField> fields)
		{
			this.fields = fields;
		}

		/// <summary>The field of that title (or internal name); ArgumentException when there is none.</summary>
		public SPField this[string displayName]
		{
			get { return GetField(displayName); }
		}

		/// <summary>Whether a field has that internal name or title.</summary>
		public bool ContainsField(string fieldName)
		{
			return Find(fieldName) != null;
		}

		public SPField GetField(string strDisplayName)
		{
			return Require(Find(strDisplayName), strDisplayName);
		}

		public SPField GetFieldByInternalName(string strName)
		{
			return Require(fields.FirstOrDefault(f => f.InternalName == strName), strName);
		}

		public IEnumerator<SPField> GetEnumerator()
		{
			return fields.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		private SPField Find(string name)
		{
			return fields.FirstOrDefault(f => f.Title == name) ?? fields.FirstOrDefault(f => f.InternalName == name);
		}

		private static SPField Require(SPField field, string name)
		{
			if (field == null)
			{
				throw new ArgumentException(string.Format("Field '{0}' does not exist.", name));
			}
			return field;
		}
	}

	/// <summary>Content type of an item (all fields of its list).</summary>
	public sealed class SPContentType
	{
		internal SPContentType(SPFieldCollection fields)
		{
			Fields = fields;
		}

		public SPFieldCollection Fields { get; private set; }
	}

	/// <summary>A lookup value "id;#value".</summary>
	public class SPFieldLookupValue
	{
		public SPFieldLookupValue(int lookupId, string lookupValue)
		{
			LookupId = lookupId;
			LookupValue = lookupValue;
		}

		public SPFieldLookupValue(string fieldValue)
		{
			int separator = fieldValue.IndexOf(";#", StringComparison.Ordinal);
			LookupId = int.Parse(separator < 0 ? fieldValue : fieldValue.Substring(0, separator), CultureInfo.InvariantCulture);
			LookupValue = separator < 0 ? null : fieldValue.Substring(separator + 2);
		}

		public int LookupId { get; set; }

		public string LookupValue { get; set; }

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0};#{1}", LookupId, LookupValue);
		}
	}

	/// <summary>A user field value "id;#name" of a web's site collection.</summary>
	public class SPFieldUserValue : SPFieldLookupValue
	{
		private readonly SPWeb web;

		public SPFieldUserValue(SPWeb web, string fieldValue) : base(fieldValue)
		{
			this.web = web;
		}

		public SPFieldUserValue(SPWeb web, int lookupId, string lookupValue) : base(lookupId, lookupValue)
		{
			this.web = web;
		}

		/// <summary>The site user of the id, or null.</summary>
		public SPUser User
		{
			get { return web.Site.Data.GetUserById(LookupId); }
		}
	}

	/// <summary>Several user values "1;#A;#2;#B".</summary>
	public class SPFieldUserValueCollection : List<SPFieldUserValue>
	{
		public SPFieldUserValueCollection(SPWeb web, string fieldValue)
		{
			string[] parts = string.IsNullOrEmpty(fieldValue) ? new string[0] : fieldValue.Split(new string[] { ";#" }, StringSplitOptions.None);
			for (int i = 0; i + 1 < parts.Length; i += 2)
			{
				Add(new SPFieldUserValue(web, int.Parse(parts[i], CultureInfo.InvariantCulture), parts[i + 1]));
			}
		}

		public override string ToString()
		{
			return string.Join(";#", this.Select(v => v.ToString()));
		}
	}

	/// <summary>A hyperlink value "url, description".</summary>
	public class SPFieldUrlValue
	{
		public SPFieldUrlValue(string fieldValue)
		{
			int separator = fieldValue.IndexOf(", ", StringComparison.Ordinal);
			// Only Url is read here. The text after ", " is dropped, whereas SharePoint's
			// SPFieldUrlValue also gives it as Description.
			Url = separator < 0 ? fieldValue : fieldValue.Substring(0, separator);
		}

		public string Url { get; set; }
	}
}
