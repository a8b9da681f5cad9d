/*
 * Certificate enrollment registration that, like DeviceRegistrationCertificate, holds a read-only
 * certificate reference and a settable Certificate, plus an EnhancedKeyUsage string.
 */
using Galdezo.Rest;
using System;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.DeviceRegistrationCertificateEnrollment")]
	public class DeviceRegistrationCertificateEnrollment : DeviceRegistration
	{
		[RestProperty]
		public EntityRef CertificateRef { get; protected set; }

		[RestProperty]
		public Certificate Certificate { get; set; }

		[RestProperty]
		public string EnhancedKeyUsage { get; set; }

		/// <summary>
		/// Chains to the id constructor with Guid.Empty.
		/// </summary>
		public DeviceRegistrationCertificateEnrollment() : this(Guid.Empty) { }

		public DeviceRegistrationCertificateEnrollment(Guid id) : base(id) { }
	}
}
