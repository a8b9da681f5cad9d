namespace Galdezo.Radius {
	/// <summary>
	/// Values used to identify different RADIUS attribute types.
	/// </summary>
	public enum AttributeType {
		Unknown = 0,
		UserName = 1,
		UserPassword = 2,
		NasIpAddress = 4,
		NasPort = 5,
		ServiceType = 6,
		ReplyMessage = 18,
		State = 24,
		NasIdentifier = 32,
	}
}
