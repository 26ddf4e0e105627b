/*
 * Wraps file and directory operations so that each works on both short and long paths. Every
 * public method first runs its input through NormalizePath. A result under 248 characters goes to
 * the System.IO call, while one of 248 or more goes through AddLongPathPrefix to the matching
 * ConstantCatalog call. The raw attributes, handles and error codes from those calls are turned
 * back into .NET values or Win32Exceptions. Higher helpers such as EnsureDirectoryTree, MoveFile
 * and GetFileLength are built from the lower ones, so they inherit the same split, and no state is
 * kept between calls.
 */
using System;
using System.IO;
using System.Web;

public static class PathHelper
{
    /// <summary>
    /// Trims trailing separators from the base and separators at both ends of the relative part, so
    /// exactly one separator joins them; for example "C:\data\" and "\logs\" give "C:\data\logs".
    /// Normalization runs on each input and again on the joined result.
    /// </summary>
    public static string CombinePaths(string basePath, string relativePath) {
        string trimmedBase = NormalizePath(basePath).TrimEnd(new char[]{System.IO.Path.DirectorySeparatorChar});
		string trimmedRelative = NormalizePath(relativePath).Trim(new char[]{System.IO.Path.DirectorySeparatorChar});
		return NormalizePath(trimmedBase + System.IO.Path.DirectorySeparatorChar + trimmedRelative);
	}

	public static string GetParentDirectory(string path) {
        string normalized = NormalizePath(path);
		// Short paths defer to Path.GetDirectoryName; longer ones are cut at the last separator,
		// so "...\dir\file.txt" yields "...\dir".
		if (normalized.Length < 248) {
			return System.IO.Path.GetDirectoryName(normalized);
		}
int separatorIndex = normalized.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
		// With no separator, or one only at index 0, there is no parent to return, so the failure
		// is logged and null comes back.
		if (separatorIndex <= 0) {
			AppLogger.Instance.Error(StringTable.Get(48169));
			return null;
		}
		return normalized.Substring(0, separatorIndex);
	}

	/// <summary>
	/// Returns true as soon as the path exists or can be created; otherwise it recurses on the part
	/// before the last separator and creates this level only after the parent tree succeeds.
	/// Recursion stops with false when no separator remains past index 0, and an IOException
	/// anywhere is logged and turned into false, while other exceptions propagate.
	/// </summary>
	public static bool EnsureDirectoryTree(string path) {
        bool result = default;
        try {
            if (DirectoryExists(path)) {
				return true;
			}
if (CreateDirectory(path)) {
				return true;
			}
int separatorIndex = path.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
			if (separatorIndex <= 0) {
				return false;
			}
			// For a missing "A\B\C" where only "A" exists and direct creation fails, the call for
			// "A\B" creates B, then C is created on return.
			result = ((EnsureDirectoryTree(path.Substring(0, separatorIndex))) ? (CreateDirectory(path)) : (false));
		}
        catch (System.IO.IOException ex) {
            AppLogger.Instance.Error(StringTable.Get(48608) + ex.ToString());
            return false;
		}
		return result;
	}

	public static bool CreateDirectory(string path) {
        string normalized = NormalizePath(path);
		if (DirectoryExists(normalized)) {
			return true;
		}
// Directory.CreateDirectory builds missing parents itself and throws on failure rather than
// returning null, while the long branch reports failure as false.
if (normalized.Length < 248) {
			return System.IO.Directory.CreateDirectory(normalized) != null;
		}
return ConstantCatalog.CreateDirectory(AddLongPathPrefix(normalized), System.IntPtr.Zero);
	}

	public static bool DirectoryExists(string path) {
        string normalized = NormalizePath(path);
		// uint.MaxValue is the Win32 value for a failed attribute lookup, such as a missing path,
		// and bit 16 is the directory attribute; true needs a successful lookup with that bit set.
		uint attributes; if (normalized.Length >= 248) {
			attributes = ConstantCatalog.GetFileAttributes(AddLongPathPrefix(normalized));
			if (uint.MaxValue != attributes && (16u & attributes) != 0u) {
				return true;
			}
return false;
		}
return System.IO.Directory.Exists(normalized);
	}

