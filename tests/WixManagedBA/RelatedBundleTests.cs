/*
 * Fakes an installed Burn bundle. A 32-bit-view Uninstall entry under a new id points
 * BundleCachePath into a temp folder holding a state.rsm built by State. RelatedBundle is then
 * built from that id, and its environment, install directory, culture, parameters and installed
 * packages are checked. A second, unregistered id checks that all of these come back empty. The
 * registry keys and the folder are removed in finally.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Wix.ManagedBA;
using Xunit;

namespace Tests.WixManagedBA
{
    public class RelatedBundleTests
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        // Burn's state.rsm keeps each variable as a length-prefixed name, the type 2 (string) and
        // a length-prefixed value, in UTF-16 with 32-bit numbers.
        private static string State(params (string name, string value)[] variables)
        {
            // Each length is written as one char followed by "\0", which Encoding.Unicode turns
            // into a 32-bit little-endian count. Each value is followed by two more zero chars.
            // For example, ("LANG", "ru") gives the chars 4, 0, L, A, N, G, 2, 0, 2, 0, r, u, 0,
            // 0.
            return string.Concat(variables.Select(v => $"{(char)v.name.Length}\0{v.name}\u0002\0{(char)v.value.Length}\0{v.value}\0\0"));
        }

        [Fact]
        public void ConfigurationIsReadFromTheBundleEntryAndItsState()
        {
            var id = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            var folder = Path.Combine(Path.GetTempPath(), "ba-cache-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                // Removed afterwards from the first key of the path that did not exist yet, below
                // SOFTWARE, which other tests use meanwhile.
                var parts = UninstallKey.Split('\\');
                // Tries SOFTWARE\Microsoft, then SOFTWARE\Microsoft\Windows and so on up to the
                // full Uninstall path, and keeps the first that is missing. If all exist, only the
                // bundle's own key is removed.
                var created = Enumerable.Range(2, parts.Length - 1).Select(n => string.Join("\\", parts.Take(n)))
                    .FirstOrDefault(path => baseKey.OpenSubKey(path) == null) ?? UninstallKey + "\\" + id;
                try
                {
                    // CreateSubKey also creates any missing parent keys on the way.
                    using (var key = baseKey.CreateSubKey(UninstallKey + "\\" + id))
                    {
                        key.SetValue("BundleCachePath", Path.Combine(folder, "Setup.exe"));
                    }
                    File.WriteAllText(Path.Combine(folder, "state.rsm"), State(
                        ("ENVIRONMENT", "Dev,Server"), ("INSTALLDIR", @"C:\Product\"), ("LANG", "ru"), ("EMAIL", "user@example.com"),
                        ("BOT_COUNT", "3"), ("BundlePackagesState", "FenvaLioStudio:Core;FenvaLioServer")), Encoding.Unicode);

                    var bundle = new RelatedBundle(id, new Version(1, 5, 0, 0));

                    Assert.Equal(Path.Combine(folder, "Setup.exe"), bundle.BundleCachePath);
                    // The comma-separated "Dev,Server" becomes the combined flags.
                    Assert.Equal(EnvironmentType.Dev | EnvironmentType.Server, bundle.EnvironmentType);
                    Assert.Equal(@"C:\Product\", bundle.InstallDirectory);
                    Assert.Equal("ru", bundle.Culture.Name);
                    Assert.Equal("user@example.com", bundle.Parameters["EMAIL"]);
                    Assert.Equal("3", bundle.Parameters["BOT_COUNT"]);
                    // A parameter absent from the state is still present in Parameters, with a
                    // null value.
                    Assert.Null(bundle.Parameters["CT_HOSTNAME"]);
                    // The BundlePackagesState text comes back through the installed
                    // PackagesFeaturesDict.
                    Assert.Equal("FenvaLioStudio:Core;FenvaLioServer", bundle.InstalledPackagesFeatures.ToString());

                    // A bundle without an entry has no configuration.
                    var unknown = new RelatedBundle("{" + Guid.NewGuid() + "}", new Version(1, 0));
                    Assert.Null(unknown.BundleCachePath);
                    Assert.Equal(EnvironmentType.Undefined, unknown.EnvironmentType);
                    Assert.Null(unknown.Culture);
                    Assert.Null(unknown.InstalledPackagesFeatures);
                    // The parameter names are present even here, but every value is null.
                    Assert.All(unknown.Parameters.Values, Assert.Null);
                }
                finally
                {
                    // Passing false means no exception is thrown if the key is already gone.
                    baseKey.DeleteSubKeyTree(created, false);
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
