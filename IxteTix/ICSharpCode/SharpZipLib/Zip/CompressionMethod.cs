namespace ICSharpCode.SharpZipLib.Zip
{
	/// <summary>
	/// Identifies the compression method used for an archive entry.
	/// </summary>
	public enum CompressionMethod
	{
		/// <summary>
		/// No compression will be performed.
		/// </summary>
		Stored = 0,
		/// <summary>
		/// Standard Zip compression.
		/// </summary>
		Deflated = 8,
		/// <summary>
		/// There is no official Deflate64 spec so this is not a known compression scheme.
		/// </summary>
		Deflate64 = 9,
		/// <summary>
		/// BZip2 compression
		/// </summary>
		BZip2 = 11,
		/// <summary>
		/// WinZip AES wrapper
		/// </summary>
		WinZipAES = 99
	}
}
