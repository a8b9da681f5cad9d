/*
 * Mail servers of one zone, read through a shared entity cache, with mail sending that fails over
 * between servers. Send lists the zone's servers fresh from the store, orders them by Priority and
 * tries each enabled one until a send succeeds. Template sends render subject and body first and
 * then use the same failover path.
 */
using System;
using System.Collections.Generic;
using Galdezo.Common;
using Galdezo.Logger;
using Galdezo.Rest;

namespace Galdezo.Server.BLL {
  public class MailServers : EntitySet<Guid,MailServer> {
    /// <summary>
    /// Static, so every zone's instance shares this one cache.
    /// </summary>
    private static readonly EntityCache<Guid,DAL.MailServer,MailServer> entities = new EntityCache<Guid,DAL.MailServer,MailServer>(14400,64);
    private readonly Guid zone;

    /// <summary>
    /// Returns one instance per zone ID, built on first request.
    /// </summary>
    internal static MailServers GetInstance(Guid zone) { return Singleton<Guid,MailServers>.Instance(zone,new Func<Guid,MailServers>(z => new MailServers(z))); }

    protected override IEntity Parent => Entities.Get<Zone>(EnvironmentContext.Current?.Elevated,zone,Galdezo.Cache.CacheBehavior.Default,Galdezo.Cache.CacheAccess.Read);

    private MailServers(Guid zone) { this.zone = zone; }

    public override void Add(EnvironmentContext context,MailServer entity) {
      Guid parentID = entity.ParentId;
      // A new server must arrive with no parent, and is then always placed in this set's zone.
      if (!parentID.Equals(Guid.Empty)) throw new ArgumentException("invalid-parent","parameter-mailserver");
      entity.ParentId = zone;
      entity.Commit(context);
    }

    /// <summary>
    /// Unlike Get, this does not check the zone, so a server of any zone can be returned if the
    /// caller may read it.
    /// </summary>
    internal static MailServer GetAny(EnvironmentContext c,Guid id,Galdezo.Cache.CacheBehavior behavior,Galdezo.Cache.CacheAccess access) {
      MailServer result = entities.Get(DAL.MailServers.Get(id,behavior,access));
      if (result == null) return null;
      if (!result.Authorized(c,"read")) throw new RestAccessDeniedException();
      return result;
    }

    public override MailServer Get(EnvironmentContext context,Guid id,Galdezo.Cache.CacheBehavior behavior,Galdezo.Cache.CacheAccess access) {
      MailServer result = entities.Get(DAL.MailServers.Get(id,behavior,access));
      if (result == null) return null;
      // A server from another zone is reported as not found, not as access denied.
      if (!result.ParentId.Equals(zone)) return null;
      if (!result.Authorized(context,"read")) throw new RestAccessDeniedException();
      return result;
    }

    public override IEnumerable<MailServer> List(EnvironmentContext context,Galdezo.Cache.CacheBehavior behavior = Galdezo.Cache.CacheBehavior.Default,Galdezo.Cache.CacheAccess access = default(Galdezo.Cache.CacheAccess)) {
      // Servers the context may not read are filtered out, not reported as errors.
      foreach (MailServer server in Authorized(context,"read",entities.List(DAL.MailServers.List(zone,behavior,access)))) yield return server;
    }

    /// <summary>
    /// Recipients are joined with ';' into one address string.
    /// </summary>
    public void Send(string[] to,string subject,string body,bool html = false,string from = null) { Send(string.Join(";",to),subject,body,html,from); }

    public void Send(string to,string subject,string body,bool html = false,string from = null) {
      // The cache is bypassed so that servers just added, disabled or reprioritised take effect at
      // once.
      List<MailServer> servers = new List<MailServer>(List(Galdezo.Cache.CacheBehavior.Bypass,Galdezo.Cache.CacheAccess.Read));
      // Ascending order: a server with Priority 1 is tried before one with Priority 5.
      servers.Sort((a,b) => a.Priority.CompareTo(b.Priority));
      Exception exception = null;
      foreach (MailServer server in servers) {
        if (!server.Enabled) continue;
        try {
          server.Send(to,subject,body,html,from);
          // The first successful send ends the loop, so later servers are never used.
          return;
        } catch (Exception ex) {
          exception = ex;
          LogManager.Write(LogLevel.Warning,"could not send mail via {0} ({1})",new object[] { server.Server,ex });
        }
      }
      // A failure is raised only after every enabled server has failed, and then it is the last
      // one. With no enabled servers the call returns without sending.
      if (exception != null) throw exception;
    }

    internal void Send(MailTemplateGenerator template,Dictionary<string,object> values,string to,string from = null) {
      string subject = template.Generate(MailTemplateGenerateType.Subject,values);
      string body = template.Generate(MailTemplateGenerateType.ContentHTML,values);
      bool html = true;
      // HTML content is preferred, and plain text is used only when the template gives no HTML
      // body.
      if (body == null) {
        body = template.Generate(MailTemplateGenerateType.ContentText,values);
        html = false;
      }
      // With neither body form the mail is silently skipped.
      if (body == null) return;
      Send(to,subject,body,html,from);
    }

    internal void Send(MailTemplateGenerator template,Dictionary<string,object> values,string[] to,string from = null) { Send(template,values,string.Join(";",to),from); }
  }
}
