/*
 * Setting wraps a stored setting row as a REST entity whose value is kept as text and converted to
 * and from the type that the setting's SettingInfo declares. A setting with a parent ID resolves
 * that zone as its parent; one without has no parent. Authorization adds read-only and
 * system-access checks for creation and modification before the base check. Commit and Delete both
 * pass that check before calling the DAL, and Commit stores new and changed settings the same way.
 */
using System;
using Galdezo.Cache;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Satellite.DAL;

namespace Galdezo.Satellite.BLL
{
	public class Setting : Entity<string, Satellite.DAL.Setting>
	{
		// The zone settings the satellite reads; the content mode is the primary server's caching setting.
		public const string CONTENTMODE = "server/networking/caching";
		public const string CONTENTINTERVAL = "content/interval";
		public const string CONTENTLINKSCHECKINTERVAL = "content/linkscheckinterval";
		public const string CONTENTRECHECKINTERVAL = "content/recheckinterval";

		protected override AuthorizationType Authorization => AuthorizationType.Self;

		[RestProperty]
		public object Value
		{
			// Booleans and integers go through Convert, and enums are parsed by name ignoring
			// case; other types return the stored string, so a bool setting stored as "true" reads
			// back as true.
			get
			{
				SettingInfo setting = Settings.GetSetting(ID);
				var type = setting.Type;

				if (type == typeof(bool)) return Convert.ToBoolean(data.Value);
				if (type == typeof(int)) return Convert.ToInt32(data.Value);
				if (type.IsEnum) return Enum.Parse(type, data.Value, true);

				return data.Value;
			}
			// Values are parsed and written back as text, so "TRUE" is stored as "True" and an
			// enum name is stored in its declared casing. Typed settings call ToString on the
			// value, so only untyped settings accept null.
			set
			{
				SettingInfo setting = Settings.GetSetting(ID);
				var type = setting.Type;

				if (type == typeof(bool)) { data.Value = Convert.ToBoolean(value.ToString()).ToString(); return; }
				if (type == typeof(int)) { data.Value = Convert.ToInt32(value.ToString()).ToString(); return; }
				if (type.IsEnum) { data.Value = Enum.Parse(type, value.ToString(), true).ToString(); return; }

				data.Value = value?.ToString();
			}
		}

		protected Setting(Satellite.DAL.Setting data) : base(data) { }

		public override Entity Parent
		{
			get
			{
				var parentId = data.Parent;
				if (parentId != null) return Zones.BySatellite(EnvironmentContext.System, data.Parent.Value, CacheBehavior.Default, CacheAccess.Read);
				return null;
			}
		}

		protected override bool IsAuthorized(EnvironmentContext environment, string action)
		{
			// Deny editing of options, if readonly.
			if ((action.Equals(Strings.TextSettingModification) || action.Equals(Strings.TextSettingCreation)))
			{
				// A read-only row denies creation and modification to every caller, system tokens
				// included; after that, system-access settings need an AccessTokenSystem token.
				if (data.ReadOnly)
					return false;

				// Deny edit of options, if the option is a system option.
				if (Settings.GetSetting(data.ID).Access == BLL.SettingAccess.System && !(environment.Token is AccessTokenSystem))
					return false;
			}
			// Other actions, such as deletion, get only the base check.
			return base.IsAuthorized(environment, action);
		}

		public override void Commit(EnvironmentContext context, DataObjectState state)
		{
			// Check for authorization.
			if (!Authorized(context, state == DataObjectState.New ? Galdezo.Strings.TextSettingCreation : Galdezo.Strings.TextSettingModification))
				throw new RestAccessDeniedException();

			// Perform the actual update.
			try
			{
				// Set serves both new and modified settings; only duplicate errors are translated.
				Satellite.DAL.Settings.Set(data);
			}
			catch (DalException ex)
			{
				if (ex is DalDuplicateException)
					throw new RestDuplicateResourceException(ExceptionStrings.SettingNameExists);

				throw;
			}
		}

		public override void Delete(EnvironmentContext context)
		{
			// Check for authorization.
			if (!Authorized(context, Strings.TextSettingDeletion))
				throw new RestAccessDeniedException();

			// Remove from database.
			Satellite.DAL.Settings.Remove(data.Parent, data.ID);
		}
	}
}
