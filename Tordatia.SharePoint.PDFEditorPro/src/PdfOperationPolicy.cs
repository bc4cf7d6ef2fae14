/*
 * Decides, for one SharePoint list item and event type, whether watermarking and/or security
 * should be applied to a generated file. The constructor reads the list-level watermark and
 * security configuration and the site-level realtime settings through settings helpers. Each
 * feature is switched off when its settings are missing. Callers then ask ShouldApplyToUser or
 * ShouldApplyToFormat. These combine the enabled flags, the configuration checks, per-item filter
 * results (evaluated once and cached) and an account exclusion list. All queries depend on fields
 * the constructor fills, so they are only meaningful on a fully constructed instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Tordatia.SharePoint.PDFEditor;

sealed class PdfOperationPolicy
{
    string[] watermarkerAccounts;
    /// <summary>
    /// Tri-state filter caches: null means the item has not been checked against the filter yet.
    /// The first call to the matching FilterMatches method fills the cache, and the stored value is
    /// reused for the life of the instance.
    /// </summary>
    bool? bWatermarkFilterMatch = null;
    bool? bSecurityFilterMatch = null;
    bool bWatermarkEnabled, bSecurityEnabled, bSecurityApplyWhenEditing, bWatermarkApplyWhenEditing;
    /// <summary>
    /// PDF is the default output format whenever configuration is not read (feature disabled or
    /// settings missing) or the configured format list is empty.
    /// </summary>
    List<OutputFormat> lWatermarkOutputFormats = new List<OutputFormat> { OutputFormat.PDF };
    List<OutputFormat> lSecurityOutputFormats = new List<OutputFormat> { OutputFormat.PDF };
    Tordatia.SharePoint.DocumentConverter.PDF.Watermarker.Settings[] watermarkerSettings;
    Tordatia.SharePoint.DocumentConverter.PDF.Filter.Settings[] watermarkerFilterSettings;
    Tordatia.SharePoint.DocumentConverter.PDF.Security.Settings securitySettings;
    Tordatia.SharePoint.DocumentConverter.PDF.Filter.Settings[] securityFilterSettings;
    Tordatia.SharePoint.DocumentConverter.PDF.Watermarker.RealtimeSettings[] realtimeSettings;
    SPWeb Web;
    SPList CurrentList;
    SPListItem CurrentListItem;
    Tordatia.SharePoint.DocumentConverter.PDF.Events.EventType eventType;
        
    /// <summary>
    /// Order matters: both flags start false and the account cache is cleared, so the configure
    /// methods below are the only place the features can be switched on. Realtime settings are read
    /// last and are only used by IsCurrentUserExcluded.
    /// </summary>
    internal PdfOperationPolicy(SPWeb web, SPList list, SPListItem listItem, Tordatia.SharePoint.DocumentConverter.PDF.Events.EventType eventType)
    {
        this.Web = web;
        this.CurrentList = list;
        this.CurrentListItem = listItem;
        this.eventType = eventType;
        WatermarkerAccounts = null;
        SetWatermarkEnabled(false);
        SetSecurityEnabled(false);
        configureWatermarker();
        configureSecurity();
        configureRealtimeSite();
    }
    public bool IsWatermarkConfigured()
    {
        // Reading WatermarkerAccounts may run calculateAccounts. For an unrecognised watermark
        // type, that call switches bWatermarkEnabled off and leaves the account array null, so
        // this returns false.
        return WatermarkerSettings != null && WatermarkerAccounts != null && WatermarkerAccounts.Length > 0;
    }
    public bool IsWatermarkEnabled()
    {
        return bWatermarkEnabled;
    }
    public void SetWatermarkEnabled(bool value)
    {
        bWatermarkEnabled = value;
    }
    public bool IsWatermarkApplicable()
    {
        // Short-circuit order keeps the filter from being evaluated against the list item unless
        // watermarking is both enabled and configured.
        return IsWatermarkEnabled() && IsWatermarkConfigured() && WatermarkFilterMatches();
    }
    bool IsWatermarkFormat(OutputFormat format)
    {
        return lWatermarkOutputFormats.Contains<OutputFormat>(format);
    }
    public bool WatermarkFilterMatches()
    {
        // A null or empty filter set matches every item. Otherwise the current item is evaluated
        // against the filter settings once, and later calls return the cached answer even if the
        // filter settings change.
        if (!bWatermarkFilterMatch.HasValue)
        {
            if ((WatermarkerFilterSettings == null) || (WatermarkerFilterSettings.Length == 0))
            {
                bWatermarkFilterMatch = true;
            }
            else
            {
                bWatermarkFilterMatch = new Tordatia.SharePoint.DocumentConverter.PDF.Filter.ListItem(pCurrentListItem, WatermarkerFilterSettings, Tordatia.SharePoint.DocumentConverter.PDF.Filter.CustomField.DefaultCustomFields).SatisfiesFilter;
            }
        }
        return bWatermarkFilterMatch.Value;
    }
    public bool HasSecuritySettings()
    {
        return SecuritySettings != null;
    }
    public bool IsSecurityEnabled()
    {
        return bSecurityEnabled;
    }
    public void SetSecurityEnabled(bool value)
    {
        bSecurityEnabled = value;
    }
    public bool IsSecurityApplicable()
    {
        return IsSecurityEnabled() && HasSecuritySettings() && SecurityFilterMatches();
    }
    bool IsSecurityFormat(OutputFormat format)
    {
        return lSecurityOutputFormats.Contains<OutputFormat>(format);
    }
    public bool SecurityFilterMatches()
    {
        // Same caching rule as WatermarkFilterMatches, but applied to the security filter
        // settings.
        if (!bSecurityFilterMatch.HasValue)
        {
            if ((SecurityFilterSettings == null) || (SecurityFilterSettings.Length == 0))
            {
                bSecurityFilterMatch = true;
            }
            else
            {
                bSecurityFilterMatch = new Tordatia.SharePoint.DocumentConverter.PDF.Filter.ListItem(pCurrentListItem, SecurityFilterSettings, Tordatia.SharePoint.DocumentConverter.PDF.Filter.CustomField.DefaultCustomFields).SatisfiesFilter;
            }
        }
        return bSecurityFilterMatch.Value;
    }
    public bool IsCurrentUserExcluded()
    {
        string accounts;
        string login;
        string userAccounts = null;
        if ((RealtimeSettings != null) && (RealtimeSettings.Length != 0) && (RealtimeSettings[0].UserAccounts != null))
        {
            userAccounts = RealtimeSettings[0].UserAccounts;
        }
        else
        {
            userAccounts = Tordatia.SharePoint.DocumentConverter.PDF.Watermarker.RealtimeSettings.SystemAccount;
        }
        // An empty (non-null) UserAccounts string does not fall back to the system account, so in
        // that case no user is excluded.
        if (!string.IsNullOrEmpty(userAccounts))
        {
            foreach (var accountLogin in userAccounts.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrEmpty(accountLogin))
                {
                    accounts = accountLogin;
                    if (accounts.Contains(@"\"))
                    {
                        accounts = accounts.Substring(accounts.IndexOf(@"\") + 1);
                    }
                    login = pWeb.CurrentUser.LoginName;
                    if (login.Contains(@"\"))
                    {
                        login = login.Substring(login.IndexOf(@"\") + 1);
                    }
                    if (login.Equals(accounts, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        return false;
    }
    public bool ShouldApplyToUser()
    {
        // An excluded user never gets processing. Otherwise it is enough for either feature to be
        // applicable.
        return (!IsCurrentUserExcluded() && (IsWatermarkApplicable() || IsSecurityApplicable()));
    }
    public bool ShouldApplyToFormat(string fullName)
    {
        if (ShouldApplyToUser())
        {
            // Takes the text after the last dot and lowercases it. For "report.v2.PDF" this gives
            // "pdf", which parses case-insensitively to OutputFormat.PDF. A name with no dot, or
            // whose only dot is at index 0, yields an empty extension that fails to parse, so the
            // method returns false.
            string fileExt = fullName.LastIndexOf(".") > 0 ? fullName.Substring(fullName.LastIndexOf(".") + 1).ToLower() : string.Empty;
            OutputFormat format;
            if (!System.Enum.TryParse(fileExt, true, out format))
            {
                return false;
            }
            // A format only counts for a feature that is itself applicable. A format listed only
            // for watermarking gives false when only security applies.
            return (IsWatermarkApplicable() && IsWatermarkFormat(format)) || (IsSecurityApplicable() && IsSecurityFormat(format));
        }
        return false;
    }
    public bool IsSecurityApplyWhenEditing()
    {
        return bSecurityApplyWhenEditing;
    }
    public void SetSecurityApplyWhenEditing(bool value)
    {
        bSecurityApplyWhenEditing = value;
    }
    public bool IsWatermarkApplyWhenEditing()
    {
        return bWatermarkApplyWhenEditing;
    }
    public void SetWatermarkApplyWhenEditing(bool value)
    {
        bWatermarkApplyWhenEditing = value;
    }
    Tordatia.SharePoint.DocumentConverter.PDF.Watermarker.Settings[] WatermarkerSettings
    {
        get { return watermarkerSettings; }
        set { watermarkerSettings = value; }
    }
    Tordatia.SharePoint.DocumentConverter.PDF.Filter.Settings[] WatermarkerFilterSettings
    {
        get { return watermarkerFilterSettings; }
        set { watermarkerFilterSettings = value; }
    }
    Tordatia.SharePoint.DocumentConverter.PDF.Security.Settings SecuritySettings
    {
        get { return securitySettings; }
        set { securitySettings = value; }
    }
    Tordatia.SharePoint.DocumentConverter.PDF.Filter.Settings[] SecurityFilterSettings
    {
        get { return securityFilterSettings; }
        set { securityFilterSettings = value; }
    }
    Tordatia.SharePoint.DocumentConverter.PDF.Watermarker.RealtimeSettings[] RealtimeSettings
    {
        get { return realtimeSettings; }
        set { realtimeSettings = value; }
    }
    /// <summary>
    /// Computed lazily on first read once watermark settings exist. Once set, the array is not
    /// recalculated.
    /// </summary>
    string[] WatermarkerAccounts
    {
        get
        {
            if ((WatermarkerSettings != null) && (watermarkerAccounts == null))
            {
                calculateAccounts();
            }
            return watermarkerAccounts;
        }
        set { watermarkerAccounts = value; }
    }
    SPWeb pWeb
    {
        get { return Web; }
        set { Web = value; }
    }
    SPList pList
    {
        get { return CurrentList; }
        set { CurrentList = value; }
    }
    SPListItem pCurrentListItem
    {
        get { return CurrentListItem; }
        set { CurrentListItem = value; }
    }
    Tordatia.SharePoint.DocumentConverter.PDF.Events.EventType pEventType
    {
        get { return eventType; }
        set { eventType = value; }
    }
    /// <summary>
    /// Reads security configuration for the event type. An enabled feature without settings is
    /// disabled and returns early, keeping the PDF default and no filters. Configured format names
    /// are parsed case-insensitively. Unknown names are skipped silently, so a list containing only
    /// unknown names leaves no format at all.
    /// </summary>
    void configureSecurity()
    {
        using (var helper = new Tordatia.SharePoint.DocumentConverter.PDF.Events.Configuration.SecurityListSettingsHelper(pList))
        {
            SetSecurityEnabled(helper.GetEnabled(pEventType));
            if (IsSecurityEnabled())
            {
                SecuritySettings = helper.GetSettings(pEventType);
                if (SecuritySettings == null)
                {
                    SetSecurityEnabled(false);
                    return;
                }
                string formats = helper.GetSettingsFormats(pEventType);
                if (string.IsNullOrEmpty(formats))
                {
                    lSecurityOutputFormats = new List<OutputFormat> { OutputFormat.PDF };
                }
                else
                {
                    lSecurityOutputFormats = new List<OutputFormat>();
                    // Example: "pdf, Pdf" parses both entries after trimming and adds PDF twice.
                    // Duplicates do not affect the Contains check in IsSecurityFormat.
                    foreach (var formatString in formats.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        try
                        {
                            OutputFormat format = (OutputFormat)System.Enum.Parse(typeof(OutputFormat), formatString.Trim(), true);
                            lSecurityOutputFormats.Add(format);
                        }
                        catch
                        {
                        }
                    }
                }
                SetSecurityApplyWhenEditing(helper.GetApplyWhenEditing(pEventType));
                SecurityFilterSettings = helper.GetFilterSettings(pEventType);
            }
        }
    }
    /// <summary>
    /// Same steps as configureSecurity. The difference is that an empty settings array, not just
    /// null, also disables watermarking.
    /// </summary>
    void configureWatermarker()
    {
        using (var helper = new Tordatia.SharePoint.DocumentConverter.PDF.Events.Configuration.WatermarkerListSettingsHelper(pList))
        {
            SetWatermarkEnabled(helper.GetEnabled(pEventType));
            if (IsWatermarkEnabled())
            {
                WatermarkerSettings = helper.GetSettings(pEventType);
                if ((WatermarkerSettings == null) || (WatermarkerSettings.Length == 0))
                {
                    SetWatermarkEnabled(false);
                    return;
                }
                string formats = helper.GetSettingsFormats(pEventType);
                if (string.IsNullOrEmpty(formats))
                {
                    lWatermarkOutputFormats = new List<OutputFormat> { OutputFormat.PDF };
                }
                else
                {
                    lWatermarkOutputFormats = new List<OutputFormat>();
                    foreach (var formatString in formats.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        try
                        {
                            OutputFormat format = (OutputFormat)System.Enum.Parse(typeof(OutputFormat), formatString.Trim(), true);
                            lWatermarkOutputFormats.Add(format);
                        }
                        catch
                        {
                        }
                    }
                }
                SetWatermarkApplyWhenEditing(helper.GetApplyWhenEditing(pEventType));
                WatermarkerFilterSettings = helper.GetFilterSettings(pEventType);
            }
        }
    }
    /// <summary>
    /// Site-level realtime settings, read from the web rather than the list.
    /// </summary>
    void configureRealtimeSite()
    {
        using (var helper = new Tordatia.SharePoint.DocumentConverter.PDF.Events.Configuration.RealtimeSiteSettingsHelper(pWeb))
        {
            RealtimeSettings = helper.GetSettings();
        }
    }
    /// <summary>
    /// Only the first watermark setting's type is examined. Each recognised type sets the single
    /// wildcard account "*", which makes IsWatermarkConfigured true. Any other type switches
    /// watermarking off and leaves the accounts null.
    /// </summary>
    void calculateAccounts()
    {
        if ((WatermarkerSettings == null) || (WatermarkerSettings.Length == 0))
        {
            return;
        }
        Tordatia.SharePoint.DocumentConverter.PDF.Watermarker.Settings setting = WatermarkerSettings[0];
        string watermarkType = setting.WatermarkType;
        if (watermarkType == StringResolver.ResolveString(-1162469515))
        {
            WatermarkerAccounts = new string[] { "*" };
        }
        else if (watermarkType == StringResolver.ResolveString(-1162466190))
        {
            WatermarkerAccounts = new string[] { "*" };
        }
        else if (watermarkType == StringResolver.ResolveString(-1162466184))
        {
            // Both branches assign the same wildcard, so the content's file extension does not
            // change the result.
            if (setting.Content.ToLower().EndsWith(".pdf"))
            {
                WatermarkerAccounts = new string[] { "*" };
            }
            else
            {
                WatermarkerAccounts = new string[] { "*" };
            }
        }
        else if (watermarkType == StringResolver.ResolveString(-1162466172))
        {
            WatermarkerAccounts = new string[] { "*" };
        }
        else
        {
            SetWatermarkEnabled(false);
        }
    }
}
