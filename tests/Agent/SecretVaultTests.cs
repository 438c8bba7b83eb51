/*
 * Starts a Vault server from the agent layout under Mono and logs in through its cert auth
 * endpoint. It then stores a secret through Vault's HTTP API and checks that SecretVaultValue
 * reads it back. The AgentLayout fixture, shared through the "Agent" collection, supplies the
 * layout root and the Run and StartInfo process helpers.
 */
using Agent.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Tests.Agent
{
    [Collection("Agent")]
    public class SecretVaultTests
    {
        private readonly AgentLayout _layout;

        public SecretVaultTests(AgentLayout layout)
        {
            _layout = layout;
        }

        [Fact]
        public void SecretVaultValue_ReadsSecretWithClientCertificate()
        {
            var certificate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent-test.pfx");
            // openssl makes a new key and a self-signed certificate valid for one day, in the test
            // binaries' folder.
            Assert.Equal(0, AgentLayout.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout agent-test.key -out agent-test.crt -subj /CN=agent -days 1", AppDomain.CurrentDomain.BaseDirectory).ExitCode);
            // Packs the key and certificate into a .pfx file; -legacy writes it with the older
            // PKCS#12 algorithms.
            Assert.Equal(0, AgentLayout.Run("openssl", "pkcs12 -export -legacy -inkey agent-test.key -in agent-test.crt -out " + certificate + " -passout pass:test", AppDomain.CurrentDomain.BaseDirectory).ExitCode);

            var vault = Process.Start(AgentLayout.StartInfo("mono", "vault.exe server -config=config.hcl", Path.Combine(_layout.Root, "Vault")));
            try
            {
                // Waits up to 20 seconds for port 8200 to accept connections before any request is
                // sent.
                Assert.True(WebUtils.WaitForPortIsOpen(8200, TimeSpan.FromSeconds(20), "localhost"));
                Assert.False(new SecretVault("http://127.0.0.1:8200").UnsealVault("VAULT_UNSEAL_KEY_PLACEHOLDER"));

                using (var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8200/v1/") })
                {
                    var login = http.PostAsync("auth/cert/login", new StringContent("")).Result.Content.ReadAsStringAsync().Result;
                    // The client_token from the login answer authorizes the write that follows.
                    http.DefaultRequestHeaders.Add("X-Vault-Token", (string)JObject.Parse(login)["auth"]["client_token"]);
                    Assert.True(http.PutAsync("secret/policy/p1/s1/db", new StringContent("{\"value\":\"s3cret\"}", Encoding.UTF8, "application/json")).Result.IsSuccessStatusCode);
                }

                // SecretVaultValue("db") is expected to find the value written under
                // secret/policy/p1/s1/db.
                Assert.Equal("s3cret", new SecretVaultValue("db").Value);
                // A name with no stored secret reads as an empty string rather than null.
                Assert.Equal("", new SecretVaultValue("missing").Value);
            }
            finally
            {
                // The kill sits in finally so the server on port 8200 is stopped even when an
                // assertion fails.
                vault.Kill();
            }
        }
    }
}
