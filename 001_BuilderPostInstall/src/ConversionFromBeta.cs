/*
 * Upgrades beta-era data in place: it walks the target tree depth-first, adds a fixed set of
 * working subfolders to every directory found two levels below the root, then stamps the JSON with
 * the current version and writes it back to the sites file.
 */
using Newtonsoft.Json.Linq;
using System.IO;

namespace BuilderPostInstall
{
	static class ConversionFromBeta
	{
		public static void ConvertData(JObject JObject, string TargetDirectory)
		{
			DirectoryWalker(TargetDirectory);
			// The version is stamped only after the walk, so a walk that throws leaves the file at
			// its old version.
			JObject["Version"] = Program.CURRENT_VERSION;
			System.IO.File.WriteAllText(Program.SitesFilePathName, JObject.ToString());
		}

		public static void DirectoryWalker(string Source, int depth = 0)
		{
			// The trailing separator lets the recursive call below build a child path by plain
			// concatenation.
			if (Source[Source.Length - 1] != System.IO.Path.DirectorySeparatorChar)
			{
				Source += System.IO.Path.DirectorySeparatorChar;
			}
			string[] Elements = System.IO.Directory.GetFileSystemEntries(Source);
			foreach (string Element in Elements)
			{
				if (System.IO.Directory.Exists(Element))
				{
					// Recursion happens before processing, so the folders that ProcessDirectory
					// adds are never walked themselves.
					DirectoryWalker(Source + System.IO.Path.GetFileName(Element), depth + 1);
					ProcessDirectory(Element, depth);
				}
			}
		}

		private static void ProcessDirectory(string Element, int depth)
		{
			// Depth is the parent's level, so with root R only R\a\b-style directories match.
			if (depth == 1)
			{
				System.IO.Directory.CreateDirectory(Element + "\\backups");
				System.IO.Directory.CreateDirectory(Element + "\\data");
				System.IO.Directory.CreateDirectory(Element + "\\logs");
				System.IO.Directory.CreateDirectory(Element + "\\reports");
				System.IO.Directory.CreateDirectory(Element + "\\restore");
				System.IO.Directory.CreateDirectory(Element + "\\temp");
			}
		}
	}
}
