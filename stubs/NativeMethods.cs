// Stand-in for src/Services/NativeMethods.cs, the kernel32 GetFileInformationByHandle call, which
// does not exist on Linux: the same members, answered from statx(2) on the open handle. The
// volume serial number is the device, the file index the inode and the link count nlink.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FreeAppLock.App.Services;

internal static class NativeMethods
{
    private const int AtEmptyPath = 0x1000;
    private const uint StatxBasicStats = 0x7ff;
    private const int StatxSize = 256;

    internal struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public uint VolumeSerialNumber;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int statx(int directoryDescriptor, string path, int flags, uint mask, byte[] buffer);

    internal static bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information)
    {
        information = default;
        var buffer = new byte[StatxSize];
        if (statx((int)file.DangerousGetHandle(), string.Empty, AtEmptyPath, StatxBasicStats, buffer) != 0)
            return false;

        // struct statx: stx_nlink at 16, stx_mode at 28, stx_ino at 32, stx_dev_major and
        // stx_dev_minor at 136 and 140.
        var type = BitConverter.ToUInt16(buffer, 28) & 0xF000;
        var inode = BitConverter.ToUInt64(buffer, 32);
        information = new ByHandleFileInformation
        {
            // FILE_ATTRIBUTE_DIRECTORY, FILE_ATTRIBUTE_REPARSE_POINT for a symbolic link, else NORMAL.
            FileAttributes = type switch { 0x4000 => 0x10u, 0xA000 => 0x400u, _ => 0x80u },
            VolumeSerialNumber = (BitConverter.ToUInt32(buffer, 136) << 20) | BitConverter.ToUInt32(buffer, 140),
            NumberOfLinks = BitConverter.ToUInt32(buffer, 16),
            FileIndexHigh = (uint)(inode >> 32),
            FileIndexLow = (uint)inode
        };
        return true;
    }
}
