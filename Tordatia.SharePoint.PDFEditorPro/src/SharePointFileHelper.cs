/*
 * Static helpers for writing converted PDF output into SharePoint. They resolve and validate the
 * destination folder and file name, check path length and who holds a checkout, and upload content
 * with optional metadata copied from an existing file. A typical caller path is
 * EnsureFeatureEnabled, ResolveDestination, GetDestinationFile, then UploadOutputFile or
 * WriteFileContent. The write methods check files out first when required. Checkout behaviour
 * depends on the list's ForceCheckout setting and on a farm property read by ShouldCheckOut. The
 * remaining helpers read realtime-conversion fields from list items and build checkout messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint;
using Tordatia.SharePoint.PDFEditor;

sealed class SharePointFileHelper
{
    /// <summary>
    /// Upper bound on the server-relative URL length. GetDestinationFile throws
    /// DestinationPathTooLong above it.
    /// </summary>
    const int MAX_SHAREPOINT_PATH_LENGTH = 261;
    static readonly System.Guid PDF_CONVERTER_PRODUCT_ID = new System.Guid("d1aaa68a-91c5-42ed-8908-7e18633f7c07");
    static readonly System.Guid WATERMARKER_SPWEBAPPLICATION_PRODUCT_ID = new System.Guid("C87FC73D-CB04-4ad0-98C2-A8A0ABF87F4A");
    /// <summary>
    /// Throws only when neither the site-collection feature nor the web-application feature is
    /// found; either one is enough.
    /// </summary>
    internal static void EnsureFeatureEnabled(SPWeb web)
    {
        SPFeature featureWatermarker = web.Site.Features[PDF_CONVERTER_PRODUCT_ID];
        SPFeature featureWeb = web.Site.WebApplication.Features[WATERMARKER_SPWEBAPPLICATION_PRODUCT_ID];
        if ((featureWatermarker == null) && (featureWeb == null))
        {
            throw new TordatiaException(ExceptionType.FeatureNotEnabled, ResourceManager.GetResourceString("FeatureNotEnabled"));
        }
    }
    /// <summary>
    /// Any failure is logged and yields false, for example a malformed GUID, a non-numeric id or a
    /// missing item. Lists that are not document libraries also yield false.
    /// </summary>
    internal static bool DocumentLibraryItemExists(SPWeb web, string listGuid, string itemId)
    {
        try
        {
            SPList doclList = web.Lists[new Guid(listGuid)];
            if (doclList is SPDocumentLibrary)
            {
                return doclList.GetItemById(Convert.ToInt32(itemId)).File.Exists;
            }
        }
        catch (Exception ex)
        {
            Tordatia.SharePoint.Diagnostics.EventLog.WriteEntry(ex);
        }
        return false;
    }
    /// <summary>
    /// Reads three fields by display name. A missing field or a value of another type is swallowed,
    /// leaving an empty user list or a null URL. Absolute URLs are reduced to server-relative form
    /// by dropping the scheme-and-authority prefix returned by PathTokens.
    /// </summary>
    internal static void ReadUserAndUrlFields(SPListItem item, out List<SPUser> users, out string parentFolderUrl, out string currentFolderUrl)
    {
        users = new List<SPUser>();
        SPFieldUserValueCollection fuv = null;
        try
        {
            fuv = item["Users whose local documents should NOT be coverted"] as SPFieldUserValueCollection;
        }
        catch
        {
        }
        if (fuv != null)
        {
            foreach (SPFieldUserValue value in fuv)
            {
                users.Add(value.User);
            }
        }
        parentFolderUrl = null;
        string parentLink = null;
        try
        {
            parentLink = item["Parent Folder for Realtime Conversion"] as string;
        }
        catch
        {
        }
        if (parentLink != null)
        {
            parentFolderUrl = new SPFieldUrlValue(parentLink).Url;
            if (parentFolderUrl.StartsWith("http://") || parentFolderUrl.StartsWith("https://"))
            {
                parentFolderUrl = parentFolderUrl.Substring(PathTokens.GetSchemeAndAuthority(parentFolderUrl).Length);
            }
        }
        currentFolderUrl = null;
        string currentLink = null;
        try
        {
            currentLink = item["Current Location for Realtime Conversion"] as string;
        }
        catch
        {
        }
        if (currentLink != null)
        {
            currentFolderUrl = new SPFieldUrlValue(currentLink).Url;
            if (currentFolderUrl.StartsWith("http://") || currentFolderUrl.StartsWith("https://"))
            {
                currentFolderUrl = currentFolderUrl.Substring(PathTokens.GetSchemeAndAuthority(currentFolderUrl).Length);
            }
        }
    }
    internal static string GetUserAccountName(SPUser user)
    {
        return user.LoginName.Substring(user.LoginName.IndexOf('|') + 1);
    }
    /// <summary>
    /// Splits the destination at its last '/' into a folder and a file name.
    /// "/sites/a/Docs/out.pdf" gives folder "/sites/a/Docs" and "out.pdf". A trailing slash gives a
    /// folder only, so the name defaults to Output.pdf. A bare name uses the source file's parent
    /// folder. Without a source file, both parts are required.
    /// </summary>
    internal static void ResolveDestination(string destination, SPWeb web, SPFile srcFile, out SPFolder destinationFolder, out string fileName)
    {
        destinationFolder = null;
        fileName = null;
        string folderName = null;

        // Determine if a weburl and/or filename were passed
        if (!string.IsNullOrEmpty(destination))
        {
            // The resolved token is normalised to '/' before the split, so it counts as a path
            // delimiter.
            destination = destination.Replace(StringResolver.ResolveString(-1162472567), "/");

            // Replace any backslashes with forward slashes. A path coming from the PDF Converter can have backslashes in there.
            destination = destination.Replace('\\', '/');

            // Find the last path delimiter
            int lastIndexOf = destination.LastIndexOf("/");
            if (lastIndexOf != -1)
            {
                folderName = destination.Substring(0, lastIndexOf);
                if ((lastIndexOf + 1) < destination.Length)
                {
                    fileName = destination.Substring(lastIndexOf + 1);
                }
            }
            else
            {
                // No forward slash indicates just a filename 
                fileName = destination;
            }
        }

        // Set defaults if no destination was specified
        if (srcFile == null)
        {
            // With no source file there is no parent folder to default to, so a missing folder or
            // file name is rejected here.
            if ((folderName == null) || (fileName == null))
            {
                throw new TordatiaException(ExceptionType.InvalidDestination, "The destination is invalid. Please make sure to include both a destination folder AND a file name.");
            }
        }

        if (folderName == null)
        {
            folderName = srcFile.ParentFolder.Url;
        }

        // Make sure the folder exists and the User has access to it.
        using (UserContextFolder destinationFolderContext = new UserContextFolder(web, folderName))
        {
            if (!destinationFolderContext.Exists)
            {
                throw new TordatiaException(ExceptionType.InvalidDestinationFolder, string.Format("Destination folder '{0}' does not exist.", folderName));
            }

            if (!destinationFolderContext.DoesUserHaveWritePermissions(web.CurrentUser))
            {
                throw new TordatiaException(ExceptionType.UserDoesNotHaveRightsToDestinationFolder, ResourceManager.GetResourceString("UserDoesNotHaveRightsToDestinationFolder"));
            }
        }

        // Get the SPFolder object
        if (folderName == null)
        {
            destinationFolder = srcFile.ParentFolder;
        }
        else
        {
            using (UserContextFolder destinationFolderContext = new UserContextFolder(web, folderName, web.CurrentUser))
            {
                destinationFolder = destinationFolderContext.ContextFolder;
            }
        }

        // A name ending in .pdf, in any case, has that extension stripped and re-added as
        // lowercase ".pdf". Any other name keeps its extension and gets ".pdf" appended.
        if (fileName == null)
        {
            fileName = @"Output.pdf";
        }
        else
        {
            // strip off the extension. We know it's going to be .pdf
            string ext = PathTokens.GetExtension(fileName);
            if ((ext != null) && (ext.ToLower() == ".pdf"))
            {
                fileName = PathTokens.StripExtension(fileName);
            }

            // Make sure a PDF extension is added!
            fileName = fileName + ".pdf";
        }
    }
    /// <summary>
    /// Separators inside the file name are replaced first, so the name cannot add path levels. The
    /// returned SPFile may not exist yet. Only the length limit and another user's checkout cause
    /// exceptions.
    /// </summary>
    internal static SPFile GetDestinationFile(SPFolder destinationFolder, string fileName)
    {
        fileName = PathTokens.ReplaceSeparators(fileName);

        string destinationUrl = string.Format("{0}/{1}", destinationFolder.Url, fileName);
        SPFile destinationFile = destinationFolder.ParentWeb.GetFile(destinationUrl);

        if (destinationFile.ServerRelativeUrl.Length > MAX_SHAREPOINT_PATH_LENGTH)
        {
            throw new TordatiaException(ExceptionType.DestinationPathTooLong, "The final destination path is too long. Please choose a shorter destination path or file name.");
        }

        if (IsCheckedOutByOther(destinationFile, destinationFile.Web.CurrentUser))
        {
            throw new TordatiaException(ExceptionType.FileCheckedOutByOtherUser, GetCheckedOutErrorMessage(destinationFile));
        }
        return destinationFile;
    }
    /// <summary>
    /// Acts only on existing files. It checks out when the list forces checkout or ShouldCheckOut
    /// is true, and leaves a file that is already checked out alone. Any checkout failure is logged
    /// and rethrown as CheckoutFailed.
    /// </summary>
    internal static void CheckOutIfRequired(SPFile file)
    {
        if (file.Exists)
        {
            if (file.Item.ParentList.ForceCheckout || ShouldCheckOut())
            {
                if (file.CheckOutType == SPFile.SPCheckOutType.None)
                {
                    try
                    {
                        file.CheckOut();
                    }
                    catch (System.Exception ex)
                    {
                        Tordatia.SharePoint.Diagnostics.EventLog.WriteEntry(ex);
                        throw new TordatiaException(ExceptionType.CheckoutFailed, "File already checked out by another user.");
                    }
                }
            }
        }
    }
    /// <summary>
    /// Checkout must precede SaveBinary so that lists requiring checkout accept the write.
    /// </summary>
    internal static void WriteFileContent(Stream writeStream, SPFile file)
    {
        CheckOutIfRequired(file);
        file.SaveBinary(writeStream);
    }
    /// <summary>
    /// Writes the stream to srcFile.Url with overwrite, and takes metadata from destinationFile.
    /// With no destinationFile, the content is uploaded bare. Without copyCustomProperties, only
    /// property keys are carried, with empty values. With it, metadata is copied either as a
    /// property hashtable or field by field. Checkout and check-in are adjusted afterwards.
    /// </summary>
    internal static SPFile UploadOutputFile(Stream writeStream, SPWeb web, SPFile srcFile, SPFile destinationFile, bool copyCustomProperties)
    {
        CheckOutIfRequired(srcFile);
        // Set before Files.Add so SharePoint accepts the update without form-digest validation in
        // this request.
        web.AllowUnsafeUpdates = true;
        if (destinationFile == null)
        {
            srcFile = web.Files.Add(srcFile.Url, writeStream, (Hashtable)null, true);
        }
        else
        {
            SkipMetaDataFieldNames smfn = new SkipMetaDataFieldNames();
            if (copyCustomProperties)
            {
                bool hasTaxonomyField = false;
                if (!destinationFile.Name.EndsWith(".h3s", StringComparison.InvariantCultureIgnoreCase)
                    && smfn.IsEmpty())
                {
                    Hashtable properties = destinationFile.Item.Properties;
                    if (properties.ContainsKey("vti_contenttypeorder"))
                    {
                        properties.Remove("vti_contenttypeorder");
                    }
                    srcFile = web.Files.Add(srcFile.Url, writeStream, properties, true);
                    foreach (SPField field in destinationFile.Item.Fields)
                    {
                        if (!field.ReadOnlyField && srcFile.Item.Fields.ContainsField(field.InternalName) && field.Type != SPFieldType.Computed
                            && field.InternalName != "_vti_ItemDeclaredRecord" && field.InternalName != "_vti_ItemHoldRecordStatus" && !smfn.Contains(field.InternalName)
                            && !smfn.Contains(field.Title) && field.SchemaXml.IndexOf("Version=\"12.0.0.0\"") > 0)
                        {
                            if (destinationFile.Item[field.InternalName] != null)
                            {
                                hasTaxonomyField = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Field-by-field path: copies each writable, non-computed field present on
                    // both items, except the record-status fields and skipped names. User fields
                    // crossing site collections go through CopyUserField so users are re-resolved
                    // in the target web. LinkFilename is copied separately even when it fails the
                    // main test. A single Update commits everything.
                    bool bSameSite = destinationFile.Web.Site.Url == web.Site.Url;
                    srcFile = web.Files.Add(srcFile.Url, writeStream, (Hashtable)null, true);
                    foreach (SPField field in destinationFile.Item.Fields)
                    {
                        if (!field.ReadOnlyField && srcFile.Item.Fields.ContainsField(field.InternalName) && field.Type != SPFieldType.Computed
                            && field.InternalName != "_vti_ItemDeclaredRecord" && field.InternalName != "_vti_ItemHoldRecordStatus" && !smfn.Contains(field.InternalName) && !smfn.Contains(field.Title))
                        {
                            if (field.SchemaXml.IndexOf("Version=\"12.0.0.0\"") > 0)
                            {
                                if (destinationFile.Item[field.InternalName] != null)
                                {
                                    hasTaxonomyField = true;
                                }
                            }
                            if ((field.Type == SPFieldType.User) && !bSameSite)
                            {
                                CopyUserField(destinationFile.Item, field.InternalName, web, srcFile.Item);
                            }
                            else
                            {
                                srcFile.Item[field.InternalName] = destinationFile.Item[field.InternalName];
                            }
                        }
                        else
                        {
                            if ((field.InternalName == "LinkFilename") && srcFile.Item.Fields.ContainsField(field.InternalName) && !smfn.Contains(field.InternalName) && !smfn.Contains(field.Title))
                            {
                                srcFile.Item[field.InternalName] = destinationFile.Item[field.InternalName];
                            }
                        }
                    }
                    srcFile.Item.Update();
                }
                // Flagged fields are copied by TaxonomyFieldHelper only on farms with major build
                // 14 or later, and only when the two items sit in different site collections. Full
                // item URLs are used for both.
                if (Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Major >= 14)
                {
                    if (hasTaxonomyField && (destinationFile.Item.ParentList.ParentWeb.Site.ID != web.Site.ID))
                    {
                        Tordatia.SharePoint.DocumentConverter.SP2010.TaxonomyFieldHelper.CopyTaxonomyFields(destinationFile.Item.ParentList.ParentWeb.Url + "/" + destinationFile.Url, srcFile.Item.ParentList.ParentWeb.Url + "/" + srcFile.Url);
                    }
                }
            }
            else
            {
                // Keeps every property key except vti_contenttypeorder and skipped names, but sets
                // each value to an empty string.
                Hashtable properties = new Hashtable(destinationFile.Item.Properties.Count);
                foreach (object key in destinationFile.Item.Properties.Keys)
                {
                    if ((key.ToString() != "vti_contenttypeorder") && !smfn.Contains(key.ToString()))
                    {
                        properties.Add(key, string.Empty);
                    }
                }
                srcFile = web.Files.Add(srcFile.Url, writeStream, properties, true);
            }
        }
        // Only when the list does not force checkout and ShouldCheckOut is true. A file that is
        // not checked out is checked out if a required field is still empty. A checked-out file is
        // checked in once all required fields have values.
        if (!srcFile.Item.ParentList.ForceCheckout && ShouldCheckOut())
        {
            if (srcFile.CheckOutType == SPFile.SPCheckOutType.None)
            {
                if (!CanCheckIn(srcFile))
                {
                    srcFile.CheckOut();
                }
            }
            else if (CanCheckIn(srcFile))
            {
                srcFile.CheckIn(null);
            }
        }
        return srcFile;
    }
    /// <summary>
    /// Returns silently unless the field exists as a user field on both items with the same value
    /// type. Each user is resolved in the target web by login via EnsureUser and stored with the
    /// target user ID and the source display name.
    /// </summary>
    private static void CopyUserField(SPListItem source, string field, SPWeb web, SPListItem destination)
    {
        if (!source.Fields.ContainsField(field))
        {
            return;
        }
        if (!destination.Fields.ContainsField(field))
        {
            return;
        }
        SPField sourceField = source.Fields.GetFieldByInternalName(field);
        if (sourceField.Type != SPFieldType.User)
        {
            return;
        }
        SPField destinationField = destination.Fields.GetFieldByInternalName(field);
        if (destinationField.Type != SPFieldType.User)
        {
            return;
        }
        System.Type fieldType = sourceField.FieldValueType;
        if (destinationField.FieldValueType != fieldType)
        {
            return;
        }
        if (fieldType == typeof(SPFieldUserValue))
        {
            object obj = source[field];
            // A null source value clears the destination field.
            if (obj == null)
            {
                destination[field] = null;
                return;
            }
            string userStr = obj.ToString();
            SPUser srcUser = new SPFieldUserValue(source.Web, userStr).User;
            try
            {
                SPUser destinationUser = web.EnsureUser(srcUser.LoginName);
                SPFieldUserValue uservalue = new SPFieldUserValue(web, destinationUser.ID, srcUser.Name);
                destination[field] = uservalue;
            }
            catch (System.Exception ex)
            {
                Tordatia.SharePoint.Diagnostics.EventLog.WriteEntry("Unable to copy user field " + field + StringResolver.ResolveString(-1162469352), ex);
            }
            return;
        }
        else if (fieldType == typeof(SPFieldUserValueCollection))
        {
            // For multi-user values, EnsureUser exceptions are not caught here, and the collection
            // is assigned only after every user resolves.
            SPFieldUserValueCollection srcValues = (SPFieldUserValueCollection)source[field];
            if (srcValues !=null)
            {
                SPFieldUserValueCollection destinationValues = new SPFieldUserValueCollection(web, null);
                foreach (SPFieldUserValue srcValue in srcValues)
                {
                    SPUser srcUser = srcValue.User;
                    SPUser destinationUser = web.EnsureUser(srcUser.LoginName);
                    SPFieldUserValue uservalue = new SPFieldUserValue(web, destinationUser.ID, srcUser.Name);
                    destinationValues.Add(uservalue);
                }

                destination[field] = destinationValues;
            }
            else
            {
                destination[field] = null;
            }
        }
        else
        {
            // Any other value type is logged as a warning and the destination field is left
            // unchanged.
            Tordatia.SharePoint.Diagnostics.EventLog.WriteEntry(string.Format("Unable to copy user field {0} with type {1}", field, fieldType), System.Diagnostics.EventLogEntryType.Warning);
        }
    }
    /// <summary>
    /// True only for an existing, checked-out file held by a user whose ID differs from the given
    /// user's; the user's own checkout does not count.
    /// </summary>
    internal static bool IsCheckedOutByOther(SPFile file, SPUser user)
    {
        return (file.Exists && (file.CheckOutType != SPFile.SPCheckOutType.None) && !(file.CheckedOutByUser.ID == user.ID));
    }
    internal static string GetCheckedOutErrorMessage(SPFile file)
    {
        // Placeholders are the file name, the checkout holder's account without claims prefix, and
        // the checkout date as dd/MM/yyyy.
        return string.Format(ResourceManager.GetResourceString("CheckoutFailedMessage"), file.Name, GetUserAccountName(file.CheckedOutByUser), file.CheckedOutDate.ToString("dd/MM/yyyy"));
    }
    internal static string GetCheckedOutWarningMessage(SPFile file)
    {
        return string.Format(ResourceManager.GetResourceString("DisplayCheckoutFailedMessage"), file.Name, GetUserAccountName(file.CheckedOutByUser), file.CheckedOutDate.ToString("dd/MM/yyyy"));
    }
    /// <summary>
    /// Normalises the farm property to "0", "1" or "A". Surrounding whitespace and a lowercase "a"
    /// are accepted. Any other value, or none, gives an empty string.
    /// </summary>
    internal static string GetPrintQuality()
    {
        string printQuality = Tordatia.SharePoint.Configuration.STSAdmProperty.GetProperty("PDFCONVERTER_SP_DECORATOR");
        if (!string.IsNullOrWhiteSpace(printQuality))
        {
            if ("0".Equals(printQuality.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return "0";
            }
            if ("1".Equals(printQuality.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return "1";
            }
            if ("A".Equals(printQuality.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return "A";
            }
        }
        return string.Empty;
    }
    /// <summary>
    /// True only when the property is present and parses as true. bool.Parse throws FormatException
    /// for other non-empty text such as "yes".
    /// </summary>
    static bool ShouldCheckOut()
    {
        bool checkout = false;
        string checkoutSetting = Tordatia.SharePoint.Configuration.STSAdmProperty.GetProperty("PDFCONVERTER_SP_SAVE_DISABLE_CHECKOUT");
        if (!string.IsNullOrEmpty(checkoutSetting) && bool.Parse(checkoutSetting))
        {
            checkout = true;
        }
        return checkout;
    }
    /// <summary>
    /// Returns false as soon as any required field of the item's content type has a null value. For
    /// example, one empty required field blocks check-in.
    /// </summary>
    static bool CanCheckIn(SPFile file)
    {
        foreach (SPField field in file.Item.ContentType.Fields)
        {
            if (field.Required && (file.Item[field.InternalName] == null))
            {
                return false;
            }
        }
        return true;
    }
}
