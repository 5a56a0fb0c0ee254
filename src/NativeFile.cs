/*
 * Deletes a file, or only its Zone.Identifier stream, when it still matches a PlannedFile recorded
 * earlier. It also reads a file's identity. Both deletion methods open one handle and check link
 * count, attributes, file index, volume, time and size through it. They then resolve the handle's
 * final path and compare it with the planned path, and only then mark that same handle for
 * deletion. Mismatches throw IOException and failed native calls throw Win32Exception.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
namespace JALLAZO.Core;
public static class NativeFile
{
    /// <summary>
    /// Field order and sizes must match the native record that GetFileInformationByHandle fills, so
    /// the layout is sequential; the index and size arrive split into high and low halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Info
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created;
        public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
        public System.Runtime.InteropServices.ComTypes.FILETIME Modified;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
        IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out Info info);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle,
        StringBuilder path, uint count, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind,
        ref int info, uint size);
    /// <summary>
    /// Returns the 64-bit file index built from its two halves, plus volume number and link count;
    /// for example IndexHigh 1 and IndexLow 2 give 4294967298.
    /// </summary>
    public static (ulong Id, uint Volume, uint Links) Identity(string path)
    {
        if (!OperatingSystem.IsWindows()) throw new IOException("Windows file identity is required.");
        using var handle = CreateFileW(path, 0x80, 7, 0, 3, 0x2200000, 0);
        if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var info)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return (((ulong)info.IndexHigh << 32) | info.IndexLow, info.Volume, info.Links);
    }
    public static void DeleteExact(PlannedFile file)
    {
        if (!OperatingSystem.IsWindows()) throw new IOException("Deletion is available only on Windows.");
        using var handle = CreateFileW(file.Path, 0x80 | 0x10000, 1, 0, 3, 0x200000, 0);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (!GetFileInformationByHandle(handle, out var info)) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (info.Links != 1 || (info.Attributes & 0x1414) != 0) throw new IOException("Hard link, system file, directory or reparse point excluded.");
        if (file.FileId != (((ulong)info.IndexHigh << 32) | info.IndexLow) || file.VolumeId != info.Volume)
            throw new IOException("File identity changed since analysis.");
        // The low half is cast to uint so a negative int does not sign-extend over the high half
        // before the FILETIME value is compared in UTC.
        var modified = ((long)info.Modified.dwHighDateTime << 32) | (uint)info.Modified.dwLowDateTime;
        long size = ((long)info.SizeHigh << 32) | info.SizeLow;
        if (DateTime.FromFileTimeUtc(modified) != file.ModifiedUtc || size != file.Bytes)
            throw new IOException("File changed while opening.");
        var built = new StringBuilder(32768);
        if (GetFinalPathNameByHandleW(handle, built, (uint)built.Capacity, 0) == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var final = built.ToString();
        // Strips the extended-length prefix so the result is comparable with a normal full path,
        // e.g. \\?\UNC\srv\share\a.txt becomes \\srv\share\a.txt and \\?\C:\a.txt becomes
        // C:\a.txt.
        if (final.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            final = @"\\" + final[8..];
        else if (final.StartsWith(@"\\?\")) final = final[4..];
        // file.Path must already be a full path in normal form; any case-insensitive difference
        // refuses deletion.
        if (!Path.GetFullPath(final).Equals(file.Path, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Resolved path changed.");
        PathGuard.Child(file.Root, final);
        int request = 1; // FILE_DISPOSITION_DELETE without POSIX semantics.
        // Marks the open file for deletion; Windows removes it once the handle is closed by the
        // using declaration at the end of the method.
        if (!SetFileInformationByHandle(handle, 4, ref request, 4)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
    public static void RemoveZoneIdentifierExact(PlannedFile file, byte[] expectedZone)
    {
        if (!OperatingSystem.IsWindows()) throw new IOException("Windows streams are required.");
        // Caps the expected stream content at 1 MiB, since a buffer of that length is allocated
        // below.
        if (expectedZone.Length > 1024 * 1024) throw new IOException("Security mark is unexpectedly large.");
        PathGuard.Child(file.Root, file.Path);
        // Opens the named alternate stream rather than the base file, so the final deletion
        // removes only the security mark and leaves the file's content.
        using var handle = CreateFileW(file.Path + ":Zone.Identifier", 0x80000000 | 0x10000 | 0x80, 1,
            0, 3, 0x200000, 0);
        if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var info))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        if (info.Links != 1 || (info.Attributes & 0x1414) != 0
            || file.FileId != (((ulong)info.IndexHigh << 32) | info.IndexLow)
            || file.VolumeId != info.Volume) throw new IOException("File identity changed before unblocking.");
        var modified = ((long)info.Modified.dwHighDateTime << 32) | (uint)info.Modified.dwLowDateTime;
        long size = ((long)info.SizeHigh << 32) | info.SizeLow;
        // The size read here is the stream's, so it must equal the saved copy's length; an empty
        // copy requires an empty stream and skips the read loop.
        if (DateTime.FromFileTimeUtc(modified) != file.ModifiedUtc || size != expectedZone.Length)
            throw new IOException("File or security mark changed before unblocking.");
        var built = new StringBuilder(32768);
        if (GetFinalPathNameByHandleW(handle, built, (uint)built.Capacity, 0) == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var final = built.ToString();
        if (final.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) final = @"\\" + final[8..];
        else if (final.StartsWith(@"\\?\")) final = final[4..];
        // Drops the stream suffix when the resolved path carries it, so the comparison and the
        // root check use the base file's path.
        if (final.EndsWith(":Zone.Identifier", StringComparison.OrdinalIgnoreCase))
            final = final[..^":Zone.Identifier".Length];
        if (!Path.GetFullPath(final).Equals(file.Path, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Resolved security mark path changed.");
        PathGuard.Child(file.Root, final);
        var actual = new byte[expectedZone.Length];
        // Reads at increasing offsets until the buffer is full; a zero-byte read means the stream
        // is shorter than its reported size.
        for (var read = 0; read < actual.Length;)
        {
            var n = RandomAccess.Read(handle, actual.AsSpan(read), read);
            if (n == 0) throw new IOException("Security mark changed while opening.");
            read += n;
        }
        if (!actual.AsSpan().SequenceEqual(expectedZone))
            throw new IOException("Security mark changed since its rollback copy was saved.");
        // Re-checks the base file by path, because the size reported through the handle above
        // belongs to the stream.
        var baseFile = new FileInfo(file.Path);
        if (baseFile.Length != file.Bytes || baseFile.LastWriteTimeUtc != file.ModifiedUtc)
            throw new IOException("Base file changed before unblocking.");
        int request = 1;
        if (!SetFileInformationByHandle(handle, 4, ref request, 4)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
