using System.Diagnostics;

namespace Tordatia.SharePoint.Diagnostics
{
	/// <summary>
	/// Writes trace messages of the PDF Editor to the trace log (the listeners of System.Diagnostics.Trace).
	/// </summary>
	public static class TraceProvider
	{
		/// <summary>
		/// Importance of a trace message.
		/// </summary>
		public enum TraceSeverity
		{
			/// <summary>
			/// The member name becomes part of the trace category, so renaming a member changes
			/// what listeners filter on.
			/// </summary>
			Medium,
			High
		}

		/// <summary>
		/// Writes a trace message of medium importance.
		/// </summary>
		/// <param name="message">Message to write</param>
		public static void WriteTrace(string message)
		{
			WriteTrace(message, TraceSeverity.Medium);
		}

		/// <summary>
		/// Writes a trace message with the given importance as its category.
		/// </summary>
		/// <param name="message">Message to write</param>
		/// <param name="severity">Importance of the message</param>
		public static void WriteTrace(string message, TraceSeverity severity)
		{
			// The category is "Tordatia Medium" or "Tordatia High".
			Trace.WriteLine(message, string.Format("Tordatia {0}", severity));
		}
	}
}
