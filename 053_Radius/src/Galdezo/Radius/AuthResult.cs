namespace Galdezo.Radius {
	/// <summary>
	/// Values used to describe the outcome of an authentication attempt.
	/// </summary>
	public enum AuthResult {
		Accepted = 0,
		Rejected = 1,
		Challenge = 2,
		Failed = 3,
	}
}
