// Stand-in for SharePoint 2013's server object model (Microsoft.SharePoint): site collections, webs, users,
// features, the request context and elevation over the in-memory farm that SPFarm.Load reads from a farm file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
	/// <summary>The site and web of the current HTTP request, for the user the request names.</summary>
	public sealed class SPContext
	{
		private SPContext(SPSite site)
		{
			Site = site;
			Web = site.OpenWeb();
		}

		/// <summary>The context of HttpContext.Current, or null outside a request.</summary>
		public static SPContext Current
		{
			get
			{
				HttpContext http = HttpContext.Current;
				if (http == null)
				{
					return null;
				}
				SPContext context = http.Items[typeof(SPContext)] as SPContext;
				if (context == null)
				{
					SiteData site = SPFarm.Local.FindSite(http.Request.Url);
					string login = RequestLogin();
					SPUser user = login != null ? site.EnsureUser(login) : site.DefaultUser;
					context = new SPContext(new SPSite(http.Request.Url.AbsoluteUri, user.UserToken));
					http.Items[typeof(SPContext)] = context;
				}
				return context;
			}
		}

		/// <summary>The site collection of the request.</summary>
		public SPSite Site { get; private set; }

		/// <summary>The most specific web of the request.</summary>
		public SPWeb Web { get; private set; }

		/// <summary>Login the request names: header X-SP-User, else the authenticated identity, else null.</summary>
		internal static string RequestLogin()
		{
			HttpContext http = HttpContext.Current;
			if (http == null)
			{
				return null;
			}
			// The X-SP-User header picks the user in this stub. SharePoint takes the user only
			// from the request's authentication and ignores such a header.
			string login = http.Request.Headers["X-SP-User"];
			if (string.IsNullOrEmpty(login) && http.User != null && http.User.Identity.IsAuthenticated)
			{
				login = http.User.Identity.Name;
			}
			return string.IsNullOrEmpty(login) ? null : login;
		}
	}

	/// <summary>Runs code as the system account.</summary>
	public static class SPSecurity
	{
		[ThreadStatic]
		private static int elevated;

		/// <summary>Code run elevated.</summary>
		public delegate void CodeToRunElevated();

		internal static bool IsElevated
		{
			get { return elevated > 0; }
		}

		/// <summary>Runs the code; an SPSite opened inside opens as SHAREPOINT\system.</summary>
		public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
		{
			elevated++;
			try
			{
				secureCode();
			}
			finally
			{
				elevated--;
			}
		}
	}

	/// <summary>SharePoint's own resource strings.</summary>
	public static class SPResource
	{
		private static readonly Dictionary<string, string> strings = new Dictionary<string, string>
		{
			{ "DocumentNotValid", "The document {0} is not valid: the node {1} is missing." }
		};

		/// <summary>The string of that name, formatted with the values (the name itself when unknown).</summary>
		public static string GetString(string name, params object[] values)
		{
			string text;
			return string.Format(strings.TryGetValue(name, out text) ? text : name, values);
		}
	}

	/// <summary>An error of the SharePoint object model.</summary>
	public class SPException : InvalidOperationException
	{
		public SPException(string message) : base(message)
		{
		}
	}

	/// <summary>Permissions.</summary>
	[Flags]
	public enum SPBasePermissions : ulong
	{
		EmptyMask = 0,
		ViewListItems = 1,
		AddListItems = 2,
		EditListItems = 4,
		DeleteListItems = 8
	}

	/// <summary>Identifies a user for SPSite(url, token).</summary>
	public sealed class SPUserToken
	{
		internal SPUserToken(string loginName)
		{
			LoginName = loginName;
		}

		internal string LoginName { get; private set; }
	}

	/// <summary>A user of a site collection.</summary>
	public sealed class SPUser
	{
		internal const string SystemLogin = "SHAREPOINT\\system";

		internal SPUser(int id, string loginName, string name, bool addItems)
		{
			ID = id;
			LoginName = loginName;
			Name = name;
			AddItems = addItems;
		}

		public int ID { get; private set; }

		public string LoginName { get; private set; }

		public string Name { get; private set; }

		/// <summary>Token to open a site as this user.</summary>
		public SPUserToken UserToken
		{
			get { return new SPUserToken(LoginName); }
		}

		/// <summary>May add, edit and delete items (the farm file's addItems).</summary>
		internal bool AddItems { get; private set; }

		/// <summary>Whether the user holds the permissions: writing needs addItems; reading is allowed.</summary>
		internal bool Has(SPBasePermissions permissions)
		{
			// Reading is granted to every user in this stub. SharePoint checks each permission
			// against the role assignments of the object.
			return AddItems || (permissions & (SPBasePermissions.AddListItems | SPBasePermissions.EditListItems | SPBasePermissions.DeleteListItems)) == 0;
		}
	}

	/// <summary>Definition of a feature.</summary>
	public sealed class SPFeatureDefinition
	{
		public SPFeatureDefinition(Guid id, string displayName)
		{
			Id = id;
			DisplayName = displayName;
		}

		public Guid Id { get; private set; }

		public string DisplayName { get; private set; }
	}

	/// <summary>An activated feature.</summary>
	public sealed class SPFeature
	{
		public SPFeature(SPFeatureDefinition definition)
		{
			Definition = definition;
		}

		public SPFeatureDefinition Definition { get; private set; }
	}

	/// <summary>Features activated at a scope.</summary>
	public sealed class SPFeatureCollection
	{
		private readonly List<SPFeature> features = new List<SPFeature>();

		internal SPFeatureCollection(XElement scope)
		{
			foreach (XElement feature in scope.Elements("Feature"))
			{
				features.Add(new SPFeature(new SPFeatureDefinition(new Guid((string)feature.Attribute("id")), (string)feature.Attribute("name"))));
			}
		}

		/// <summary>The activated feature, or null when it is not activated.</summary>
		public SPFeature this[Guid featureId]
		{
			get { return features.FirstOrDefault(f => f.Definition.Id == featureId); }
		}

	}

	/// <summary>What SharePoint hands a feature receiver.</summary>
	public sealed class SPFeatureReceiverProperties
	{
		public SPFeature Feature { get; set; }

		public SPFeatureDefinition Definition { get; set; }
	}

	/// <summary>Base of feature receivers.</summary>
	public abstract class SPFeatureReceiver
	{
		public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
		{
		}

		public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
		{
		}

		public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
		{
		}

		public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
		{
		}
	}

	/// <summary>Server-relative URL helpers.</summary>
	internal static class UrlPath
	{
		public static bool IsUnder(string path, string prefix)
		{
			return prefix == "/" || string.Equals(path, prefix, StringComparison.OrdinalIgnoreCase) || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
		}

		public static string Combine(string first, string second)
		{
			return first.TrimEnd('/') + "/" + second.TrimStart('/');
		}

		public static string Trim(string path)
		{
			return path.Length > 1 ? path.TrimEnd('/') : path;
		}
	}

	/// <summary>A site collection of the farm file (shared by every SPSite opened on it).</summary>
	internal sealed class SiteData
	{
		public readonly List<SPUser> Users = new List<SPUser>();

		public SiteData(SPWebApplication application, XElement element, string folder)
		{
			WebApplication = application;
			Uri url = new Uri((string)element.Attribute("url"));
			ServerRelativeUrl = UrlPath.Trim(url.AbsolutePath);
			Url = application.Url.GetLeftPart(UriPartial.Authority) + ServerRelativeUrl.TrimEnd('/');
			Id = element.Attribute("id") != null ? new Guid((string)element.Attribute("id")) : Guid.NewGuid();
			Features = new SPFeatureCollection(element);
			foreach (XElement user in element.Elements("User"))
			{
				Users.Add(new SPUser((int)user.Attribute("id"), (string)user.Attribute("login"), (string)user.Attribute("name") ?? (string)user.Attribute("login"), (bool?)user.Attribute("addItems") ?? false));
			}
			SystemUser = new SPUser(1073741823, SPUser.SystemLogin, "System Account", true);
			RootWeb = new WebData(this, null, element.Element("Web") ?? new XElement("Web", new XAttribute("url", ServerRelativeUrl)), folder);
		}

		public SPWebApplication WebApplication { get; private set; }

		public string ServerRelativeUrl { get; private set; }

		public string Url { get; private set; }

		public Guid Id { get; private set; }

		public SPFeatureCollection Features { get; private set; }

		public SPUser SystemUser { get; private set; }

		public WebData RootWeb { get; private set; }

		/// <summary>The user for code that names none: the site's first user.</summary>
		public SPUser DefaultUser
		{
			get { return Users.Count > 0 ? Users[0] : SystemUser; }
		}

		public SPUser FindUser(string login)
		{
			return string.Equals(login, SPUser.SystemLogin, StringComparison.OrdinalIgnoreCase) ? SystemUser : Users.FirstOrDefault(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The user of that login, added (without the right to add items) when the site lacks it.</summary>
		public SPUser EnsureUser(string login)
		{
			SPUser user = FindUser(login);
			if (user == null)
			{
				user = new SPUser(Users.Count == 0 ? 1 : Users.Max(u => u.ID) + 1, login, login.Substring(login.LastIndexOfAny(new char[] { '\\', '|' }) + 1), false);
				Users.Add(user);
			}
			return user;
		}

		public SPUser GetUserById(int id)
		{
			return id == SystemUser.ID ? SystemUser : Users.FirstOrDefault(u => u.ID == id);
		}

		/// <summary>The most specific web holding the server-relative path.</summary>
		public WebData FindWeb(string path)
		{
			WebData web = RootWeb;
			WebData child = web;
			while (child != null)
			{
				web = child;
				child = web.Webs.FirstOrDefault(w => UrlPath.IsUnder(path, w.ServerRelativeUrl));
			}
			return web;
		}
	}

	/// <summary>A web of the farm file.</summary>
	internal sealed class WebData
	{
		public readonly Hashtable AllProperties = new Hashtable();
		public readonly List<ListData> Lists = new List<ListData>();
		public readonly List<WebData> Webs = new List<WebData>();

		public WebData(SiteData site, WebData parent, XElement element, string folder)
		{
			Site = site;
			Parent = parent;
			ServerRelativeUrl = UrlPath.Trim((string)element.Attribute("url"));
			Anonymous = (bool?)element.Attribute("anonymous") ?? false;
			SPPersistedObject.ReadProperties(element, AllProperties);
			foreach (XElement list in element.Elements("List"))
			{
				Lists.Add(new ListData(list, folder));
			}
			foreach (XElement web in element.Elements("Web"))
			{
				Webs.Add(new WebData(site, this, web, folder));
			}
		}

		public SiteData Site { get; private set; }

		public WebData Parent { get; private set; }

		public string ServerRelativeUrl { get; private set; }

		public bool Anonymous { get; private set; }

		/// <summary>The list holding the server-relative path, and the path inside it ("" for its root folder).</summary>
		public ListData FindList(string path, out string relative)
		{
			foreach (ListData list in Lists)
			{
				string listUrl = UrlPath.Combine(ServerRelativeUrl, list.Url);
				if (UrlPath.IsUnder(path, listUrl))
				{
					relative = path.Substring(listUrl.Length).Trim('/');
					return list;
				}
			}
			relative = null;
			return null;
		}
	}

	/// <summary>A site collection opened for a user.</summary>
	public class SPSite : IDisposable
	{
		private readonly string openedUrl;

		/// <summary>Opens the site collection that holds the URL, as the calling user.</summary>
		public SPSite(string requestUrl) : this(requestUrl, null)
		{
		}

		/// <summary>Opens the site collection that holds the URL, as the token's user.</summary>
		public SPSite(string requestUrl, SPUserToken userToken)
		{
			Uri url = new Uri(requestUrl);
			openedUrl = UrlPath.Trim(Uri.UnescapeDataString(url.AbsolutePath));
			Data = SPFarm.Local.FindSite(url);
			if (userToken != null)
			{
				User = Data.EnsureUser(userToken.LoginName);
			}
			else if (SPSecurity.IsElevated)
			{
				User = Data.SystemUser;
			}
			else
			{
				string login = SPContext.RequestLogin();
				User = login != null ? Data.EnsureUser(login) : Data.DefaultUser;
			}
		}

		internal SiteData Data { get; private set; }

		internal SPUser User { get; private set; }

		public Guid ID
		{
			get { return Data.Id; }
		}

		/// <summary>Absolute URL of the site collection.</summary>
		public string Url
		{
			get { return Data.Url; }
		}

		/// <summary>Site collection features; null for one that is not activated.</summary>
		public SPFeatureCollection Features
		{
			get { return Data.Features; }
		}

		public SPWebApplication WebApplication
		{
			get { return Data.WebApplication; }
		}

		public SPWeb RootWeb
		{
			get { return new SPWeb(this, Data.RootWeb); }
		}

		/// <summary>The most specific web for the URL the site was opened with.</summary>
		public SPWeb OpenWeb()
		{
			return new SPWeb(this, Data.FindWeb(openedUrl));
		}

		/// <summary>
		/// Releases nothing in this stub, unlike SharePoint, where Dispose frees the unmanaged
		/// resources an SPSite holds.
		/// </summary>
		public void Dispose()
		{
		}
	}

	/// <summary>A web opened through an SPSite (its user is the site's user).</summary>
	public class SPWeb : IDisposable
	{
		/// <summary>Anonymous access of a web.</summary>
		public enum WebAnonymousState
		{
			Disabled = 0,
			Enabled = 1,
			On = 2
		}

		internal SPWeb(SPSite site, WebData data)
		{
			Site = site;
			Data = data;
			Lists = new SPListCollection(this);
			Files = new SPFileCollection(this);
		}

		internal WebData Data { get; private set; }

		public SPSite Site { get; private set; }

		public string ServerRelativeUrl
		{
			get { return Data.ServerRelativeUrl; }
		}

		/// <summary>Absolute URL of the web.</summary>
		public string Url
		{
			get { return Site.WebApplication.Url.GetLeftPart(UriPartial.Authority) + Data.ServerRelativeUrl.TrimEnd('/'); }
		}

		public SPUser CurrentUser
		{
			get { return Site.User; }
		}

		/// <summary>
		/// This stub stores the value and ignores it. In SharePoint, false makes updates during a
		/// GET request fail security validation.
		/// </summary>
		public bool AllowUnsafeUpdates { get; set; }

		/// <summary>Anonymous access (the farm file's anonymous="true" turns it On).</summary>
		public WebAnonymousState AnonymousState
		{
			// This stub never gives Enabled. SharePoint reports Enabled when anonymous access is
			// allowed on lists and libraries only.
			get { return Data.Anonymous ? WebAnonymousState.On : WebAnonymousState.Disabled; }
		}

		/// <summary>Property bag of the web.</summary>
		public Hashtable AllProperties
		{
			get { return Data.AllProperties; }
		}

		public SPListCollection Lists { get; private set; }

		public SPFileCollection Files { get; private set; }

		/// <summary>The site user of that login, added to the site when missing.</summary>
		public SPUser EnsureUser(string logonName)
		{
			return Site.Data.EnsureUser(logonName);
		}

		/// <summary>The file at an absolute, server-relative or web-relative URL (Exists false when none is there).</summary>
		public SPFile GetFile(string strUrl)
		{
			string path;
			string relative;
			SPWeb web = Resolve(strUrl, out path);
			ListData list = web.Data.FindList(path, out relative);
			return new SPFile(web, list, relative, path, null);
		}

		/// <summary>The folder at an absolute, server-relative or web-relative URL (Exists false when none is there).</summary>
		public SPFolder GetFolder(string strUrl)
		{
			string path;
			string relative;
			SPWeb web = Resolve(strUrl, out path);
			ListData list = web.Data.FindList(path, out relative);
			return new SPFolder(web, list, relative, path);
		}

		public void Dispose()
		{
		}

		internal string ToServerRelative(string url)
		{
			if (url.StartsWith("/"))
			{
				return UrlPath.Trim(Uri.UnescapeDataString(url));
			}
			if (url.Contains("://"))
			{
				return UrlPath.Trim(Uri.UnescapeDataString(new Uri(url).AbsolutePath));
			}
			return UrlPath.Trim(UrlPath.Combine(Data.ServerRelativeUrl, Uri.UnescapeDataString(url)));
		}

		/// <summary>The web holding the URL: this one or another web of the site collection.</summary>
		private SPWeb Resolve(string url, out string path)
		{
			path = ToServerRelative(url);
			WebData data = Site.Data.FindWeb(path);
			return data == Data ? this : new SPWeb(Site, data);
		}
	}
}
