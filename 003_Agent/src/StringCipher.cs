/// <summary>
/// Contract for string ciphers: Encrypt turns text into encoded text and Decrypt turns that text
/// back.
/// </summary>
internal abstract class StringCipher
{
  internal abstract string Encrypt( string input );
  internal abstract string Decrypt( string input );
}
