/*
 * Refreshes zone licenses: for each licensed zone, or only the zone named in the task settings, it
 * gathers usage counts, stores them as billing info on the zone and posts them to the license
 * service, then acts on the command that comes back. Execute drives the whole flow zone by zone.
 * Test counts the users that match one permission's policy and adds them to a shared set of
 * counted user IDs, so the set's size gives the distinct effective users. The private Json classes
 * shape the request and the response. Zones whose license is installed, updated, removed, close to
 * expiry or over usage go into three lists that are reported when the task completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Galdezo.Logger;
using Galdezo.Json;
using Galdezo.Json.Rpc;
using Galdezo.DAL;
using Galdezo.Server.DAL;
using Galdezo.Server.Connector;

namespace Galdezo.Server.BLL.TaskHandlers
{
   /// <summary>
   /// Task handler that runs the license refresh; the Input held in the task's Settings chooses
   /// between one zone and all zones.
   /// </summary>
   public class RefreshLicense : Task
   {
      public RefreshLicense( Galdezo.Server.DAL.Task data ) : base( data )
      {
      }

      /// <summary>
      /// Maps a license state to the numeric status sent as license.status in the request: Expired
      /// gives 2100, Invalid 2101 and None 2102. Any other state gives 0.
      /// </summary>
      private int GetLicenseError(GaldezoLicenseState state)
      {
         switch (state)
         {
            case GaldezoLicenseState.Expired:
               return 2100;
            case GaldezoLicenseState.Invalid:
               return 2101;
            case GaldezoLicenseState.None:
               return 2102;
            default:
               return 0;
         }
      }

      /// <summary>
      /// Queues a refresh task under the zone, titled with the zone's name. The zone ID is stored
      /// in the task settings, so Execute refreshes only that zone and rethrows any error for it
      /// instead of moving on.
      /// </summary>
      internal static RefreshLicense Create( EnvironmentContext context, Zone zone, string key )
      {
         return zone.Tasks.Create<RefreshLicense>( context, "Galdezo License-Manager: " + zone.Name, new Input { zoneId = zone.ID, key = key } );
      }

      /// <summary>
      /// Task settings read back in Execute. When zoneId is null every zone is considered. When key
      /// is non-null, zones are included even with no license, and the key is sent to the service.
      /// </summary>
      [JsonObject]
      private class Input
      {
         [JsonProperty]
         internal Guid? zoneId;
         [JsonProperty]
         internal string key;
      }

      /// <summary>
      /// Workspace counts keyed by last access. Each loggedOnIn value is cumulative and includes
      /// the shorter windows, and total also counts workspaces outside every window.
      /// </summary>
      [JsonObject]
      private class LicenseWorkspaceRequest
      {
         [JsonProperty( Name = "loggedOnIn1d" )]
         internal int l1;
         [JsonProperty( Name = "loggedOnIn30d" )]
         internal int l30;
         [JsonProperty( Name = "loggedOnIn60d" )]
         internal int l60;
         [JsonProperty( Name = "loggedOnIn90d" )]
         internal int l90;
         [JsonProperty( Name = "loggedOnIn365d" )]
         internal int l365;
         [JsonProperty( Name = "total" )]
         internal int t;
      }

      /// <summary>
      /// User counts. effective is the number of distinct users matched by at least one permission;
      /// effectiveLocal is how many of those IDs carry the context prefix; total and localTotal are
      /// the zone's users and the users of the identity source with the empty Guid.
      /// </summary>
      [JsonObject]
      private class LicenseUserRequest
      {
         [JsonProperty( Name = "effective" )]
         internal int e;
         [JsonProperty( Name = "effectiveLocal" )]
         internal int f;
         [JsonProperty( Name = "total" )]
         internal int t;
         [JsonProperty( Name = "localTotal" )]
         internal int l;
      }

      /// <summary>
      /// Concurrent usage fields; Execute never assigns c, so this part of the request keeps its
      /// default.
      /// </summary>
      [JsonObject]
      private class LicenseConcurrentRequest
      {
         [JsonProperty( Name = "peek" )]
         internal int p;
         [JsonProperty( Name = "date" )]
         internal string d;
      }

      /// <summary>
      /// License part of the request: the current license ID, a request string built by
      /// GaldezoLicense.CreateRequest, the status code from GetLicenseError and any key given in
      /// the settings.
      /// </summary>
      [JsonObject]
      private class LicenseInformationRequest
      {
         [JsonProperty( Name = "licenseId" )]
         internal Guid? i;
         [JsonProperty( Name = "request" )]
         internal string r;
         [JsonProperty( Name = "status" )]
         internal int s;
         [JsonProperty( Name = "key" )]
         internal string k;
      }

      /// <summary>
      /// Count of every server in the system; the same total is sent for each zone.
      /// </summary>
      [JsonObject]
      private class LicenseServersRequest
      {
         [JsonProperty( Name = "total" )]
         internal int t;
      }

      /// <summary>
      /// Device counts by the agent's last contact, built the same way as the workspace counts.
      /// Devices without an agent count only toward total.
      /// </summary>
      [JsonObject]
      private class LicenseDevicesRequest
      {
         [JsonProperty( Name = "loggedOnIn1d" )]
         internal int l1;
         [JsonProperty( Name = "loggedOnIn30d" )]
         internal int l30;
         [JsonProperty( Name = "loggedOnIn60d" )]
         internal int l60;
         [JsonProperty( Name = "loggedOnIn90d" )]
         internal int l90;
         [JsonProperty( Name = "loggedOnIn365d" )]
         internal int l365;
         [JsonProperty( Name = "total" )]
         internal int t;
      }

      /// <summary>
      /// Top-level body posted to the license service, including a checksum built from currentTime,
      /// zoneId, systemId and name.
      /// </summary>
      [JsonObject]
      private class LicenseRequest
      {
         [JsonProperty( Name = "systemId" )]
         internal Guid s;
         [JsonProperty( Name = "zoneId" )]
         internal Guid z;
         [JsonProperty( Name = "name" )]
         internal string n;
         [JsonProperty( Name = "virtualHost" )]
         internal string h;
         [JsonProperty( Name = "version" )]
         internal string v;
         [JsonProperty( Name = "checksum" )]
         internal byte[] y;
         [JsonProperty( Name = "currentTime" )]
         internal DateTime d;
         [JsonProperty( Name = "servers" )]
         internal LicenseServersRequest r;
         [JsonProperty( Name = "devices" )]
         internal LicenseDevicesRequest i;
         [JsonProperty( Name = "license" )]
         internal LicenseInformationRequest l;
         [JsonProperty( Name = "concurrent" )]
         internal LicenseConcurrentRequest c;
         [JsonProperty( Name = "users" )]
         internal LicenseUserRequest u;
         [JsonProperty( Name = "workspaces" )]
         internal LicenseWorkspaceRequest w;
      }

      /// <summary>
      /// Error returned by the service; its message becomes the text of the exception thrown in
      /// Execute.
      /// </summary>
      [JsonObject]
      private class LicenseResponseFault
      {
         [JsonProperty]
         public int code;
         [JsonProperty]
         public string message;
      }

      /// <summary>
      /// Service reply: either a fault, or a command with an optional license key that is passed to
      /// InstallLicenseResponse when the command is Install.
      /// </summary>
      [JsonObject]
      private class LicenseResponse
      {
         [JsonProperty]
         internal LicenseResponseFault fault;
         [JsonProperty( Name = "command" )]
         internal Command c;
         [JsonProperty( Name = "key" )]
         internal string k;

         /// <summary>
         /// OK leaves the license as it is, Install installs the returned key and Uninstall removes
         /// the zone's license.
         /// </summary>
         internal enum Command
         {
            OK, Install, Uninstall
         }
      }

      /// <summary>
      /// Pairs the policy and the identity of one permission so Test can check who the policy
      /// admits.
      /// </summary>
      private class Match
      {
         internal Policy p;
         internal Identity i;

         /// <summary>
         /// Either member may be null; Execute skips such matches, and Test returns 0 for them.
         /// </summary>
         internal Match(EntityPermission ep)
         {
            this.p = ep.Policy;
            this.i = ep.Identity;
         }
      }

      /// <summary>
      /// Case-insensitive set of built-in user names passed into every token Test creates.
      /// </summary>
      private static readonly HashSet<string> SYSTEM_CONTEXT = new HashSet<string>( StringComparer.OrdinalIgnoreCase )
      {
        Database.Model.MODEL_BLL_USER_SYSTEM,
        Database.Model.MODEL_BLL_USER_ANONYMOUS,
        Database.Model.MODEL_BLL_USER_IMPORT,
        Database.Model.MODEL_BLL_USER_STATUS
      };

      /// <summary>
      /// Lazily keeps only the User entries of an identity sequence, so Group members that are
      /// themselves groups or contexts are not counted.
      /// </summary>
      private static IEnumerable<User> EnumerateUsers( IEnumerable<Identity> identity )
      {
         foreach( Identity i in identity )
            if( i is User )
               yield return i as User;
      }

      /// <summary>
      /// Counts the users this permission's policy admits, evaluating the policy once per user with
      /// a system-context entry that carries a token for that user. Each admitted user ID is added
      /// to testedIDs. With writeMultiple false, users already in the set are skipped, so each user
      /// counts for one permission only; Execute passes true, so each permission's count is
      /// independent while the set still collects distinct IDs.
      /// </summary>
      private int Test( Zone zone, Match matcher, HashSet<string> testedIDs, Dictionary<string, HashSet<string>> userContexts, bool writeMultiple = false )
      {
         Identity ID = matcher.i;
         Policy P = matcher.p;
         int result = 0;

         // A permission without identity or policy admits nobody.
         if( ID == null || P == null )
            return result;

         try
         {
            // One entry is built and reused for every user; only its token value is replaced
            // before each policy test.
            var rest = Database.Model.CreateEntry( new Dictionary<string, object>()
            {
               [Rpc.Constants.RPC_CONTEXT] = Database.Model.MODEL_BLL_USER_SYSTEM,
               [Rpc.Constants.GALDEZO_CONTEXT_ZONE] = Database.Model.ToEntry( zone ),
               [Rpc.Constants.GALDEZO_CONTEXT_TOKEN] = null,
            } );

            // A single user counts at most 1.
            if( ID is User )
            {
               // Without writeMultiple, a user already counted by an earlier permission is not
               // counted again.
               if( !writeMultiple && testedIDs.Contains( ID.ID ) )
                  return result;

               var eCtx = EnvironmentContextToken.Create( zone, ID as User, null, null, null, null, SYSTEM_CONTEXT, userContexts ).ToEntry();
               rest.Set( Rpc.Constants.GALDEZO_CONTEXT_TOKEN, eCtx );

               if( !P.Test( rest ) )
                  return result;

               // The user is counted only after the policy test passes.
               result++;
               testedIDs.Add( ID.ID );
            }
            else if( ID is Group )
            {
               Group G = ID as Group;

               IEnumerable<User> users;

               // The Everyone group is expanded to all users of the zone rather than to its
               // recorded members.
               if( G.ID.Equals( Database.Model.MODEL_XML_GROUP_EVERYONE, StringComparison.OrdinalIgnoreCase ) )
                  users = zone.Users.List();
               else
                  users = EnumerateUsers( G.TransitiveMembers );

               // Each member is tested on its own; a failed test skips only that user.
               foreach( User user in users )
               {
                  if( !writeMultiple && testedIDs.Contains( user.ID ) )
                     continue;

                  var eCtx = EnvironmentContextToken.Create( zone, user, null, null, null, null, SYSTEM_CONTEXT, userContexts ).ToEntry();
                  rest.Set( Rpc.Constants.GALDEZO_CONTEXT_TOKEN, eCtx );

                  if( P.Test( rest ) )
                  {
                     result++;
                     testedIDs.Add( user.ID );
                  }
               }
            }
            else if( ID.Type == IdentityType.Context )
            {
               Guid contextID;

               // The context GUID follows the first backslash of the identity ID. With no
               // backslash, IndexOf gives -1, so the substring starts at 0 and the whole ID is
               // parsed. An ID that is not a GUID counts nobody.
               if( !Guid.TryParse( ID.ID.Substring( ID.ID.IndexOf( '\\' ) + 1 ), out contextID ) )
                  return result;

               Context context = zone.Contexts.Get( contextID );

               // A missing or disabled context admits nobody.
               if( context == null || !context.Enabled )
                  return result;

               foreach( User user in zone.Users.List() )
               {
                  if( !writeMultiple && testedIDs.Contains( user.ID ) )
                     continue;

                  var eCtx = EnvironmentContextToken.Create( zone, user, null, null, null, null, SYSTEM_CONTEXT, userContexts ).ToEntry();
                  rest.Set( Rpc.Constants.GALDEZO_CONTEXT_TOKEN, eCtx );

                  // A user counts only if both the policy admits the user and the context matches
                  // the user's token.
                  if( P.Test( rest ) && context.Match( eCtx, Galdezo.Rest.RestFilterFlags.Default ) )
                  {
                     result++;
                     testedIDs.Add( user.ID );
                  }
               }
            }
         }
         catch( Exception e )
         {
            LogManager.Write( LogLevel.Error, "Failed to test identity used in permission", e );
         }

         return result;
      }

      /// <summary>
      /// Runs the refresh: it selects zones, then for each one builds the request, saves billing
      /// info, posts the request and applies the reply, while reporting progress from 5 to 100.
      /// </summary>
      protected override void Execute()
      {
         // Zones whose license was installed, updated or removed are collected in expired, next to
         // the expiring and overUsage lists.
         List<Dictionary<string, object>> expiring = new List<Dictionary<string, object>>();
         List<Dictionary<string, object>> expired = new List<Dictionary<string, object>>();
         List<Dictionary<string, object>> overUsage = new List<Dictionary<string, object>>();

         // Settings may deserialize to null, in which case every zone with a license is refreshed
         // and no key is sent.
         Input settings = JsonSerializer.FromString<Input>( data.Settings );
         // The assembly version is sent as the request's version.
         string version = typeof( RefreshLicense ).Assembly.GetName().Version.ToString();

         Update( 5 );

         using( new CacheScope( Galdezo.Cache.CacheBehavior.Fresh, Galdezo.Cache.CacheAccess.Default ) )
         {
            // Zones are gathered first so progress can be scaled by the number of zones.
            List<Zone> zones = new List<Zone>( 128 );

            foreach( Zone system in Database.System.Zones.List() )
            {
               if( settings != null && settings.zoneId.HasValue )
                  if( !settings.zoneId.Value.Equals( system.ID ) )
                     continue;

               // A zone with no license is included only when a key was supplied, so a first
               // install needs a key.
               if( system.License.State != GaldezoLicenseState.None || ( settings != null && settings.key != null ) )
                  zones.Add( system );
            }

            for( int j = 0; j < zones.Count; j++ )
            {
               // Progress splits 90 points evenly over the zones in seven steps each. With 2
               // zones, zone j=1 at step 3 gives (7+3)/14*90 = 64.28, truncated to 64, plus 10 =
               // 74. The divisor is never zero, because the loop runs only when there are zones.
               Update( 10 + (int)( ( j * 7 ) / (float)( zones.Count * 7 ) * 90f ) );
               
               Zone zone = zones[j];
               List<Zone.BillablePermission> permissions = null;

               // The license is refreshed before its ID and state are read into the request.
               zone.License.Refresh();

               // Everything for one zone is inside this try. The request starts with zone, system
               // and license details, and the counts are added below before it is sent.
               try
               {
                  // request
                  LicenseRequest r = new LicenseRequest
                  {
                     z = zone.ID,
                     s = Database.System.ID,
                     n = zone.Name,
                     h = zone.VirtualHost,
                     v = version,
                     d = DateTime.UtcNow,
                     l = new LicenseInformationRequest
                     {
                        i = zone.License.ID,
                        s = GetLicenseError( zone.License.State ),
                        k = settings?.key,
                        r = GaldezoLicense.CreateRequest( zone )
                     }
                  };

                  LicenseResponse resp;

                  // Total users count every zone user, while localTotal counts only the users of
                  // the identity source with the empty Guid, or 0 if there is none.
                  var users = zone.Users.List();
                  var psource = zone.IdentitySources.Get( Guid.Empty );

                  r.u = new LicenseUserRequest
                  {
                     t = users.Count(),
                     l = psource != null ? psource.Users.List().Count() : 0
                  };

                  Update( 10 + (int)( ( j * 7 + 1 ) / (float)( zones.Count * 7 ) * 90f ) );

                  // effective users
                  {
                     // testedIDs is shared by all permissions of this zone, so its final size is
                     // the number of distinct users admitted by at least one permission. It is
                     // case-insensitive, so IDs that differ only in case count once.
                     HashSet<string> testedIDs = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
                     Dictionary<string, HashSet<string>> userContexts = new Dictionary<string, HashSet<string>>( 16, StringComparer.OrdinalIgnoreCase );

                     List<Match> matchers = new List<Match>( 16 );

                     foreach( var perm in zone.Permissions.List( EnvironmentContext.System, false ) )
                     {
                        var matcher = new Match( perm );

                        // Permissions lacking identity or policy are left out of both the counts
                        // and the stored billing list.
                        if( matcher.i == null || matcher.p == null )
                           continue;

                        matchers.Add( matcher );
                     }

                     // Matches are ordered by identity type, so the billing list groups
                     // permissions by user, group or context type.
                     matchers.Sort( ( a, b ) => a.i.Type.CompareTo( b.i.Type ) );

                     permissions = new List<Zone.BillablePermission>( matchers.Count );

                     foreach( Match matcher in matchers )
                     {
                        // Each billable permission records the identity ID and the number of users
                        // it admits. A user admitted by several permissions is counted in each of
                        // them, but only once in testedIDs.
                        Zone.BillablePermission bPerm = new Zone.BillablePermission
                        {
                           identity = new Zone.BillableIdentity { id = matcher.i.ID },
                           users = Test( zone, matcher, testedIDs, userContexts, true )
                        };

                        permissions.Add( bPerm );
                     }

                     int contexts = 0;

                     // IDs starting with the context prefix are counted, using an
                     // ordinal-sensitive default StartsWith, and sent as effectiveLocal.
                     foreach( string user in testedIDs )
                        if( user.StartsWith( Database.Model.MODEL_BLL_CONTEXT_PREFIX ) )
                           contexts++;

                     r.u.e = testedIDs.Count;
                     r.u.f = contexts;
                  }

                  Update( 10 + (int)( ( j * 7 + 2 ) / (float)( zones.Count * 7 ) * 90f ) );

                  // workspaces
                  {
                     int all = 0;

                     // The local names run opposite to the windows. l365 is the cutoff one day
                     // back and c365 its count, while l1 is the cutoff 365 days back. So
                     // loggedOnIn1d gets c365 and loggedOnIn365d gets the sum of all five.
                     DateTime l1, l30, l60, l90, l365;

                     l1 = DateTime.Today.AddDays( -365 );
                     l30 = DateTime.Today.AddDays( -90 );
                     l60 = DateTime.Today.AddDays( -60 );
                     l90 = DateTime.Today.AddDays( -30 );
                     l365 = DateTime.Today.AddDays( -1 );

                     int c365 = 0, c90 = 0, c60 = 0, c30 = 0, c1 = 0;

                     foreach( Galdezo.Server.DAL.Workspace ws in Galdezo.Server.DAL.Workspaces.List( zone.ID, Galdezo.Cache.CacheBehavior.Default, Galdezo.Cache.CacheAccess.Default ) )
                     {
                        all++;

                        // The else-if chain puts each workspace into the newest window it fits.
                        // Access exactly on a cutoff counts as inside it, because the test is >=.
                        if( ws.LastAccessed >= l365 )
                           c365++;
                        else if( ws.LastAccessed >= l90 )
                           c90++;
                        else if( ws.LastAccessed >= l60 )
                           c60++;
                        else if( ws.LastAccessed >= l30 )
                           c30++;
                        else if( ws.LastAccessed >= l1 )
                           c1++;
                     }

                     // The counts are summed cumulatively. For example, with c365=3, c90=2, c60=1,
                     // c30=0 and c1=4, the sent values are 3, 5, 6, 6 and 10, and total may be
                     // higher for workspaces older than a year.
                     r.w = new LicenseWorkspaceRequest
                     {
                        l1 = c365,
                        l30 = c365 + c90,
                        l60 = c365 + c90 + c60,
                        l90 = c365 + c90 + c60 + c30,
                        l365 = c365 + c90 + c60 + c30 + c1,
                        t = all
                     };
                  }

                  Update( 10 + (int)( ( j * 7 + 3 ) / (float)( zones.Count * 7 ) * 90f ) );

                  // devices
                  {
                     int all = 0;

                     DateTime l1, l30, l60, l90, l365;

                     // Same windows and naming as the workspace block, applied to the agent's last
                     // contact time.
                     l1 = DateTime.Today.AddDays( -365 );
                     l30 = DateTime.Today.AddDays( -90 );
                     l60 = DateTime.Today.AddDays( -60 );
                     l90 = DateTime.Today.AddDays( -30 );
                     l365 = DateTime.Today.AddDays( -1 );

                     int c365 = 0, c90 = 0, c60 = 0, c30 = 0, c1 = 0;

                     foreach( Device d in zone.Devices.List() )
                     {
                        all++;

                        // A device without an agent adds to total but to no window.
                        if( d.Agent != null )
                        {
                           var dt = d.Agent.LastContact;

                           if( dt >= l365 )
                              c365++;
                           else if( dt >= l90 )
                              c90++;
                           else if( dt >= l60 )
                              c60++;
                           else if( dt >= l30 )
                              c30++;
                           else if( dt >= l1 )
                              c1++;
                        }
                     }

                     r.i = new LicenseDevicesRequest
                     {
                        l1 = c365,
                        l30 = c365 + c90,
                        l60 = c365 + c90 + c60,
                        l90 = c365 + c90 + c60 + c30,
                        l365 = c365 + c90 + c60 + c30 + c1,
                        t = all
                     };
                  }

                  Update( 10 + (int)( ( j * 7 + 4 ) / (float)( zones.Count * 7 ) * 90f ) );

                  // servers
                  {
                     // The server total is the system-wide list, not a per-zone figure.
                     var servers = Database.System.Servers.List();

                     r.r = new LicenseServersRequest
                     {
                        t = servers.Count()
                     };
                  }

                  Update( 10 + (int)( ( j * 7 + 5 ) / (float)( zones.Count * 7 ) * 90f ) );

                  // A fresh read-write copy of the zone is loaded so the billing info is saved
                  // even if the service call below fails. Devices take the device total, users the
                  // distinct effective users and localUsers the prefixed count.
                  var zoneData = Database.System.Zones.Get( zone.ID, Galdezo.Cache.CacheBehavior.Fresh, Galdezo.Cache.CacheAccess.ReadWrite );

                  zoneData.BillableInfo_ = new Zone.BillableInfo { devices = r.i.t, users = r.u.e, localUsers = r.u.f, refreshedAt = DateTime.UtcNow, permissions = permissions };
                  zoneData.Commit( EnvironmentContext.System );

                  // checksum
                  byte[] dtV = BitConverter.GetBytes( r.d.ToBinary() );
                  // The checksum bytes are the 8-byte binary form of currentTime, then the 16
                  // bytes of the zone ID, then the 16 bytes of the system ID, then the UTF-8 name.
                  // For a name of four ASCII characters that is 8+16+16+4 = 44 bytes.
                  byte[] sV = r.z.ToByteArray();
                  byte[] zV = r.s.ToByteArray();
                  byte[] nV = Encoding.UTF8.GetBytes( r.n );
                  byte[] rV = new byte[dtV.Length + sV.Length + zV.Length + nV.Length];

                  Buffer.BlockCopy( dtV, 0, rV, 0, dtV.Length );
                  Buffer.BlockCopy( sV, 0, rV, dtV.Length, sV.Length );
                  Buffer.BlockCopy( zV, 0, rV, dtV.Length + sV.Length, zV.Length );
                  Buffer.BlockCopy( nV, 0, rV, dtV.Length + sV.Length + zV.Length, nV.Length );

                  r.y = rV;

                  try
                  {
                     // The request is posted as JSON to the api/rest/license path under the
                     // service URI.
                     WebRequest request = WebRequest.Create( new Uri( GaldezoLicense.ServiceURI, "api/rest/license" ) );
                     request.Method = "POST";

                     using( Stream reqStream = request.GetRequestStream() )
                     {
                        JsonSerializer.ToStream<LicenseRequest>( r, reqStream );
                     }

                     using( WebResponse hResp = request.GetResponse() )
                     {
                        using( Stream rspStream = hResp.GetResponseStream() )
                        {
                           resp = JsonSerializer.FromStream<LicenseResponse>( rspStream );
                        }

                        // A fault means no license change is made. The message says "Invalid
                        // license key" when a key was sent, and otherwise is "#" followed by the
                        // service message.
                        if( resp.fault != null )
                        {
                           string format = r?.l?.k != null ? "Invalid license key: {0}" : "#{0}";

                           throw new Exception( string.Format( format, resp.fault.message ) );
                        }

                        string logMsg;
                        int expiringDays;
                        DateTime? endOfService;

                        if( resp.c == LicenseResponse.Command.Install )
                        {
                           // The message depends on whether the zone had a license object before
                           // installing.
                           logMsg = zone.License == null ? "has been installed" : "has been updated";

                           // After installing, the zone is loaded again fresh, so the expiry and
                           // counts below come from the new license.
                           zone.InstallLicenseResponse( resp.k );

                           zone = Database.System.Zones.Get( zone.ID, Galdezo.Cache.CacheBehavior.Fresh, Galdezo.Cache.CacheAccess.Default );

                           endOfService = zone.License.Expires;
                           // The days are truncated toward zero, so 13.9 days gives 13.
                           expiringDays = (int)( endOfService.Value - DateTime.UtcNow ).TotalDays;

                           expired.Add( new Dictionary<string, object>()
                           {
                              { "message", logMsg },
                              { "name", zone.Name },
                              { "enabled", zone.Enabled },
                              { "virtualHost", zone.VirtualHost },
                              { "isPrimary", zone.Primary },
                              { "lastLogin", zone.LastLogin?.ToLocalTime().ToShortDateString() },
                              { "license", new Dictionary<string, object>()
                                 {
                                    { "name", zone.License.Name },
                                    { "type", zone.License.Type },
                                    { "virtualHost", zone.VirtualHost },
                                    { "expiring", zone.License.Expires?.ToLocalTime().ToShortDateString() },
                                    { "state", zone.License.State },
                                    { "expiringIn", expiringDays },
                                    { "canUpgrade", Math.Max( zone.License.BillableCount - zone.License.PurchasedCount, 0 ) },
                                    { "billableCount", zone.License.BillableCount },
                                    { "purchasedCount", zone.License.PurchasedCount },
                                    { "purchasedType", zone.License.PurchasedType }
                                 }
                              }
                           } );
                        }
                        else if ( resp.c == LicenseResponse.Command.Uninstall )
                        {
                           // The zone is reloaded after removal, so its license is null and the
                           // checks below add nothing more for it.
                           zone.RemoveLicense();
                           zone = Database.System.Zones.Get( zone.ID, Galdezo.Cache.CacheBehavior.Fresh, Galdezo.Cache.CacheAccess.Default );

                           expired.Add( new Dictionary<string, object>()
                           {
                              { "message", "has been removed" },
                              { "name", zone.Name },
                              { "enabled", zone.Enabled },
                              { "virtualHost", zone.VirtualHost },
                              { "isPrimary", zone.Primary },
                              { "lastLogin", zone.LastLogin?.ToLocalTime().ToShortDateString() },
                              { "license", null }
                           } );
                        }
                        else
                        {
                           // For a single-zone task, an OK reply ends the task at once with
                           // "success", skipping the expiry checks, the wait and the report.
                           if( settings.zoneId.HasValue )
                           {
                              Completed( "success" );
                              return;
                           }
                        }

                        // Disabled zones and zones without a license produce no expiry or
                        // over-usage notice.
                        if( zone.Enabled && zone.License != null )
                        {
                           endOfService = zone.License.Expires;
                           // With no expiry date the days default to 0, which never falls in the
                           // expiring range.
                           expiringDays = endOfService.HasValue ? (int)( endOfService.Value - DateTime.UtcNow ).TotalDays : 0;

                           if( endOfService.HasValue )
                           {
                              // Only licenses expiring within 1 to 14 whole days are reported. For
                              // example, 14.5 days gives 14 and is reported; 0.5 days gives 0 and
                              // is not.
                              if ( expiringDays > 0 && expiringDays <= 14 )
                              {
                                 expiring.Add( new Dictionary<string, object>()
                              {
                                 { "name", zone.Name },
                                 { "enabled", zone.Enabled },
                                 { "virtualHost", zone.VirtualHost },
                                 { "isPrimary", zone.Primary },
                                 { "lastLogin", zone.LastLogin?.ToLocalTime().ToShortDateString() },
                                 { "license", new Dictionary<string, object>()
                                    {
                                       { "name", zone.License.Name },
                                       { "type", zone.License.Type },
                                       { "virtualHost", zone.VirtualHost },
                                       { "expiring", zone.License.Expires?.ToLocalTime().ToShortDateString() },
                                       { "state", zone.License.State },
                                       { "expiringIn", expiringDays },
                                       { "canUpgrade", Math.Max( zone.License.BillableCount - zone.License.PurchasedCount, 0 ) },
                                       { "excludedCount", zone.License.ExcludedCount },
                                       { "billableCount", zone.License.BillableCount },
                                       { "purchasedCount", zone.License.PurchasedCount },
                                       { "purchasedType", zone.License.PurchasedType }
                                    }
                                 }
                              } );
                              }
                           }

                           // Over usage is reported only when the license's level is at least
                           // Informational and billable exceeds purchased.
                           if( zone.License.OverUsage >= GaldezoLicenseOverUsage.Informational )
                           {
                              if( zone.License.BillableCount > zone.License.PurchasedCount )
                              {
                                 overUsage.Add( new Dictionary<string, object>()
                              {
                                 { "name", zone.Name },
                                 { "enabled", zone.Enabled },
                                 { "virtualHost", zone.VirtualHost },
                                 { "isPrimary", zone.Primary },
                                 { "lastLogin", zone.LastLogin?.ToLocalTime().ToShortDateString() },
                                 { "license", new Dictionary<string, object>()
                                    {
                                       { "name", zone.License.Name },
                                       { "type", zone.License.Type },
                                       { "virtualHost", zone.VirtualHost },
                                       { "expiring", zone.License.Expires?.ToLocalTime().ToShortDateString() },
                                       { "state", zone.License.State },
                                       { "expiringIn", expiringDays },
                                       { "canUpgrade", Math.Max( zone.License.BillableCount - zone.License.PurchasedCount, 0 ) },
                                       { "excludedCount", zone.License.ExcludedCount },
                                       { "billableCount", zone.License.BillableCount },
                                       { "purchasedCount", zone.License.PurchasedCount },
                                       { "purchasedType", zone.License.PurchasedType }
                                    }
                                 }
                              } );
                              }
                           }
                        }
                     }
                  }
                  catch( WebException e )
                  {
                     // An error response from the service may still carry a JSON fault, which is
                     // read to give a clearer error.
                     WebResponse wresp = e.Response;

                     if( wresp != null )
                     {
                        try
                        {
                           using( Stream rspStream = wresp.GetResponseStream() )
                           {
                              resp = JsonSerializer.FromStream<LicenseResponse>( rspStream );
                           }
                        } catch
                        {
                           // A body that cannot be read as a license response replaces the web
                           // error with a generic message.
                           throw new Exception( string.Format( "Failed to retrieve a valid license for this zone" ) );
                        }

                        if( resp.fault != null )
                        {
                           string format = r?.l?.k != null ? "Invalid license key: {0}" : "#{0}";

                           throw new Exception( string.Format( format, resp.fault.message ) );
                        }
                     }

                     // Without a response, or with a response that has no fault, the original web
                     // error is rethrown.
                     throw;
                  }

                  // The last progress step for this zone is reached only when the service call
                  // succeeds.
                  Update( 10 + (int)( ( j * 7 + 6 ) / (float)( zones.Count * 7 ) * 90f ) );
               }
               catch( Exception e)
               {
                   // Errors are logged as warnings. For all-zone runs the loop then continues with
                   // the next zone.
                   LogManager.Write(LogLevel.Warning, e.ToString());

                   // A single-zone task fails as a whole, so the caller sees the error.
                   if (settings.zoneId.HasValue)
                      throw;
               }
            }
         }

         // There is a fixed three-second wait before the task result is set.
         Thread.Sleep( 3000 );

         // The lists are reported only when at least one of them has entries; otherwise no result
         // is set here.
         if( expiring.Count > 0 || expired.Count > 0 || overUsage.Count > 0 )
         {
            Completed( new Dictionary<string, object>()
            {
               { "expiring", expiring },
               { "expired", expired },
               { "overUsage", overUsage }
            } );
         }
      }
   }
}
