using System;

namespace ICSharpCode.SharpZipLib
{
	/// <summary>
	/// Base class for all library exceptions
	/// </summary>
	public class SharpZipBaseException : ApplicationException
	{
		/// <summary>
		/// Initialise a new instance of SharpZipBaseException
		/// </summary>
		public SharpZipBaseException() : base()
		{
		}
	
		/// <summary>
		/// Initialise a new instance of SharpZipBaseException.
		/// </summary>
        /// <param name="msg">See <see cref="Exception.Message"/></param>
		public SharpZipBaseException(string msg) : base(msg)
		{
		}

		/// <summary>
		/// Initialise a new instance of ApplicationException specifying a message and
        /// inner exception.
		/// </summary>
        /// <param name="message">See <see cref="Exception.Message"/></param>
		/// <param name="innerException">Specifies the inner exception to be stored.</param>
		public SharpZipBaseException(string message, Exception innerException) : base(message, innerException)
		{
		}	
	}
}
