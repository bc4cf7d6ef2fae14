<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head>
  <title>Tordatia PDF Editor - License Help</title>
</head>
<body>
  <h1>Tordatia PDF Editor licenses</h1>
  <p>Each licence is valid for one authority or host name of a SharePoint web application,
     for example <code>intranet.contoso.com</code> or <code>*.contoso.com</code>.</p>
  <ol>
    <li>Open <a href="/_layouts/15/Tordatia/LicenseManager.aspx">License Manager</a> in Central Administration.</li>
    <li>Choose "Add license", enter the authority or host, paste the licence text you received and save.</li>
    <li>To change or remove a licence, open it from the list and choose "Save" or "Delete".</li>
  </ol>
</body>
</html>
