/*
 * Declares the Win32 GetFileInformationByHandle call and its result, which give an open file's
 * attributes, times, size, link count and volume and index numbers.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FreeAppLock.App.Services;

internal static class NativeMethods
{
    /// <summary>
    /// Sequential layout keeps the native field order; moving a field would misread every field
    /// after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        /// <summary>
        /// The file size is FileSizeHigh shifted left 32 bits plus FileSizeLow.
        /// </summary>
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);
}
