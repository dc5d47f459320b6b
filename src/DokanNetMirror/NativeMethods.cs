/*
 * Declares kernel32 P/Invoke entry points that set file times, move the file pointer, and read or
 * write raw bytes through a SafeFileHandle. Each one returns false on failure and sets the last
 * Win32 error, which callers read with Marshal.GetLastWin32Error.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

namespace DokanNetMirror
{
    /// <summary>
    /// NativeMethods for Win32 Dll
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The three times are passed by reference as 64-bit FILETIME values.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetFileTime(
            SafeFileHandle hFile,
            ref long lpCreationTime,
            ref long lpLastAccessTime,
            ref long lpLastWriteTime);

        /// <summary>
        /// SeekOrigin's Begin, Current and End (0, 1, 2) match the Win32 move methods FILE_BEGIN,
        /// FILE_CURRENT and FILE_END.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetFilePointerEx(
            SafeFileHandle hFile, [In] long liDistanceToMove,
            out long lpNewFilePointer,
            [In, MarshalAs(UnmanagedType.U4)] SeekOrigin dwMoveMethod);

        /// <summary>
        /// The buffer is unmanaged memory that the caller must keep valid for the whole byte count.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(SafeFileHandle hFile, [Out] IntPtr lpBuffer,
          uint nNumberOfBytesToRead, out int lpNumberOfBytesRead, [In] IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(SafeFileHandle hFile, [Out] IntPtr lpBuffer,
           uint nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, [In] IntPtr lpOverlapped);
    }
}
