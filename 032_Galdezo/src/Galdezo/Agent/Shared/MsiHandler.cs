/*
 * Opens an installer database or patch file and answers property queries against it until
 * disposed. GetProductProperty reads one value through view, execute, fetch and read steps.
 * GetSummaryInfoProperty first asks for a summary property's type and length. For text values it
 * then calls GetSummaryInfoString with that length. Failures are logged by HandleError and
 * returned as empty strings, not null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text;
using Galdezo.Agent.Shared.Win.Interop;
using Galdezo.Common;
using Galdezo.Logger;

namespace Galdezo.Agent.Shared;

[SupportedOSPlatform("windows")]
public class MsiHandler : IDisposable
{
	private nint databaseHandle = IntPtr.Zero;

	public MsiHandler(string msiFilePath)
	{
		// The file extension decides between patch-file and read-only mode. The open call's result
		// is not checked, so a failed open leaves the handle at zero, which GetProductProperty
		// tests.
		var dbOpenFlags = Path.GetExtension(msiFilePath) == TextResolver.ResolveText("", 58731) ? (IntPtr)Msi.MSIDBOPEN_PATCHFILE : (IntPtr)Msi.MSIDBOPEN_READONLY;
		Msi.MsiOpenDatabase(msiFilePath, dbOpenFlags, out databaseHandle);
	}

	public string? GetProductProperty(string? propertyName)
	{
		var query = TextResolver.ResolveText("", 58332) + propertyName + TextResolver.ResolveText("", 58675);
		nint viewHandle = IntPtr.Zero;
		nint recordHandle = IntPtr.Zero;
		// The value is read into a fixed 255-character buffer whose size is passed by reference.
		StringBuilder value = new(255);
		var valueSize = 255;
		try
		{
			recordHandle = Msi.MsiCreateRecord((uint)1);
			if (databaseHandle == IntPtr.Zero)
				return HandleError(TextResolver.ResolveText("", 61226));
			if (Msi.MsiDatabaseOpenView(databaseHandle, query, out viewHandle) != 0)
				return HandleError(TextResolver.ResolveText("", 57755));
			if (Msi.MsiViewExecute(viewHandle, recordHandle) != 0)
				return HandleError(TextResolver.ResolveText("", 60688));
			// The fetched row's handle replaces recordHandle, so the finally block closes that row
			// handle.
			if (Msi.MsiViewFetch(viewHandle, out recordHandle) != 0)
				return HandleError(TextResolver.ResolveText("", 62727));
			if (Msi.MsiRecordGetString(recordHandle, 1, value, ref valueSize) != 0)
				return HandleError(TextResolver.ResolveText("", 61100));
			return value.ToString();
		}
		finally
		{
			if (viewHandle != IntPtr.Zero)
				Msi.MsiCloseHandle(viewHandle);
			if (recordHandle != IntPtr.Zero)
				Msi.MsiCloseHandle(recordHandle);
		}
	}

	public string? GetSummaryInfoProperty(Msi.SummaryInformationPropertyId propertyId)
	{
		var queryResult = string.Empty;
		nint msiSummaryInfoHandle = IntPtr.Zero;
		nint lpstr = Marshal.StringToHGlobalUni("");
		uint valueSize = 0;
		FILETIME fileTime;
		try
		{
			if (Msi.MsiGetSummaryInformation(databaseHandle, string.Empty, 0, out msiSummaryInfoHandle) != 0)
				return HandleError(TextResolver.ResolveText("", 58139));
			// This first call passes an empty buffer with zero length. It learns the property's
			// type and, for strings, the length needed.
			Msi.MsiSummaryInfoGetProperty(msiSummaryInfoHandle, (uint)propertyId, out var puiDataType, out var piValue, out fileTime, lpstr, ref valueSize);
			// Types other than the four listed leave the result as an empty string.
			switch ((VarEnum)puiDataType)
			{
				case VarEnum.VT_I2:
					queryResult = piValue.ToString();
					break;
				case VarEnum.VT_I4:
					queryResult = piValue.ToString();
					break;
				case VarEnum.VT_FILETIME:
					queryResult = fileTime.ToDateTime().ToString();
					break;
				case VarEnum.VT_LPSTR:
					queryResult = GetSummaryInfoString(msiSummaryInfoHandle, propertyId, valueSize);
					break;
			}
		}
		finally
		{
			if (msiSummaryInfoHandle != IntPtr.Zero)
				Msi.MsiCloseHandle(msiSummaryInfoHandle);
		}

		return queryResult;
	}

	private string? GetSummaryInfoString(nint handle, Msi.SummaryInformationPropertyId propertyId, uint pcchValueBuf)
	{
		var queryResult = string.Empty;
		nint lpstr;
		// One character is added for the terminator, and two bytes are allocated per UTF-16
		// character. For example, a reported length of 10 gives 11 characters and 22 bytes.
		var valueSize = pcchValueBuf += 1; //Extra for Termination
		lpstr = Marshal.AllocHGlobal(((int)valueSize) * 2);
		if (Msi.MsiSummaryInfoGetProperty(handle, (uint)propertyId, out var puiDataType, out var piValue, out var fileTime, lpstr, ref valueSize) != 0)
			return HandleError(TextResolver.ResolveText("", 59498));
		queryResult = Marshal.PtrToStringUni(lpstr);
		Marshal.FreeHGlobal(lpstr);

		return queryResult;
	}

	private string HandleError(string additionalInfo)
	{
		var lastError = Marshal.GetLastWin32Error();
		LogManager.Write(LogLevel.Error, $"{additionalInfo}{TextResolver.ResolveText("", 61187)}{lastError}{TextResolver.ResolveText("", 63377)}");
		// Callers return this empty string directly as their own result.
		return string.Empty;
	}

	public void Dispose()
	{
		if (databaseHandle != IntPtr.Zero)
			Msi.MsiCloseHandle(databaseHandle);
	}
}
