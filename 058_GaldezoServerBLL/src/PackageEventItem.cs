/*
 * Carries a package event, entitlement stage and action set alongside the inherited ItemInput
 * members, with no checks or derived state.
 */
using Galdezo.Server.DAL;
using System;

namespace Galdezo.Server.BLL
{
    public class PackageEventItem : ItemInput
    {
		private PackageEvent type;
		private PackageEntitlementStage stage;
		private ActionSetType actionSet;
		public PackageEvent Type
		{
			get
			{
				return this.type;
			}
			set
			{
				this.type = value;
			}
		}
		/// <summary>
		/// The setters store any enum value as given, even undefined ones.
		/// </summary>
		public PackageEntitlementStage Stage
		{
			get
			{
				return this.stage;
			}
			set
			{
				this.stage = value;
			}
		}
		public ActionSetType ActionSet
		{
			get
			{
				return this.actionSet;
			}
			set
			{
				this.actionSet = value;
			}
		}
    }
}
