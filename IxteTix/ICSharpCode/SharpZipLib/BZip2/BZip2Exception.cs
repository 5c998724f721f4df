using System;

namespace ICSharpCode.SharpZipLib.BZip2
{
    /// <summary>
    /// BZip2Exception represents exceptions specific to BZip2 algorithm
    /// </summary>
    public class BZip2Exception : SharpZipBaseException
    {
        /// <summary>
        /// Initialise a new instance of BZip2Exception
        /// </summary>
		public BZip2Exception() : base()
		{
		}
	
        /// <summary>
        /// Initialise a new instance of BZip2Exception for a message
        /// </summary>
        /// <param name="message">See <see cref="Exception.Message"/></param>
		public BZip2Exception(String message) : base(message)
		{
		}
	}
}