	public static bool FileExists(string path) {
        string normalized = NormalizePath(path);
		uint attributes; if (normalized.Length >= 248) {
			attributes = ConstantCatalog.GetFileAttributes(AddLongPathPrefix(normalized));
			// A file is any existing entry without the directory bit, so a directory path returns
			// false here.
			return uint.MaxValue != attributes && (16u & attributes) == 0u;
		}
return System.IO.File.Exists(normalized);
	}

	public static bool IsDirectory(string path) {
        bool result = default;
        try {
            string normalized = NormalizePath(path);
			uint attributes;
			// On short paths File.GetAttributes throws for a missing path; an ArgumentException
			// from a malformed path gives false silently, while any other exception is logged as a
			// warning before giving false.
			if (normalized.Length < 248) {
				result = (System.IO.File.GetAttributes(normalized) & System.IO.FileAttributes.Directory) > 0;
			} else {
				attributes = ConstantCatalog.GetFileAttributes(AddLongPathPrefix(normalized));
				// A failed long-path lookup returns uint.MaxValue rather than throwing, so it maps
				// to false.
				result = ((uint.MaxValue != attributes) ? ((16u & attributes) != 0u) : (false));
			}
		}
        catch (System.ArgumentException) {
            result = false;
        }
        catch (System.Exception ex) {
            AppLogger.Instance.Warning(StringTable.Get(48517) + ((ex == null) ? null : ex.ToString()));
            result = false;
		}
		return result;
	}

	public static bool HasLongPathPrefix(string path) {
        return path.StartsWith(StringTable.Get(48575));
	}

	public static string[] GetEntries(string path) {
        return GetEntriesMatching(path, StringTable.Get(48572));
	}

	/// <summary>
	/// Both branches return full paths, not bare names: the short branch through
	/// Directory.GetFileSystemEntries, the long one by joining the normalized directory, a
	/// separator string and each found name.
	/// </summary>
	public static string[] GetEntriesMatching(string path, string searchPattern) {
        string normalized = NormalizePath(path);
		if (normalized.Length < 248) {
			return System.IO.Directory.GetFileSystemEntries(normalized, searchPattern);
		}
// The pattern is appended to the directory before prefixing, so the search covers only that
// directory's direct entries.
ConstantCatalog.FindHandle findHandle = ConstantCatalog.FindFirstFile(AddLongPathPrefix(normalized + StringTable.Get(48546) + searchPattern), out ConstantCatalog.FindData findData);
		if (findHandle.IsInvalid) {
			// The parameterless Win32Exception takes its code from the last Win32 error, so the
			// cause of the failed search is kept.
			throw new System.ComponentModel.Win32Exception();
		}
System.Collections.Generic.List<string> entries = new System.Collections.Generic.List<string>();
		// The first result arrives through findData before any FindNextFile call, so the do-while
		// handles it too; the handle is closed in finally even when an error throws.
		try {
			do {
				if ((!findData.FileName.Equals(StringTable.Get(48544)) && (!findData.FileName.Equals(StringTable.Get(48550))))) {
					entries.Add(normalized + StringTable.Get(48546) + findData.FileName);
				}
			} while (ConstantCatalog.FindNextFile(findHandle, out findData));
			// When FindNextFile returns false, the last error tells the end of the listing apart
			// from a failure: 18 is the Win32 code for no more files, so only other positive codes
			// throw.
			int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
			if (lastError > 0 && lastError != 18) {
				throw new System.ComponentModel.Win32Exception(lastError);
			}
		}
 finally { findHandle.Close(); }
return entries.ToArray();
	}

	public static string GetExtension(string path) {
        string normalized = NormalizePath(path);
		if (normalized.Length < 248) {
			return System.IO.Path.GetExtension(normalized);
		}
// For example "...\report.final.txt" gives ".txt", because the last dot wins.
int dotIndex = normalized.LastIndexOf('.');
		if (dotIndex <= 0 || dotIndex < normalized.LastIndexOf(System.IO.Path.DirectorySeparatorChar)) {
			return string.Empty;
		}
		// The result includes the dot; an index of 0 or less, or a dot in a folder name, gives an
		// empty string.
		return normalized.Substring(dotIndex, normalized.Length - dotIndex);
	}

	public static string GetFileName(string path) {
        string normalized = NormalizePath(path);
		if (normalized.Length < 248) {
			return System.IO.Path.GetFileName(normalized);
		}
// The separator here is a string from the table; the name is everything after its last occurrence,
// and a missing or leading match logs a warning and returns null.
int separatorIndex = normalized.LastIndexOf(StringTable.Get(48555));
		if (separatorIndex <= 0) {
			AppLogger.Instance.Warning(StringTable.Get(48553));
			return null;
		}
		return normalized.Substring(separatorIndex + 1, normalized.Length - separatorIndex - 1);
	}

