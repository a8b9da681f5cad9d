/*
 * Finds the process id that owns a TCP endpoint's local port. On Windows it reads the OS TCP
 * connection table through GetExtendedTcpTable and walks the rows by fixed byte offsets. Elsewhere
 * it runs lsof for the port and parses its field output. On Windows a miss gives 0; on other
 * platforms a miss or any exception gives null.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

// ReSharper disable InconsistentNaming
internal static class TcpPortOwnerLookup
{
    /// <summary>
    /// Searches for Process Identifier in the OS IP table.
    /// </summary>
    /// <param name="port">Port of the working endpoint.</param>
    /// <param name="addressFamily">The address family of the TCP table to search in.</param>
    /// <returns></returns>
    private static int SearchTcpEndpoints(int port, int addressFamily)
    {
        nint buffer = nint.Zero;
        uint buffSize = 0;

        int dataOffset = 3 * 4; // dwNumEntries, dwState and dwLocalAddr precede the first local port
        int pidOffset = 3 * 4;  // from dwLocalPort to dwOwningPid
        int rowSize = 6 * 4;    // size of MIB_TCPROW_OWNER_PID

        if (addressFamily == AF_INET6)
        {
            // IPv6 rows follow the 4-byte count: a 16-byte local address and a 4-byte scope id
            // come before the local port. The PID is 32 bytes after the port, past the remote
            // address, scope, port and state.
            dataOffset = 4 + 16 + 4;
            pidOffset = 32;
            rowSize = 56;       // size of MIB_TCP6ROW_OWNER_PID
        }

        // The first call passes no buffer so that Windows reports the needed size in buffSize.
        if (GetExtendedTcpTable(buffer, ref buffSize, false, (uint)addressFamily, TcpTableClass.OwnerPidConnections, 0) == ERROR_INSUFFICIENT_BUFFER)
        {
            try
            {
                buffer = Marshal.AllocHGlobal((int)buffSize);

                if (GetExtendedTcpTable(buffer, ref buffSize, false, (uint)addressFamily, TcpTableClass.OwnerPidConnections, 0) == NO_ERROR)
                {
                    // Swaps the two low bytes to network order to match the table, e.g. port 8080
                    // (0x1F90) becomes 0x901F (36895).
                    int networkPort = ((port & 0xFF) << 8) + ((port & 0xFF00) >> 8);

                    int tableRowCount = Marshal.ReadInt32(buffer);

                    // Returning here still frees the buffer through the finally block.
                    if (tableRowCount == 0) return 0;

                    nint rowPtr = buffer + dataOffset;

                    for (int i = 0; i < tableRowCount; i++)
                    {
                        // The first row whose local port matches wins, whatever its local address
                        // or state.
                        if (networkPort == Marshal.ReadInt32(rowPtr))
                        {
                            return Marshal.ReadInt32(rowPtr, pidOffset);
                        }
                        rowPtr += rowSize;
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        return 0;
    }

    internal static int? GetOwningProcessId(this IPEndPoint ep)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Every family other than IPv4 searches the IPv6 table.
                return SearchTcpEndpoints(ep.Port, ep.AddressFamily == AddressFamily.InterNetwork ? AF_INET : AF_INET6);
            }

            var p = new Process();
            // "-F p" makes lsof print process ids as lines starting with p, e.g. "p1234". "-i
            // 4tcp:8080" limits the listing to IPv4 TCP on port 8080.
            p.StartInfo = new ProcessStartInfo
            {
                FileName = "lsof",
                Arguments = $"-F p -i {(ep.AddressFamily == AddressFamily.InterNetwork ? "4" : "6")}tcp:{ep.Port}",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true
            };

            using (p)
            {
                p.Start();

                while (!p.StandardOutput.EndOfStream)
                {
                    var line = p.StandardOutput.ReadLine().Trim();
                    if (line.StartsWith("p", StringComparison.OrdinalIgnoreCase) && int.TryParse(line[1..], out int res))
                    {
                        // lsof also lists this process when it holds the port, so the first other
                        // PID is returned.
                        if (res != Environment.ProcessId) return res;
                    }
                }
            }
        }
        catch
        {
            // ignored
        }
        // The default of int? is null.
        return default;
    }

    private enum TcpTableClass
    {
        BasicListener,
        BasicConnections,
        BasicAll,
        OwnerPidListener,
        /// <summary>
        /// Member order follows the native TCP_TABLE_CLASS enumeration, so this value passes 4.
        /// </summary>
        OwnerPidConnections,
        OwnerPidAll,
        OwnerModuleListener,
        OwnerModuleConnections,
        OwnerModuleAll,
    }

    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable", ExactSpelling = true, SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        nint pTcpTable,
        ref uint dwOutBufLen,
        [MarshalAs(UnmanagedType.Bool)] bool sort,
        uint ipVersion,
        TcpTableClass tblClass,
        uint reserved);

    private const int AF_INET = 2;    // IP_v4
    /// <summary>
    /// 23 is the Windows value of AF_INET6.
    /// </summary>
    private const int AF_INET6 = 23;  // IP_v6
    private const uint NO_ERROR = 0;
    private const uint ERROR_INSUFFICIENT_BUFFER = 122;
}
