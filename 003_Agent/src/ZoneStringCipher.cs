/*
 * Encrypts strings with AES-256 in CBC mode, using key material derived from a zone's ID and
 * Device values, and mixes in a fresh 12-byte random seed on each call. Encrypt derives a master
 * key with PBKDF2, XORs it with the static salt and the seed, encrypts, XORs the ciphertext with
 * the seed again, and emits a text prefix, the Base64 seed and the Base64 ciphertext. Decrypt
 * reads that layout at fixed offsets and undoes the steps in reverse order. Both methods must
 * therefore derive the key and IV identically.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Galdezo.Agent.BLL;

internal sealed class ZoneStringCipher : StringCipher
{
  /// <summary>
  /// Only the zone's ID and Device are read, and they are read on every call because no key is
  /// cached. If either value changes, earlier outputs no longer decrypt to the same text.
  /// </summary>
  private readonly Zone mZone;

  // Use a secret salt for additional security. Do not use an empty array since brute-forcing is trivial.
  private static readonly byte[] mSalt = Encoding.ASCII.
         GetBytes( "=>SJMG?D:L<y~Gkvf~*lL" +
      "udP\'@.a`}(4dL7LEB<IN}W<\\" +
      "<sM8V)_K<H#;D\'Rw?sidlTxbSv" +
      "u;oo:6kY**dj{Q,:|_X$?k#j~x;" +
      ",FzVEC(ts\\Va)r#+;ck.n)&-9" +
      "]pN#2\'b4r!R=Por\"BG2s<2.gNmq" +
      "+fs@c\'WN\'j{>h?%%`;[j<H~J.}-" +
      "wE(^R14`&3*Ka]\\|,.6}ENC1:F\'" +
      "\'l%TFwI6I;r$F2Q.Zn:8+M%RZuL$" +
      "6V~8n*Q=mLXAK<.7ZtphNz\"e$e-" +
      "L&|P`}J//YWg[EcsZ:!+nck*/Mk" +
      "f#/O)R\\n4Dh:#@%zl`]FuNV]_^@(" +
      "_L<Hs2M%&,JsXC+_6)<?zZ{^%z~X" +
      "lzkf<k19X]41@~(x<77?0{~J}p&q1" +
      "Mm+k7%,5G6m-s#1l8z@Ew7+J3b7@/" +
      "UDUFkuY259q*RM~`Bk!|dI**Aj z8(" +
      "7B\\/-<CBH;VE\'+A~d;ZlN/T@-?@F9(;" +
      "OR2Q$kU2[]8sDA3f|f5rMox`),L^(`<" +
      "7LxCWGo#+7.9Hg*k;MO)-PC5\'=[eDm" +
      ";hqhSQi%Ey;Nx:x,&jA\'/m~{[s=#z[&/}" +
      "<);iDg%X5w5v2>Nmo:Nn`bu[}&wr8rt" +
      "qt$G2Gb)}2k|AJ6mCKqEtmQ|vdd|a#\\%," +
      "*2a)-;\"E`|B*]Og\'_d),xO|Fx8H~NdW\'\"" +
      "A%M{U&.R[sjn?clz<a;Or0v7:](B6<-~" +
      "p1rph]7Luv(\'c%g]On{dZYXq#TU$8%6J</" +
      "REMxfJl#.!8nW\'kK4v:.0{Av6d7%4LD#\\" +
      "0Q.1]T@9<dX;DC^}MKxHTvbd&tT&AQ\\* 8" +
      "/=H)8e1}vL/PO|K)u?`WP*4Yb{F\"k!6" +
      "9I@=Q^8cjBUN\'-,>8vUQ;_/~]]jWsyv%>" +
      "4!ZdvlnV[[f]gsDQzC|J}OJrF6,S]b$E" +
      "B{MYmhQHvA6FbE93JbW:S{Y@STL8n>Of\\" +
      "*og1!^C6{12OPu@\'{JqV]=x4}{?7{--t\"" +
      "=ck+WTa7n+Lke4ZsUwY_*_i[ZE99^h w" +
      " \'z:K`I<&r;+V&kG]dw8o1SlxL7%e~O" +
      "G<o01%jDg[{@|imnV5?xASW^NJ1M34X" +
      "RSA>Ba+B;|FTD,uo)Df+n%n>}!q`8PZud" +
      "rG(0HW67dB|!w%.(2\'GK|H$^liueXglw" +
      "z\\l@)t]=9Tj:%:^FcIo3)Obsi>L_wKxeg" +
      "&DX,W KD2H*M4FZ`.kQvTRck~wJ-WH+}" +
      "-67_z--Byr(GQN=}Rb,DQWBKvG5g3k!LY" +
      "{Y>`0cOng.rRKodj*6wY5(j>Cfe9*w<xP" +
      "%__,oN7y(5u;&{e>YAY1WP=1wMg|Z_(c8" +
      "Lr~ )pO.\"l5tK:|2M^fwqrB*z)z,R~K{_<" +
      "3iU!YFt-8OX?Cnz.&dDa^=:#he>4DelVG" +
      "W{Ag~~cA13MU!<AFGvi|1VmE0{tr*q#4^" +
      "yfFA!2wut-op<f^iM{+Vh|a=XQr\"{*@E" +
      ".]i+:nH+vvLD@f<d^1-Xf,n~A];@3z`q(.tz:6v" +
      "HOW$=~?rCE<pB!:22uQ(I-SZG7N1G</LP" +
      "7:~p;6>(~E3\"[#5E0I^\"0b{iF/u+3iR5C}iy5 " +
      "hvl6gsy^2qp_=<}Hg16<3mT!{9=^|j`mk" +
      "]eMCmh]MdUhLIr-0%a[^wlUOBW}5hzQ}9" +
      "h&$Z%0i*I`rFXt6SHs^rt+*;]g}*}Oi#" +
      "`_=+$/S{]`c^pxrr\'B19-**l]FGPE:~,5{" +
      ")I1wg$|V?Rwmq[Rz<N##Iq&p<<!1-eaw" +
      "=\'t}IQOP0u?O.SsM&gW#0/%^[JS0(X$g~" +
      "N`XCw!!sRM:6\\|a0r<iU{0}kX_e7SU!{F" +
      "1ns:$2A\"/3\\2S\"lt_us}6%,Gc^e1+7y" +
      "F+`qB~$&4VV#6%m+7?3m3J5),mwu8&C{a" +
      "6\'(TAfHWQx[7?BLk|]9(jh0VJD;0y_(*s" +
      "Kd*a,r;UlntvbAm@Ef^/|BXzZoLs^:-gB" +
      "175ir;8RB@_Q}pU{~|:^u,eK,Fy3#|,\\Jt" +
      "cE!SXK+#tRH+?YpPeV9<Nc/KAq}9Xvxs=" +
      "?zNJr[x7DzhH).94Aya6Bc{_+Ck[Pqv`9=+" +
      "1!jt6?!nZet27Ty-_]{$}oaas>.]w1zo(" +
      "mq.%]/T& FM~B}&Sm^ys,q;o87<77&#mk" +
      "(DYC^Y`_[X%b!|P,$7A@lR3o7]7v*`!P1" +
      "GY#.gdrV4#?WadZu=HVY4/toqE}{ A$4.Z" +
      "5B)y6Mc2Zcy*TLxPj{m2CnNieP+(Q;lG," +
      "f0+S|f#1|\"5jS1<Z@8n#IfGU~:b&PkkS " +
      "A6xXA!&_0W*51sMP+R%n@5iux yKiQBB_" +
      "BvnYRuqOO-#KQoj6)aRqWk yUl>sMH?Mn}" +
      "v=el`k;<]LP#PkQK_8lobbt+7F2\'xl\'GNx" +
      "o#F\'uPer1\"^/+-6P^`$Us?sC+boN;Ai%" +
      "G1LUfl(_anU2Wv{Cvuir^Yjafvx_9sIL#" +
      "9JbUX3_EB]2&O_S^c3D}Eu-[|\'65%-LR" +
      "-K)RCC#HeyV:;#`:4p=G,5a0)m=O)euGnm" +
      "iL<v2PT5RQY&_{R+F2an;h=h\\y{wBE\" S" );

  internal ZoneStringCipher( Zone zone )
  {
    mZone = zone;
  }

  internal override string Encrypt( string input )
  {
    if ( input == null )
      return null;

    // Convert the string to binary
    var inputBytes = Encoding.UTF8.GetBytes( input );

    // Uses PBKDF2 with the library's default iteration count. The password is the zone ID text
    // plus a fixed suffix, and the salt is the Device bytes. The 32 bytes it produces give an
    // AES-256 key.
    var masterKey = new Rfc2898DeriveBytes( mZone.ID.ToString() + "_smartedge_galdezo", mZone.Device.ToByteArray() ).GetBytes( 256/8 );

    // Generate a random seed
    var seed = new byte[ 12 ];

    // A new seed on every call means two encryptions of the same text differ in both the key used
    // and the output.
    using ( var seedGenerator = RandomNumberGenerator.Create() )
      seedGenerator.GetBytes( seed );

    var seedPepper = new byte[ masterKey.Length ];
    
    // Each key byte is XORed with the salt byte and the seed byte at its position, taken modulo
    // their lengths. The 12-byte seed repeats, so key bytes 0, 12 and 24 all share seed[0].
    for ( var i = 0; i < masterKey.Length; i++ )
      seedPepper[ i ] = ( byte )( mSalt[ i%mSalt.Length ] ^ masterKey[ i ] ^ seed[ i%seed.Length ] );

    masterKey = seedPepper;

    using ( var aes = Aes.Create() )
    {
      aes.Padding = PaddingMode.PKCS7;
      aes.BlockSize = 128;

      aes.Key = masterKey;
      // The IV depends only on the zone, with the roles swapped: Device text plus a suffix is the
      // password and the ID bytes are the salt. Its 16 bytes match the 128-bit block size.
      aes.IV = new Rfc2898DeriveBytes( mZone.Device.ToString() + "_galdezo_smartedge", mZone.ID.ToByteArray() ).GetBytes( 128/8 );
      aes.Mode = System.Security.Cryptography.CipherMode.CBC;

      byte[] outputBytes;

      // PKCS7 always pads up to a whole block, so 5 UTF-8 bytes become 16 and 16 bytes become 32.
      using ( var encryptor = aes.CreateEncryptor( aes.Key, aes.IV ) )
        outputBytes = encryptor.TransformFinalBlock( inputBytes, 0, inputBytes.Length );

      // The ciphertext is XORed with the repeating seed after encryption, so Decrypt has to remove
      // this layer before it runs AES.
      for ( var i = 0; i < outputBytes.Length; i++ )
        outputBytes[ i ] ^= seed[ i%seed.Length ];

      // Twelve seed bytes encode to exactly 16 Base64 characters with no padding. This fixed width
      // lets Decrypt read the seed at characters 4 to 19 and the ciphertext from character 20 on.
      return StringDecoder.DecodeString( "", 58297 ) + Convert.ToBase64String( seed ) + Convert.ToBase64String( outputBytes );
    }
  }

  internal override string Decrypt( string input )
  {
    // Null input, or text without the expected prefix, returns null. Malformed text after the
    // prefix throws instead: a string shorter than 20 characters fails in Substring, bad Base64
    // fails in Convert, and a padding mismatch fails in the decryptor with CryptographicException.
    if ( input == null || !input.StartsWith( StringDecoder.DecodeString( "", 60711 ) ) )
      return null;

    // Rederives the same zone master key as Encrypt. The seed read below then turns it into the
    // key for this one message.
    var masterKey = new Rfc2898DeriveBytes( mZone.ID.ToString() + "_smartedge_galdezo", mZone.Device.ToByteArray() ).GetBytes( 256/8 );

    // XOR the key with the salt
    var seedBytes = Convert.FromBase64String( input.Substring( 4, 16 ) );

    var seedPepper = new byte[ masterKey.Length ];
    
    // This is the same mixing as in Encrypt, so it restores that call's key only if the seed was
    // read back intact.
    for ( var i = 0; i < masterKey.Length; i++ )
      seedPepper[ i ] = ( byte )( mSalt[ i%mSalt.Length ] ^ masterKey[ i ] ^ seedBytes[ i%seedBytes.Length ] );

    masterKey = seedPepper;

    using ( var aes = Aes.Create() )
    {
      aes.Padding = PaddingMode.PKCS7;
      aes.BlockSize = 128;

      aes.Key = masterKey;
      // Must match Encrypt's IV derivation exactly, or every block decrypts to garbage.
      aes.IV = new Rfc2898DeriveBytes( mZone.Device.ToString() + "_galdezo_smartedge", mZone.ID.ToByteArray() ).GetBytes( 128 / 8 );
      aes.Mode = System.Security.Cryptography.CipherMode.CBC;

      // Convert input to binary
      var inputBytes = Convert.FromBase64String( input.Substring( 20 ) );

      // XOR the input-output with the seed
      for ( var i = 0; i < inputBytes.Length; i++ )
        inputBytes[ i ] ^= seedBytes[ i%seedBytes.Length ];

      // Initialize encryption
      using ( var decryptor = aes.CreateDecryptor( aes.Key, aes.IV ) )
        return Encoding.UTF8.GetString( decryptor.TransformFinalBlock( inputBytes, 0, inputBytes.Length ) );
    }
  }
}
