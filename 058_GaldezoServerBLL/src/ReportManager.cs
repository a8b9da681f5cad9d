/*
 * Exposes a zone's reporting through REST. ReportDetails carries what a client needs to embed one
 * report. Reports is a per-zone entity set whose operations first check the session's
 * authorization on the zone, then hand off to a private ZoneReportService, which authenticates
 * with a bearer token from the zone license. Configure also keeps the zone's stored reporting
 * token and enabled flag in line with the service's answer. The default Get and List are
 * overridden so that no Report entities come back from the set.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.Rest;
using Galdezo.Reporting;

namespace Galdezo.Server.BLL
{
	[RestResource(Type = RestResourceType.Complex)]
	public class ReportDetails
	{
		[RestProperty()]
		public string ID { get; internal set; }

		[RestProperty()]
		public string Url { get; internal set; }

		[RestProperty()]
		public string PageName { get; internal set; }

		[RestProperty()]
		public string AccessToken { get; internal set; }
		
		[RestProperty()]
		public DateTime Expires { get; internal set; }
		
		[RestProperty()]
		public Dictionary<string, object> Filter { get; internal set; }

		internal ReportDetails()
		{
		}
	}

	public class Reports : EntitySet<Guid, Report>
	{
		readonly Zone zone;

		readonly ZoneReportService service;

		protected override IEntity Parent => zone;

		internal Reports(Zone zone)
		{
			this.zone = zone;

			// One service per Reports instance, bound to the same zone, so each operation below
			// talks to that zone's reporting backend.
			this.service = new ZoneReportService(zone);
		}

		protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			// Create and Delete drop out of the switch and are always refused. Every other action
			// is decided by the base set.
			switch (action)
			{
				case "Create":
				case "Delete":
					break;

				default:
					return base.IsAuthorized(environment, action);
			}

			return false;
		}

		[RestOperation(Type = RestOperationKind.Function)]
		public ReportInfo Status(RestRequestContext request)
		{
			var context = request.Session as EnvironmentContext;

			if (!context.Authorized(Parent, typeof(Report), "Read"))
				throw new RestAccessDeniedException();

			var status = service.Status();

			// Configurable tells the client whether the caller also holds the Configure policy on
			// the zone. It is checked apart from the Read access required above.
			return new ReportInfo
			{
				Status = (ReportInfoStatus)status.Status,
				SynchronizedAt = status.SynchronizedAt,
				SynchronizeAt = status.SynchronizeAt,
				SynchronizeResult = status.SynchronizeResult,
				ExternalUrl = status.Url,
				Configurable = context.Authorized(Parent, typeof(Report), ActionPolicy.Configure),
			};
		}

		[RestOperation(Type = RestOperationKind.Action)]
		public void Test(RestRequestContext request)
		{
			if (!(request.Session as EnvironmentContext).Authorized(Parent, typeof(Report), "Test"))
				throw new RestAccessDeniedException();

			service.Test();
		}

		[RestOperation(Type = RestOperationKind.Action)]
		public ReportInfo Configure(RestRequestContext request, Uri externalUrl, bool enabled = true, bool updateToken = false)
		{
			if (!(request.Session as EnvironmentContext).Authorized(Parent, typeof(Report), ActionPolicy.Configure))
				throw new RestAccessDeniedException();

			Zone z = Parent as Zone;

			// The current token is read straight from settings, skipping the cache. When
			// disabling, no token is read at all.
			string token = enabled ? z.Settings.GetValue<string>(EnvironmentContext.System, Database.Constants.REPORTING_TOKEN, CacheBehavior.Bypass) : null;

			// A missing or blank token forces a new one. When disabling, the token is null, so
			// updateToken also becomes true and the stored token is later overwritten with null.
			if(string.IsNullOrWhiteSpace(token))
				updateToken = true;

			if (enabled && updateToken)
				token = z.Tokens.Reporting(-1);

			// The service receives the token only when enabling, otherwise null.
			var status = service.Configure(externalUrl.ToString(), enabled ? token : null);

			if (updateToken)
				z.Settings.SetValue(EnvironmentContext.System, Database.Constants.REPORTING_TOKEN, token);

			// The flag is stored as true only if enabling was asked for and the service reports
			// itself enabled afterwards. For example, enabled=true with status.Enabled=false
			// stores false.
			z.Settings.SetValue(EnvironmentContext.System, Database.Constants.REPORTING_ENABLED, enabled && status.Enabled);

			return new ReportInfo
			{
				Status = (ReportInfoStatus)status.Status,
				SynchronizedAt = status.SynchronizedAt,
				SynchronizeAt = status.SynchronizeAt,
				SynchronizeResult = status.SynchronizeResult,
				ExternalUrl = status.Url
			};
		}

		[RestOperation(Type = RestOperationKind.Action)]
		public ReportDetails EmbedReport(RestRequestContext request, string name, Dictionary<string, object> data = null)
		{
			if (!(request.Session as EnvironmentContext).Authorized(Parent, typeof(Report), ActionPolicy.Read))
				throw new RestAccessDeniedException();

			// Requires only Read. The name and optional data go to the service as a PowerBI report
			// request, and each returned field is copied onto the REST shape.
			var details = service.Get(name, ReportType.PowerBI, data);

			return new ReportDetails
			{
				AccessToken = details.AccessToken,
				Expires = details.Expires,
				Filter = (Dictionary<string, object>)details.Filter,
				ID = details.ID,
				PageName = details.PageName,
				Url = details.Url,
			};
		}

		// Removes all default behaviors
		
		public override Report Get(EnvironmentContext context, Guid id, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			// Any id gives null, so no single Report can be fetched through the entity set.
			// Reports are reached only through the operations above.
			return null;
		}

		public override IEnumerable<Report> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
		{
			yield break;
		}

		private class ZoneReportService : ReportService
		{
			readonly Zone zone;

			internal ZoneReportService(Zone zone)
			{
				this.zone = zone;
			}

			public override void Authenticate()
			{
				// Set auth header and expires time

				this.headers["Authorization"] = "Bearer " + zone.License.GetAccessToken(zone.ID);
				// Fills the base service's headers and expiry. The bearer token comes from the
				// zone license for this zone's ID and is taken as valid for one hour from now in
				// UTC.
				this.expires = DateTime.UtcNow.AddHours(1);
			}
		}
	}
}
