/*
 * Device registration tied to a certificate, carrying both a read-only EntityRef and a settable
 * Certificate object.
 */
using Galdezo.Rest;
using System;

namespace Galdezo.API.Server.V3
{
	[RestResource(Type = RestResourceType.Entity, Name = "Galdezo.Server.BLL.DeviceRegistrationCertificate")]
	public class DeviceRegistrationCertificate : DeviceRegistration
	{
		[RestProperty]
		public EntityRef CertificateRef { get; protected set; }

		[RestProperty]
		public Certificate Certificate { get; set; }

		/// <summary>
		/// Parameterless construction passes Guid.Empty as the id.
		/// </summary>
		public DeviceRegistrationCertificate() : this(Guid.Empty) { }

		public DeviceRegistrationCertificate(Guid id) : base(id) { }
	}
}
