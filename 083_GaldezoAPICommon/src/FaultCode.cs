namespace Galdezo.API.Common
{
    public enum FaultCode
    {
        Success = 0,
        InputError = 1000,
        UnexpectedError = 1001,
        DatabaseError = 1002,
        NotFound = 1003,
        DuplicateEntry = 1004,
        InvalidConfiguration = 1005,
        Timeout = 1006,
        AccessDenied = 2000,
        InvalidCredentials = 2001,
        NotAuthenticated = 2002,
        ChallengeRequired = 2003,
        LicenseExpired = 2100,
        InvalidLicense = 2101,
        NoLicense = 2102,
        ZoneDisabled = 2103,
        ZoneNotFound = 2104,
        FailedToLaunch = 3000,
        FailedToInstall = 3001,
        FailedToUninstall = 3002,
        FailedToDistribute = 3003,
        ZoneUnavailable = 3004,
        DeploymentAlreadyInprogress = 3005,
        ShutdownInprogress = 3006
    }
}
