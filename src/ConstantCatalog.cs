using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// The kernel32 calls PathHelper uses for paths of 248 characters and more, through the Unicode
/// entry points that accept the long-path prefix. They exist on Windows only; shorter paths never
/// reach them.
/// </summary>
public static class ConstantCatalog
{
    /// <summary>
    /// The generic access rights of CreateFile.
    /// </summary>
    [Flags]
    public enum FileAccess : uint
    {
        All = 0x10000000,
        Write = 0x40000000,
        Read = 0x80000000
    }

    /// <summary>
    /// FILETIME: 100-nanosecond intervals since 1601 in two 32-bit halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FileTime
    {
        public uint LowDateTime;
        public uint HighDateTime;
    }

    /// <summary>
    /// WIN32_FIND_DATAW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FindData
    {
        public uint FileAttributes;
        public FileTime CreationTime;
        public FileTime LastAccessTime;
        public FileTime LastWriteTime;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint Reserved0;
        public uint Reserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string FileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string AlternateFileName;
    }

    /// <summary>
    /// A search handle of FindFirstFile, closed with FindClose.
    /// </summary>
    public sealed class FindHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private FindHandle() : base(true)
        {
        }

        protected override bool ReleaseHandle()
        {
            return FindClose(handle);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CreateDirectory(string lpPathName, IntPtr lpSecurityAttributes);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFile(string lpFileName, FileAccess dwDesiredAccess, System.IO.FileShare dwShareMode, IntPtr lpSecurityAttributes, System.IO.FileMode dwCreationDisposition, System.IO.FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeleteFile(string lpFileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool MoveFile(string lpExistingFileName, string lpNewFileName);

    /// <summary>
    /// Returns uint.MaxValue (INVALID_FILE_ATTRIBUTES) when the attributes cannot be read.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetFileAttributes(string lpFileName);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetFileTime(SafeFileHandle hFile, ref FileTime lpCreationTime, IntPtr lpLastAccessTime, ref FileTime lpLastWriteTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetFileTime(SafeFileHandle hFile, IntPtr lpCreationTime, IntPtr lpLastAccessTime, ref long lpLastWriteTime);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern FindHandle FindFirstFile(string lpFileName, out FindData lpFindFileData);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FindNextFile(FindHandle hFindFile, out FindData lpFindFileData);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FindClose(IntPtr hFindFile);
}
