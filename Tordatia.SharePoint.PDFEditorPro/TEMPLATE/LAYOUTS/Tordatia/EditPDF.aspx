<%@ Page Language="C#" Inherits="Tordatia.SharePoint.PDFEditor.EditPDF, Tordatia.SharePoint.PDFEditorPro" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head>
  <title><SharePoint:EncodedLiteral ID="literalPageTitle1" runat="server" /></title>
</head>
<body>
  <form id="formEditPDF" runat="server" enctype="multipart/form-data">
    <h1><SharePoint:EncodedLiteral ID="literalPageTitle2" runat="server" /></h1>
    <p><asp:Label ID="lblErrorMessage" runat="server" CssClass="ms-error" /></p>

    <asp:Panel ID="pnlOnlyCancelButton" runat="server" Visible="false">
      <asp:Button ID="btnCancelOnly" runat="server" Text="Close" UseSubmitBehavior="false" />
    </asp:Panel>

    <%-- The editor: hands the document and the page's settings to the viewer (tordatiaEditor), shows them, and
         posts the modified PDF back (ModifiedFile, Command, document stamp) as the viewer does. --%>
    <asp:Panel ID="pnlPSPDFKit" runat="server" Visible="false">
      <script type="text/javascript">
        var tordatiaEditor = {
          documentUrl: "<%= HttpUtility.JavaScriptStringEncode(SourceFileURL) %>",
          listId: "<%= SourceListId %>",
          itemId: "<%= SourceItemId %>",
          sourcePageUrl: "<%= HttpUtility.JavaScriptStringEncode(SourcePageURL) %>",
          license: "<%= HttpUtility.JavaScriptStringEncode(LicenseParameter) %>",
          userName: "<%= CurrentUserName %>",
          principalName: "<%= CurrentPrincipalName %>",
          startupMessage: "<%= StartupMessage %>",
          documentInfo: "<%= HttpUtility.JavaScriptStringEncode(CurrentDocumentInfo) %>",
          readOnly: <%= IsReadOnlyView ? "true" : "false" %>,
          pdfFormViewMode: "<%= PDFFormViewMode %>",
          printQuality: "<%= PrintQuality %>"
        };
      </script>
      <p id="startupMessage" class="ms-error"></p>
      <dl id="editorSettings"></dl>
      <iframe id="documentFrame" width="800" height="500"></iframe>
      <p>
        <input type="hidden" name="<%= FIELD_NAME_CURRENT_DOCUMENT_INFO %>" value="<%: CurrentDocumentInfo %>" />
        Modified PDF: <input type="file" name="<%= FIELD_NAME_MODIFIED_FILE %>" accept=".pdf,application/pdf" />
        <% if (!IsReadOnlyView) { %>
        <button type="submit" name="<%= FIELD_NAME_TORDATIA_COMMAND %>" value="<%= COMMAND_SAVE %>">Save</button>
        <% } %>
        <button type="submit" name="<%= FIELD_NAME_TORDATIA_COMMAND %>" value="<%= COMMAND_SUBMIT_PDF_FORM %>">Submit form</button>
        <button type="button" onclick="window.location.href = tordatiaEditor.sourcePageUrl;">Close</button>
      </p>
      <p id="actionResult"></p>
      <script type="text/javascript">
        // Show the document and the settings as the viewer gets them
        document.getElementById("startupMessage").textContent = tordatiaEditor.startupMessage;
        document.getElementById("documentFrame").src = tordatiaEditor.documentUrl.replace(/\+/g, "%20");
        var list = document.getElementById("editorSettings");
        for (var key in tordatiaEditor) {
          var dt = document.createElement("dt"), dd = document.createElement("dd");
          dt.textContent = key;
          dd.textContent = tordatiaEditor[key];
          list.appendChild(dt);
          list.appendChild(dd);
        }
        // Post in the background, as the viewer does, and show the answer headers
        var form = document.getElementById("formEditPDF");
        form.addEventListener("submit", function (e) {
          e.preventDefault();
          var data = new FormData(form);
          data.set("<%= FIELD_NAME_TORDATIA_COMMAND %>", e.submitter.value);
          fetch(form.action, { method: "POST", body: data, credentials: "same-origin" }).then(function (r) {
            var stamp = r.headers.get("<%= HEADER_UP_TO_DATE_DOCUMENT_INFO %>");
            if (stamp) { form.elements["<%= FIELD_NAME_CURRENT_DOCUMENT_INFO %>"].value = stamp; }
            document.getElementById("actionResult").textContent = r.headers.get("<%= HEADER_ACTION_RESULT %>")
              + " " + (r.headers.get("<%= HEADER_ACTION_ERROR %>") || "");
          });
        });
      </script>
    </asp:Panel>

    <p><asp:Label ID="lblTordatiaVersion" runat="server" /></p>
  </form>
</body>
</html>
