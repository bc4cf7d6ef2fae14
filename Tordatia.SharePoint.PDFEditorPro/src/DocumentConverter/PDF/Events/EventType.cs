/*
 * Enumerates the PDF event kinds distinguished here: insert, open and update.
 */
namespace Tordatia.SharePoint.DocumentConverter.PDF.Events
{
	public enum EventType
	{
		Insert,
		Open,
		Update
	}
}
