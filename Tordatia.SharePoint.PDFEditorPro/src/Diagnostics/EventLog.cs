using System;
using System.Diagnostics;

namespace Tordatia.SharePoint.Diagnostics
{
	/// <summary>
	/// Writes errors and warnings of the PDF Editor to the Windows Application event log
	/// (under Mono: to the files of MONO_EVENTLOG_TYPE=local:DIR; without that variable Mono discards them).
	/// </summary>
	public static class EventLog
	{
		/// <summary>
		/// Event source of the entries.
		/// </summary>
		public const string SOURCE = "Tordatia PDF Editor";

		/// <summary>
		/// Writes an exception as an error entry.
		/// </summary>
		/// <param name="ex">Exception to write</param>
		public static void WriteEntry(Exception ex)
		{
			// ex.ToString() keeps the type, message, stack trace and inner exceptions in the
			// entry.
			WriteEntry(ex.ToString(), EventLogEntryType.Error);
		}

		/// <summary>
		/// Writes a message followed by an exception as an error entry.
		/// </summary>
		/// <param name="message">Message to write</param>
		/// <param name="ex">Exception to write</param>
		public static void WriteEntry(string message, Exception ex)
		{
			// The message goes on the first line and the full exception text follows on the next.
			WriteEntry(string.Format("{0}{1}{2}", message, Environment.NewLine, ex), EventLogEntryType.Error);
		}

		/// <summary>
		/// Writes a message as an entry of the given type.
		/// </summary>
		/// <param name="message">Message to write</param>
		/// <param name="type">Entry type</param>
		public static void WriteEntry(string message, EventLogEntryType type)
		{
			// If the source is not registered, the framework tries to create it, which needs
			// administrative rights.
			System.Diagnostics.EventLog.WriteEntry(SOURCE, message, type);
		}
	}
}