	public static long GetFileLength(string path) {
        string normalized = NormalizePath(path);
		if (normalized.Length < 248) {
			return new System.IO.FileInfo(normalized).Length;
		}
// Long paths are measured through a stream opened by OpenReadStream; the using block releases its
// handle once the length is read.
using (System.IO.FileStream stream = OpenReadStream(normalized)) {
			long length = stream.Length;
			stream.Close();
			stream.Dispose();
			return length;
		}
	}

	public static System.DateTime GetLastWriteTime(string path) {
        string normalized = NormalizePath(path);
		if (normalized.Length < 248) {
			return new System.IO.FileInfo(normalized).LastWriteTime;
		}
// The handle is opened with read access and ReadWrite sharing only to query times, and it is
// closed on both the failure and the success path.
Microsoft.Win32.SafeHandles.SafeFileHandle handle = ConstantCatalog.CreateFile(AddLongPathPrefix(normalized), ConstantCatalog.FileAccess.Read, System.IO.FileShare.ReadWrite, System.IntPtr.Zero, System.IO.FileMode.Open, System.IO.FileAttributes.Normal, System.IntPtr.Zero);
		if (handle.IsInvalid) {
			throw new System.ComponentModel.Win32Exception(StringTable.Get(48501));
		}
		ConstantCatalog.FileTime creationTime = default(ConstantCatalog.FileTime);
		ConstantCatalog.FileTime lastWriteTime = default(ConstantCatalog.FileTime);
		// Passing zero for the access-time slot means that value is not fetched.
		if (!ConstantCatalog.GetFileTime(handle, ref creationTime, System.IntPtr.Zero, ref lastWriteTime)) {
			handle.Close();
			throw new System.ComponentModel.Win32Exception(StringTable.Get(48489));
		}
// The two 32-bit halves of the FILETIME are joined into one 64-bit count of 100-nanosecond
// intervals, high half shifted left by 32, and FromFileTime converts it to local time.
System.DateTime result = System.DateTime.FromFileTime((long)lastWriteTime.HighDateTime << 32 | lastWriteTime.LowDateTime);
		handle.Close(); return result;
	}

	public static void SetLastWriteTime(string path, System.DateTime lastWriteTime) {
        string normalized = NormalizePath(path);
		if (normalized.Length < 248) {
			new System.IO.FileInfo(normalized).LastWriteTime = lastWriteTime;
			return;
		}
Microsoft.Win32.SafeHandles.SafeFileHandle handle = ConstantCatalog.CreateFile(AddLongPathPrefix(normalized), ConstantCatalog.FileAccess.Write, System.IO.FileShare.ReadWrite, System.IntPtr.Zero, System.IO.FileMode.Open, System.IO.FileAttributes.Normal, System.IntPtr.Zero);
		if (handle.IsInvalid) {
			throw new System.ComponentModel.Win32Exception(StringTable.Get(48386));
		}
// ToFileTime yields a UTC FILETIME, and the zero pointers leave the creation and access times
// unchanged.
long fileTime = lastWriteTime.ToFileTime();
		bool succeeded = ConstantCatalog.SetFileTime(handle, System.IntPtr.Zero, System.IntPtr.Zero, ref fileTime);
		// The handle is closed before the result is checked, so it is released even when
		// SetFileTime fails.
		handle.Close();
		if (!succeeded) {
			throw new System.ComponentModel.Win32Exception(StringTable.Get(48438));
		}
	}

