/*
 * ContentOperation reuses ContentState's numbers: Download is 0, Delete is 3.
 */
namespace Galdezo.Satellite.RPC
{
	public enum ContentOperation
	{
		Download = 0,
		Delete = 3
	}

	public enum ContentState
	{
		Download = 0,
		Downloading = 1,
		Available = 2,
		Delete = 3,
		Deleting = 4,
		Unavailable = 5
	}
}
