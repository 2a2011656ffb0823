/*
 * Wraps file-system chores so that callers get a plain result instead of an exception where they
 * only need the outcome. Also provides per-program and per-process temp folders, gzip helpers, and
 * CAB expansion through expand.exe run by Executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace QuabeNix
{
	public static class FileSystem
	{
		public static bool SafeFileExists(string fileName)
		{
			try
			{
				return File.Exists(fileName);
			}
			catch(Exception)
			{
				// Any exception, such as one for a malformed path, reads as the file not being
				// there.
				return false;
			}
		}

		/// <summary>
		/// True when the file is gone afterwards.
		/// </summary>
		public static bool TryDeleteFile(string fileName)
		{
			try
			{
				// A file that is already missing counts as deleted.
				if(File.Exists(fileName))
					File.Delete(fileName);
				return true;
			}
			catch(Exception)
			{
				return false;
			}
		}

		public static IEnumerable<string> ReadLines(FileInfo file) => File.ReadLines(file.FullName);
	}

	/// <summary>
	/// The user's temp folder (%temp%), the program's folder in it, and this process's folder in that.
	/// </summary>
	public sealed class TempFolder
	{
		public TempFolder(string name)
		{
			this.Name = name;
		}

		public static TempFolder User => new TempFolder(Path.GetTempPath());

		/// <summary>
		/// Each read of App or Process builds a new object and calls CreateDirectory, which leaves
		/// an existing folder as it is, so the folder exists once the property returns.
		/// </summary>
		public TempFolder App => this.Child(AppInfo.Entry.ProductName);

		public TempFolder Process => this.App.Child(System.Diagnostics.Process.GetCurrentProcess().Id.ToString());

		public string Name { get; }

		/// <summary>
		/// Only makes a unique name of 32 hex digits plus the extension; no file is created.
		/// </summary>
		public string GetTempFileName(string extension = ".tmp") => Path.Combine(this.Name, Guid.NewGuid().ToString("N") + extension);

		TempFolder Child(string name)
		{
			var folder = Path.Combine(this.Name, name);
			Directory.CreateDirectory(folder);
			return new TempFolder(folder);
		}
	}

	public static class Compression
	{
		public static byte[] CompressToGzip(byte[] data)
		{
			using(var output = new MemoryStream())
			{
				// The gzip stream is disposed before ToArray so that its last block and footer are
				// written into the buffer.
				using(var gzip = new GZipStream(output, CompressionMode.Compress))
					gzip.Write(data, 0, data.Length);
				return output.ToArray();
			}
		}

		public static byte[] DecompressFromGzip(byte[] data)
		{
			using(var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
				return gzip.ReadToEnd();
		}

		public static void DecompressFileFromGzipBytes(byte[] data, string fileName)
		{
			File.WriteAllBytes(fileName, DecompressFromGzip(data));
		}

		public static void DecompressFileFromGzip(string sourceFileName, string fileName, bool overwrite)
		{
			// Without overwrite, an existing target is an error; with overwrite, WriteAllBytes
			// replaces the file.
			if(!overwrite && File.Exists(fileName))
				throw new IOException($"{fileName} exists");
			DecompressFileFromGzipBytes(File.ReadAllBytes(sourceFileName), fileName);
		}

		/// <summary>
		/// Expands every file of the CAB into the folder with Windows' expand.exe.
		/// </summary>
		public static void DecompressAllFilesFromCab(string cabFile, string folder)
		{
			// Expands every file (-F:*) with a 600-second limit, and a nonzero exit code raises
			// IOException with all that expand.exe wrote.
			var expand = new Diagnostics.Executable("expand.exe", $"{cabFile.SurroundWithQuotes()} -F:* {folder.SurroundWithQuotes()}") { Timeout = 600 };
			expand.Run();
			if(expand.ExitCode != 0)
				throw new IOException($"expand.exe failed ({expand.ExitCode}): {expand.AllData}");
		}
	}
}
