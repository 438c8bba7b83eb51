/*
 * Starts the vault server like any managed process and then unseals it through its API, using the
 * port and address from the agent config and the key bytes held in _key.
 */
using log4net;
using System;
using System.Text;
using Agent.Util;

namespace Agent.Processes
{
    public class VaultManagedProcess : ManagedProcess
    {
        /// <summary>
        /// Port and ServerApi are taken from the agent config once, at construction.
        /// </summary>
        private SecretVaultConnectionConfig vaultConnectionConfig;
        //Агент автоматом разлокирует vault
        private byte[] _key = Encoding.UTF8.GetBytes("VAULT_UNSEAL_KEY_PLACEHOLDER");

        public VaultManagedProcess(ILog logger, AgentConfig agentConfig) : base(logger)
        {
            vaultConnectionConfig = agentConfig.SecretVaultConnectionConfig;
        }

        /// <summary>
        /// Overrides the protected launch, so unsealing follows both the first start and every
        /// watcher relaunch. It runs after the base lock is released and can block the caller for
        /// about 31 seconds, which also holds up ProcessManager's loop.
        /// </summary>
        protected override bool LaunchProcess(bool restart)
        {
            if (base.LaunchProcess(restart) && IsRunning)
            {
                UnsealVault();
                return true;
            }
            else
                return false;
        }

        private void UnsealVault()
        {
            // Waits up to 30 seconds for the port on localhost; a port that never opens is not
            // logged, and the unseal is still tried.
            if (WebUtils.WaitForPortIsOpen(vaultConnectionConfig.Port, TimeSpan.FromSeconds(30), "localhost"))
                _logger.InfoFormat("Process '{0}' port {1} is open", Id, vaultConnectionConfig.Port);

            // One more second of delay after the port check before the API call.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));

            try
            {
                // Connection or unseal errors are caught and logged, so the launch itself still
                // returns true.
                SecretVault vault = new SecretVault(vaultConnectionConfig.ServerApi);
                var res = vault.UnsealVault(Encoding.UTF8.GetString(_key));
                _logger.InfoFormat("Process '{0}' start was {1}", Id, !res ? "successfull" : "failed");
            }
            catch (Exception e)
            {
                _logger.Error($"An Error occurred for start process '{Id}'", e);
            }
        }
    }
}
