<%@ Page Language="C#" Inherits="Tordatia.SharePoint.PDFEditor.LicenseManager, Tordatia.SharePoint.PDFEditorPro" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head>
  <title>Tordatia PDF Editor Licenses</title>
  <style id="sp2013AdditionalStyles" runat="server" disabled="disabled" type="text/css">
    .managepolicyviewproperties img { width: 16px; height: 16px; }
  </style>
</head>
<body>
  <form id="formLicenseManager" runat="server">
    <h1>Tordatia PDF Editor Licenses</h1>
    <p><asp:Label ID="labelErrorMessage" runat="server" Visible="false" CssClass="ms-error" Text="An error occurred. See the event log." /></p>
    <p><asp:Literal ID="literalIntroduction" runat="server" Text="The licences of this farm, one for each authority or host:" /></p>
    <p><asp:Literal ID="literalNoLicenses" runat="server" Visible="false" Text="No licences have been added." /></p>
    <SharePoint:SPGridView ID="licenseGrid" runat="server" />
    <p><asp:Button ID="btnAddLicense" runat="server" Text="Add license" OnClick="btnAddLicense_OnClick" /></p>
    <p><asp:Label ID="lblTordatiaVersion" runat="server" /></p>
  </form>
</body>
</html>
