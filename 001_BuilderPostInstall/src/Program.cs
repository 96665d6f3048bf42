/*
 * Post-install step that loads the sites JSON, converts it when its version differs, or copies in
 * a default file if none exists. It then makes sure the sites folder exists and removes the web
 * cache. Any exception is shown in a message box rather than rethrown.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Windows.Forms;

namespace BuilderPostInstall
{
	class Program
	{
	    public static string CURRENT_VERSION = "0.0.0.0";

        /// <summary>
        /// Null matches a file whose Version property is missing or null, so such files are treated
        /// as beta data.
        /// </summary>
        static string BETA_VERSION = null;

        static string TargetDirectory = @"C:\TALBEZO\SystemManager\www\app\data";
        static string WebCacheDirectory = @"C:\TALBEZO\SystemManager\webcache";
        public static string SitesFilePathName = @"C:\TALBEZO\SystemManager\www\app\data\sites.json";

        /// <summary>
        /// Shared between LoadJson, GetDataVersion and ConvertData; LoadJson must run first.
        /// </summary>
        static JObject _JObject;

        static void Main(string[] args)
        {
            try
            {
                // =============== load the current sites.json configuration

                if (File.Exists(@"C:\TALBEZO\SystemManager\www\app\data\sites.json") == true)
                {
                    LoadJson();

                    var currentVersion = GetDataVersion();

                    // =============== convert data if required

                    if (currentVersion != CURRENT_VERSION)
                    {
                        // the ConvertData handlers are expected to write the sites.json with all changes included.

                        ConvertData(currentVersion);
                    }
                }
                else
                {
                    // This copy runs only when no sites file exists, so there is no existing file
                    // to overwrite.
                    File.Copy(@"C:\TALBEZO\SystemManager\Installer\sites.json", @"C:\TALBEZO\SystemManager\www\app\data\sites.json");
                }

                // =============== ensure the data directory is in place

                Directory.CreateDirectory(@"C:\TALBEZO\SystemManager\www\app\data\sites");

                // =============== remove webcache directory

                if (Directory.Exists(WebCacheDirectory) == true)
                {
                    // Recursive delete removes the cache and all of its contents.
                    Directory.Delete(WebCacheDirectory, true);
                }
			}
			catch (Exception ex)
			{
				MessageBox.Show($"{"BuilderPostInstall"} - \n\n{ex}", "Install Error");
			}
		}

        static string GetDataVersion()
        {
            // Yields null when "Version" is absent, which then selects the beta conversion.
            return (string)_JObject["Version"];
        }

		static void ConvertData(string CurrentVersion)
        {
            if (CurrentVersion == BETA_VERSION)
            {
                ConversionFromBeta.ConvertData(_JObject, TargetDirectory);
            }
            else if (CurrentVersion != CURRENT_VERSION)
            {
                // Any other version leaves the data and the sites file untouched and only warns.
                MessageBox.Show($"Can not convert existing data format from version {CurrentVersion} to version {CURRENT_VERSION}.  Data remains unconverted.", "Warning");
            }
        }

		static void LoadJson()
        {
            string contents = File.ReadAllText(SitesFilePathName);
            _JObject = JObject.Parse(contents);
        }
    }
}
