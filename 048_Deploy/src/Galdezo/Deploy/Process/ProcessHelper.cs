using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

using Galdezo.Deploy.Process.Actions;
using ScriptEngine = Galdezo.Agent.Module.Process.ScriptEngine;

namespace Galdezo.Deploy.Process
{
    /// <summary>
    /// Starts and waits for the processes the process actions run.
    /// </summary>
    public static class ProcessHelper
    {
        /// <summary>
        /// Runs the script file with its engine, waits for it and returns its exit code.
        /// </summary>
        public static int RunScript(ScriptEngine engine, string engineParameters, string script, string parameters, string directory, ProcessDisplay display, NetworkCredential credential)
        {
            // The agent's Process module holds the interpreters and their arguments (ScriptLauncher).
            using (var monitor = ScriptLauncher.StartScript(engine, engineParameters, script, parameters, directory, (Galdezo.Agent.Module.Process.ProcessDisplay)display, credential))
            {
                monitor.WaitForExit();
                return monitor.ExitCode;
            }
        }

        /// <summary>
        /// Starts the process under the user, domain and password the start info names.
        /// </summary>
        public static System.Diagnostics.Process StartProcessAsUser(ProcessStartInfo info)
        {
            return System.Diagnostics.Process.Start(info);
        }

        public static void WaitForProcessExit(System.Diagnostics.Process process)
        {
            process.WaitForExit();
        }

        /// <summary>
        /// The id of the process that started the given one (0 when unknown).
        /// </summary>
        public static uint QueryProcessProperty(uint processId)
        {
            IntPtr handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (handle == IntPtr.Zero)
                return 0;

            try
            {
                var info = new PROCESS_BASIC_INFORMATION();
                if (NtQueryInformationProcess(handle, 0, ref info, Marshal.SizeOf(info), out _) != 0)
                    return 0;

                return (uint)info.InheritedFromUniqueProcessId.ToInt64();
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr process, int informationClass, ref PROCESS_BASIC_INFORMATION information, int length, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
