using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal sealed class AesStringCipher : StringCipher, IDisposable
	{
  private readonly Aes mAes;

  private static readonly byte[] mSalt = new byte[]{ /* SALT_PLACEHOLDER */ };

  // Nonce (number only used once) as a security measure when generating a key each record
  private static readonly RandomNumberGenerator mNonce = RandomNumberGenerator.Create();

  internal AesStringCipher( byte[] key )
  {
    mAes = Aes.Create();
    mAes.Padding = PaddingMode.PKCS7;
    mAes.BlockSize = 128;

    mAes.Key = new Rfc2898DeriveBytes( key, mSalt, 64 ).GetBytes( 256/8 );
    mAes.IV = new Rfc2898DeriveBytes( mSalt, key, 32 ).GetBytes( 128/8 );
    mAes.Mode = System.Security.Cryptography.CipherMode.CBC;
  }

  internal static byte[] CreateSalt()
  {
    var keyBuffer = new byte[ 256/8 ];
    mNonce.GetBytes( keyBuffer );

    return keyBuffer;
  }

  internal override string Encrypt( string input )
  {
    if ( input == null )
      return null;

    // Convert the string to binary
    var inputBytes = Encoding.UTF8.GetBytes( input );

    // Generate a random seed nonce
    var nonce = new byte[ 12 ];
    mNonce.GetBytes( nonce );

    // Obtain key
    var keyBytes = mAes.Key;

    // XOR the key with the salt
    var keyMask = new byte[ keyBytes.Length ];
    for ( var i = 0; i < keyBytes.Length; i++ )
      keyMask[ i ] = ( byte )( mSalt[ i%mSalt.Length ] ^ keyBytes[ i ] ^ nonce[ i%nonce.Length ] );

    // Initialize encryption
    byte[] outputBytes;

    using ( var encryptor = mAes.CreateEncryptor( keyMask, mAes.IV ) )
      outputBytes = encryptor.TransformFinalBlock( inputBytes, 0, inputBytes.Length );

    // XOR the output with the seed
    for ( var i = 0; i < outputBytes.Length; i++ )
      outputBytes[ i ] ^= nonce[ i%nonce.Length ];

    return StringDecoder.DecodeString( "", 61909 ) + Convert.ToBase64String( nonce ) + Convert.ToBase64String( outputBytes );
  }

  internal override string Decrypt( string input )
  {
    if ( input == null || !input.StartsWith( StringDecoder.DecodeString( "", 61701 ) ) )
      return null;

    // Convert the nonce to a binary
    var nonceBytes = Convert.FromBase64String( input.Substring( 4, 16 ) );

    // XOR the key with the salt
    var keyBytes = mAes.Key;

    // XOR the key with the salt
    var keyMask = new byte[ keyBytes.Length ];
    for ( var i = 0; i < keyBytes.Length; i++ )
      keyMask[ i ] = ( byte )( mSalt[ i%mSalt.Length ] ^ keyBytes[ i ] ^ nonceBytes[ i%nonceBytes.Length ] );

    // Convert input to binary
    var inputBytes = Convert.FromBase64String( input.Substring( 20 ) );

    // XOR the input-output with the nonce
    for ( var i = 0; i < inputBytes.Length; i++ )
      inputBytes[ i ] ^= nonceBytes[ i%nonceBytes.Length ];

    // Initialize encryption
    using ( var decryptor = mAes.CreateDecryptor( keyMask, mAes.IV ) )
      return Encoding.UTF8.GetString( decryptor.TransformFinalBlock( inputBytes, 0, inputBytes.Length ) );
  }

  public void Dispose()
  {
    mAes?.Dispose();
  }
}
