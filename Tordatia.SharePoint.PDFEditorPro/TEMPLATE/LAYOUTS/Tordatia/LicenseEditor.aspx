<%@ Page Language="C#" Inherits="Tordatia.SharePoint.PDFEditor.LicenseEditor, Tordatia.SharePoint.PDFEditorPro" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head>
  <title>Tordatia PDF Editor License</title>
</head>
<body>
  <form id="formLicenseEditor" runat="server">
    <h1>Tordatia PDF Editor License</h1>
    <p><asp:Label ID="lblErrorMessage" runat="server" Visible="false" CssClass="ms-error" Text="An error occurred. See the event log." /></p>
    <p>
      <asp:Button ID="btnSaveTop" runat="server" Text="Save" OnClick="btnSave_OnClick" />
      <asp:Button ID="btnDeleteTop" runat="server" Text="Delete" OnClick="btnDelete_OnClick" CausesValidation="false" />
    </p>
    <asp:Panel ID="pnlInput" runat="server">
      <SharePoint:InputFormSection ID="licenseStateSection" runat="server" Title="Authority or host"
        Description="The host name (or host:port) of the web application the licence is for; * stands for any name part.">
        <p><asp:Label ID="lblLicenseState" runat="server" /></p>
        <SharePoint:InputFormTextBox ID="txtAuthorityOrHost" runat="server" Columns="60" />
        <asp:CustomValidator ID="cvValidateAutorityOrHost" runat="server" ControlToValidate="txtAuthorityOrHost"
          OnServerValidate="ValidateAuthorityOrHost" Display="Dynamic" CssClass="ms-error" />
      </SharePoint:InputFormSection>
      <SharePoint:InputFormSection ID="remarksSection" runat="server" Title="Remarks">
        <SharePoint:InputFormTextBox ID="txtRemarks" runat="server" Columns="60" />
      </SharePoint:InputFormSection>
      <SharePoint:InputFormSection ID="licenseSection" runat="server" Title="License" Description="The licence text you received.">
        <SharePoint:InputFormTextBox ID="txtLicense" runat="server" TextMode="MultiLine" Rows="10" Columns="60" />
        <asp:CustomValidator ID="cvValidateLicense" runat="server" ControlToValidate="txtLicense"
          OnServerValidate="ValidateLicense" Display="Dynamic" CssClass="ms-error" />
      </SharePoint:InputFormSection>
    </asp:Panel>
    <SharePoint:ButtonSection ID="buttonSectionBottom" runat="server">
      <asp:Button ID="btnDeleteBottom" runat="server" Text="Delete" OnClick="btnDelete_OnClick" CausesValidation="false" />
    </SharePoint:ButtonSection>
    <p><asp:Label ID="lblTordatiaVersion" runat="server" /></p>
  </form>
</body>
</html>