	public static System.DateTime GetCreationTime(string path) {
        string normalized = NormalizePath(path);
		if (normalized.Length < 248) {
			return new System.IO.FileInfo(normalized).CreationTime;
		}
Microsoft.Win32.SafeHandles.SafeFileHandle handle = ConstantCatalog.CreateFile(AddLongPathPrefix(normalized), ConstantCatalog.FileAccess.Read, System.IO.FileShare.ReadWrite, System.IntPtr.Zero, System.IO.FileMode.Open, System.IO.FileAttributes.Normal, System.IntPtr.Zero);
		if (handle.IsInvalid) {
			throw new System.ComponentModel.Win32Exception(StringTable.Get(48431));
		}
		ConstantCatalog.FileTime creationTime = default(ConstantCatalog.FileTime);
		ConstantCatalog.FileTime lastWriteTime = default(ConstantCatalog.FileTime);
		if (!ConstantCatalog.GetFileTime(handle, ref creationTime, System.IntPtr.Zero, ref lastWriteTime)) {
			handle.Close();
			throw new System.ComponentModel.Win32Exception(StringTable.Get(48835));
		}
// Handles the handle as GetLastWriteTime does, but combines the creation half into the result.
System.DateTime result = System.DateTime.FromFileTime((long)creationTime.HighDateTime << 32 | creationTime.LowDateTime);
		handle.Close(); return result;
	}

	public static System.IO.FileAttributes GetAttributes(string path) {
        string normalized = NormalizePath(path);
		if (normalized.Length >= 248) {
			uint attributes = ConstantCatalog.GetFileAttributes(AddLongPathPrefix(normalized));
			// uint.MaxValue signals a failed lookup; otherwise the raw attribute bits are cast
			// straight to FileAttributes.
			if (uint.MaxValue == attributes) {
				throw new System.ComponentModel.Win32Exception();
			}
			return (System.IO.FileAttributes)attributes;
		}
return System.IO.File.GetAttributes(normalized);
	}

	public static System.IO.FileStream OpenWriteStream(string path) {
        string normalized = NormalizePath(path);
		if (normalized.Length < 248) {
			// OpenOrCreate does not truncate, so writing fewer bytes than an existing file holds
			// leaves its old tail in place; FileShare.Read lets others read meanwhile.
			return new System.IO.FileStream(normalized, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.Read);
		}
Microsoft.Win32.SafeHandles.SafeFileHandle handle = ConstantCatalog.CreateFile(AddLongPathPrefix(normalized), ConstantCatalog.FileAccess.Write, System.IO.FileShare.Read, System.IntPtr.Zero, System.IO.FileMode.OpenOrCreate, System.IO.FileAttributes.Normal, System.IntPtr.Zero);
		if (handle.IsInvalid) {
			throw new System.ComponentModel.Win32Exception();
		}
// The returned FileStream takes over the handle, so disposing the stream closes it.
return new System.IO.FileStream(handle, System.IO.FileAccess.Write);
	}

