using System.Globalization;
using System.IO.Compression;
using SixLabors.Fonts;
using System.Runtime.InteropServices;
using Galdezo.Agent.Module.FileSystem;
using Galdezo.Agent.Shared.Mac;
using Galdezo.Common;
using Galdezo.Vfs;
using Microsoft.Win32;


internal static class FontInstaller
{
	internal static bool ShouldCopy(ZipArchiveEntry fileInArchive, FileInfo fileOnDisk, CopyPolicy copyPolicy)
	{
		switch (copyPolicy)
		{
			case CopyPolicy.Different:
				return fileOnDisk.Exists && (fileInArchive.Length == fileOnDisk.Length) &&
				       fileInArchive.LastWriteTime.UtcDateTime == fileOnDisk.LastWriteTimeUtc;
			case CopyPolicy.Newer:
				return fileOnDisk.Exists && (fileOnDisk.LastWriteTimeUtc >= fileInArchive.LastWriteTime.UtcDateTime);
			case CopyPolicy.Exists:
				return !fileOnDisk.Exists;
			case CopyPolicy.DoesNotExist:
				return fileOnDisk.Exists;
			case CopyPolicy.Always:
			default:
				return false;
		}
	}

	internal static string GetFontPath(string target, FontContext context)
	{
		//All system fonts on OSX exist in /System/Library/Fonts/ or /Library/Fonts and cannot be packaged
		//Each application may contain fonts in its respective Contents/Library/Fonts
		// User fonts should be installed at ~/Library/Fonts
		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && context == FontContext.Device)
			return Path.Combine("/Library/Fonts", target);

		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts, Environment.SpecialFolderOption.DoNotVerify), target);
	}

	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	internal static void Install(string srcDir)
	{
		Gdi32Interop.AddFontResource(srcDir);
	}			

	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private static void RegisterFont(VfsFile file)
	{
		var keyName = GetFontKey(file);
		
		Registry.SetValue(FontRegistryPath, keyName, file.Name, RegistryValueKind.String);
	}

	private static string GetFontName(VfsFile file)
	{
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) 
			return GetFontKey(file);

		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) 
			return GetMacFontName(file);

		return file.Name;
	}

	[System.Runtime.Versioning.SupportedOSPlatform("OSX")]
	private static string GetMacFontName(VfsFile file)
	{
		var fontName = file.Name.RemoveWhitespace();
		try
		{
			var fonts = new FontCollection();
			fonts.Add(file.FullName, out var fDesc);

			fontName = fDesc.GetNameById(CultureInfo.InvariantCulture, SixLabors.Fonts.WellKnownIds.KnownNameIds.PostscriptName);
		}
		catch
		{ }

		return fontName;
	}

	[System.Runtime.Versioning.SupportedOSPlatform("Windows")]
	private static string GetFontKey(VfsFile file)
	{
		var suffix = Path.GetExtension(file.Name).Equals(FileExtensions.OpenTypeFont, StringComparison.OrdinalIgnoreCase) ? " (OpenType)" : " (TrueType)";
	    var keyName = file.Name + suffix;

		// Retrieve font 'name' from 'head' table of File in order to determine key
		try
		{
			var fonts = new FontCollection();
			fonts.Add(file.FullName, out var description);

			keyName = description.FontNameInvariantCulture + suffix;
		}
		catch { /* Do nothing because we still have a valid 'keyName' from above*/ }

		return keyName;
	}
    
	private static string GetUniqueFileName(string fileName, string fileExt)
	{
		string? result = null;

		for (var index = 0; index <= 999; index++)
		{
			result = $"{fileName} ({index}{fileExt}";

			if (!File.Exists(result))
				break;
		}

		if (result == null)
			throw new Exception("Failed to get unique file name");

		return result;
	}

	private static string GetClearFileName(string fileName)
	{
		var result  = fileName;
		if (fileName.Length>2)
		{
			if (fileName.Contains("_"))
			{
				result  = fileName.TrimEnd(RegistryKeySuffixes);
				if (result.Length<1)
				{
					result = fileName;
				}
			}
		}
		return result;
	}
	
	private static readonly string                 FontRegistryPath   = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";
	private static readonly char[] RegistryKeySuffixes = [ '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '_' ];

	// Copies the font 'file' into the font directory taking into account the 'policy'.
	// Optionally the file name in the font directory can be specified via 'target'
	internal static string CopyFont(VfsFile file, CopyPolicy policy, string? target = null, FontContext context = FontContext.Device)
	{
		var nameInVfs   = target ?? file.Name; 
		var nameInOs    = GetFontName(file);
		var adNameInVfs = Path.GetFileNameWithoutExtension(nameInVfs);
		var ext         = Path.GetExtension(nameInVfs);

		var adName = GetClearFileName(adNameInVfs);
		nameInVfs = adName + ext;
		
		var dstFilePath = GetFontPath(nameInVfs, context);

		VfsFile destination;
		
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			// On Windows there may be a problem that certain fonts, although they have the same OS internal
			// name as another, have a different file name (e.g. Hel.ttf and Helvet.ttf)
			// Only the first one is registered and all resources point to its path
			// Therefore we need to ensure that we use the same filename in the VFS...
			var registryFontFileName = Registry.GetValue(FontRegistryPath, nameInOs, null) as string;

			if (registryFontFileName != null && registryFontFileName != nameInVfs)
			{
				dstFilePath = GetFontPath(registryFontFileName, context);
			}
			// Ensure font gets added instead of overwritten if it is already installed with a different name
			else if (registryFontFileName == null && File.Exists(dstFilePath))
			{
				dstFilePath = GetFontPath(GetUniqueFileName(adName, ext), context);
			}
		}
		else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			var registryFontPath = FontManager.GetFontURL(nameInOs);
			if (registryFontPath != string.Empty && registryFontPath != dstFilePath)
			{
				// Fonts installed per device are located in system directory
				if ((context == FontContext.Device && registryFontPath.StartsWith("/System/Library/")) ||
				    // Fonts installed per user are located in user library
				    (context == FontContext.User && registryFontPath.StartsWith("/Users/")))
				    {
						dstFilePath = registryFontPath;
					}
			}
			else
			{
				// Check if file exists in same directory and if it belongs to another font
				// It may be possible to install two different font with equal names on Windows (https://www.fileformat.info/format/ttf/corpus/)
				// Therefore we need to clarify which fonts belongs to which 'nameInVfs'
				if (File.Exists(dstFilePath) && FontManager.GetFontName(dstFilePath) != nameInOs)
				{
					dstFilePath = GetFontPath(GetUniqueFileName(adName, ext), context);
				}
			}
		}

		destination = VfsFile.Open(dstFilePath, null);
	    file.CopyTo(destination, policy);
		
		// On Windows we can register through the registry
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			RegisterFont(destination);
		
		return destination.FullName;
	}
}
