using System.Diagnostics;
using System.IO;

namespace Agent.Util
{
    /// <summary>
    /// Starts the product's installer in modify mode; the installer takes ENVIRONMENT from its
    /// command line and skips its feature page.
    /// </summary>
    public static class InstallerUtil
    {
        private const string INSTALLER_FILE_NAME = "Setup.exe";

        private const string INSTALL_SERVER_ARGUMENTS = "/modify ENVIRONMENT=Server";

        public static void StartInstallServerComponents()
        {
            var installer = Path.Combine(AgentConfig.GetConfig().InstallDirectory, INSTALLER_FILE_NAME);

            Process.Start(new ProcessStartInfo(installer, INSTALL_SERVER_ARGUMENTS) { UseShellExecute = false });
        }
    }
}