	public static System.IO.FileStream OpenReadStream(string path) {
        string normalized = NormalizePath(path);
		if (normalized.Length < 248) {
			return new System.IO.FileStream(normalized, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
		}
Microsoft.Win32.SafeHandles.SafeFileHandle handle = ConstantCatalog.CreateFile(AddLongPathPrefix(normalized), ConstantCatalog.FileAccess.Read, System.IO.FileShare.ReadWrite, System.IntPtr.Zero, System.IO.FileMode.Open, System.IO.FileAttributes.Normal, System.IntPtr.Zero);
		if (handle.IsInvalid) {
			// The message carries the caller's path, the prefixed path and the last Win32 error
			// code, read before any other call can change that code.
			throw new System.ComponentModel.Win32Exception(string.Format(StringTable.Get(48884), path, AddLongPathPrefix(normalized), System.Runtime.InteropServices.Marshal.GetLastWin32Error()));
		}
return new System.IO.FileStream(handle, System.IO.FileAccess.Read);
	}

	public static System.IO.FileStream OpenFileStream(string path, System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share) {
        string normalized = NormalizePath(path);
		if (normalized.Length < 248) {
			return new System.IO.FileStream(normalized, mode, access, share);
		}
// Maps the .NET access value to native flags; a value outside the three named cases keeps the All
// default. Mode and share are passed through unchanged.
ConstantCatalog.FileAccess nativeAccess = ConstantCatalog.FileAccess.All;
		switch (access) {
			case System.IO.FileAccess.Write:
				nativeAccess = ConstantCatalog.FileAccess.Write;
				break;
			case System.IO.FileAccess.Read:
				nativeAccess = ConstantCatalog.FileAccess.Read;
				break;
			case System.IO.FileAccess.ReadWrite:
				nativeAccess = (ConstantCatalog.FileAccess.Read | ConstantCatalog.FileAccess.Write);
				break;
		}
Microsoft.Win32.SafeHandles.SafeFileHandle handle = ConstantCatalog.CreateFile(AddLongPathPrefix(normalized), nativeAccess, share, System.IntPtr.Zero, mode, System.IO.FileAttributes.Normal, System.IntPtr.Zero);
		if (handle.IsInvalid) {
			throw new System.ComponentModel.Win32Exception();
		}
return new System.IO.FileStream(handle, access);
	}

	public static void DeleteFile(string path) {
        string normalized = NormalizePath(path);
		if (normalized.Length < 248) {
			System.IO.File.Delete(normalized);
			return;
		}
// A missing file is no failure, as in the short branch; any other failure throws an IOException
// like File.Delete's, which the removal queue catches.
if (!ConstantCatalog.DeleteFile(AddLongPathPrefix(normalized)) && System.Runtime.InteropServices.Marshal.GetLastWin32Error() != 2) {
			throw new System.IO.IOException(new System.ComponentModel.Win32Exception().Message);
		}
	}

	public static void MoveFile(string sourcePath, string targetPath) {
        // Deleting an existing target first lets the move replace it, since File.Move fails when
        // the target exists.
        if (FileExists(targetPath)) {
			DeleteFile(targetPath);
		}
string source = NormalizePath(sourcePath);
		string target = NormalizePath(targetPath);
		// Both paths must be short for System.IO; if either reaches 248 characters, both are
		// prefixed and moved through ConstantCatalog.
		if (source.Length < 248 && target.Length < 248) {
			try {
				System.IO.File.Move(source, target);
			}
			catch (System.IO.IOException) {
				// If the move still hits an IOException, the target is checked and deleted once
				// more and the move retried a single time; a second failure propagates.
				if (FileExists(targetPath)) {
					DeleteFile(targetPath);
				}
				System.IO.File.Move(source, target);
			}
			return;
		}
		if (!ConstantCatalog.MoveFile(AddLongPathPrefix(source), AddLongPathPrefix(target))) {
			throw new System.ComponentModel.Win32Exception();
		}
	}

	/// <summary>
	/// Steps run in a fixed order: separators are unified, colons are replaced, two table
	/// substrings are swapped, and finally invalid path characters are percent-encoded.
	/// </summary>
	public static string NormalizePath(string path) {
        string result = NormalizeSeparators(path);
		// Only a colon at index 0 or 1 survives, which keeps a drive letter such as "C:"; each
		// colon further right is swapped for a table string, scanning from the end, so "C:\a:b"
		// has only its second colon replaced.
		if (result.Length > 2) {
			int colonIndex = result.LastIndexOf(':');
			while (colonIndex > 1) {
				result = result.Remove(colonIndex, 1);
				result = result.Insert(colonIndex, StringTable.Get(48827));
				colonIndex = result.LastIndexOf(':');
			}
		}
if (result.Contains(StringTable.Get(48831))) {
			result = result.Replace(StringTable.Get(48831), StringTable.Get(48829));
		}
if (result.Contains(StringTable.Get(48801))) {
			result = result.Replace(StringTable.Get(48801), StringTable.Get(48807));
		}
// Most paths hold no invalid character and return here without the per-character loop.
if (-1 == result.IndexOfAny(System.IO.Path.GetInvalidPathChars())) {
			return result;
		}
string original;
		string encoded;
		foreach (char invalidChar in System.IO.Path.GetInvalidPathChars()) {
			original = new string(invalidChar, 1);
			if (-1 != result.IndexOf(invalidChar)) {
				// Each invalid character is URL-encoded and upper-cased, so '|' becomes "%7C".
				encoded = System.Text.Encoding.ASCII.GetString(HttpUtility.UrlEncodeToBytes(original)).ToUpper();
				result = result.Replace(original, encoded);
			}
		}
return result;
	}

	private static string AddLongPathPrefix(string path) {
        // An already-prefixed path gets a different prefix after its leading characters matching
        // the first character of another table string are trimmed; any other path simply has a
        // prefix prepended.
        return ((HasLongPathPrefix(path)) ? (StringTable.Get(48814) + path.TrimStart(StringTable.Get(48725)[0])) : (StringTable.Get(48811) + path));
	}

	private static string NormalizeSeparators(string path) {
        // Only the first character of the table string is replaced, by DirectorySeparatorChar, and
        // only when the whole string occurs in the path.
        return ((path.IndexOf(StringTable.Get(48731)) >= 0) ? (path.Replace(StringTable.Get(48731)[0], System.IO.Path.DirectorySeparatorChar)) : (path));
	}
}
