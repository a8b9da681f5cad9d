/*
 * Orders ACME certificates for one zone or for all zones. A zone is processed when ACME is enabled
 * and either force is set or its current certificate is past 67% of its validity. For each such
 * zone it ensures an account key certificate, registers the account or updates its contacts,
 * creates an order and runs http-01 challenges until they are authorized. It then finalizes the
 * order with a new CSR and stores the signed certificate. Zone options are committed once the
 * order exists, and a finally block reloads the zone, clears pending authorizations and installs
 * any new certificate. Failures are logged, reported in the result and mailed to the zone's
 * contacts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CERTENROLLLib;
using Galdezo.Acme;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Logger;
using Galdezo.Server.DAL;

namespace Galdezo.Server.BLL.TaskHandlers
{
  public class AcmeOrder : global::Galdezo.Server.BLL.Task
  {
    private static readonly Uri acmeUri = new Uri("");

    /// <summary>
    /// A null zoneId makes the task walk every zone. The force flag bypasses the renewal-age check,
    /// so a certificate is ordered even when the current one is still young.
    /// </summary>
    [JsonObject]
    private class Input
    {
      [JsonProperty]
      internal Guid? zoneId;

      [JsonProperty]
      internal bool force;
    }

    public AcmeOrder(global::Galdezo.Server.DAL.Task data)
      : base(data)
    { }

    protected override void Execute()
    {
      Input input = JsonSerializer.FromString<Input>(data.Settings);

      Update(5); // 5% Task start .. complete

      StringBuilder result = new StringBuilder();
      
      List<Zone> zones;
      if (input.zoneId.HasValue)
        zones = new List<Zone>(1) { Database.System.Zones.Get(input.zoneId.Value, CacheBehavior.Default, CacheAccess.ReadWrite) };
      else
        zones = Database.System.Zones.List(CacheBehavior.Default, CacheAccess.ReadWrite).ToList();

      DateTime now = DateTime.UtcNow;

      bool throttle = false;

      // z counts every listed zone, including disabled and skipped ones, so the progress fractions
      // below are relative to the full list.
      for (int z = 0; z < zones.Count; z++)
      {
        Zone zone = zones[z];

        if (!zone.Options.acme.enabled)
          continue;

        // Separates each zone's report from the previous one with a blank line.
        if (result.Length > 0)
          result.AppendLine();

        result.AppendFormat("Zone '{0}'", zone.VirtualHost);

        if (!input.force)
        {
          Certificate certificate = zone.Certificate;
          if (certificate != null)
          {
            // Renewal starts once 67% of the validity period has passed. For example, a 90-day
            // certificate gives a life of about 60.3 days, so until NotBefore plus 60.3 days the
            // zone is skipped and the report shows the whole days left until NotAfter.
            double life = (certificate.NotAfter - certificate.NotBefore).TotalSeconds * 0.67f;
            if (now < certificate.NotBefore.AddSeconds(life))
            {
              result.Append(" skipped, ");
              result.Append((certificate.NotAfter - now).Days);
              result.AppendLine(" days left");
              continue;
            }
          }
        }

        // Order new certificate

        Certificate reference = null;

        try
        {
          // Inserts a 2-second pause between consecutive order attempts. It is not applied before
          // the first attempt, and skipped zones do not set it.
          if (throttle)
            Thread.Sleep(2000);
          throttle = true;

          // Create a new certificate signing request..

          Certificate csrReference = null;

          // The configured certificate supplies the key the ACME client signs with. When it is
          // absent or cannot be loaded, a bootstrap self-signed certificate replaces it.
          if (zone.Options.acme.certificate != null)
            csrReference = Certificates.Singleton(EnvironmentContext.System, zone.Options.acme.certificate.Value, CacheBehavior.Default, CacheAccess.Default);

          if (csrReference == null)
          {
            csrReference = zone.Certificates.CreateSelfSigned("Galdezo Bootstrap Certificate", "S=NA;L=NA;O=Galdezo;OU=Bootstrap;CN=" + zone.VirtualHost, 7300, 2048);
            // Clearing accountUrl forces a fresh registration below, because the client will now
            // use the new bootstrap key.
            zone.Options.acme.certificate = csrReference.ID;
            zone.Options.acme.accountUrl = null;
            LogManager.Write(LogLevel.Info, "Zone '{0}' certificate reset", zone.VirtualHost);
          }

          // Drops authorizations left from any earlier order before the new one is created.
          zone.Options.acme.orderAuthorizations = null;

          // Each zone owns 7 progress steps scaled into the 5..95 range. With 2 zones and z = 1
          // this gives 5 + (7/14)*90 = 50. The later updates add 1 step after the order, up to 5
          // more while polling and 1 at the end, so the last zone reaches 95.
          Update(5 + (int)((float)(z * 7) / (float)(zones.Count * 7) * 90)); // 5% Task start .. complete

          Uri acmeUrl;
          // An unrecognised provider moves on to the next zone, leaving only the zone name in the
          // report. The finally block below still runs for that zone.
          switch (zone.Options.acme.provider)
          {
            default: continue;
            case Zone.AcmeConfig.AcmeProvider.LetsEncrypt: acmeUrl = AcmeOrder.acmeUri; break;
          }

          AcmeClient client = new AcmeClient(acmeUrl, zone.Options.acme.accountUrl, csrReference.X509);

          // A zone without an account URL registers a new account and stores its URL. Otherwise
          // the contacts are pushed only when they were flagged as changed, and the flag is then
          // reset.
          if (zone.Options.acme.accountUrl == null)
          {
            client.Register(true, zone.Options.acme.contacts);
            zone.Options.acme.accountUrl = client.AccountUrl;
            LogManager.Write(LogLevel.Trace, "Registering '{0}' on '{1}'", zone.VirtualHost, zone.Options.acme.provider);
          }
          else if (zone.Options.acme.contactsChanged)
          {
            client.UpdateContacts(zone.Options.acme.contacts);
            zone.Options.acme.contactsChanged = false;
            LogManager.Write(LogLevel.Trace, "Updating contact information for '{0}' on '{1}'", zone.VirtualHost, zone.Options.acme.provider);
          }

          global::Galdezo.Acme.AcmeOrder order;
          // The commit sits in a finally block, so the account URL, the contacts flag, the
          // certificate ID and the new authorizations are saved even if NewOrder throws.
          try
          {
            LogManager.Write(LogLevel.Trace, "Starting authorization order '{0}' on '{1}'", zone.VirtualHost, zone.Options.acme.provider);
            order = client.NewOrder(new string[] { zone.VirtualHost }, 90);
            zone.Options.acme.orderAuthorizations = order.Authorizations;
          }
          finally
          {
            zone.Commit(EnvironmentContext.System);
          }

          Update(5 + (int)((float)(z * 7 + 1) / (float)(zones.Count * 7) * 90)); // 5% Task start .. complete

          // Authorize the certificate request..
          client.StartOrderChallanges(ref order, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "http-01" });

          Thread.Sleep(1000);

          bool authorized = false;
          // Polls at most 20 times, sleeping 1 s for the first 5 checks and 2.5 s after that.
          // Together with the pause above, a zone waits at most 1 + 5 + 37.5 = 43.5 s. Progress
          // stops rising once t reaches 5.
          for (int t = 0; !authorized && t < 20; t++)
          {
            Thread.Sleep(t < 5 ? 1000 : 2500);
            authorized = client.CheckOrderChallanges(ref order);
            Update(5 + (int)((float)(z * 7 + 1 + Math.Min(t, 5))  / (float)(zones.Count * 7) * 90)); // 5% Task start .. complete
          }

          Update(5 + (int)((float)(z * 7 + 1 + 5) / (float)(zones.Count * 7) * 90)); // 5% Task start .. complete

          // An unauthorized order is turned into an exception so that it is handled by the same
          // catch as every other failure: logged, reported and mailed.
          if (!authorized)
            throw new Exception("Failed to authorize order");

          // Finalize the order..
          LogManager.Write(LogLevel.Info, "Conformed '{0}' on '{1}'", zone.VirtualHost, zone.Options.acme.provider);

          // The CSR sent to the CA is built here, separate from the account key certificate used
          // by the client.
          Certificates.CertEnrollRequest csr = Certificates.CreateCertEnrollRequest(zone.VirtualHost, 90, 4096);

          // The request is sent as base64url without line breaks, and the returned certificate is
          // installed as base64 with a header.
          string signedPkcs10 = client.FinalizeOrder(ref order, csr.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64URI | EncodingType.XCN_CRYPT_STRING_NOCRLF));
          csr.InstallResponce(signedPkcs10, EncodingType.XCN_CRYPT_STRING_BASE64HEADER);

          // The new certificate is only remembered here; it becomes the zone's certificate in the
          // finally block.
          reference = zone.Certificates.CreateSelfSigned(EnvironmentContext.System, csr, "Let's Encrypt ACME Certificate", true);
          LogManager.Write(LogLevel.Trace, "Recieved signed certificate '{0}' on '{1}'", zone.VirtualHost, zone.Options.acme.provider);

          result.AppendLine(" complete");

          Update(5 + (int)((float)(z * 7 + 1 + 5 + 1) / (float)(zones.Count * 7) * 90)); // 5% Task start .. complete
        }
        catch (Exception e)
        {
          // The failure is appended after the zone name as " failed, message".
          LogManager.Write(LogLevel.Warning, "Failed to order `" + zone.VirtualHost + "' certificate", e);
          result.AppendFormat(" failed, {0}", e.Message);

          // Mailing uses the error/acme template with the task date, the error message and the
          // zone name. A mail failure is only logged, so the loop goes on with the next zone.
          try
          {
            MailTemplateGenerator mail = zone.MailTemplates.GetReadyTemplate(EnvironmentContext.System, "error", "acme", CacheBehavior.Fresh);
            zone.MailServers.Send(mail, new Dictionary<string, object> {
              {
                "Task", new Dictionary<string, object> {
              { "Date", global::System.DateTime.UtcNow.ToLocalTime().ToString() },
              { "Message", e.Message }
            }
              },
              {
                "Templates", new Dictionary<string, object> {
              { "Zone", zone.VirtualHost }
            }
              }
            }, zone.Options.acme.contacts, null);
          }
          catch (Exception x)
          {
            LogManager.Write(LogLevel.Error, x.ToString());
          }
        }
        finally
        {
          // Runs for every processed zone, whatever the outcome. The zone is reloaded by ID,
          // pending authorizations are always cleared, and the certificate is replaced only when a
          // signed one was received.
          zone = Zones.GetById(EnvironmentContext.System, zone.ID, CacheBehavior.Default, CacheAccess.ReadWrite);
          zone.Options.acme.orderAuthorizations = null;
          if (reference != null)
            zone.Certificate = reference;
          zone.Commit(EnvironmentContext.System);
        }
      }

      // Reports null when no zone was ACME-enabled, since nothing was appended in that case.
      Completed(result.Length > 0 ? result.ToString() : null);
    }

    /// <summary>
    /// Queues an acme.order task under the zone's tasks, with input that limits the run to that
    /// zone.
    /// </summary>
    internal static AcmeOrder Schedule(EnvironmentContext context, Zone zone, bool force)
    {
      return zone.Tasks.Create<AcmeOrder>(context, "acme.order", new AcmeOrder.Input { zoneId = zone.ID, force = force }, null);
    }
  }
}
