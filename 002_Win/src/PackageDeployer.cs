/*
 * Wraps the WinRT PackageManager in blocking calls that install, stage, register, provision,
 * deprovision and remove app packages and query their installed versions. Every deployment call
 * hands its async operation to AwaitDeployment, which blocks the calling thread until completion
 * and turns an error or cancellation into a SystemException. An Identity that is a full name
 * targets one exact package. Otherwise its family name is used, and the remove and version queries
 * then enumerate each matching package. All members share one PackageManager instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;
using Galdezo.WindowsApp;
using Package = Windows.ApplicationModel.Package;

[SupportedOSPlatform(PackageDeployer.MinWindowsVersion)]
internal static class PackageDeployer
{
    /// <summary>
    /// Also used as the class's SupportedOSPlatform value, so the platform attribute and this
    /// constant cannot differ.
    /// </summary>
    internal const string MinWindowsVersion = "windows10.0.17763.0";

    private static readonly PackageManager Manager = new PackageManager();

    public static void InstallPackage(Uri packageUri)
    {
        InstallPackage(packageUri, null);
    }

    public static void InstallPackage(Uri packageUri, IEnumerable<Uri> dependencyPackageUris)
    {
        // A null dependency list becomes an empty array before it reaches AddPackageAsync.
        var task = Manager.AddPackageAsync(packageUri, dependencyPackageUris ?? Array.Empty<Uri>(), DeploymentOptions.None);
        AwaitDeployment(task);
    }

    public static void StagePackage(Uri packageUri, bool stageInPlace = false)
    {
        StagePackage(packageUri, null, stageInPlace);
    }

    public static void StagePackage(Uri packageUri, IEnumerable<Uri> dependencyPackageUris, bool stageInPlace = false)
    {
        // StageInPlace is passed only when asked for; otherwise the default options are used.
        var task = Manager.StagePackageAsync(packageUri, dependencyPackageUris ?? Array.Empty<Uri>(), stageInPlace ? DeploymentOptions.StageInPlace : DeploymentOptions.None);
        AwaitDeployment(task);
    }

    public static void RegisterPackage(Identity packageIdentity)
    {
        // A full name goes to RegisterPackageByFullNameAsync; anything else is registered by its
        // family name, with empty arrays for the other name lists.
        if (packageIdentity.IsFullName)
        {
            var registerTask = Manager.RegisterPackageByFullNameAsync(packageIdentity.ToFullName(), Array.Empty<string>(), DeploymentOptions.None);
            AwaitDeployment(registerTask);
        }
        else
        {
            var registerTask = Manager.RegisterPackageByFamilyNameAsync(packageIdentity.ToFamilyName(), Array.Empty<string>(), DeploymentOptions.None, null, Array.Empty<string>());
            AwaitDeployment(registerTask);
        }
    }

    public static void ProvisionForAllUsers(Identity packageIdentity)
    {
        // Provisioning always works on the family name, even when the identity is a full name.
        var provisionTask = Manager.ProvisionPackageForAllUsersAsync(packageIdentity.ToFamilyName());
        AwaitDeployment(provisionTask);
    }

    /// <summary>
    /// Polls once per second, sleeping before each check, so the first check happens after one
    /// second. The default of 30 gives at most 30 checks, about 30 seconds; zero or a negative
    /// count returns false at once without checking.
    /// </summary>
    public static bool WaitForPackageInstalled(string userSid, Identity packageIdentity, int maxAttemptSeconds = 30)
    {
        for (int i = 0; i < maxAttemptSeconds; i++)
        {
            System.Threading.Thread.Sleep(1000);
            if (packageIdentity.IsFullName)
            {
                var package = Manager.FindPackageForUser(userSid, packageIdentity.ToFullName());
                if (package != null && package.Status.VerifyIsOK())
                {
                    return true;
                }
            }
            else
            {
                // For a family name, success needs at least one package for the user, with every
                // one of them reporting an OK status; an empty result keeps polling.
                int packageCount = 0;
                int statusPackageCount = 0;
                var packages = Manager.FindPackagesForUser(userSid, packageIdentity.ToFamilyName());
                foreach (var package in packages)
                {
                    packageCount++;
                    if (package.Status.VerifyIsOK())
                    {
                        statusPackageCount++;
                    }
                }

                if (packageCount > 0 && packageCount == statusPackageCount)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public static void DeprovisionForAllUsers(Identity packageIdentity)
    {
        // Like provisioning, deprovisioning takes the family name whatever form the identity has.
        var deprovisionTask = Manager.DeprovisionPackageForAllUsersAsync(packageIdentity.ToFamilyName());
        AwaitDeployment(deprovisionTask);
    }

    public static void RemovePackage(Identity packageIdentity, bool preserveApplicationData = false)
    {
        if (packageIdentity.IsFullName)
        {
            var removeTask = Manager.RemovePackageAsync(packageIdentity.ToFullName(), preserveApplicationData ? RemovalOptions.PreserveRoamableApplicationData : RemovalOptions.None);
            AwaitDeployment(removeTask);
        }
        else
        {
            // Removes each package of the family that FindPackagesForUser returns, one at a time,
            // each awaited before the next.
            var packages = Manager.FindPackagesForUser(String.Empty, packageIdentity.ToFamilyName());
            foreach (var package in packages)
            {
                var removeTask = Manager.RemovePackageAsync(package.Id.FullName, preserveApplicationData ? RemovalOptions.PreserveRoamableApplicationData : RemovalOptions.None);
                AwaitDeployment(removeTask);
            }
        }
    }

    public static void RemoveAllPackages(Identity packageIdentity)
    {
        if (packageIdentity.IsFullName)
        {
            var removeTask = Manager.RemovePackageAsync(packageIdentity.ToFullName(), RemovalOptions.RemoveForAllUsers);
            AwaitDeployment(removeTask);
        }
        else
        {
            // Unlike RemovePackage, this enumerates the family with FindPackages and removes each
            // package with RemoveForAllUsers; application data is not preserved.
            var packages = Manager.FindPackages(packageIdentity.ToFamilyName());
            foreach (var package in packages)
            {
                var removeTask = Manager.RemovePackageAsync(package.Id.FullName, RemovalOptions.RemoveForAllUsers);
                AwaitDeployment(removeTask);
            }
        }
    }

    public static System.Version GetInstalledVersion(Identity packageIdentity)
    {
        if (packageIdentity.IsFullName)
        {
            Package package = Manager.FindPackage(packageIdentity.ToFullName());
            // A package that exists but whose status check fails counts as not installed.
            if (package == null || package.Status.VerifyIsOK() == false)
            {
                return null;
            }

            PackageVersion version = package.Id.Version;
            return new System.Version(version.Major, version.Minor, version.Build, version.Revision);
        }
        else
        {
            var packages = Manager.FindPackages(packageIdentity.ToFamilyName());
            foreach (var package in packages)
            {
                if (package.IsResourcePackage || package.IsBundle)
                {
                    continue;
                }

                if (package.Status.VerifyIsOK() == false)
                {
                    continue;
                }

                PackageVersion version = package.Id.Version;
                return new System.Version(version.Major, version.Minor, version.Build, version.Revision);
            }

            return null;
        }
    }

    public static System.Version GetInstalledVersionForUser(Identity packageIdentity)
    {
        if (packageIdentity.IsFullName)
        {
            // Same rules as GetInstalledVersion, but the lookups go through the per-user
            // FindPackageForUser and FindPackagesForUser calls.
            Package package = Manager.FindPackageForUser(String.Empty, packageIdentity.ToFullName());
            if (package == null || package.Status.VerifyIsOK() == false)
            {
                return null;
            }

            PackageVersion version = package.Id.Version;
            return new System.Version(version.Major, version.Minor, version.Build, version.Revision);
        }
        else
        {
            var packages = Manager.FindPackagesForUser(String.Empty, packageIdentity.ToFamilyName());
            foreach (var package in packages)
            {
                if (package.IsResourcePackage || package.IsBundle)
                {
                    continue;
                }

                if (package.Status.VerifyIsOK() == false)
                {
                    continue;
                }

                PackageVersion version = package.Id.Version;
                return new System.Version(version.Major, version.Minor, version.Build, version.Revision);
            }

            return null;
        }
    }

    public static void AwaitDeployment(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> task)
    {
        // The event is set from the Completed callback, and WaitOne blocks this thread until then,
        // turning the async operation into a synchronous call.
        ManualResetEvent manualReset = new System.Threading.ManualResetEvent(false);
        task.Completed += (_, __) =>
        {
            manualReset.Set();
        };
        manualReset.WaitOne();

        DeploymentResult result = task.GetResults();
        // On error the operation's own ErrorCode is preferred as the inner exception; without it,
        // the DeploymentResult's error text and extended code are used. A canceled operation also
        // throws; only a completed one returns normally.
        if (task.Status == AsyncStatus.Error)
        {
            if (task.ErrorCode != null)
            {
                throw new System.SystemException(task.ErrorCode.Message, task.ErrorCode);
            }

            throw new System.SystemException(result.ErrorText, result.ExtendedErrorCode);
        }
        else if (task.Status == AsyncStatus.Canceled)
        {
            throw new System.SystemException("The operation was canceled", result.ExtendedErrorCode);
        }
    }
}
