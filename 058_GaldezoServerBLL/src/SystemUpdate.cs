using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Server.DAL;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Json;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
  /// <summary>
  /// Represents a system update that can be installed on servers.
  /// </summary>
  public class SystemUpdate : Entity<Guid, DAL.SystemUpdate>, IEntityName
  {
    /// <summary>
    /// Get the content object (if any) for this update.
    /// </summary>
    [RestProperty]
    public Content Content
    {
      get
      {
        if ( !data.Content.HasValue )
          return null;
        var environment = EnvironmentContext.Current;
        return Contents.GetById( environment, data.Content.Value );
      }
      internal set { data.Content = value == null ? default(Guid?) : value.ID; }
    }

    /// <summary>
    /// The display name of the update.
    /// </summary>
    [RestProperty(Searchable = true)]
    public String Name => data.Name;

    /// <summary>
    /// The target type of the system update.
    /// </summary>
    [RestProperty]
    public SystemUpdateType Type => (SystemUpdateType) data.Type;

    private readonly SystemUpdateState state;

    /// <summary>
    /// The state of the update, see <see cref="SystemUpdateState"/>.
    /// </summary>
    [RestProperty]
    public SystemUpdateState State => state;

    /// <summary>
    /// If set to <c>false</c> this update is hidden from the user.
    /// </summary>
    [RestProperty]
    public Boolean Enabled
    {
      get { return data.Enabled; }
      set { data.Enabled = value; }
    }

    private readonly Version version;

    /// <summary>
    /// The version of the update.
    /// </summary>
    /// <example>4.2.1245.1</example>
    [RestProperty(Searchable = true)]
    public Version Version => version;

    /// <summary>
    /// The date and time when the update was registered.
    /// </summary>
    [RestProperty]
    public DateTime ReleasedAt => data.ReleasedAt;

    /// <summary>
    /// The date and time of the last change to this update.
    /// </summary>
    [RestProperty]
    public DateTime? ModifiedAt => data.ModifiedAt;

    /// <summary>
    /// A resource locator with more information about the update.
    /// </summary>
    [RestProperty]
    public String InfoUrl => data.InfoUrl;

    /// <summary>
    /// A short description of the update.
    /// </summary>
    [RestProperty]
    public String Description => data.Description;

    /// <summary>
    /// The size of the update.
    /// </summary>
    [RestProperty]
    public Int64 Size => data.Size;

    private readonly int schema;

    /// <summary>
    /// The database schema version targeted by this update.
    /// </summary>
    [RestProperty]
    public Int32 Schema => schema;

    private readonly string eula;

    /// <summary>
    /// The version of the EULA attached to this update, if any.
    /// </summary>
    [RestProperty]
    public String EulaVersion => eula;

    internal String Branch => data.Branch;
    internal String Minimum => data.Minimum;
    internal Byte[] Hash => data.Hash;

    private readonly Dictionary<string, object> details;

    /// <summary>
    /// Returns the immediate <see cref="IEntityParent" /> of the specified <see cref="IEntity" />.
    /// </summary>
    /// <returns>
    /// The parent <see cref="IEntity"/>.
    /// </returns>
    public override IEntity Parent => Entities.Get((EnvironmentContext) EnvironmentContext.Current?.Elevated, data.Parent);

    internal Guid ParentId => data.Parent;
    internal String Url => data.Url;

    /// <summary>
    /// Creates a new server system update from server data.
    /// </summary>
    /// <param name="systemUpdate">The loaded system update.</param>
    internal SystemUpdate(DAL.SystemUpdate systemUpdate)
      : base(systemUpdate)
    {
      version = Version.Parse(systemUpdate.Version);

      // update state
      if (!systemUpdate.Enabled) state = SystemUpdateState.Disabled;
      else if (systemUpdate.Content == null && (systemUpdate.Archived || String.IsNullOrWhiteSpace(systemUpdate.Url))) state = SystemUpdateState.Unavailable;
      else if (systemUpdate.Superseded) state = SystemUpdateState.Superseded;
      else state = SystemUpdateState.Available;

      details = JsonSerializer.FromString(systemUpdate.Data) as Dictionary<string, object>;

      // schema version
      object schemaValue;
      int num;
      schema = details.TryGetValue("Schema", out schemaValue) && schemaValue != null && int.TryParse(schemaValue.ToString(), out num) ? num : 0;

      // eula version
      object
        eulaEntry;
      string eulaVersion;

      if (details.TryGetValue( "Eula", out eulaEntry) == true &&
          eulaEntry is IDictionary<string, object> e &&
          e.TryGetValue( "Version", out object eulaVersionValue) == true)
        eulaVersion = eulaVersionValue?.ToString();
      else
        eulaVersion = null;

      this.eula = eulaVersion;
    }

    /// <summary>
    /// Returns whether the user is authorized to perform a certain action on this object.
    /// </summary>
    /// <returns>
    /// True if the user is authorized, false if not.
    /// </returns>
    /// <param name="environment">The environment.</param>
    /// <param name="action">The action the user wishes to perform.</param>
    protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
    {
      // never allow perform action
      if (action.Equals("PerformAction")) return false;

      // we didn't allow this update to be removed
      if (action.Equals("Remove") && State != SystemUpdateState.Unavailable && State != SystemUpdateState.Superseded) return false;

      return base.IsAuthorized(environment, action);
    }

    /// <summary>
    /// Returns the annotations of this entity.
    /// </summary>
    /// <returns>
    /// The annotations of this entity.
    /// </returns>
    /// <param name="request">The request behind the retrieval of the entity.</param>
    protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
    {
      // check for fetch flag
      if (request.Metadata == ODataMetadataLevel.Full)
      {
        // get session
        var session = request.Session as EnvironmentContext;

        // return authorized property
        yield return new Galdezo.Rest.Annotations.RestBooleanAnnotation("Authorized.PerformAction", Authorized( session, "PerformAction" ));
      }

      // return actual annotations
      foreach (var item in base.GetAnnotations(request)) 
        yield return item;
    }

    /// <summary>
    /// Commit a new version of the server system update to the back-end services.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="state">The persisten object state.</param>
    protected internal override void InternalCommit(EnvironmentContext context, DataObjectState state)
    {
      // not permitted
      if (state == DataObjectState.New) throw new InvalidOperationException();

      // check if we're allowed to modify the update
      if (!Authorized(context, "Modify")) throw new RestAccessDeniedException();

      // update system update
      try { DAL.SystemUpdates.Modify(data); }
      catch (DalDuplicateException) { throw new RestDuplicateResourceException( "Server system update with the name {0} already exists" ); }
    }

    /// <summary>
    /// Retrieve the schema summary.
    /// </summary>
    /// <returns>
    /// The schema summary for this update.
    /// </returns>
    [RestOperation(Type = RestOperationKind.Function)]
    public SystemUpdateSchemaSummary GetSchemaSummary()
    {
      // create schema summary
      var result = new SystemUpdateSchemaSummary {Database = Database.Name, Current = Database.Schema, Target = Schema};

      // return result
      return result;
    }

    /// <summary>
    /// Retrieve the EULA for this system update.
    /// </summary>
    /// <returns>
    /// The EULA for this system update.
    /// </returns>
    [RestOperation(Type = RestOperationKind.Function, Format = RestOutputFormat.Raw)]
    public SystemUpdateEulaProvider GetEula()
    {
      // retrieve to data
      object
        eulaEntry;
      string url;

      if (details.TryGetValue("Eula", out eulaEntry) != true ||
          !( eulaEntry is IDictionary<string, object> e) || 
          e.TryGetValue( "Location", out object location) != true ||
          !( location is string))
        return null;

      url = location.ToString();
      
      // check url
      var request = (global::System.Net.HttpWebRequest) global::System.Net.HttpWebRequest.Create( new Uri( url ));

      // we need the response headers to exced the content, so do this manually
      request.AutomaticDecompression = global::System.Net.DecompressionMethods.GZip;
      request.AllowAutoRedirect = true;
      request.MaximumAutomaticRedirections = 5;

      // get content
      using( var response = (global::System.Net.HttpWebResponse)request.GetResponse())
      {
        // create buffer
        var length = response.ContentLength;
        var buffer = new global::System.IO.MemoryStream( length >= 0 ? (int)length : 0 );
        using( var input = response.GetResponseStream())
          input.CopyTo( buffer );

        // reset to start
        buffer.Position = 0;

        // return result
        return new SystemUpdateEulaProvider( buffer, response.LastModified );
      }
    }


    /// <summary>
    /// Get a list of servers compatible with this update.
    /// </summary>
    /// <param name="request">The request context.</param>
    /// <returns>
    /// A list of compatible servers for this update.
    /// </returns>
    [RestOperation(Type = RestOperationKind.Function)]
    public IEnumerable<SystemUpdateServer> GetCompatibleServers(RestRequestContext request)
    {
      var summary = ((EnvironmentContext) request.Session).Zone.SystemUpdates.GetSummary( request );
      foreach( var item in summary.Servers )
      {
        // check if status allows
        if( item.Status != SystemUpdateServerStatus.OutDated
            && item.Status != SystemUpdateServerStatus.Current
            && item.Status != SystemUpdateServerStatus.Unknown
            && item.Status != SystemUpdateServerStatus.Failed )
          continue;

        // check current version
        if( version <= item.Version ) continue;
        if( item.Version.CompareToPartial( Minimum ) < 0 ) continue;

        // return item
        yield return item;
      }
    }

    /// <summary>
    /// Install an update on a server.
    /// </summary>
    /// <param name="request">The rest request context.</param>
    /// <param name="servers">The servers to target.</param>
    /// <param name="maintenance">True if the operation is considered part of planned maintenance.</param>
    /// <param name="wait">The amount of time to wait before installing the update.</param>
    /// <param name="acceptEula">Indicator to see if we're permitted to automatically accept an available EULA.</param>
    /// <param name="action">The update action.</param>
    /// <returns>
    /// A task object tracking progress.
    /// </returns>
    [RestOperation( Type = RestOperationKind.Action )]
    public Task Install( RestRequestContext request, Guid[] servers, bool maintenance = false, int wait = 0, bool acceptEula = false, SystemUpdateAction action = SystemUpdateAction.Install )
    {
      // get context
      var session = request.Session as EnvironmentContext;

      // check if allowed
      if( !Authorized( session, "Deploy" ))
        throw new RestAccessDeniedException();

      // get zone
      var zone = session.Zone;

      // check servers
      foreach( var item in servers )
        // try to find
        if( zone.Servers.Get( session, item ) == null )
          throw new RestResourceNotFoundException( item.ToString());

      // return task
      return TaskHandlers.InstallServerUpdate.Spawn( session, zone, this, servers, maintenance, wait, acceptEula, action );
    }
  }
}
