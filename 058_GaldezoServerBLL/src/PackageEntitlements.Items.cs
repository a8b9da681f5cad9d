using System;

namespace Galdezo.Server.BLL
{
	public partial class PackageEntitlements
	{
		/// <summary>
		/// What an identity is entitled to for one package (or one shortcut of it): where it is placed, at which
		/// stage and whether it is approved; the workspace item queries take it as it is.
		/// </summary>
		internal class ItemInput : Galdezo.Server.DAL.ItemInput
		{
			internal bool workspace;
			internal bool desktop;
			internal bool startmenu;
			internal bool taskbar;
			internal bool editable;
			internal bool removable;
			internal Package package;
			internal EntityType source;
			internal byte stage;
			internal PackageSnapshot snapshot;
			internal PackageShortcut shortcut;

			internal byte Stage { get => stage; set => stage = value; }
			internal bool InWorkspace { get => workspace; set => workspace = value; }
			internal bool Desktop { get => desktop; set => desktop = value; }
			internal bool StartMenu { get => startmenu; set => startmenu = value; }
			internal bool Taskbar { get => taskbar; set => taskbar = value; }
			internal bool Editable { get => editable; set => editable = value; }
			internal bool Removable { get => removable; set => removable = value; }
			internal Package Entity { get => package; set => package = value; }
			internal EntityType Type { get => source; set => source = value; }
			internal bool Enabled { get; set; }
			internal bool Sequence { get; set; }
			internal bool Internal { get; set; }
			internal PackageSnapshot Ladder { get => snapshot; set => snapshot = value; }
			internal PackageShortcut Shortcut { get => shortcut; set => shortcut = value; }

			internal ItemInput Clone()
			{
				return (ItemInput)MemberwiseClone();
			}
		}

		/// <summary>
		/// One package event an identity's entitlements start, at the lowest stage it is entitled to.
		/// </summary>
		internal class Summary
		{
			internal Guid ID { get; set; }
			internal PackageEntitlementStage Stage { get; set; }
			internal byte Publish { get; set; }
			internal ActionSetType ActionSet { get; set; }
			internal string ShortcutID { get; set; }
			internal PackageEvent Type { get; set; }
			internal bool Approval { get; set; }
		}

		/// <summary>
		/// A package that identities have unlocked: by the first (own) identity or shared through another one.
		/// </summary>
		internal class Unlocken
		{
			internal Guid ID { get; }
			internal bool Shared { get; set; }
			internal string Identity { get; set; }
			internal bool Managed { get; set; }
			internal PackageEntitlementStage Stage { get; set; }

			internal Unlocken(Guid id)
			{
				ID = id;
			}
		}
	}
}
