using System.Collections.Generic;
using System;
using System.IO;
using System.Linq;
using static Galdezo.Agent.Shared.IconExtractor;
using Galdezo.Common;
using Galdezo.Logger;

internal static class IconDirectoryReader
{
    internal static List<IconEntry> ReadIconDirectory(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return null;
            }

            string info_plist = Path.Combine(path, "Info.plist");

            if (!File.Exists(info_plist))
            {
                LogManager.Write(LogLevel.Warning, "No Info.Plist found in " + path);
                return null;
            }

            using (var fileStream = File.Open(info_plist, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var dict = (IDictionary<string, object>)Galdezo.PList.PList.Parse(fileStream);

                if (dict.TryGetValue<string>("CFBundleIconFile", out var name))
                {
                    if (!(Path.GetExtension(name)?
                        .ToLowerInvariant()
                        .Equals(".icns", StringComparison.OrdinalIgnoreCase) ?? false))
                        name += ".icns";

                    var icns_path = Path.Combine(path, "Resources", name);

                    if (File.Exists(icns_path))
                    {
                        return IcnsReader.ReadIcnsFile(icns_path);
                    }
                    else
                    {
                        LogManager.Write(LogLevel.Warning, "No icns icon file found in " + path);
                    }
                }
                else
                {
                    LogManager.Write(LogLevel.Warning, "No 'CFBundleIconFile' entry found in Info.Plist! @path: " + path);
                }
            }
        }
        catch (Exception e)
        {
            LogManager.Write(LogLevel.Warning, "An unexpected error occurred while trying to extract icon from: " + path, e);
        }

        return null;
    }
}
