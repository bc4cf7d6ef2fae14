// Stand-in for SharePoint 2013's page base classes and form controls (Microsoft.SharePoint.WebControls) on
// Mono's ASP.NET: application pages get the request's web from SPContext; the form sections render the
// controls declared inside them.
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
	/// <summary>Base of application pages under _layouts that may allow anonymous access.</summary>
	public class UnsecuredLayoutsPageBase : Page
	{
		/// <summary>The web of the request.</summary>
		public SPWeb Web
		{
			get { return SPContext.Current.Web; }
		}

		/// <summary>Whether anonymous users may open the page.</summary>
		protected virtual bool AllowAnonymousAccess
		{
			get { return false; }
		}
	}

	/// <summary>Base of application pages for signed-in users.</summary>
	public class LayoutsPageBase : UnsecuredLayoutsPageBase
	{
	}

	/// <summary>SharePoint's grid view.</summary>
	public class SPGridView : GridView
	{
	}

	/// <summary>Text box of an input form.</summary>
	public class InputFormTextBox : TextBox
	{
	}

	/// <summary>A titled section of an input form; renders the controls declared inside it.</summary>
	[ParseChildren(false)]
	[PersistChildren(true)]
	public class InputFormSection : WebControl
	{
		public InputFormSection() : base(HtmlTextWriterTag.Div)
		{
		}

		/// <summary>Heading of the section.</summary>
		public string Title { get; set; }

		/// <summary>Text under the heading.</summary>
		public string Description { get; set; }

		protected override void RenderContents(HtmlTextWriter writer)
		{
			if (!string.IsNullOrEmpty(Title))
			{
				writer.RenderBeginTag(HtmlTextWriterTag.H3);
				writer.WriteEncodedText(Title);
				writer.RenderEndTag();
			}
			if (!string.IsNullOrEmpty(Description))
			{
				writer.RenderBeginTag(HtmlTextWriterTag.P);
				writer.WriteEncodedText(Description);
				writer.RenderEndTag();
			}
			base.RenderContents(writer);
		}
	}

	/// <summary>The button row of an input form; renders the controls declared inside it.</summary>
	[ParseChildren(false)]
	[PersistChildren(true)]
	public class ButtonSection : WebControl
	{
		public ButtonSection() : base(HtmlTextWriterTag.Div)
		{
		}
	}

	/// <summary>A literal whose text is HTML-encoded when rendered.</summary>
	public class EncodedLiteral : Literal
	{
		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write(HttpUtility.HtmlEncode(Text));
		}
	}
}
