/*
 * Watches operating-system network address changes and decides whether the network really changed
 * by comparing a sorted snapshot of interfaces with the previous one. Initialize must run first,
 * because it subscribes the handler and stores the first snapshot. On a real change, the handler
 * raises NetworkChanged and refreshes the network inventory variables. When a primary zone exists,
 * it also refreshes that zone, resets its content location availability, and fires network-change
 * triggers for the zone and its web sessions, then refreshes each user session's host. All of this
 * runs under one lock, and the snapshot is replaced on every run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using static Galdezo.API.ServerAgent.V1.Inventory;
using Galdezo.Agent.Shared;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.Logger;

namespace Galdezo.Agent.BLL;

public static class NetworkObserver
{
    /// <summary>
    /// Last snapshot of interfaces, sorted by Id, and null until Initialize runs; apart from
    /// Initialize, it is read and written only inside the lock.
    /// </summary>
    private static volatile NetworkInterface[] s_NetworkInterfaces;

    internal delegate void NetworkChangedCallback();

    internal static event NetworkChangedCallback NetworkChanged;

    public static void Initialize()
    {
        // The handler is attached through a DelegateThrottler's Delegate, so calls reach
        // OnNetworkAddressChanged only as that throttler passes them on.
        NetworkChange.NetworkAddressChanged += new DelegateThrottler<NetworkAddressChangedEventHandler>(OnNetworkAddressChanged, 3000, 20000).Delegate;
        s_NetworkInterfaces = currentNetworkInterfaces;
    }

    private static NetworkInterface[] currentNetworkInterfaces
    {
        // Null entries are dropped and the rest are sorted by Id, so two snapshots can be compared
        // index by index; an adapter with the same Id at the same position is treated as the same
        // interface.
        get => [.. NetworkInterface.GetAllNetworkInterfaces().Where(x => x != null).OrderBy(x => x.Id)];
    }

    /// <summary>
    /// Serializes handler runs so that comparing and replacing the snapshot cannot interleave.
    /// </summary>
    private static readonly object s_Mutex = new();
    private static void OnNetworkAddressChanged(object sender, EventArgs e)
    {
        try
        {
            lock (s_Mutex)
            {
                NetworkInterface[] networkInterfaces = currentNetworkInterfaces;

                bool hasChanged = false;
                // With no previous snapshot, the run counts as unchanged and only stores the
                // current one.
                if (s_NetworkInterfaces != null)
                {
                    // A different count, for example 3 interfaces before and 4 now, counts as a
                    // change without comparing any details.
                    if (networkInterfaces.Length != s_NetworkInterfaces.Length)
                    {
                        LogManager.Write(LogLevel.Warning, f("hJAsNQWFj-icfCDS_z18S_Q"));
                        hasChanged = true;
                    }
                    else
                    {
                        for (int i = 0; i < networkInterfaces.Length; i++)
                        {
                            if (networkInterfaces[i].OperationalStatus != s_NetworkInterfaces[i].OperationalStatus)
                            {
                                LogManager.Write(LogLevel.Warning, f("p_j6DcXv1k-XqeAHU4hsFEg"));
                                hasChanged = true;
                                break;
                            };

                            IPInterfaceProperties props1 = networkInterfaces[i].GetIPProperties();
                            IPInterfaceProperties props2 = s_NetworkInterfaces[i].GetIPProperties();

                            // Addresses are sorted by their text form so that equal sets line up
                            // position by position, whatever order they were enumerated in.
                            UnicastIPAddressInformation[] unicastAddresses1 = [.. props1.UnicastAddresses.Where(x => x.Address != null).OrderBy(x => x.Address.ToString())];
                            UnicastIPAddressInformation[] unicastAddresses2 = [.. props2.UnicastAddresses.Where(x => x.Address != null).OrderBy(x => x.Address.ToString())];

                            if (unicastAddresses1.Length != unicastAddresses2.Length)
                            {
                                LogManager.Write(LogLevel.Warning, f("jjauxFVExEaW2VpHX3H7Jw"));
                                hasChanged = true;
                                break;
                            };

                            // The break inside this loop leaves only the address loop; the gateway
                            // comparison still runs, and the check after it stops the interface
                            // loop.
                            for (int j = 0; j < unicastAddresses1.Length; j++)
                            {
                                if (!unicastAddresses1[j].Address.Equals(unicastAddresses2[j].Address))
                                {
                                    LogManager.Write(LogLevel.Warning, f("F4YMMOecD0y2gv4NUGkq2w"));
                                    hasChanged = true;
                                    break;
                                }
                            }

                            GatewayIPAddressInformation[] gatewayAddresses1 = [.. props1.GatewayAddresses.Where(x => x.Address != null).OrderBy(x => x.Address.ToString())];
                            GatewayIPAddressInformation[] gatewayAddresses2 = [.. props2.GatewayAddresses.Where(x => x.Address != null).OrderBy(x => x.Address.ToString())];

                            if (gatewayAddresses1.Length != gatewayAddresses2.Length)
                            {
                                LogManager.Write(LogLevel.Warning, f("xolX2dHxhEC4s9ipNUHBzQ"));
                                hasChanged = true;
                                break;
                            };

                            for (int j = 0; j < gatewayAddresses1.Length; j++)
                            {
                                if (!gatewayAddresses1[j].Address.Equals(gatewayAddresses2[j].Address))
                                {
                                    hasChanged = true;
                                    LogManager.Write(LogLevel.Warning, f("DcABbbMsxUCWrafSX3siGQ"));
                                    break;
                                }
                            }
                            // Stops at the first interface that differs, so later interfaces are
                            // not examined.
                            if (hasChanged)
                                break;
                        }
                    };
                }
                // Replaced whether or not a change was found, so the next event compares against
                // the latest state.
                s_NetworkInterfaces = networkInterfaces;

                if (!hasChanged)
                    return;

                LogManager.Write(LogLevel.Warning, f("6w39aKNfckWmHE87OjPgYQ"));
                LogManager.Write(LogLevel.Info, f("xexA4MnjZEmSb7JqVBy_ug"));

                NetworkChanged?.Invoke();

                // Runs before the zone check, so inventory variables are updated even when there
                // is no primary zone.
                refreshInventory();

                Zone primaryZone = Zones.Primary;

                if (primaryZone == null)
                    return;

                // A true result selects ForceFullRefresh for the zone and for every user host
                // below, and false selects FullRefresh.
                bool shouldResetNetworkStack = primaryZone.WaitUntilOnline(5);

                primaryZone.Refresh(EnvironmentContextToken.Get(primaryZone),
                    shouldResetNetworkStack ? ZoneRefreshType.ForceFullRefresh : ZoneRefreshType.FullRefresh, TriggerEvent.NetworkChange, false, false);

                primaryZone.ContentLocations.ResetAvailability(f("fgCTiighi0CjbUGWmLgiEA"));

                Triggers.Trigger(EnvironmentContextToken.Get(primaryZone), TriggerEvent.NetworkChange, false, true);

                // Sessions are copied to arrays before any trigger fires, and the loop walks that
                // copy.
                WebSession[] webSessions = primaryZone.Sessions.List().ToArray();

                for (int i = 0; i < webSessions.Length; i++)
                {
                    Triggers.Trigger(webSessions[i].Context, TriggerEvent.NetworkChange, false, false);
                }

                UserSession[] userSessions = UserSessions.List().ToArray();

                for (int i = 0; i < userSessions.Length; i++)
                {
                    // A failure in one user's refresh is swallowed so the remaining users still
                    // refresh.
                    try
                    {
                        userSessions[i].UserHost?.Refresh(shouldResetNetworkStack ? ZoneRefreshType.ForceFullRefresh : ZoneRefreshType.FullRefresh, TriggerEvent.NetworkChange, true);
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex)
        {
            // Any other failure is logged here rather than thrown back to the network change event
            // source.
            LogManager.Write(LogLevel.Error, f("iTlnLSvWVkmt_D8Sj3JhIQ"), ex);
        }
    }

    private static void refreshInventory()
    {
        // Requests a fresh inventory rather than a cached one; if Network is null, both variables
        // are updated with null values.
        NetworkInfo netInfo = Inventory.Get(CacheBehavior.Fresh).Network;

        Variables.Update(new Dictionary<string, string>
        {
            { f("RsI4Tu88mkeDVp4DGMHw_Q"), netInfo?.FQDN },
            { f("xQjwBXnao0GJKGCCkZqGJA"), netInfo?.IP },
        });
    }

    // The hidden strings of this class: handed on as they are (not decoded).
    private static string f(string value) => value;
}
