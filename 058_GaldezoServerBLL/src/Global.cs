using System;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// Names of the permission actions that policies grant on zones, the zone license types and the
	/// id of the system's global administrator policy.
	/// </summary>
	internal static class Global
	{
		internal const string KEY_PERMISSION_ACTION_CREATE = "create";
		internal const string KEY_PERMISSION_ACTION_MODIFY = "modify";
		internal const string KEY_PERMISSION_ACTION_DELETE = "delete";
		internal const string KEY_PERMISSION_ACTION_API_CONNECT = "connect.api";
		internal const string KEY_PERMISSION_ACTION_CLIENT_CONNECT = "connect.client";
		internal const string KEY_PERMISSION_ACTION_CONNECTOR_CONNECT = "connect.connector";
		internal const string KEY_PERMISSION_ACTION_LICENSE_UPDATE_REQUEST_CREATE = "license.request.create";
		internal const string KEY_PERMISSION_ACTION_LICENSE_UPDATE_RESPONSE_CREATE = "license.response.create";
		internal const string KEY_PERMISSION_ACTION_LICENSE_REFRESH = "license.refresh";
		internal const string KEY_PERMISSION_ACTION_LICENSE_READ_BILLING_REPORT = "license.billing.read";
		internal const string KEY_PERMISSION_ACTION_LICENSE_CLEAR = "license.clear";
		internal const string KEY_PERMISSION_ACTION_ACME_ORDER_NEW = "acme.order.new";
		internal const string KEY_PERMISSION_ACTION_SET_PRIMARY_ZONE = "zone.primary.set";
		internal const string KEY_PERMISSION_ACTION_RECOVER_ADMIN = "admin.recover";

		internal const string KEY_ZONE_TYPE_BILLING = "billing";
		internal const string KEY_ZONE_TYPE_SUBSCRIPTION = "subscription";

		internal static readonly Guid KEY_POLICY_ADMIN_GLOBAL = new Guid("10000000-0000-4000-8000-000000000005");
	}
}

namespace Galdezo
{
	/// <summary>
	/// The actions checked on a workspace profile.
	/// </summary>
	internal static class ProfileAction
	{
		internal const string Create = "create";
		internal const string Read = "read";
		internal const string List = "list";
		internal const string Write = "write";
		internal const string Execute = "execute";
		internal const string Delete = "delete";
	}
}
