/*
 * Exception that carries an ExceptionType code, set by every constructor, so handlers can branch
 * on the code instead of parsing the message.
 */
using System;

namespace Tordatia.SharePoint.PDFEditor
{


	public class TordatiaException : Exception
	{
		#region Class Constructors

		public TordatiaException(ExceptionType type) : base()
		{
			_exceptionType = type;
		}

		public TordatiaException(ExceptionType type, string message): base (message)
		{
			_exceptionType = type;
		}

		public TordatiaException(ExceptionType type, string message, Exception innerException) : base(message, innerException)
		{
			_exceptionType = type;
		}
		#endregion
		
		#region ExceptionType Property
		/// <summary>
		/// Read-only after construction, since no setter exists.
		/// </summary>
		private ExceptionType _exceptionType;
		public ExceptionType ExceptionType
		{
			get{return _exceptionType;}
		}
		#endregion
	}
}
