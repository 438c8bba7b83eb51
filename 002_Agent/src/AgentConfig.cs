/*
 * Builds one lazily created, process-wide configuration from appSettings on the first GetConfig
 * call, parsing the port, environment flags, culture and secret-vault details, and derives the
 * HTTP listen address and the server flag. The autorun setting is not kept in the config file but
 * read and written live in the current user's Windows Run registry key.
 */
using Agent.Util;
using Microsoft.Win32;
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Agent
{
    public class AgentConfig
    {
        /// <summary>
        /// Created on the first GetConfig call and reused afterwards, so appSettings are read once
        /// per process.
        /// </summary>
        private static AgentConfig _agentConfig;

        private static readonly string BASE_ADDRESS_PATTERN = "http://+:{0}/";

        private static readonly string CURRENT_USER_ROOT_REGKEY = @"HKEY_CURRENT_USER\";

        private static readonly string AUTORUN_REGKEY = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static readonly string PRODUCT_AUTORUN_REG_NAME = "RPAExpressDeveloper.Agent";

        /// <summary>
        /// The constructor is private, so GetConfig is the only entry point; a missing or malformed
        /// setting makes int.Parse, Enum.Parse, CultureInfo or Uri throw on that first call.
        /// </summary>
        private AgentConfig()
        {
            ApiPort = int.Parse(ConfigurationManager.AppSettings["AgentPort"]);
            // The match ignores case, and Enum.Parse also accepts comma-separated names, which
            // combine into the flags that HasServer tests.
            Environment = (EnvironmentType)Enum.Parse(typeof(EnvironmentType), ConfigurationManager.AppSettings["Environment"], true);
            RemoteBotCount = int.Parse(ConfigurationManager.AppSettings["RemoteBotCount"]);
            // With the trailing separator stripped, GetDirectoryName yields the parent of the
            // assembly folder, e.g. C:\App\bin\ becomes C:\App rather than C:\App\bin.
            InstallDirectory = Path.GetDirectoryName(PathUtils.RemoveTrailSlashInPath(PathUtils.CurrentAssemblyDirectory()));

            ApplicationCulture = new CultureInfo(ConfigurationManager.AppSettings["Language"]);

            // The client certificate setting is relative to the assembly folder and is expanded to
            // an absolute path here.
            SecretVaultConnectionConfig = new SecretVaultConnectionConfig(ConfigurationManager.AppSettings["Vault.ServerApi"],
                                                        ConfigurationManager.AppSettings["Vault.ApplicationId"],
                                                        ConfigurationManager.AppSettings["Vault.PlatformId"],
                                                        ConfigurationManager.AppSettings["Vault.SafeCustomer"],
                                                        ConfigurationManager.AppSettings["Vault.SafeInternal"],
                                                        Path.GetFullPath(Path.Combine(PathUtils.CurrentAssemblyDirectory(), ConfigurationManager.AppSettings["Vault.ClientCertificate"])),
                                                        ConfigurationManager.AppSettings["Vault.ClientKeyPass"]);
        }

        public static AgentConfig GetConfig()
        {
            if (_agentConfig == null)
            {
                _agentConfig = new AgentConfig();
            }

            return _agentConfig;
        }

        public int ApiPort { get; private set; }
        public string ApiBaseAddress
        {
            get { return string.Format(BASE_ADDRESS_PATTERN, ApiPort); }
        }

        public string InstallDirectory { get; private set; }

        public EnvironmentType Environment { get; private set; }

        public int RemoteBotCount { get; private set; }

        public CultureInfo ApplicationCulture { get; private set; }

        public SecretVaultConnectionConfig SecretVaultConnectionConfig { get; private set; }

        public bool HasServer
        {
            get
            {
                return Environment.HasFlag(EnvironmentType.Server);
            }
        }

        public bool ServerAlwaysRunning
        {
            get
            {
                try
                {
                    // Only the value's presence counts, not its content; an absent value yields
                    // the null default, and any registry error reads as false.
                    return Registry.GetValue(CURRENT_USER_ROOT_REGKEY + AUTORUN_REGKEY, PRODUCT_AUTORUN_REG_NAME, null) != null;
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                try
                {
                    if (value)
                    {
                        // Stores the quoted entry-assembly path followed by a server argument,
                        // e.g. "C:\App\Agent.exe" server, so a path with spaces stays one argument
                        // when Windows runs it at logon.
                        var command = string.Format(@"""{0}"" server", Assembly.GetEntryAssembly().Location);

                        Registry.SetValue(CURRENT_USER_ROOT_REGKEY + AUTORUN_REGKEY, PRODUCT_AUTORUN_REG_NAME, command);
                    }
                    else
                    {
                        // The key is opened writable because DeleteValue needs it; DeleteValue
                        // throws when the value is absent, and the catch below absorbs that error.
                        using (var registryKey = Registry.CurrentUser.OpenSubKey(AUTORUN_REGKEY, true))
                        {
                            if (registryKey != null)
                            {
                                registryKey.DeleteValue(PRODUCT_AUTORUN_REG_NAME);
                            }
                        }
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }
    }

    /// <summary>
    /// Read-only holder for the secret-vault settings collected by AgentConfig.
    /// </summary>
    public class SecretVaultConnectionConfig
    {
        public SecretVaultConnectionConfig(string serverApi,
                                           string applicationId,
                                           string platformId,
                                           string safeCustomer,
                                           string safeInternal,
                                           string clientCertificate,
                                           string clientKeyPass)
        {
            ServerApi = serverApi;
            ApplicationId = applicationId;
            PlatformId = platformId;
            SafeCustomer = safeCustomer;
            SafeInternal = safeInternal;
            ClientCertificate = clientCertificate;
            ClientKeyPass = clientKeyPass;
            Port = new Uri(serverApi).Port;
        }

        public string ServerApi { get; private set; }

        public string ApplicationId { get; private set; }

        public string PlatformId { get; private set; }

        public string SafeCustomer { get; private set; }

        public string SafeInternal { get; private set; }

        public string ClientCertificate { get; private set; }

        public string ClientKeyPass { get; private set; }

        public int Port { get; private set; }
    }
}
