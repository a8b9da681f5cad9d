/*
 * Mounts and links SMB shares on macOS by running system tools. ForwardCredential builds a URI
 * that carries the user and password and has Finder mount it through osascript. RedirectUri runs
 * /bin/ln on the share's mount point, which GetShareUri finds by parsing the output of mount -t
 * smbfs. BuildUri normalizes each URI the other methods compare or pass on, so one root yields the
 * same string everywhere.
 */
using System.Diagnostics;
using System.Text;
using Galdezo.Agent.Shared;
using Galdezo.Common;

[System.Runtime.Versioning.SupportedOSPlatform("osx")]
sealed class MacNetworkDriveAgent : IUriCredentialHandler
{
    public void ForwardCredential(Uri? root, Credential? credentials, Uri? share, bool persist)
    {
        // withPassword puts the password into the URI's user info, so the mount volume command
        // carries the full credential.
        var uri = BuildUri(root, credentials, withPassword: true);
        var psi = new ProcessStartInfo
        {
            UseShellExecute = false,
            FileName = "/usr/bin/osascript"
        };

        psi.RedirectStandardError = true;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.CreateNoWindow = true;

        using var process = Process.Start(psi)!;
        // The script goes through stdin, so the password stays off the command line.
        process.StandardInput.Write($"tell application \"Finder\" to mount volume \"{uri}\"");
        process.StandardInput.Close();
        process.WaitForExit();
    }

    public void RedirectUri(Uri? root, Uri? current, bool asSeparateConnection)
    {
        // r is the existing local mount point of root, or null when no mounted smbfs share matches
        // it.
        var r = GetShareUri(root);
        var u = BuildUri(root, null);

        var psi = new ProcessStartInfo
        {
            UseShellExecute = false, FileName = "/bin/ln",
            RedirectStandardError = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };

        // With asSeparateConnection set, ln is run with -s so that it makes a symbolic link.
        if (asSeparateConnection)
        {
            psi.ArgumentList.Add("-s");
        }

        // When no matching mount is found, the path falls back to one under /Volumes, built from
        // the user info, host, port and path of the normalized root URI.
        psi.ArgumentList.Add(r!=null?r.LocalPath:"/Volumes/"+u.GetComponents(UriComponents.UserInfo | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped));

        using var process = Process.Start(psi)!;
        process.WaitForExit();
    }

    /// <summary>
    /// Each mount line reads source on mountpoint (smbfs, ...). The source is normalized with
    /// BuildUri and compared with root by scheme, host, port and path, ignoring case. User info is
    /// compared only when root has some, so a root without a user matches a mount made by any user.
    /// The mount point of the first match is returned.
    /// </summary>
    private static Uri? GetShareUri(Uri? root)
    {
        var u = BuildUri(root, null);
        var process = Process.Start(new ProcessStartInfo
        {
            UseShellExecute = false, FileName = "/sbin/mount", Arguments = $"-t smbfs", RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true, CreateNoWindow = true
        })!;
    
        try
        {
            while (!process.StandardOutput.EndOfStream)
            {
                var line = process.StandardOutput.ReadLine()!.Trim();
                var idx = line.IndexOf(" on /", StringComparison.InvariantCulture);
                if (idx != -1)
                {
                    var sharePath = line.Substring(0, idx);
                    // A source without a leading // gets one, so the text can parse as an absolute
                    // URI with a host.
                    if (!sharePath.StartsWith("//"))
                    {
                        sharePath = "//" + sharePath;
                    }

                    if (Uri.TryCreate(sharePath, UriKind.Absolute, out var share))
                    {
                        var components = UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path;
                        if (!string.IsNullOrEmpty(u.UserInfo))
                        {
                            components |= UriComponents.UserInfo;
                        }
                        share = BuildUri(share, null);
                        if (share.Equals(u, components, StringComparison.OrdinalIgnoreCase))
                        {
                            // idx + 4 skips " on " and lands on the mount point's leading slash.
                            // For "//u@h/s on /Volumes/s (smbfs, nodev)", idx is 7, so drive runs
                            // from index 11 up to " (smbfs", giving /Volumes/s.
                            var endIdx = line.LastIndexOf(" (smbfs", StringComparison.InvariantCulture);
                            string drive;

                            if (endIdx != -1)
                            {
                                drive = line.Substring(idx + 4, endIdx - (idx + 4));
                            }
                            else
                            {
                                drive = line.Substring(idx + 4);
                            }

                            // A mount point that does not parse as an absolute URI is skipped, and
                            // the scan moves on to the next line.
                            if (Uri.TryCreate(drive, UriKind.Absolute, out var fileUri))
                            {
                                return fileUri;
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            process?.Dispose();
            process = null;
        }

        return null;
    }


    private static Uri? BuildUri(Uri? uri, Credential? credentials, bool withPassword = false, bool removeLeadingAndTrailingSlash = true)
    {
        string? user, password;

        if (credentials != null)
        {
            user = Uri.EscapeDataString((!string.IsNullOrEmpty(credentials.Domain) ? credentials.Domain + '\\' : "") + credentials.UserName);
            password = withPassword ? Uri.EscapeDataString(credentials.Password) : null;
        }
        else
        {
            var ui = uri.GetComponents(UriComponents.UserInfo, UriFormat.UriEscaped);
            if (!string.IsNullOrEmpty(ui))
            {
                // Splitting at the first colon only keeps any later colons inside the password.
                var tokens = ui.Split(':', 2);
                user = tokens[0];
                password = withPassword && tokens.Length > 1 ? tokens[1] : null;
            }
            else
            {
                user = null;
                password = null;
            }
        }

        var builder = new StringBuilder();

        builder.Append(uri.GetComponents(UriComponents.Scheme, UriFormat.UriEscaped));
        builder.Append("://");
        if (user != null)
        {
            builder.Append(user);
            if (password != null)
            {
                builder.Append(':').Append(password);
            }
            builder.Append('@');
        }

        builder.Append(uri.GetComponents(UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped));

        var str = builder.ToString();
        if (removeLeadingAndTrailingSlash && str.EndsWith("/"))
        {
            str = str.Substring(0, str.Length - 1);
        }

        return Uri.TryCreate(str, UriKind.Absolute, out var u) ? u : null;
        }
    }
