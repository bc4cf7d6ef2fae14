/*
 * Distinguishes two kinds of custom filter field: Text and CurrentUser.
 */
namespace Tordatia.SharePoint.DocumentConverter.PDF.Filter
{
	public enum CustomFieldType { Text, CurrentUser }
}
