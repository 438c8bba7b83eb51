using Microsoft.Win32;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Wix.ManagedBA
{
    /// <summary>
    /// Questions about the installed product: its programs, its leftovers and its server.
    /// </summary>
    public static class AppUtility
    {
        /// <summary>
        /// The product's programs (Agent\Agent.exe, Studio\Studio.exe, ... under the install folder).
        /// </summary>
        private static readonly string[] ProductProcessNames = { "Agent", "Studio", "DevBot", "OCR", "Server" };

        /// <summary>
        /// The agent marks the studio's first run for the user here; an uninstall leaves it behind.
        /// </summary>
        private const string STUDIO_ALREADY_RUN_REGKEY = @"HKEY_CURRENT_USER\Software\Classes\AppID\{429C722C-3BCB-4747-B634-DE6C40CD5046}";

        /// <summary>
        /// The dev bot's configuration, relative to the install folder; it holds the server host
        /// name the bot connects to.
        /// </summary>
        private const string DEV_BOT_FOLDER = "DevBot";
        private const string DEV_BOT_CONFIG = "DevBot.exe.config";
        private const string SERVER_HOSTNAME_SETTING = "ServerHostname";

        public static bool WasInstalledPreviously()
        {
            try
            {
                return Registry.GetValue(STUDIO_ALREADY_RUN_REGKEY, "", null) != null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Cannot read the previous installation marker");
                return false;
            }
        }

        /// <summary>
        /// Empty for an installation with Server, whose bots use the local server; otherwise the
        /// host name in the installed dev bot's configuration, or null when there is none.
        /// </summary>
        public static string GetServerHostname(string installDir, EnvironmentType environmentType)
        {
            if (environmentType.HasFlag(EnvironmentType.Server))
            {
                return "";
            }

            try
            {
                var configFile = Path.Combine(installDir ?? "", DEV_BOT_FOLDER, DEV_BOT_CONFIG);
                if (File.Exists(configFile))
                {
                    var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFile }, ConfigurationUserLevel.None);
                    return config.AppSettings.Settings[SERVER_HOSTNAME_SETTING]?.Value;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Cannot read the server host name from the installed product");
            }

            return null;
        }

        public static bool IsAppRunning()
        {
            return ProductProcessNames.Any(name => Process.GetProcessesByName(name).Length > 0);
        }

        /// <summary>
        /// True when a running process was started from a file under the path; processes whose
        /// file cannot be read (other users', system ones) are skipped.
        /// </summary>
        public static bool DetectProcessInPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            var fullPath = Path.GetFullPath(path);
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (process.MainModule.FileName.StartsWith(fullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                    // No access to this process.
                }
            }

            return false;
        }

        /// <summary>
        /// Asks the server at host (name and optional port) with the admin credentials; true when
        /// it accepts them, false when it refuses them or cannot be reached.
        /// </summary>
        public static async Task<bool> TestConnection(string host, string user, string password)
        {
            try
            {
                using (var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                {
                    var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                    var response = await httpClient.GetAsync(string.Format("http://{0}/", host));
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Test connection to server '{0}' failed", host);
                return false;
            }
        }
    }
}
