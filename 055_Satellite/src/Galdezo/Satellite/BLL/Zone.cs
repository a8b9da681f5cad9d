using System;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Logger;
using Galdezo.Rest;

namespace Galdezo.Satellite.BLL
{
  /// <summary>
  /// A zone of a primary server that this satellite serves. ID is the satellite's own key, ZoneId the zone's ID
  /// at the primary and ServerId the satellite's ID there.
  /// </summary>
  [RestResource]
  public class Zone : Entity<Guid, DAL.Zone>
  {
    private Tokens tokens;
    private ServiceRootZone rootSession;

    protected override AuthorizationType Authorization => AuthorizationType.Self;

    public override Entity Parent => null;

    [RestProperty(Required = true, Nullable = false)]
    public string Name
    {
      get { return data.Name; }
      set { data.Name = value; }
    }

    [RestProperty]
    public Guid ZoneId
    {
      get { return data.ZoneID; }
      set { data.ZoneID = value; }
    }

    [RestProperty]
    public Guid ServerId
    {
      get { return data.ServerID; }
      set { data.ServerID = value; }
    }

    [RestProperty]
    public bool Enabled
    {
      get { return data.Enabled; }
      set { data.Enabled = value; }
    }

    [RestProperty]
    public bool Managed
    {
      get { return data.Managed; }
      set { data.Managed = value; }
    }

    [RestProperty]
    public bool ConnectorSupport
    {
      get { return data.ConnectorSupport; }
      set { data.ConnectorSupport = value; }
    }

    [RestProperty]
    public bool ContentSupport
    {
      get { return data.ContentSupport; }
      set { data.ContentSupport = value; }
    }

    /// <summary>
    /// The primary server's RPC address.
    /// </summary>
    [RestProperty(Required = true, Nullable = false)]
    public string URL
    {
      get { return data.URL; }
      set { data.URL = value; }
    }

    internal string Issuer => data.ServerID.ToString();

    internal Guid Scope => data.ZoneID;

    internal Guid Key => data.ServerID;

    internal Tokens Tokens => tokens ?? (tokens = new Tokens(data.Secret != null ? new RsaKeyHolder(data.Secret) : Database.SigningKeys));

    internal ServiceRootZone RootSession => rootSession ?? (rootSession = new ServiceRootZone(this));

    internal RpcConnection RpcConnection => InstanceCache<Guid, RpcConnection>.GetInstance(data.ID, id => new RpcConnection(id));

    internal Connectors Connectors => Connectors.ForOwner(data.ZoneID);

    internal Servers Servers => Servers.ForZone(data.ID);

    internal ZoneContents Contents => InstanceCache<Guid, ZoneContents>.GetInstance(data.ID, id => new ZoneContents(id));

    internal Settings Settings => InstanceCache<Guid, Settings>.GetInstance(data.ID, id => new Settings(id, SettingPlacement.Zone));

    public Zone() : base(new DAL.Zone { Enabled = true })
    {
    }

    internal Zone(DAL.Zone data) : base(data)
    {
    }

    /// <summary>
    /// Reports this satellite to the primary server (with the zone's settings when asked) and takes on what the
    /// primary answers; the link is opened when it is down.
    /// </summary>
    internal void Update(bool settings)
    {
      if (!data.Enabled || string.IsNullOrEmpty(data.URL))
        return;

      try
      {
        var client = RpcConnection.EnsureIncoming(null, true);
        var info = client.UpdateInfo(ServerInfoBuilder.GenerateInformation(this, settings));
        if (info != null)
          Servers.ApplyInformation(info);
      }
      catch (Exception ex)
      {
        LogManager.Write(LogLevel.Warning, "Could not update zone {0} with its primary server: {1}", data.Name, ex.Message);
      }
    }

    public override void Commit(EnvironmentContext context, DataObjectState state)
    {
      if (!Authorized(context, state == DataObjectState.New ? "DAL.ZONE.ADD" : "DAL.ZONE.MODIFY"))
        throw new RestAccessDeniedException();

      try
      {
        if (state == DataObjectState.New)
          DAL.Zones.Add(data);
        else
          DAL.Zones.Modify(data);
      }
      catch (DalException ex)
      {
        if (ex is DalDuplicateException)
          throw new RestDuplicateResourceException("A zone with that name already exists");
        throw;
      }
    }

    public override void Delete(EnvironmentContext context)
    {
      if (!Authorized(context, "DAL.ZONE.DELETE"))
        throw new RestAccessDeniedException();

      DAL.Zones.Remove(data.ID);
    }
  }
}
