/*
 * Reads and writes values in the 32-bit view of the machine-wide Uninstall registry entries for
 * bundles. It can search those entries for a bundle upgrade code, quietly relaunch an earlier
 * bundle to restore its package state, and save package state and the package list into engine
 * string variables. GetBundleRegistryValue supplies the cache path used by GetBundleCachePath and
 * GetBundlePersistedVariable; the latter then scans a state file next to the cached bundle.
 * Methods that log or launch go through the Engine property, so CustomBA.Model must already hold
 * an engine when they run. Most public methods catch their exceptions and report failure as false
 * or null.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace Wix.ManagedBA
{
    public class BundleUtility
    {
        private const string UNINSTALL_REGKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string BUNDLE_CACHE_PATH_KEY = "BundleCachePath";
        private const string BUNDLE_UPGRADE_CODE_KEY = "BundleUpgradeCode";
        private const string BUNDLE_DISPLAY_NAME_KEY = "DisplayName";

        /// <summary>
        /// Read from the model on every access rather than captured once, so each call sees
        /// whatever engine the model currently holds.
        /// </summary>
        private static Engine Engine { get { return CustomBA.Model.Engine; } }

        public static string GetBundleCachePath(string bundleId)
        {
            return GetBundleRegistryValue(bundleId, BUNDLE_CACHE_PATH_KEY);
        }

        public static bool FindProductByBundleUpgradeCode(string upgradeCode, out string productName)
        {
            var result = false;
            productName = "";
            if (string.IsNullOrEmpty(upgradeCode)) return result;

            try
            {
                // Registry32 selects the 32-bit registry view on 64-bit Windows. If the Uninstall
                // key cannot be opened, the null key throws on GetSubKeyNames, and the outer catch
                // logs it and returns false.
                using (RegistryKey uninstallKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(UNINSTALL_REGKEY))
                {
                    foreach (var subkeyName in uninstallKey.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey productKey = uninstallKey.OpenSubKey(subkeyName))
                            {
                                // The `as string[]` cast only succeeds for multi-string values, so
                                // entries that store the upgrade code in any other value kind are
                                // skipped.
                                var upgradeCodes = productKey.GetValue(BUNDLE_UPGRADE_CODE_KEY, null) as string[];
                                if (upgradeCodes != null && upgradeCodes.Any(x => x.Equals(upgradeCode, StringComparison.OrdinalIgnoreCase)))
                                {
                                    result = true;
                                    // If a match has no display name, ToString throws after result
                                    // is already true. The inner catch then breaks the loop, and
                                    // the method returns true with productName still empty.
                                    productName = productKey.GetValue(BUNDLE_DISPLAY_NAME_KEY, null).ToString();
                                    break;
                                }
                            }
                        }
                        catch
                        {
                            // A failure on a subkey that did not match is swallowed so the scan
                            // moves on to the next product.
                            if (result) break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Find product by bundle upgrade code error");
            }
            return result;
        }

        public static bool ReinstallPreviousBundle(RelatedBundle relatedBundle, IntPtr hwndParent)
        {
            try
            { 
                if (relatedBundle == null)  throw new ArgumentNullException("relatedBundle", "Method received a null argument");
 
                // Without a recorded package and feature state there is nothing to pass to /p:, so
                // the relaunch is skipped and false is returned.
                if (relatedBundle.InstalledPackagesFeatures == null || relatedBundle.InstalledPackagesFeatures.Count == 0)
                {
                    Engine.Log(LogLevel.Verbose, "Custom BA: skip to reinstall the previous bundle due to lack information about previous packages state.");
                    return false;
                }

                var restartArgs = new StringBuilder();
                // Parameters with null values are dropped, and each kept pair is quoted with a
                // trailing space. For example, {A:"1", B:null} gives `A="1" `.
                foreach (var bparam in relatedBundle.Parameters.Where(item => item.Value != null))
                    restartArgs.Append(string.Format("{0}=\"{1}\" ", bparam.Key, bparam.Value));

                // Continuing the example, this gives " /q /p:<features> RESTORE_LATEST_BACKUP=1
                // A="1" ", where <features> is the ToString of InstalledPackagesFeatures.
                var args = string.Format(" /q /p:{0} RESTORE_LATEST_BACKUP=1 {1}", relatedBundle.InstalledPackagesFeatures, restartArgs);
                // True is returned once the launch request is handed to the engine; it does not
                // wait for the relaunched bundle to finish.
                Engine.LaunchApprovedExe(hwndParent, "RestorePreviousBundle", args);

                return true;
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Verbose, "Exception: " + ex);
                return false;
            }
        }

        public static void SaveBundleState(Bundle bundle)
        {            
            try
            {
                var pkgsFtsDict = bundle.GetRequestedPackagesFeatures();
                Engine.Log(LogLevel.Verbose, "Custom BA: save bundle packages\\features state to persisted variable - " + pkgsFtsDict);
                // Only the string form of the requested packages and features is stored, under the
                // model's packages-state key.
                Engine.StringVariables[Model.BUNDLE_PACKAGES_STATE_KEY] = pkgsFtsDict.ToString();
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Verbose, "Exception: " + ex);
            }
        }

        public static void SaveBundlePackagesList(Bundle bundle)
        {
            try
            {
                // Only customizable packages are listed, each Id with a fixed substring removed,
                // joined by ";". If no package is customizable, the stored value is an empty
                // string.
                var bundlePackages = string.Join(";", bundle.Packages.Values.Where(pkg => pkg.Customizable)
                    .Select(pkg => pkg.Id.Replace("FenvaLio", "")));                
                Engine.Log(LogLevel.Verbose, "Custom BA: save all bundle packages list to persisted variable - " + bundlePackages);
                Engine.StringVariables[Model.BUNDLE_PACKAGES_LIST_KEY] = bundlePackages;
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Verbose, "Exception: " + ex);
            }
        }

        public static string GetBundlePersistedVariable(string bundleId, string name)
        {
            var bundleCachePath = GetBundleRegistryValue(bundleId, BUNDLE_CACHE_PATH_KEY);
            if (!string.IsNullOrEmpty(bundleCachePath))
            {
                // The pattern looks for NUL, the variable name, a U+0002 character, NUL, one
                // length character, NUL, then the shortest text up to the next NUL. Name is
                // inserted as it stands, so regex metacharacters in it take effect.
                var pattern = string.Format("\0{0}\\u0002\\0(?<valueLength>.)\\0(?<value>.*?)\\0", name);
                var stateFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(bundleCachePath), "state.rsm");

                if (System.IO.File.Exists(stateFile))
                {
                    // The state file is read as UTF-16, so each character in the pattern matches
                    // one two-byte unit of the file.
                    var content = System.IO.File.ReadAllText(stateFile, Encoding.Unicode);
                    var match = Regex.Match(content, pattern, RegexOptions.Singleline);

                    if (match.Success)
                    {
                        // The code point of the length character is the value's length. For
                        // example, U+0005 followed by "abcdef" returns "abcde".
                        var length = (int)match.Groups["valueLength"].Value[0];
                        return match.Groups["value"].Value.Substring(0, length);
                    }
                }
            }

            return null;
        }
        
        private static string GetBundleRegistryValue(string bundleId, string name)
        {
            var bundleRegKey = string.Format(@"{0}\{1}", UNINSTALL_REGKEY, bundleId);
            using (var subkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(bundleRegKey))
            {
                if (subkey != null)
                {
                    // GetValue returns null for a missing value. The string cast throws for
                    // non-string value kinds, and callers do not catch that.
                    return (string)subkey.GetValue(name);
                }
            }

            return null;
        }

        private static void SetBundleRegistryValue(string bundleId, string name, object value, RegistryValueKind registryValueKind = RegistryValueKind.String)
        {
            var bundleRegKey = string.Format(@"{0}\{1}", UNINSTALL_REGKEY, bundleId);
            // Opened writable; if the bundle's key does not exist, nothing is written and no error
            // is raised.
            using (var subkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(bundleRegKey, true))            
            {                
                if (subkey != null)
                {
                    subkey.SetValue(name, value, registryValueKind);
                }
            }
        }

    }
}
