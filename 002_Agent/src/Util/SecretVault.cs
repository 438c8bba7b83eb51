/*
 * Reads secrets from a Vault server using client-certificate login, and exposes single secret
 * values that are fetched lazily. SecretVaultValue holds a key. On the first read of Value it
 * opens a SecretVault built from AgentConfig, reads the secret's "value" field, disposes the vault
 * and caches the result. SecretVault pairs an authenticated key/value client with an
 * unauthenticated client used for unsealing. Its static constructor changes process-wide TLS
 * settings before any instance exists.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using VaultSharp;
using VaultSharp.V1.AuthMethods;
using VaultSharp.V1.AuthMethods.Cert;

namespace Agent.Util {

    public class SecretVaultValue {
        private static ILog _logger = LogManager.GetLogger(typeof(SecretVaultValue));

        private string _value;

        public SecretVaultValue(string key) {
            Key = key;
        }

        public string Key { get; private set; }

        public string Value {
            get {
                // Only a successful read is cached. After a failure _value stays null, so the next
                // access tries the server again.
                if (_value == null) {
                    try {
                        using (SecretVault vault = new SecretVault()) {
                            _value = vault.ReadInternalSecretValue(Key);
                        }
                    } catch (Exception e) {
                        _logger.Error(string.Format("Cannot get value of Secret Vault key '{0}'", Key), e);
                        // Any failure, such as a missing config or a missing "value" field, is
                        // logged and returned as an empty string instead of being thrown.
                        return "";
                    }
                }

                return _value;
            }
        }

        public override string ToString() {
            return Value;
        }
    }

    /// <summary>
    /// IMPORTANT: This class should be disposed each time after work with it.
    /// Utilize the IDisposable pattern.
    /// </summary>
    public class SecretVault : IDisposable {
        private const string SECURE_PATH_FORMAT = "policy/{0}/{1}/";

        static SecretVault() {
            // These ServicePointManager settings are process-wide and are not limited to the Vault
            // clients.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // A server certificate is accepted only when the default validation reports no SSL
            // policy errors.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
        }

        private X509Certificate2 _clientCertificate;
        private IVaultClient _vaultClient;
        private IVaultClient _vaultUnauthClient;

        private string _internalPath;

        public SecretVault() {
            SecretVaultConnectionConfig config = AgentConfig.GetConfig().SecretVaultConnectionConfig;

            _clientCertificate = new X509Certificate2(config.ClientCertificate, config.ClientKeyPass, X509KeyStorageFlags.UserKeySet);

            IAuthMethodInfo authMethod = new CertAuthMethodInfo(_clientCertificate);

            _vaultClient = new VaultClient(new VaultClientSettings(config.ServerApi, authMethod));
            _vaultUnauthClient = new VaultClient(new VaultClientSettings(config.ServerApi, null));

            // PlatformId "p1" and SafeInternal "s1" give the path "policy/p1/s1/", and each read
            // appends its key to it.
            _internalPath = string.Format(SECURE_PATH_FORMAT, config.PlatformId, config.SafeInternal);
        }

        /// <summary>
        /// This constructor builds only the unauthenticated client, so only UnsealVault works on
        /// instances created here.
        /// </summary>
        public SecretVault(string serverApi) {
            _vaultUnauthClient = new VaultClient(new VaultClientSettings(serverApi, null));
        }

        public Dictionary<string, object> ReadInternalSecret(string key) {
            // This blocks on the async call, so server errors surface from Result as an
            // AggregateException. "secret" is the mount point.
            return _vaultClient.V1.Secrets.KeyValue.V1.ReadSecretAsync(_internalPath + key, "secret").Result.Data;
        }

        public string ReadInternalSecretValue(string key) {
            // Throws KeyNotFoundException when the secret has no "value" entry.
            return ReadInternalSecret(key)["value"].ToString();
        }

        public bool UnsealVault(string key) {
            // Submits one unseal key share and returns whether the vault is still sealed
            // afterwards.
            return _vaultUnauthClient.V1.System.UnsealAsync(key).Result.Sealed;
        }

        #region Dispose

        private bool disposed = false;

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            // This check makes repeated Dispose calls no-ops.
            if (disposed) return;

            if (disposing) {
                _internalPath = null;
                _vaultClient = null;
                _vaultUnauthClient = null;
            }

            if (_clientCertificate != null) {
                // Reset releases the certificate's resources on both the Dispose path and the
                // finalizer path.
                _clientCertificate.Reset();
                _clientCertificate = null;
            }

            disposed = true;
        }

        // Use C# destructor syntax for finalization code.
        ~SecretVault() {
            // Simply call Dispose(false).
            Dispose(false);
        }

        #endregion
    }
}
