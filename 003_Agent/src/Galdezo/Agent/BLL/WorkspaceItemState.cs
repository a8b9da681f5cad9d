/*
 * Workspace item states; the only named member, Active, has the value 4.
 */
namespace Galdezo.Agent.BLL {
	public enum WorkspaceItemState {
		Active=4
	}
}
