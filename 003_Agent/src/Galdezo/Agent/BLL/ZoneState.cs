/*
 * Availability states of a zone, with Unknown as the zero default.
 */
namespace Galdezo.Agent.BLL {
	public enum ZoneState {
		Unknown=0,
		Online,
		Offline,
		Unavailable
	}
}
