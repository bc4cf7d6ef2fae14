/*
 * Maps fixed integer ids to the strings the code needs: query keys, browser names, markup,
 * percent-escapes with the characters they stand for, message pieces, and the watermark type names
 * Text, Image, File and Rtf.
 */
using System.Collections.Generic;
using Tordatia.SharePoint.PDFEditor;

/// <summary>
/// Texts the code refers to by number.
/// </summary>
static class StringResolver
{
    /// <summary>
    /// The table is filled once, at type initialization; a repeated id would make Add throw there.
    /// </summary>
    static readonly Dictionary<int, string> strings = new Dictionary<int, string>
    {
        { -1162471613, "TordatiaListId" },
        { -1162471594, "TordatiaItemId" },
        { -1162473059, "DocumentInfo" },
        { -1162473344, "IE" },
        { -1162473335, "InternetExplorer" },
        { -1162472738, "<br />" },
        { -1162472721, ResourceManager.EXCEPTION_GENERAL_ADMIN_GUIDE },
        { -1162474483, "/" },
        { -1162472567, "%2F" },
        { -1162472554, "+" },
        { -1162472546, "%2B" },
        { -1162472537, "=" },
        { -1162472529, "%3D" },
        { -1162472524, " " },
        { -1162472516, "%20" },
        { -1162466087, " The error has been written to the event log." },
        { -1162469352, " to the destination item." },
        { -1162470980, "{0};{1}" },
        { -1162469515, "Text" },
        { -1162466190, "Image" },
        { -1162466184, "File" },
        { -1162466172, "Rtf" }
    };

    /// <summary>
    /// The text with that number.
    /// </summary>
    internal static string ResolveString(int id)
    {
        // The indexer throws KeyNotFoundException for an id not in the table; it never returns
        // null.
        return strings[id];
    }
}
