/*
 * Turns a COM FILETIME into a local DateTime by joining its two 32-bit halves.
 */
using System;
using System.Runtime.InteropServices.ComTypes;

namespace Galdezo.Common
{
    public static class FileTimeExtensions
    {
        public static DateTime ToDateTime(this FILETIME fileTime)
        {
            // Casting the low half to uint stops sign extension, so -1 adds 4294967295 instead of
            // subtracting one.
            var fileTimeLong = ((long) fileTime.dwHighDateTime << 32) + (uint) fileTime.dwLowDateTime;
            return DateTime.FromFileTime(fileTimeLong);
        }
    }
}
