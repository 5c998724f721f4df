using System.IO;

namespace ICSharpCode.SharpZipLib.BZip2 {
    /// <summary>
    /// A simple class the hides much of the complexity of creating a BZip2 compressed stream.
    /// </summary>
    /// <remarks>
    /// You should consider using the BZip2InputStream or OutputStream for more flexibity.
    /// </remarks>
    public sealed class BZip2 {

        /// <summary>
        /// Decompress the <paramref name="instream">input</paramref> writing
        /// uncompressed data to the <paramref name="outstream">output stream</paramref>
        /// </summary>
        /// <param name="instream">The readable stream containing data to decompress.</param>
        /// <param name="outstream">The output stream to receive the decompressed data.</param>
        public static void Decompress(Stream instream, Stream outstream) {
            BZip2InputStream localInputStream = new BZip2InputStream(instream);
            int nextByte = localInputStream.ReadByte();
            // Copies a byte at a time until ReadByte returns -1.
            while (nextByte != -1) {
                outstream.WriteByte((byte)nextByte);
                nextByte = localInputStream.ReadByte();
            }
            // Both streams are left open, so the caller owns and closes them.
            outstream.Flush();
        }
        
         /// <summary>
         /// Compress the <paramref name="instream">input stream</paramref> sending
         /// result data to <paramref name="outstream">output stream</paramref>
         /// </summary>
         /// <param name="instream">The readable stream to compress.</param>
         /// <param name="outstream">The output stream to receive the compressed data.</param>
         /// <param name="blockSize">The block size to use.</param>
         /// <remarks>Valid block sizes are in the range 1..9, with 1 giving 
         /// the lowest compression and 9 the highest.</remarks>
         public static void Compress(Stream instream, Stream outstream, int blockSize) {
                // Empty input still creates and closes the compressor.
                int nextByte = instream.ReadByte();
                BZip2OutputStream localOutputStream = new BZip2OutputStream(outstream, blockSize);
                while (nextByte != -1) {
                    localOutputStream.WriteByte((byte)nextByte);
                    nextByte = instream.ReadByte();
                }
                // Unlike Decompress, this closes instream. Closing the compressor is what writes
                // out the final block, so it must come last.
                instream.Close();
                localOutputStream.Close();
            }

         }
}
