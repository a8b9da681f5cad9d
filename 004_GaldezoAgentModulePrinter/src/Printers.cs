/*
 * Manages system printers on Windows and macOS behind one set of calls: it lists installed
 * printers, finds one by name or address, installs or updates one, makes one the default and
 * removes one. On Windows the work goes through native print spooler functions declared in
 * Printers_Windows, often with a two-call pattern where the first call reports a buffer size and
 * the second fills an unmanaged buffer. On macOS it runs the lpstat and lpadmin command-line tools
 * and turns nonzero exit codes into exceptions. Names pass through SanitizePrinterName and
 * addresses through NormalizeAddress, so lookups, installs and deletions compare the same forms.
 * Any other platform throws PlatformNotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Galdezo.Agent.Shared;
using Galdezo.Logger;

namespace Galdezo.Agent.Module.Printer;

public static class Printers
{
    /// <summary>
    /// Access mask placed in PRINTER_DEFAULTSA whenever a printer is opened to read its
    /// configuration, update it or delete it.
    /// </summary>
    const uint PRINTER_ALL_ACCESS = 0x000F000C;

    static string NormalizeAddress(string value)
    {
        if (OperatingSystem.IsWindows())
        {
            if (value.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("file:-", StringComparison.OrdinalIgnoreCase))
                return string.Concat("file://", value.AsSpan(value[5] == '-' ? 6 : 7));
        }
        else if (OperatingSystem.IsMacOS())
        {
            if (value.StartsWith("lpj:-", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("lpj://", StringComparison.OrdinalIgnoreCase))
                return string.Concat("lpj://", value.AsSpan(value[4] == '-' ? 5 : 6));
        }
        return value;
    }

    /// <summary>
    /// On macOS spaces and tabs become underscores and line breaks are removed, so "Office
    /// Printer\n" becomes "Office_Printer". The same transform is applied to both sides of every
    /// name comparison here, which keeps lookups consistent. On Windows the name is returned
    /// unchanged.
    /// </summary>
    static string SanitizePrinterName(string value)
    {
        if (OperatingSystem.IsMacOS())
            return value.Replace(' ', '_').Replace('\t', '_').Replace("\r", string.Empty).Replace("\n", string.Empty);

        return value;
    }

    /// <summary>
    /// Starts a tool without a shell and returns its exit code, or -1 if Process.Start returns no
    /// process. Null entries are skipped, so callers can pass optional arguments directly. Each
    /// argument goes through ArgumentList, so a name with spaces stays one argument.
    /// </summary>
    static int RunProcess(string file, params string[] arguments)
    {
        ProcessStartInfo psi = new(file) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };

        foreach (var element in arguments)
            if (element != null)
                psi.ArgumentList.Add(element);

        using Process process = Process.Start(psi);
        if (process == null)
        {
            return -1;
        }
        // Blocks until the tool ends, since the exit code is only available after that.
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Same as the other overload but also returns everything the tool wrote to standard output;
    /// stdout is null when no process could be started.
    /// </summary>
    static int RunProcess(string file, out string stdout, params string[] arguments)
    {
        ProcessStartInfo psi = new(file) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };

        foreach (var element in arguments)
            if (element != null)
                psi.ArgumentList.Add(element);

        using Process process = Process.Start(psi);
        if (process == null)
        {
            stdout = null;
            return -1;
        }
        // Output is read to the end before waiting, so a tool that writes more than the pipe holds
        // can finish instead of stalling for a reader.
        stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    internal static PrinterDescriptor FindPrinter(string value)
    {
        string sanitizedName = SanitizePrinterName(value);
        string normalizedAddress = NormalizeAddress(value);
        string normalizedNameAddress = SanitizePrinterName(NormalizeAddress(value));

        // EnumeratePrinters is lazy, so returning on a match stops it early; on Windows its native
        // buffer is already freed before the first printer is yielded.
        foreach (var printer in EnumeratePrinters())
        {
            if (printer.Name.Equals(sanitizedName, StringComparison.OrdinalIgnoreCase)
                || printer.Address.Equals(normalizedAddress, StringComparison.OrdinalIgnoreCase)
                || SanitizePrinterName(printer.Address).Equals(normalizedNameAddress, StringComparison.OrdinalIgnoreCase))
                return printer;
        }

        return null;
    }

    /// <summary>
    /// Like FindPrinter but compares only the sanitized name, so an address passed here does not
    /// match by address.
    /// </summary>
    internal static PrinterDescriptor FindPrinterByName(string value)
    {
        string sanitizedName = SanitizePrinterName(value);

        foreach (var printer in EnumeratePrinters())
        {
            if (printer.Name.Equals(sanitizedName, StringComparison.OrdinalIgnoreCase))
                return printer;
        }

        return null;
    }

    /// <summary>
    /// Iterator yielding one PrinterDescriptor per installed printer. Nothing runs until the caller
    /// starts enumerating, so native errors and tool failures surface then, not at the call.
    /// </summary>
    internal static IEnumerable<PrinterDescriptor> EnumeratePrinters()
    {
        if (OperatingSystem.IsWindows())
        {
            // Covers both printers installed on this machine and connections to shared printers.
            Printers_Windows.PRINTER_CONNECTION_FLAGS flags = Printers_Windows.PRINTER_CONNECTION_FLAGS.PRINTER_ENUM_LOCAL | Printers_Windows.PRINTER_CONNECTION_FLAGS.PRINTER_ENUM_CONNECTIONS;
            uint bytesNeeded = 0u;
            uint printerCount = 0u;

            // The first call passes no buffer to learn the needed size in bytesNeeded. If it
            // succeeds there is nothing to read, so the sequence ends empty.
            if (Printers_Windows.EnumPrintersA(flags, null, 2u, IntPtr.Zero, 0u, ref bytesNeeded, ref printerCount))
                yield break;

            int lastWin32Error = Marshal.GetLastWin32Error();

            // Any failure other than the one this size query is expected to report becomes a
            // Win32Exception.
            if (lastWin32Error != 122L)
                throw new Win32Exception(lastWin32Error);

            nint ptr = Marshal.AllocHGlobal((int)bytesNeeded);

            // The second call fills the buffer and sets printerCount to the number of entries.
            if (!Printers_Windows.EnumPrintersA(flags, null, 2u, ptr, bytesNeeded, ref bytesNeeded, ref printerCount))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            Printers_Windows.PRINTER_INFO_2A[] array = new Printers_Windows.PRINTER_INFO_2A[printerCount];
            Type type = typeof(Printers_Windows.PRINTER_INFO_2A);
            int infoSize = Marshal.SizeOf(type);
            int index = 0;
            nint current = ptr;
            // Entries lie back to back, so each is read at ptr plus index times the marshaled
            // struct size; with a size of 136, the third entry starts 272 bytes in.
            for (; index < printerCount; ++index)
            {
                array[index] = (Printers_Windows.PRINTER_INFO_2A)Marshal.PtrToStructure(current, type);
                current += infoSize;
            }

            // The buffer is released once every entry has been copied into array, before anything
            // is yielded.
            Marshal.FreeHGlobal(ptr);

            foreach (var element in array)
            {
                // Description and Location are filled only on this Windows path; the macOS path
                // leaves them null.
                string sanitizedName = SanitizePrinterName(element.pPrinterName);
                yield return new()
                {
                    Name = sanitizedName,
                    Address = element.pPortName,
                    Description = element.pComment,
                    Location = element.pLocation
                };
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            // Parses lpstat -v output. Exit code 1 is treated as no printers and yields nothing;
            // any other nonzero code throws.
            int exitCode = RunProcess("lpstat", out var stdout, "-v");

            if (exitCode == 1)
                yield break;

            if (exitCode != 0 && exitCode != 1)
                throw new Exception($"The 'lpstat' process exited with non-zero exit code {exitCode}");

            // Blank lines are dropped and each line is trimmed before splitting into
            // space-separated columns.
            var lines = stdout.Split(['\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            foreach (var element in lines)
            {
                var columns = element.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                // Only lines shaped like "device for NAME: URI" are used: at least four columns,
                // the first being "device", with the URI in the fourth.
                if (columns.Length < 4)
                    continue;
                if (!"device".Equals(columns[0], StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.IsNullOrWhiteSpace(columns[3]))
                    continue;

                var name = columns[2];

                yield return new()
                {
                    Name = SanitizePrinterName(name[0..^1]),
                    Address = columns[3],
                };
            }
        }
        else
            throw new PlatformNotSupportedException();
    }

    /// <summary>
    /// Installs a printer from descriptor, choosing the method by the scheme of its normalized
    /// address; credential is only used for lpd addresses on Windows. Throws if descriptor is null
    /// or has no address, and for any scheme the current platform does not handle.
    /// </summary>
    internal static void InstallPrinter(PrinterDescriptor descriptor, Credential credential = null)
    {
        if (descriptor == null)
            throw new ArgumentNullException(nameof(descriptor));
        if (string.IsNullOrEmpty(descriptor.Address))
            throw new ArgumentException("Printer address cannot be null or empty.", nameof(descriptor));

        string normalizedAddress = NormalizeAddress(descriptor.Address);

        if (OperatingSystem.IsWindows())
        {
            // lpd addresses become printer connections. When credential has an identity, a network
            // connection to the address is opened first with that identity and its password, or a
            // null password when it is empty.
            if (normalizedAddress.StartsWith("lpd://"))
            {
                if (!string.IsNullOrEmpty(credential?.Identity))
                {
                    Printers_Windows.WNetAddConnectionV2A connection = new()
                    {
                        dwType = Printers_Windows.NETRESOURCE_TYPE.RESOURCETYPE_ANY,
                        dwDisplayType = Printers_Windows.NETRESOURCE_DISPLAYTYPE.RESOURCEDISPLAYTYPE_SHARE,
                        dwScope = Printers_Windows.NETRESOURCE_SCOPE.RESOURCE_GLOBALNET,
                        lpRemoteName = normalizedAddress
                    };

                    Printers_Windows.WNetAddConnection(ref connection, string.IsNullOrEmpty(credential.Password) ? null : credential.Password, credential.Identity, 0);
                }

                if (!Printers_Windows.AddPrinterConnectionA(normalizedAddress))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            else if (normalizedAddress.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase) ||
                     normalizedAddress.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                // UNC and file addresses create a local printer, or update it if one with the same
                // name exists. The name is the descriptor's name or, when empty, the address
                // itself, sanitized.
                Printers_Windows.PRINTER_INFO_2A info = new()
                {
                    pPrinterName = SanitizePrinterName(string.IsNullOrEmpty(descriptor.Name) ? normalizedAddress : descriptor.Name),
                };

                // Tracked outside try so finally can close or free whichever of these were set,
                // whichever step fails.
                nint printerHandle = nint.Zero;
                nint devMode = nint.Zero;
                nint infoBuffer = nint.Zero;
                Printers_Windows.PRINTER_DEFAULTSA printerDefaults = new()
                {
                    DesiredAccess = PRINTER_ALL_ACCESS
                };

                try
                {
                    // Opening succeeds only when a printer of this name already exists; its
                    // current level-2 settings are then loaded so the update starts from them.
                    if (Printers_Windows.OpenPrinterA(info.pPrinterName, out printerHandle, ref printerDefaults) && printerHandle != nint.Zero)
                    {
                        uint pcbNeeded = 0;
                        // Size query: the needed size comes back in pcbNeeded, and any other error
                        // or a zero size aborts before allocating.
                        Printers_Windows.GetPrinterA(printerHandle, 2u, nint.Zero, 0u, ref pcbNeeded);

                        int lastWin32Error = Marshal.GetLastWin32Error();

                        if (lastWin32Error != 122L)
                            throw new Win32Exception(lastWin32Error);

                        if (pcbNeeded == 0)
                            throw new AgentException("Failed to retrieve size of printer configuration.");

                        infoBuffer = Marshal.AllocHGlobal((int)pcbNeeded);

                        if (infoBuffer == nint.Zero)
                            throw new AgentException("Allocating unmanaged memory failed.");

                        if (!Printers_Windows.GetPrinterA(printerHandle, 2u, infoBuffer, pcbNeeded, ref pcbNeeded))
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }

                        // pDevMode may point into this buffer, so it is released after the printer is updated.
                        info = Marshal.PtrToStructure<Printers_Windows.PRINTER_INFO_2A>(infoBuffer);

                        // When the stored settings carry no device mode, one is built from the
                        // driver: the call with mode 0 returns the size needed, and the call with
                        // mode 2 writes into devMode.
                        if (info.pDevMode == nint.Zero)
                        {
                            nint devModeInput = nint.Zero;
                            int devModeSize = Printers_Windows.DocumentProperties(nint.Zero, printerHandle, info.pPrinterName, nint.Zero, ref devModeInput, 0);

                            if (devModeSize <= 0)
                            {
                                throw new Win32Exception(Marshal.GetLastWin32Error());
                            }

                            devMode = Marshal.AllocHGlobal(devModeSize);

                            if (devMode == nint.Zero)
                                throw new AgentException("Allocating unmanaged memory failed.");

                            if (Printers_Windows.DocumentProperties(nint.Zero, printerHandle, info.pPrinterName, devMode, ref devModeInput, 2) < 0)
                            {
                                Marshal.FreeHGlobal(devMode);
                                throw new Win32Exception(Marshal.GetLastWin32Error());
                            }

                            info.pDevMode = devMode;
                        }

                        // The security descriptor read from the existing printer is not passed
                        // back in the update.
                        info.pSecurityDescriptor = nint.Zero;
                    }
                    else
                    {
                        // A new printer gets a zero-initialized device mode in unmanaged memory,
                        // released in finally.
                        Printers_Windows.DEVMODEA value = new();

                        devMode = Marshal.AllocHGlobal(Marshal.SizeOf(value));
                        Marshal.StructureToPtr(value, devMode, false);

                        info.pDevMode = devMode;
                    }

                    // Set in both cases and overriding what was read from an existing printer, so
                    // an update always ends with this port, driver, print processor and RAW data
                    // type.
                    info.pPortName = normalizedAddress;
                    info.pDriverName = "Microsoft XPS Document Writer v4";
                    info.pPrintProcessor = "winprint";
                    info.pComment = string.IsNullOrEmpty(descriptor.Description) ? null : descriptor.Description;
                    info.pLocation = string.IsNullOrEmpty(descriptor.Location) ? null : descriptor.Location;
                    info.Attributes = Printers_Windows.PRINTER_CONNECTION_FLAGS.PRINTER_ENUM_REMOTE | Printers_Windows.PRINTER_CONNECTION_FLAGS.PRINTER_ENUM_NETWORK;
                    info.pParameters = "";
                    info.Priority = 1;
                    info.pDatatype = "RAW";
                    // An open handle means the printer exists and is updated in place; otherwise
                    // it is added, and the returned handle is kept so finally closes it.
                    if (printerHandle != nint.Zero)
                    {
                        if (!Printers_Windows.SetPrinterA(printerHandle, 2u, ref info, 0u))
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    else if ((printerHandle = Printers_Windows.AddPrinterA(string.Empty, 2u, ref info)) == nint.Zero)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    // Runs on success and on every exception. devMode is set only when allocated
                    // here, while a device mode read from infoBuffer is released with that buffer.
                    if (printerHandle != nint.Zero)
                        Printers_Windows.ClosePrinter(printerHandle);

                    if (devMode != nint.Zero)
                    {
                        Marshal.DestroyStructure<Printers_Windows.DEVMODEA>(devMode);
                        Marshal.FreeHGlobal(devMode);
                    }

                    if (infoBuffer != nint.Zero)
                        Marshal.FreeHGlobal(infoBuffer);
                }
            }
            else
            {
                throw new Exception($"Unsupported scheme in printer address '{normalizedAddress}'.");
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            // On macOS lpd addresses only log a warning and return without installing anything.
            if (normalizedAddress.StartsWith("lpd://"))
            {
                LogManager.Write(LogLevel.Warning, "Must use file:/// scheme on macOS. Using printer address as given.");
                return;
            }
            else if (normalizedAddress.StartsWith("smb://", StringComparison.OrdinalIgnoreCase) ||
                     normalizedAddress.StartsWith("usb://", StringComparison.OrdinalIgnoreCase))
            {
                // smb and usb addresses are added through lpadmin with the raw model; description
                // and location become -D and -L only when present.
                List<string> arguments = new()
                {
                    "-p", SanitizePrinterName(string.IsNullOrEmpty(descriptor.Name) ? normalizedAddress : descriptor.Name),
                    "-v", normalizedAddress,
                    "-m", "raw"
                };

                if (!string.IsNullOrEmpty(descriptor.Description))
                {
                    arguments.Add("-D");
                    arguments.Add(descriptor.Description);
                }

                if (!string.IsNullOrEmpty(descriptor.Location))
                {
                    arguments.Add("-L");
                    arguments.Add(descriptor.Location);
                }

                // A nonzero exit from lpadmin means the printer was not added and throws.
                int exitCode = RunProcess("lpadmin", arguments.ToArray());

                if (exitCode != 0)
                    throw new Exception($"The 'lpadmin' process exited with non-zero exit code {exitCode}");
            }
            else
            {
                throw new Exception($"Unsupported scheme in printer address '{normalizedAddress}'.");
            }
        }
        else
            throw new PlatformNotSupportedException();
    }

    /// <summary>
    /// Makes printer the system default. On Windows a UNC address is passed as the printer name,
    /// otherwise the sanitized name; failure throws with the spooler's error.
    /// </summary>
    internal static void SetDefaultPrinter(PrinterDescriptor printer)
    {
        if (printer == null)
            throw new ArgumentNullException(nameof(printer));

        if (OperatingSystem.IsWindows())
        {
            if (Printers_Windows.SetDefaultPrinterA(printer.Address.StartsWith("\\\\") ? printer.Address : SanitizePrinterName(printer.Name)))
                return;

            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        else if (OperatingSystem.IsMacOS())
        {
            // On macOS a UNC address only logs a warning. Otherwise lpstat -p runs first, and a
            // nonzero exit stops before lpadmin -d changes the default.
            if (printer.Address.StartsWith("\\\\"))
            {
                LogManager.Write(LogLevel.Warning, "Must use file:/// scheme on macOS. Using printer address as given.");
                return;
            }

            int exitCode = RunProcess("lpstat", "-p", SanitizePrinterName(printer.Name));
            if (exitCode != 0)
                throw new Exception($"The 'lpstat' process exited with non-zero exit code {exitCode}");

            exitCode = RunProcess("lpadmin", "-d", SanitizePrinterName(printer.Name));
            if (exitCode != 0)
                throw new Exception($"The 'lpadmin' process exited with non-zero exit code {exitCode}");
        }
        else
            throw new PlatformNotSupportedException();
    }

    /// <summary>
    /// Removes printer. On Windows a name starting with two backslashes is a connection to a shared
    /// printer and is removed as one; any other name is opened with full access and deleted.
    /// </summary>
    internal static void DeletePrinterConnection(PrinterDescriptor printer)
    {
        if (printer == null)
            throw new ArgumentNullException(nameof(printer));

        if (OperatingSystem.IsWindows())
        {
            if (printer.Name.StartsWith("\\\\"))
            {
                if (!Printers_Windows.RemovePrinterConnectionA(printer.Name))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            else
            {
                Printers_Windows.PRINTER_DEFAULTSA printerDefaults = new()
                {
                    DesiredAccess = PRINTER_ALL_ACCESS
                };

                if (!Printers_Windows.OpenPrinterA(SanitizePrinterName(printer.Name), out nint handle, ref printerDefaults) || handle == nint.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                if (!Printers_Windows.DeletePrinter(handle))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                Printers_Windows.ClosePrinter(handle);
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            // macOS: UNC names only log a warning; other names are removed with lpadmin -x, and a
            // nonzero exit throws.
            if (printer.Name.StartsWith("\\\\"))
            {
                LogManager.Write(LogLevel.Warning, "Must use file:/// scheme on macOS. Using printer address as given.");
                return;
            }

            int exitCode = RunProcess("lpadmin", "-x", SanitizePrinterName(printer.Name));
            if (exitCode != 0)
                throw new Exception($"The 'lpadmin' process exited with non-zero exit code {exitCode}");
        }
        else
            throw new PlatformNotSupportedException();
    }

    /// <summary>
    /// Immutable description of one printer whose values are set once through init accessors. Name
    /// and Address drive matching and installing; Description and Location are optional.
    /// </summary>
    public sealed class PrinterDescriptor
    {
        readonly string address;
        readonly string name;
        readonly string description;
        readonly string location;

        public string Address { get => address; init => address = value; }
        public string Name { get => name; init => name = value; }
        public string Description { get => description; init => description = value; }
        public string Location { get => location; init => location = value; }
    }
}
