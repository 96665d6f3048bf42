using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Talbezo.Tests
{
	/// <summary>
	/// Runs the built BuilderPostInstall.exe under Mono, as the installer does, in a scratch folder
	/// that holds its C:\TALBEZO\... tree (on Linux those paths are plain names, backslashes and all).
	/// </summary>
	public class BuilderPostInstallTests : IDisposable
	{
		const string Data = @"C:\TALBEZO\SystemManager\www\app\data";
		const string SitesJson = Data + @"\sites.json";
		const string WebCache = @"C:\TALBEZO\SystemManager\webcache";
		static readonly string[] SiteFolders = { "backups", "data", "logs", "reports", "restore", "temp" };

		readonly string _Root = Directory.CreateTempSubdirectory("bpi").FullName;

		public void Dispose()
		{
			Directory.Delete(_Root, true);
		}

		string InRoot(string name)
		{
			return Path.Combine(_Root, name);
		}

		void Run()
		{
			// tests/bin/<Configuration>/<framework>/ -> the solution folder and the same configuration
			DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
			string exe = Path.Combine(output.Parent.Parent.Parent.Parent.FullName, "001_BuilderPostInstall", "bin",
				output.Parent.Name, "net48", "BuilderPostInstall.exe");
			ProcessStartInfo start = new ProcessStartInfo("mono", $"\"{exe}\"") { WorkingDirectory = _Root };
			start.Environment.Remove("DISPLAY");
			using (Process process = Process.Start(start))
			{
				Assert.True(process.WaitForExit(60000));
				Assert.Equal(0, process.ExitCode);
			}
		}

		void MakeSites(string json)
		{
			File.WriteAllText(InRoot(SitesJson), json);
			Directory.CreateDirectory(InRoot(Path.Combine(Data, "sites", "north")));
			Directory.CreateDirectory(InRoot(Path.Combine(Data, "sites", "south")));
			Directory.CreateDirectory(InRoot(WebCache));
		}

		bool SiteConverted(string site)
		{
			string folder = InRoot(Path.Combine(Data, "sites", site));
			return Array.TrueForAll(SiteFolders, name => Directory.Exists(folder + "\\" + name));
		}

		[Fact]
		public void FreshInstallCopiesTheDefaultSitesAndClearsTheWebCache()
		{
			string installer = InRoot(@"C:\TALBEZO\SystemManager\Installer\sites.json");
			File.Copy(Path.Combine(AppContext.BaseDirectory, "sites.json"), installer);
			Directory.CreateDirectory(InRoot(Data));
			Directory.CreateDirectory(InRoot(Path.Combine(WebCache, "page")));

			Run();

			Assert.Equal(File.ReadAllText(installer), File.ReadAllText(InRoot(SitesJson)));
			Assert.True(Directory.Exists(InRoot(Data + @"\sites")));
			Assert.False(Directory.Exists(InRoot(WebCache)));
		}

		[Fact]
		public void BetaDataGetsTheSiteFoldersAndTheVersionStamp()
		{
			MakeSites("{ \"Name\": \"Plant\" }");

			Run();

			Assert.True(SiteConverted("north"));
			Assert.True(SiteConverted("south"));
			JObject sites = JObject.Parse(File.ReadAllText(InRoot(SitesJson)));
			Assert.Equal("Plant", (string)sites["Name"]);
			Assert.Equal("0.0.0.0", (string)sites["Version"]);
		}

		[Fact]
		public void CurrentDataIsLeftUnconverted()
		{
			MakeSites("{ \"Version\": \"0.0.0.0\" }");

			Run();

			Assert.False(SiteConverted("north"));
			Assert.False(Directory.Exists(InRoot(WebCache)));
		}
	}
}
