/*
 * Wraps the Windows Installer API in msi.dll for the package file given to the constructor.
 * Install and Uninstall change the product, as do Configure and Reinstall. State and HasValidState
 * report on it. Every call except Install first calls ProductCode, which opens the package at
 * Path, reads its ProductCode property and closes the handle again. Each native return value goes
 * through CheckReturnValue, so any nonzero code surfaces as a Win32Exception rather than a return
 * value.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Galdezo.Server.Connector.MicrosoftSCCM
{
    internal class MSI
    {
        //Public Properties
        private string path;
        internal string Path
        {
            get { return path; }
            private set { path = value; }
        }

        //Public Enums
        [Flags]
        internal enum ReinstallMode
        {
            /// <summary>
            /// Members are bit flags that can be OR-combined, e.g. FileMissing | FileOlderVersion
            /// gives 3, and the combined value is passed as an int to MsiReinstallProduct.
            /// </summary>
            FileMissing = 1,
            FileOlderVersion = 2,
            FileEqualVersion = 4,
            FileExact = 8,
            FileVerify = 16,
            FileReplace = 32,
            MachineData = 64,
            UserData = 128,
            Shortcut = 256,
            Package = 512,
            Recache = 1024
        }
        internal enum InstallState
        {
            NotUsed = -7,
            BadConfig = -6,
            InvalidArgument = -5,
            MoreData = -4,
            InvalidHandle = -3,
            Incomplete = -2,
            Unknown = -1,
            Undefined = 0,
            Local = 1,
            Advertised = 1,
            Absent = 2,
            Available = 3,
            Hidden = 4,
            Default = 5,
        }

        #region DLLImports
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiInstallProduct(
         string PackagePath,
         String CommandLine);
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiOpenPackage(
         string szPackagePath,
         out IntPtr hProduct);
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiGetProductProperty(IntPtr hProduct,
          string property, StringBuilder Value, ref int NameSize);
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern uint MsiCloseHandle(IntPtr hAny);
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiQueryProductState(string product);
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiConfigureProduct(string product, int level, int installState);
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiConfigureProductEx(string product, int level, int installState, string commandLine);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiReinstallProduct(string product, int reinstallMode);

        /// <summary>
        /// Zero is treated as success; any other code is wrapped in a Win32Exception carrying that
        /// code, so callers see failures only as exceptions.
        /// </summary>
        private void CheckReturnValue(uint p)
        {
            if (p != 0)
                throw new Win32Exception((int)p);
        }
        #endregion

        internal string ReadProductProperty(IntPtr hProduct, string Property)
        {
            StringBuilder sb;
            // The buffer starts at 1024 characters, and capacity is passed by ref, so the native
            // call can overwrite it.
            int capacity = 1024;
            while (true)
            {
                sb = new StringBuilder(capacity);
                uint r = MsiGetProductProperty(hProduct, Property, sb, ref capacity);
                // A nonzero result, for instance when the value does not fit the buffer, throws
                // here before sb is read.
                CheckReturnValue(r);
                break;
            }
            return sb.ToString();
        }

        internal MSI(string p)
        {
            Path = p;
        }

        // Installs or configures a product
        internal void Install(string commandLine)
        {
            // A null command line is sent as an empty string.
            CheckReturnValue(MsiInstallProduct(Path, commandLine == null ? String.Empty : commandLine));
        }

        // Installs or configures a product
        internal void Configure(int level, InstallState installState, string commandLine = null)
        {
            // A null command line selects MsiConfigureProduct; any other value, including an empty
            // string, selects MsiConfigureProductEx.
            if (commandLine == null)
                CheckReturnValue(MsiConfigureProduct(ProductCode(), level, (int)installState));
            else
                CheckReturnValue(MsiConfigureProductEx(ProductCode(), level, (int)installState, commandLine));
        }

        // Reinstalls the product
        internal void Reinstall(ReinstallMode reinstallMode)
        {
            CheckReturnValue(MsiReinstallProduct(ProductCode(), (int)reinstallMode));
        }

        // Removes the product.
        internal void Uninstall(string commandLine = null)
        {
            // Null becomes an empty string, so Configure always takes the Ex branch here:
            // Uninstall() calls MsiConfigureProductEx(code, 0, 2, "").
            Configure(0, InstallState.Absent, (commandLine == null ? String.Empty : commandLine));
        }

        // Retrieves the product code this MSI file.
        internal string ProductCode()
        {
            IntPtr hProduct;
            // The package is reopened on each call, so Configure, Reinstall and State each read
            // the file at Path again.
            CheckReturnValue(MsiOpenPackage(Path, out hProduct));
            try
            {
                return ReadProductProperty(hProduct, "ProductCode");
            }
            finally
            {
                // The handle is closed in finally even when reading the property throws, and a
                // failed close raises its own exception.
                CheckReturnValue(MsiCloseHandle(hProduct));
            }
        }

        /// <summary>
        /// Checks the installed state of the Product.
        /// </summary>
        /// <returns>True if the product state is anything other than unknown. False if the state is unknown or cannot be queried.</returns>
        internal bool HasValidState()
        {

            try
            {
                // Any exception from State, such as a failure to open the package, is swallowed
                // and yields false.
                return !(State == InstallState.Unknown);               
            }
            catch { }
            return false;
        }

        // Querys the state of the product.
        internal InstallState State
        {
            // The uint result is cast to int, so 0xFFFFFFFF becomes -1, which maps to Unknown.
            get { return (InstallState)(int)(MsiQueryProductState(ProductCode())); }
        }
    }
}
