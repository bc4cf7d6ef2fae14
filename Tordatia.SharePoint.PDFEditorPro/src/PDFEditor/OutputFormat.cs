/*
 * Internal enum of target document formats PDF, DOCX, XLSX, PPTX, numbered 0 to 3.
 */
namespace Tordatia.SharePoint.PDFEditor
{
	internal enum OutputFormat
	{
		PDF = 0,
		DOCX = 1,
		XLSX = 2,
		PPTX = 3
	}
}
