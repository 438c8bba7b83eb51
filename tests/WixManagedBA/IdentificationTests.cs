/*
 * Checks the identification token from InstallUtility. Encoding an e-mail gives a three-part JWT
 * whose e-mail decodes back. A token with a swapped payload, one signed by the test with HS256, or
 * one using algorithm "none" decodes to null. It also checks that WriteUserSpecificFiles writes
 * the token to ".identification" in a folder and that DeleteUserSpecificFiles removes it.
 */
using Jose;
using System;
using System.IO;
using Wix.ManagedBA;
using Xunit;

namespace Tests.WixManagedBA
{
    // Not the namespace Tests.InstallUtility of part 001's tests.
    using InstallUtility = Wix.ManagedBA.InstallUtility;

    public class IdentificationTests
    {
        private const string Email = "user@example.com";

        [Fact]
        public void TokenCarriesTheEmailAndForgedTokensAreRefused()
        {
            var token = InstallUtility.EncodeIdentificationToken(Email);

            Assert.Equal(Email, InstallUtility.DecodeEmaiFromIdentificationToken(token));
            // A whitespace-only address gives no token.
            Assert.Null(InstallUtility.EncodeIdentificationToken(" "));

            var payload = "{\"iss\": \"fenvalio.com\", \"email\": \"other@example.com\"}";
            var parts = token.Split('.');
            // Keeps the original header and signature but replaces the payload with one naming
            // another e-mail, so the signature no longer matches the content.
            var tampered = parts[0] + "." + Base64Url.Encode(System.Text.Encoding.UTF8.GetBytes(payload)) + "." + parts[2];
            Assert.Null(InstallUtility.DecodeEmaiFromIdentificationToken(tampered));
            // A token signed with HS256 under a key chosen by the test decodes to null; the next
            // line checks the same for a token with no signature.
            Assert.Null(InstallUtility.DecodeEmaiFromIdentificationToken(JWT.Encode(payload, new byte[32], JwsAlgorithm.HS256)));
            Assert.Null(InstallUtility.DecodeEmaiFromIdentificationToken(JWT.Encode(payload, null, JwsAlgorithm.none)));
        }

        [Fact]
        public void TokenFileIsWrittenBeforeApplyAndDeletedAfter()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ba-id-" + Guid.NewGuid().ToString("N"));
            var file = Path.Combine(folder, ".identification");
            try
            {
                InstallUtility.WriteUserSpecificFiles(folder, Email, EnvironmentType.Dev);
                Assert.Equal(Email, InstallUtility.DecodeEmaiFromIdentificationToken(File.ReadAllText(file)));

                InstallUtility.DeleteUserSpecificFiles(folder);
                Assert.False(File.Exists(file));

                // No e-mail, no token file.
                InstallUtility.WriteUserSpecificFiles(folder, "", EnvironmentType.Dev);
                Assert.False(File.Exists(file));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
