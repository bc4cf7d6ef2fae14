using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Tordatia.SharePoint.Diagnostics;

namespace Tordatia.SharePoint.PDFEditor
{
	/// <summary>
	/// Centralized exception processing.
	/// Exceptions are logged in the SharePoint trace logs and presented to the user 
	/// (error container is made visible and content container is hidden)
	/// </summary>
	public class ExceptionHelper
	{
		/// <summary>
		/// Hides the content panel by default, so only the error container remains visible.
		/// </summary>
		public static void ProcessException(Exception ex, LayoutsPageBase page)
		{
			ProcessException(ex, page, true);
		}

		public static void ProcessException(Exception ex, LayoutsPageBase page, bool hideContentPanel)
		{
			Label lblErrorMessage = null;
			string pageUrl = null;
			string unhandledErrorMessage = null;

			try
			{
				if (page != null)
				{
					pageUrl = page.Request.Url.ToString();

					// Falls back to the master page itself when it has no PlaceHolderMain, so the
					// control lookups below still run.
					Control placeHolderMain = page.Master.FindControl("PlaceHolderMain") ?? page.Master;
					lblErrorMessage = placeHolderMain.FindControl("lblTopErrorMessage") as Label;
					unhandledErrorMessage = ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_GENERAL_ERROR);

					if (lblErrorMessage != null)
					{
						lblErrorMessage.Text = unhandledErrorMessage + StringResolver.ResolveString(-1162466087);
					}

					Panel pnlContentPanel = placeHolderMain.FindControl("pnlContentPanel") as Panel;

					if (pnlContentPanel != null)
					{
						if (hideContentPanel)
						{
							pnlContentPanel.Visible = false;
						}
					}

					Panel pnlErrorContainer = placeHolderMain.FindControl("pnlErrorContainer") as Panel;

					if (pnlErrorContainer != null)
					{
						pnlErrorContainer.Visible = true;
					}
				}
				else
				{
					// Without a page there is nothing to update on screen, so the exception is
					// only logged, with this text in place of the URL.
					pageUrl = "Page URL cannot be set outside of the page context";
				}

				EventLog.WriteEntry(String.Format(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_ERROROCCURRED_PAGE), pageUrl), ex);
			}
			catch (Exception exc)
			{
				// The label is only known if the failure happened after its lookup; an earlier
				// failure is swallowed without any output.
				if (lblErrorMessage != null)
				{
					string msg = ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_EXCEPTION_DURING_EXCEPTIONPROCESSING);
					lblErrorMessage.Text = String.Format(msg, exc.Message); // Something is really wrong (Can't open settings file etc). Not even the exception handler can process the issue
				}
			}
		}

	}
}
