/*
 * Kinds of path selection, numbered File 0, Path 1 and Icon 2.
 */
namespace Galdezo.Agent.BLL.TaskHandlers {
	public enum SelectPathType {
		File=0,
		Path=1,
		Icon=2
	}
}
