/*
 * Provides small path and URL string helpers: adding a separator when missing, prefixing one,
 * escaping a path for a URL, and writing a file through a temporary path. The trailing-separator
 * helpers return null or empty input unchanged, while EscapeUrlPath returns null for it.
 */
using System;
using System.IO;

public static class PathUtil
{
	public const string ForwardSlash = "/";

	public const string ParentDirectory = "..";

	public const string Backslash = "\\";

	public static string AddTrailingSlash(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return path;
		}
		if (path.EndsWith(StringTable.a(48177)))
		{
			return path;
		}
		return path + StringTable.a(48177);
	}

	public static string AddTrailingBackslash(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return path;
		}
		if (path.EndsWith(StringTable.a(48183)))
		{
			return path;
		}
		return path + StringTable.a(48183);
	}

	public static string EnsureLeadingSlash(string path)
	{
		if (path != null && path.StartsWith(StringTable.a(48181)))
		{
			return path;
		}
		return path.Insert(0, StringTable.a(48181));
	}

	public static string EscapeUrlPath(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return null;
		}
		// The three replacements run in order on the escaped text, each on the previous result.
		return Uri.EscapeUriString(path).Replace(StringTable.a(48187), StringTable.a(48185)).Replace(StringTable.a(48189), StringTable.a(48163))
			.Replace(StringTable.a(48167), StringTable.a(48165));
	}

	public static void WriteTextFile(string tempPath, string path, string text)
	{
		File.WriteAllText(tempPath, text);
		// Writing to the temporary path first means the target is replaced only by a completely
		// written file.
		PathHelper.MoveFile(tempPath, path);
	}
}
