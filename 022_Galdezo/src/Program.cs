/*
 * Holds this build's version numbers and formats them into the string that the agent client sends
 * as its version header.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Principal;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Json;
using Galdezo.Json.Rpc;
using Galdezo.Json.Rpc.Clients;
using Galdezo.Logger;
using Galdezo.UserHost;
using Galdezo.UserHost.Properties;

internal static class BuildInfo
{
    internal static int MajorVersion = 4;
    internal static int MinorVersion = 2;
    internal static int BuildNumber = 3735;
    internal static int Revision = 5913;
    internal static string Channel = "";
    internal static string ResolvedChannel = "";

    static BuildInfo()
    {
        // A blank channel, either of the two listed marker values, or any value starting with
        // $_version resolves to no channel.
        if (string.IsNullOrWhiteSpace(Channel) || Channel.Equals("$version-prerelease$", StringComparison.OrdinalIgnoreCase) || Channel.Equals("__not_set__", StringComparison.OrdinalIgnoreCase) || Channel.StartsWith("$_version", StringComparison.OrdinalIgnoreCase))
        {
            ResolvedChannel = "";
        }
        else
        {
            ResolvedChannel = Channel;
        }
    }

    internal static string Describe()
    {
        // For example, with channel beta the result is 4.2.3735.5913-beta; with no resolved
        // channel it is 4.2.3735.5913.
        return MajorVersion.ToString() + "." + MinorVersion.ToString() + "." + BuildNumber.ToString() + "." + Revision.ToString() + (!ResolvedChannel.Equals("") ? "-" + ResolvedChannel : "");
    }
}
