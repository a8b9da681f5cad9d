using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

using Galdezo.Deploy.Process.Actions;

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
            string system = Environment.GetFolderPath(Environment.SpecialFolder.System, Environment.SpecialFolderOption.DoNotVerify);
            string file, arguments;

            switch (engine)
            {
                case ScriptEngine.VBScript:
                    file = Path.Combine(system, "cscript.exe");
                    arguments = "//NoLogo \"" + script + "\" " + parameters;
                    break;
                case ScriptEngine.PowerShell:
                    file = Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe");
                    arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\" " + parameters;
                    break;
                default:
                    file = Path.Combine(system, "cmd.exe");
                    arguments = "/c \"\"" + script + "\" " + parameters + "\"";
                    break;
            }

            var info = new ProcessStartInfo(file, String.IsNullOrWhiteSpace(engineParameters) ? arguments : engineParameters + " " + arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = display == ProcessDisplay.Hidden,
                WindowStyle = (ProcessWindowStyle)display,
                WorkingDirectory = String.IsNullOrEmpty(directory) ? Path.GetDirectoryName(script) : directory
            };

            if (credential != null)
            {
                info.LoadUserProfile = false;
                info.UserName = credential.UserName;
                info.Password = credential.SecurePassword;
                info.Domain = credential.Domain;
            }

            using (var process = credential != null ? StartProcessAsUser(info) : System.Diagnostics.Process.Start(info))
            {
                WaitForProcessExit(process);
                return process.ExitCode;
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
