/*
 * Holds four read-only boolean REST properties, set only in the internal constructor from the
 * same-named flags of a DAL workspace item, so they cannot change after creation.
 */
namespace Galdezo.Server.BLL {
	using global::System;
	using Galdezo.Rest;
	using Galdezo.Json;
	using DAL = global::Galdezo.Server.DAL;

	[RestResource]
	public class WorkspaceItemIcons {

		[RestProperty]
		public Boolean Workspace { get; }

		[RestProperty]
		public Boolean Desktop { get; }

		[RestProperty]
		public Boolean StartMenu { get; }

		[RestProperty]
		public Boolean Taskbar { get; }

		internal WorkspaceItemIcons( DAL.WorkspaceItem data ) {
			Workspace = data.Workspace;
			Desktop = data.Desktop;
			StartMenu = data.StartMenu;
			Taskbar = data.Taskbar;
		}
	}

}
