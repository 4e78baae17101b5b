/*
 * File helpers for the driver's own folders. A relative folder is taken under root, which the
 * SOLNOTEC_ROOT setting (an environment variable) points at; without it, a folder in the temp
 * directory. WriteAtomic writes a temporary file and moves it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support {
public static class SOLNOTECFile {
	public static string root = Environment.GetEnvironmentVariable("SOLNOTEC_ROOT") ?? Path.Combine(Path.GetTempPath(), "solnotec");

	public static string FullPath(string folder) => Path.Combine(root, folder ?? string.Empty);

	public static void EnsureDirectory(string folder) { Directory.CreateDirectory(FullPath(folder)); }

	/// <summary>Names (without folder) of the files in folder that match the search pattern;
	/// none when the folder does not exist.</summary>
	public static List<string> List(string folder, string pattern) {
		string path = FullPath(folder);
		if (!Directory.Exists(path))
			return new List<string>();
		return Directory.GetFiles(path, pattern).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList();
	}

	public static bool Exists(string folder, string name) => File.Exists(Path.Combine(FullPath(folder), name));

	public static void WriteAtomic(string folder, string name, string text) {
		EnsureDirectory(folder);
		string target = Path.Combine(FullPath(folder), name);
		string temporary = target + ".tmp";
		File.WriteAllText(temporary, text ?? string.Empty);
		File.Move(temporary, target, true);
	}

	public static void Delete(string folder, string name) {
		string target = Path.Combine(FullPath(folder), name);
		if (File.Exists(target))
			File.Delete(target);
	}
}
}
