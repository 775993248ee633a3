using System;
using System.IO;
using BepInEx;

namespace ChamberMod
{
	internal static class ChamberFiles
	{
		// the folder the DLL was loaded from
		internal static readonly string Root = Path.GetDirectoryName(typeof(ChamberFiles).Assembly.Location) ?? string.Empty;

		// the file in the folder, or the one beside the DLL when only that one exists
		internal static string Find(string folder, string file)
		{
			string inFolder = Path.Combine(Root, folder, file);
			string flat = Path.Combine(Root, file);
			// The flat file is used only when the folder copy is absent and the flat one exists;
			// otherwise the folder path is returned even if missing.
			return !File.Exists(inFolder) && File.Exists(flat) ? flat : inFolder;
		}

		internal static Stream Embedded(string file)
		{
			return typeof(ChamberFiles).Assembly.GetManifestResourceStream(file);
		}

		// embedded copy when the DLL has it, otherwise the file on disk
		internal static byte[] Read(string folder, string file)
		{
			var stream = Embedded(file);
			if (stream != null)
			{
				// Returns a copy of the whole resource; null only when neither the resource nor
				// the file exists.
				using (stream) { var buffer = new MemoryStream(); stream.CopyTo(buffer); return buffer.ToArray(); }
			}
			string path = Find(folder, file);
			return File.Exists(path) ? File.ReadAllBytes(path) : null;
		}

		// the AssetBundle has to live on disk, so the embedded bytes are written to BepInEx's cache;
		// written again when the size differs or the DLL is newer than the copy
		internal static string Extracted(string file)
		{
			using (var stream = Embedded(file))
			{
				if (stream == null) return null;
				string dir = Path.Combine(Paths.CachePath, "ChamberMod");
				string path = Path.Combine(dir, file);
				var existing = new FileInfo(path);
				if (!existing.Exists || existing.Length != stream.Length
					|| existing.LastWriteTimeUtc < File.GetLastWriteTimeUtc(typeof(ChamberFiles).Assembly.Location))
				{
					Directory.CreateDirectory(dir);
					var temp = path + ".part";
					// Writing to a .part file and moving it keeps a half-written copy from ever
					// sitting under the final name.
					using (var output = File.Create(temp)) stream.CopyTo(output);
					// File.Move does not overwrite, so the old copy is deleted first.
					File.Delete(path);
					File.Move(temp, path);
				}
				return path;
			}
		}

		// the folder when it exists, otherwise the DLL's own folder
		internal static string Dir(string folder)
		{
			string dir = Path.Combine(Root, folder);
			return Directory.Exists(dir) ? dir : Root;
		}
	}
}
