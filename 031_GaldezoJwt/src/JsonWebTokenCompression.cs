namespace Galdezo.Jwt;

/// <summary>
/// Algorithms used to compress data.
/// </summary>
public enum JweCompression
{
    /// <summary>
    /// No compression applied.
    /// </summary>
    None = 0,

    /// <summary>
    /// Deflate is a lossless data compression algorithm that uses a combination of the LZ77 algorithm and Huffman coding. It is widely used in file compression formats like ZIP and GZIP to reduce file sizes without losing data.
    /// </summary>
    Deflate = 1,

    /// <summary>
    /// GZip is a file format and software application used for data compression and decompression. It is built on the DEFLATE algorithm, which is a combination of LZ77 and Huffman coding. GZip is commonly used for compressing files on UNIX-like systems to save disk space and reduce file transfer times.
    /// </summary>
    GZip = 2
}
