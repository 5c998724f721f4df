using System;

namespace IxteTix {
	
	/// <summary>
	/// Separates database failures from general IxteTixException errors.
	/// </summary>
	public class WiRNSDBException : Exception {
		public WiRNSDBException(string init) : base(init) { }
	} 
	
	public class IxteTixException : Exception {
		public IxteTixException(string init) : base(init) { }
	} 
}
