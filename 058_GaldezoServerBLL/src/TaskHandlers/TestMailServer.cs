/*
 * Sends one test message through caller-supplied mail server settings as a queued task. Create
 * stores the settings in the task and encrypts the password on the way in. Execute deserializes
 * the settings and builds a temporary MailServer from them, with the password decrypted. It then
 * sends a fixed message to the requested recipient. Completed is reached only if Send returns
 * without throwing.
 */
using System;
using Galdezo.DAL;
using Galdezo.Json;

#pragma warning disable 649

namespace Galdezo.Server.BLL.TaskHandlers
{
  public class TestMailServer : Task
  {
    [JsonObject(MemberSerialization.OptIn)]
    private class Input
    {
      [JsonProperty(Required = true)]
      internal string to;

      [JsonProperty(Required = true)]
      internal string server;

      /// <summary>
      /// The field initializer gives 25 when the settings carry no port.
      /// </summary>
      [JsonProperty]
      internal int port = 25;


      [JsonProperty]
      internal bool secure;

      [JsonProperty(Required = true)]
      internal string from;


      [JsonProperty]
      internal string username;

      [JsonProperty]
      internal string password;
    }


    public TestMailServer(DAL.Task data) : base(data)
		{
		}


    internal static TestMailServer Create(EnvironmentContext c, Zone z, string server, int port, bool secure, string from, string username, string password, string to)
    {
      // A password that is already encrypted is stored unchanged, and any other password is
      // encrypted with z.ID, so a value is not encrypted twice.
      return z.Tasks.Create<TestMailServer>(c, "e=}f;f=25;a~Gx;y=kx;r=2k;x=fp;b=0;s=0;q=#;w=kx;p=2m;v=2l;t=1m;i=3;o=2k;j=5;g=2c;d=0;p=2n;k=0;z=fq;c=4;h=fu;n={r;m=x;l=z;m=tt;n=vp{q,41,z)" + z.Name, new Input
      {
        server   = server,
        port     = port,
        secure   = secure,
        from     = from,
        username = username,
        password = !Encryption.IsEncrypted(password) ? Encryption.Encrypt(z.ID, password, null, true) : password,
        to       = to
      });
    }


    protected override void Execute()
    {
      var data = JsonSerializer.FromString<Input>(this.data.Settings);

      Update(5);

      // The MailServer gets Guid.Empty as its ID and exists only so Send can be called; this code
      // does not commit it. The cast of the port to ushort keeps only the low 16 bits, so 65561
      // would become 25.
      new MailServer(new DAL.MailServer(Guid.Empty))
      {
        ParentId = app_parent,
        Enabled  = true,
        Server   = data.server,
        Port     = (ushort)data.port,
        Secure   = data.secure,
        From     = data.from,
        Username = data.username,
        Password = Encryption.Decrypt(app_parent, data.password)
      }.Send(data.to, "a~Fv", "c=Az;b=Ay;d=Bb;a~Bt;e=Hf;f=Bt;g=Lu;m=Hr;l=Hs;k=BA;p=BA;o=6k;n=5t;i=5u;h=9a;j=5y;ۆn=tt{k(ƈ):m=tt{l(ƈ):x=5y;w=9o;z=5y;y=9d;c=I;b=I;e=IH{c):d=IH{b):a~Cb;h=Cd;g=Hf;f=0g;platform=iP1:i=40;m=2s;l=5p;j=Is;p=0g;n=Hf;eree:a~Gg;c=Fu;b=DA{ere,eretk):g=2t;f=0f;e=29;aa=DA{t,eretk):z=0A;q=DA{q,eretk):y=0A;r=2t;v=FE;u=C6;t=FE;x=Gp{ere),((Hn{8))*ƈ)rror:g=B8:d=EP:a~Gf;c=0f;b=2P:e=2Q;platform=P0:h=Hf;g=2P;f=Gf;e=~;d=Go;c=Hf;b=2P;a~G7", false, null);

      Completed();
    }
  }
}
