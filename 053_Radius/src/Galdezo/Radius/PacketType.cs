namespace Galdezo.Radius {
	/// <summary>
	/// Values used to identify different RADIUS packet types.
	/// </summary>
	public enum PacketType {
		Unknown = 0,
		AccessRequest = 1,
		AccessAccept = 2,
		AccessReject = 3,
		AccountingRequest = 4,
		AccountingResponse = 5,
		AccessChallenge = 11,
		StatusServer = 12,
		StatusClient = 13,
		Reserved = 255,
	}
}
