using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Administration;
using Tordatia.SharePoint.PDFEditor;

namespace Tordatia.Tests.Pages
{
	/// <summary>
	/// Starts the site host (Tordatia.SharePoint.PDFEditorPro/SiteHost/sitehost.sh) on a free port of 127.0.0.1 over the
	/// pages farm, with the assemblies of the test's own output folder, and stops it at the end.
	/// </summary>
	public sealed class SiteHostFixture : IDisposable
	{
		/// <summary>
		/// With redirects off, tests see 302 and Location; with cookies off, each request's
		/// identity is only its X-SP-User header.
		/// </summary>
		private static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
		private readonly string dir;
		private readonly string site;

		public SiteHostFixture()
		{
			// Port 0 lets the system pick a free port; the listener is stopped so the host can
			// bind to it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			dir = Path.Combine(Path.GetTempPath(), "tordatia-pages-" + Guid.NewGuid().ToString("N"));
			// The licences are added to the farm file before the host starts, so the host loads
			// them.
			string farmFile = PagesFarm.Write(Path.Combine(dir, "farm"), Port);

			// The licence store: one licence for this host and port, one for the host alone
			LicenseStoreManager store = new LicenseStoreManager(SPFarm.Load(farmFile));
			store.AddLicense(new LicenseStoreEntry { ID = Guid.NewGuid(), AuthorityOrHost = "127.0.0.1:" + Port, License = "L/port" });
			store.AddLicense(new LicenseStoreEntry { ID = Guid.NewGuid(), AuthorityOrHost = "127.0.0.1", License = "L/host", AdminRemarks = "host" });

			site = Path.Combine(dir, "site");
			Host("start", Port.ToString(), farmFile, site);
		}

		public int Port { get; private set; }

		/// <summary>A file of the farm copy the host works on.</summary>
		public string FarmPath(params string[] parts)
		{
			// The host works on its own copy under site/farm, not on the file written in dir/farm.
			return Path.Combine(new string[] { site, "farm" }.Concat(parts).ToArray());
		}

		/// <summary>Sends a request as the user (header X-SP-User); fields and a file go as a multipart form.</summary>
		public HttpResponseMessage Send(string path, string user, IEnumerable<KeyValuePair<string, string>> fields = null, byte[] pdf = null, string agent = null)
		{
			// GET unless form fields are given, then POST.
			HttpRequestMessage request = new HttpRequestMessage(fields == null ? HttpMethod.Get : HttpMethod.Post, "http://127.0.0.1:" + Port + path);
			if (user != null)
			{
				request.Headers.Add("X-SP-User", user);
			}
			if (agent != null)
			{
				// Adds the header as given, without parsing it.
				request.Headers.TryAddWithoutValidation("User-Agent", agent);
			}
			if (fields != null)
			{
				MultipartFormDataContent form = new MultipartFormDataContent();
				foreach (KeyValuePair<string, string> field in fields)
				{
					form.Add(new StringContent(field.Value), field.Key);
				}
				if (pdf != null)
				{
					// The page reads the edited PDF from the ModifiedFile field.
					form.Add(new ByteArrayContent(pdf), "ModifiedFile", "edited.pdf");
				}
				request.Content = form;
			}
			return client.SendAsync(request).Result;
		}

		public string Get(string path, string user = null, string agent = null)
		{
			return Send(path, user, null, null, agent).Content.ReadAsStringAsync().Result;
		}

		/// <summary>Posts back to the page as a browser does: the page's hidden fields, then the given fields ("name=value").</summary>
		public HttpResponseMessage PostBack(string path, string user, byte[] pdf, params string[] fields)
		{
			// The page is fetched as the same user to collect its hidden fields (such as
			// DocumentInfo), which are HTML-decoded; the regex expects type, then name, with value
			// last.
			Dictionary<string, string> form = Regex.Matches(Get(path, user), "<input type=\"hidden\" name=\"([^\"]+)\"[^>]* value=\"([^\"]*)\"").Cast<Match>()
				.ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
			foreach (string field in fields)
			{
				// Split at the first '='; given fields override the hidden ones.
				form[field.Substring(0, field.IndexOf('='))] = field.Substring(field.IndexOf('=') + 1);
			}
			return Send(path, user, form, pdf);
		}

		public static string Header(HttpResponseMessage response, string name)
		{
			IEnumerable<string> values;
			// First value only; null when the header is missing.
			return response.Headers.TryGetValues(name, out values) ? values.First() : null;
		}

		public void Dispose()
		{
			// Stop the host before deleting the folder it works in.
			Host("stop", site);
			Directory.Delete(dir, true);
		}

		private static void Host(params string[] args)
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the output folder to the folder that holds Tordatia.sln.
			while (!File.Exists(Path.Combine(root, "Tordatia.sln")))
			{
				root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
			}
			// Every argument is quoted, so paths with spaces stay one argument.
			ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + string.Join("\" \"", new string[] { Path.Combine(root, "Tordatia.SharePoint.PDFEditorPro", "SiteHost", "sitehost.sh") }.Concat(args)) + "\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			// SITEHOST_BIN points the script at the assemblies of the test's output folder.
			start.EnvironmentVariables["SITEHOST_BIN"] = AppDomain.CurrentDomain.BaseDirectory;
			using (Process process = Process.Start(start))
			{
				// The output is kept for the exception message if the script fails.
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					throw new InvalidOperationException("sitehost.sh " + string.Join(" ", args) + ": " + output);
				}
			}
		}
	}
}
