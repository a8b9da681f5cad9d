/*
 * Creates a device registration on the server from cmdlet parameters. ProcessRecord asks
 * ShouldProcess first, then uses Type to pick one of two request classes and fills it from the
 * bound properties. It writes the object returned by the server's create call to the pipeline.
 * Type alone decides the class. EnhancedKeyUsage exists only in the enrollment parameter set, so
 * supplying it is what makes PowerShell bind that set.
 */
using Galdezo.API.Server.V3;
using System;
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.New, "GaldezoDeviceRegistration", SupportsShouldProcess = true)]
    [OutputType(new string[] { "DeviceRegistration" })]
    public class NewDeviceRegistration : BaseCmdlet
    {
        // These constants serve both as the parameter set names and as the Type values that
        // ValidateSet accepts and the switch below matches.
        private const string TypeCertificate = "Certificate";
        private const string TypeCertificateEnrollment = "CertificateEnrollment";

        [Parameter(ParameterSetName = TypeCertificate, Mandatory = true)]
        [Parameter(ParameterSetName = TypeCertificateEnrollment, Mandatory = true)]
        [ValidateSet(TypeCertificate, TypeCertificateEnrollment)]
        [ValidateNotNullOrEmpty()]
        public string Type { get; set; } = null;

        [Parameter(ParameterSetName = TypeCertificate, Mandatory = true)]
        [Parameter(ParameterSetName = TypeCertificateEnrollment, Mandatory = true)]
        [ValidateNotNullOrEmpty()]
        public string Name { get; set; } = null;

        [Parameter(ParameterSetName = TypeCertificate, Mandatory = false)]
        [Parameter(ParameterSetName = TypeCertificateEnrollment, Mandatory = false)]
        public string Description { get; set; } = null;

        [Parameter(ParameterSetName = TypeCertificate, Mandatory = false)]
        [Parameter(ParameterSetName = TypeCertificateEnrollment, Mandatory = false)]
        public bool Enabled { get; set; } = true;

        [Parameter(ParameterSetName = TypeCertificate, Mandatory = true)]
        [Parameter(ParameterSetName = TypeCertificateEnrollment, Mandatory = true)]
        public Galdezo.Server.PowerShell.Types.Certificate Certificate { get; set; } = null;

        // This parameter belongs only to the enrollment set. It is copied into the request only
        // when Type resolves to CertificateEnrollment.
        [Parameter(ParameterSetName = TypeCertificateEnrollment, Mandatory = true)]
        public string EnhancedKeyUsage { get; set; } = null;

        protected override void ProcessRecord(GaldezoContext context)
        {
            // Under -WhatIf, or after a declined -Confirm, ShouldProcess returns false and no
            // request is built or sent. Name is the target shown in the prompt.
            if (ShouldProcess(Name))
            {
                DeviceRegistration deviceRegistration = null;

                // ValidateSet ignores case by default, so a value such as certificateenrollment
                // can reach this point. Rewriting it to the constant's exact casing (here
                // CertificateEnrollment) lets the case-sensitive switch labels match it.
                string type = Type;
                if (string.Equals(type, TypeCertificate, StringComparison.OrdinalIgnoreCase))
                    type = TypeCertificate;
                else if (string.Equals(type, TypeCertificateEnrollment, StringComparison.OrdinalIgnoreCase))
                    type = TypeCertificateEnrollment;

                switch (type)
                {
                    case TypeCertificate:
                        deviceRegistration = new DeviceRegistrationCertificate
                        {
                            Name = Name,
                            Description = Description,
                            Enabled = Enabled,
                            Certificate = Certificate?.GetData(),
                        };

                        break;
                    case TypeCertificateEnrollment:
                        deviceRegistration = new DeviceRegistrationCertificateEnrollment
                        {
                            Name = Name,
                            Description = Description,
                            Enabled = Enabled,
                            EnhancedKeyUsage = EnhancedKeyUsage,
                            Certificate = Certificate?.GetData(),
                        };

                        break;
                }

                // The registration the server returns, not the locally built request, is what goes
                // to the pipeline.
                WriteObject(context.Root.DeviceRegistrations.Create(deviceRegistration));
            }
        }
    }
}
