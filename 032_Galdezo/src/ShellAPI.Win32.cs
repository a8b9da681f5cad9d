/*
 * Maps and unmaps Windows network drives through the WNet functions wrapped by CredApi.
 * ForwardCredential connects a root UNC path to a local name with the given credentials, after
 * dropping any connection already on that drive letter. RedirectUri finds which drive is mapped to
 * root and cancels that connection. A failed WNet call surfaces as a Win32Exception carrying its
 * result.
 */
using System.ComponentModel;
using System.Runtime.Versioning;
using System.Text;
using Galdezo.Agent.Shared;

[SupportedOSPlatform("windows")]
sealed class WindowsNetworkDriveAgent : IUriCredentialHandler
{
    public void ForwardCredential(Uri? root, Credential? credentials, Uri? share, bool persist)
    {
        if (share == null)
        {
            throw new Win32Exception(3);
        }

        // Stripping the trailing backslash turns a drive such as Z:\ into Z:, the form that
        // IsDrive and the WNet local name use.
        var path = share.LocalPath;
        if (path.EndsWith("\\"))
        {
            path = path.Substring(0, path.Length - 1);
        }

        // An existing mapping on that drive letter is cancelled before the new one is added, and
        // the method throws if that cancel fails.
        if (IsDrive(path) && CredApi.WNetCancelConnection2(path, 0u, 1) != 0)
        {
            throw new Win32Exception(142);
        }

        string uri = root.LocalPath;
        if (uri.EndsWith("\\"))
        {
            uri = uri.Substring(0, uri.Length - 1);
        }

        var netRes = new CredApi.NetResource
        {
            dwType = CredApi.ResourceKind.Disk,
            dwDisplayType = CredApi.ResourceDisplayType.Share,
            dwScope = CredApi.ResourceScope.GlobalNetwork,
            lpLocalName = path,
            lpRemoteName = uri
        };
        // persist is passed as 1 or 0, and null credentials pass a null user and password.
        var result = CredApi.WNetAddConnection2(ref netRes, credentials?.Password, credentials?.UserName, persist ? 1 : 0);
        if (result != 0)
        {
            throw new Win32Exception(result);
        }
    }

    public void RedirectUri(Uri? root, Uri? current, bool asSeparateConnection)
    {
        string? share = null;
        if (current != null)
        {
            share = current.LocalPath;
            if (share.EndsWith("\\"))
            {
                share = share.Substring(0, share.Length - 1);
            }
        }

        if (root != null)
        {
            var uri = root.LocalPath;
            if (uri.EndsWith("\\"))
            {
                uri = uri.Substring(0, uri.Length - 1);
            }

            // When current is given, only the drive equal to it is checked; otherwise every drive
            // is tried, and the first whose universal name equals root wins. A checked drive that
            // does not match, or whose universal name cannot be read, leaves share null, which
            // ends in the throw below.
            foreach (var drive in Environment.GetLogicalDrives())
            {
                var logicalDrive = drive.EndsWith("\\") ? drive.Substring(0, drive.Length - 1) : drive;
                if (share == null || string.Equals(logicalDrive, share, StringComparison.OrdinalIgnoreCase))
                {
                    var sb = new StringBuilder(1024);
                    var capacity = sb.Capacity;

                    if (CredApi.WNetGetUniversalName(logicalDrive, sb, ref capacity) == 0)
                    {
                        if (string.Equals(uri, sb.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            share = logicalDrive;
                            break;
                        }

                        share = null;
                    }
                    else
                    {
                        share = null;
                    }
                }
            }
        }

        if (share == null)
        {
            throw new Win32Exception(3);
        }

        // When root is null, the current path is cancelled as given, without any lookup.
        var result = CredApi.WNetCancelConnection2(share, 0u, asSeparateConnection ? 1 : 0);
        if (result != 0)
        {
            throw new Win32Exception(result);
        }
    }

    /// <summary>
    /// Appends a backslash and compares it exactly with each logical drive, so Z: matches Z:\ and
    /// the comparison is case-sensitive.
    /// </summary>
    private static bool IsDrive(string path)
    {
        foreach (var logicalDrive in System.IO.Directory.GetLogicalDrives())
        {
            if (path + "\\" == logicalDrive)
            {
                return true;
            }
        }

        return false;
    }
}
