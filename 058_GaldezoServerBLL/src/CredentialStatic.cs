/*
 * Keeps the password in plain text only in memory: it is decrypted from the stored data on first
 * read and re-encrypted into that data on flush.
 */
using System;
using Galdezo.Rest;

namespace Galdezo.Server.BLL {
  public class CredentialStatic : Credential {
    private string password;
    private string TextPassword {get {return password ?? (password = Encryption.Decrypt(data.Parent,data.Password,null));} set {password = value;}}

    [RestProperty(Required = true,Nullable = false)]
    public string Password {set {TextPassword = value;}}

    public CredentialStatic() : base(new DAL.Credential { Type = 0 }) { }

    internal CredentialStatic(DAL.Credential data) : base(data) { }

    public string GetPassword() { return TextPassword; }

    protected override void Flush() {
      // A null field means the password was never read or set, so the stored ciphertext is left as
      // it is.
      if (password != null) data.Password = Encryption.Encrypt(data.Parent,password,null,true);
    }
  }
}
