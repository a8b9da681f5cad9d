using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

using System.Runtime.InteropServices;

namespace Galdezo.Deploy
{
    /// <summary>Modules which allows to access native windows features.</summary>
    public partial class Shortcut
    {
        /// <summary>Contains the persistence interface of the native shortcut.</summary>
        private IPersistFile shortcutSource;

        /// <summary>Contains the shell link interface of the native shortcut.</summary>
        private IShellLinkW shortcutTarget;

        /// <summary>Simple initialization of the shortcut class without additional structure specs.</summary>
        public Shortcut()
        {
            shortcutTarget = (IShellLinkW) new NativeShortcut();
            shortcutSource = (IPersistFile) shortcutTarget;
        }

        /// <summary>Initialize the shortcut using the given file name.</summary>
        /// <param name="path">The path to the shortcut file.</param>
        public Shortcut(string path) : this()
        {
            Marshal.ThrowExceptionForHR(
                this.shortcutSource.Load(path, 0));
        }

        /// <summary>Read or set the path of the shortcut.</summary>
        public string Path
        {
            get
            {
                StringBuilder target = new StringBuilder(260, 260);

                Marshal.ThrowExceptionForHR(
                    shortcutTarget.GetPath(target, target.MaxCapacity, out WIN32_FIND_DATA _, SLGP_FLAGS.SLGP_UNCPRIORITY));

                return target.ToString();
            }
            set
            {
                Marshal.ThrowExceptionForHR(
                    shortcutTarget.SetPath(value));
            }
        }

        /// <summary>Read or set the description of the shortcut.</summary>
        public string Description
        {
            get
            {
                StringBuilder target = new StringBuilder(1024, 1024);

                Marshal.ThrowExceptionForHR(
                    shortcutTarget.GetDescription(target, target.MaxCapacity));

                return target.ToString();
            }
            set
            {
                Marshal.ThrowExceptionForHR(
                    shortcutTarget.SetDescription(value));
            }
        }

        /// <summary>Read or set the working directory of the shortcut.</summary>
        public string WorkingDirectory
        {
            get
            {
                StringBuilder target = new StringBuilder(260, 260);

                Marshal.ThrowExceptionForHR(
                    shortcutTarget.GetWorkingDirectory(target, target.MaxCapacity));

                return target.ToString();
            }
            set
            {
                Marshal.ThrowExceptionForHR(
                    shortcutTarget.SetWorkingDirectory(value));
            }
        }

        /// <summary>Read or set the arguments of the shortcut.</summary>
        public string Arguments
        {
            get
            {
                StringBuilder target = new StringBuilder(1024, 1024);

                Marshal.ThrowExceptionForHR(
                    shortcutTarget.GetArguments(target, target.MaxCapacity));

                return target.ToString();
            }
            set
            {
                Marshal.ThrowExceptionForHR(
                    shortcutTarget.SetArguments(value));
            }
        }

        /// <summary>Read or set the icon of the shortcut.</summary>
        public string Icon
        {
            get
            {
                StringBuilder target = new StringBuilder(1024, 1024);

                Marshal.ThrowExceptionForHR(
                    shortcutTarget.GetIconLocation(target, target.MaxCapacity, out int file));

                if (target.Length == 0)
                    Marshal.ThrowExceptionForHR(
                        shortcutTarget.GetPath(target, target.MaxCapacity, out WIN32_FIND_DATA _, SLGP_FLAGS.SLGP_UNCPRIORITY));

                target.Append("," + file);

                return target.ToString();
            }
            set
            {
                switch (value)
                {
                    case null:
                        shortcutTarget.SetIconLocation(value, 0);
                        break;
                    default:

                        // Regular expression for a "," appendix
                        Regex expression = new Regex(ShellStrings.IconIndexPattern,
                            RegexOptions.IgnoreCase);

                        // Check for match
                        Match r = expression.Match(value);

                        // Check if the index parameter is available - may cause falsely rejection if the last chars
                        // of the path is not an index (but should be very unlikely)
                        if (r.Success && r.Value.Length > 1)
                        {
                            Marshal.ThrowExceptionForHR(
                                shortcutTarget.SetIconLocation(r.Value[0].ToString(), int.Parse(r.Value[1].ToString())));

                            return;
                        }

                        // Do a simple assignment instead
                        Marshal.ThrowExceptionForHR(
                            shortcutTarget.SetIconLocation(value, 0));
                        break;
                }
            }
        }

        /// <summary>Resolve the current shortcut - required for the location of the shortcut to be updated.</summary>
        public void Resolve()
        {
            Marshal.ThrowExceptionForHR(
                shortcutTarget.Resolve(IntPtr.Zero, SLR_FLAGS.SLR_NO_UI));
        }
    }
}
