/*
 * Reads settings from the application's config file and offers two file helpers: GetVersionFile
 * picks the last matching file in a folder by name, and DownloadFile saves a URL to disk and
 * reports success as a bool instead of throwing. The members hold no state, and each setting is
 * read from ConfigurationManager.AppSettings at call time.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DordaLix
{
    public static class Generals
    {
        /// <summary>
        /// Convert.ToBoolean turns a missing key (null) into false, but throws FormatException on
        /// any text other than true or false.
        /// </summary>
        public static bool IsDemo { get { return Convert.ToBoolean(ConfigurationManager.AppSettings["IsDemo"]); } }
        public static bool IsWeb { get { return Convert.ToBoolean(ConfigurationManager.AppSettings["IsWeb"]); } }

        public static string GetSA()
        {
            return ConfigurationManager.AppSettings["SA"];
        }

        public static string GetAR()
        {
            return ConfigurationManager.AppSettings["AR"];
        }

        public static string GetSUP()
        {
            return ConfigurationManager.AppSettings["SUP"];
        }

        public static string GetAD()
        {
            return ConfigurationManager.AppSettings["AD"];
        }

        public static string GetAS()
        {
            return ConfigurationManager.AppSettings["AS"];
        }

        public static string GetVersionFile(string Folder, string Pattern, string Default, string Prefix)
        {
            if (!Directory.Exists(Folder))
                return Default;

            // Keeps file names that start with Prefix (case ignored) and orders them by name (case
            // ignored). The last one is the greatest name, so of setup_1.0.5.75.zip and
            // SETUP_1.0.5.76.zip the second is returned.
            string File = Directory.GetFiles(Folder, Pattern)
                .Where(a => Path.GetFileName(a).StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => Path.GetFileName(a), StringComparer.OrdinalIgnoreCase)
                .LastOrDefault();
            return File == null ? Default : Path.GetFullPath(File);
        }

        public static async Task<bool> DownloadFile(Uri Address, string FilePath)
        {
            try
            {
                using (WebClient Client = new WebClient())
                {
                    await Client.DownloadFileTaskAsync(Address, FilePath);
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure, whether network, HTTP status or file write, becomes false, and the
                // exception text is not kept.
                return false;
            }
        }
    }
}
