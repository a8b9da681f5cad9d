using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using static Galdezo.Agent.Shared.IconExtractor;
using Galdezo.Logger;

[SupportedOSPlatform("windows")]
internal sealed class IconResourceReader
{
    internal static List<IconEntry> GetIconAt(string path, int key)
    {
        try
        {
            var iconGroupResource = IconGroupLoader.LoadIcons(path);

            if (iconGroupResource.Count <= key || iconGroupResource[key] == null) return null;

            return IcoReader.ReadIcoEntries(iconGroupResource[key]);
        }
        catch (Exception e)
        {
            LogManager.Write(LogLevel.Warning, "An unexpected error occurred while trying to extract icon from: ", e);
        }

        return null;
    }

    private sealed class IconGroupLoader
    {
        private const uint LoadLibraryAsDatafile = 2u;
        private static readonly IntPtr RtIcon = (IntPtr)3;
        private static readonly IntPtr RtGroupIcon = (IntPtr)14;

        private readonly List<byte[]> _icons = new List<byte[]>();
        private Exception _exception;

        private static byte[] GetResource(IntPtr module, IntPtr type, IntPtr resource)
        {
            var info = CredApi.FindResource(
                module,
                resource,
                type
            );

            if (info == IntPtr.Zero)
            {
                throw new Exception("Failed to find resource");
            }

            var data = CredApi.LoadResource(module, info);

            if (data == IntPtr.Zero)
            {
                throw new Exception("Failed to load resource");
            }

            var ptr = CredApi.LockResource(data);

            if (ptr == IntPtr.Zero)
            {
                throw new Exception("Failed to lock resource");
            }

            var size = CredApi.SizeofResource(module, info);

            if (size == 0)
            {
                throw new Exception("Resource size was zero");
            }

            var result = new byte[(int)size];

            Marshal.Copy(ptr, result, 0, result.Length);

            return result;
        }

        private bool EnumResNamesFunc(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam)
        {
            try
            {
                var iconRaw = GetResource(hModule, lpszType, lpszName);

                var count = BitConverter.ToUInt16(iconRaw, 4);

                if (iconRaw[0] != 0 || iconRaw[1] != 0 || iconRaw.Length != 6 + 14 * count)
                {
                    _icons.Add(null);
                    return true;
                }

                var indexSize = 6 + 16 * count;
                for (var i = 0; i < count; ++i)
                {
                    indexSize += BitConverter.ToInt32(iconRaw, 6 + 14 * i + 8);
                }

                using (var writer = new BinaryWriter(new MemoryStream(indexSize)))
                {
                    writer.Write(iconRaw, 0, 6);

                    var ptr = 6 + 16 * count;
                    for (var i = 0; i < count; ++i)
                    {
                        var id = BitConverter.ToUInt16(iconRaw, 6 + 14 * i + 12);

                        var zip = GetResource(hModule, RtIcon, (IntPtr)id);

                        writer.Seek(6 + 16 * i, SeekOrigin.Begin);

                        writer.Write(iconRaw, 6 + 14 * i, 8);
                        writer.Write(zip.Length);
                        writer.Write(ptr);

                        writer.Seek(ptr, SeekOrigin.Begin);
                        writer.Write(zip, 0, zip.Length);
                        ptr += zip.Length;
                    }

                    _icons.Add(((MemoryStream)writer.BaseStream).ToArray());
                }
            }
            catch (Exception e)
            {
                _exception = e;
                return false;
            }

            return true;
        }

        public static IList<byte[]> LoadIcons(string file)
        {
            return new IconGroupLoader(file)._icons;
        }

        private IconGroupLoader(string file)
        {
            var hModule = CredApi.LoadLibraryEx(
                file,
                IntPtr.Zero,
                LoadLibraryAsDatafile
            );

            if (hModule == IntPtr.Zero)
            {
                throw new Exception("Failed to load file");
            }

            try
            {
                CredApi.EnumResourceNames(
                    hModule,
                    RtGroupIcon,
                    new CredApi.EnumResNameProc(EnumResNamesFunc),
                    IntPtr.Zero
                );

                if (_exception != null)
                    throw _exception;
            }
            finally
            {
                if (hModule != IntPtr.Zero)
                {
                    CredApi.FreeLibrary(hModule);
                }
            }
        }
    }
}
