// Stand-in for SharePoint 2013's utilities (Microsoft.SharePoint.Utilities) over the in-memory farm.
using System;
using System.IO;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
	/// <summary>SharePoint utilities.</summary>
	public static class SPUtility
	{
		/// <summary>A path in the SharePoint hive folder (the farm file's hive=).</summary>
		public static string GetGenericSetupPath(string strSubdir)
		{
			return Path.Combine(SPFarm.Local.HivePath, strSubdir);
		}

		/// <summary>Resolves a "~sitecollection/" prefix against the request's site collection.</summary>
		public static string GetServerRelativeUrlFromPrefixedUrl(string url)
		{
			if (url.StartsWith("~sitecollection/", StringComparison.OrdinalIgnoreCase))
			{
				return UrlPath.Combine(SPContext.Current.Site.Data.ServerRelativeUrl, url.Substring("~sitecollection/".Length));
			}
			return url;
		}
	}
}
