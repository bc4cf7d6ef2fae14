/*
 * Failure codes carried by TordatiaException; every member has an explicit number, and Unknown is
 * 0, which is also the enum's default value.
 */
namespace Tordatia.SharePoint.PDFEditor
{
	public enum ExceptionType
	{
		Unknown = 0,
		BrowserNotSupported = 1,
		FeatureNotEnabled = 2,
		ItemNotSelected = 3,
		InvalidList = 4,
		UnsupportedFileType = 5,
		FileCheckedOutByOtherUser = 6,
		DestinationPathTooLong = 7,
		InvalidDestination = 8,
		InvalidDestinationFolder = 9,
		UserDoesNotHaveRightsToDestinationFolder = 10,
		CheckoutFailed = 11,
		LicenseNotFound = 12
	}
}
