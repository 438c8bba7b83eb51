/*
 * Wraps a WiX Burn bootstrapper's engine, turning bundle variables into typed properties and
 * loading the bundle's package model from manifest XML files that sit beside the assembly. The
 * engine's string variables act as the shared store: most properties read or write them through
 * GetBundleStringVariable and SetBundleStringVariable, so values set here are visible to the
 * engine and vice versa. The constructor creates an empty Bundle and runs Initialize. Initialize
 * fills packages, payloads, features, conditions, overridable variables and selectable items, then
 * applies the command line, then the environment type, then the culture.
 * GetConfigurationFromRelatedBundle and GetCurentConfigurationParameters later copy settings from
 * an installed related bundle and fill in a missing hostname.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Resources;
using Wix.ManagedBA.Properties;

namespace Wix.ManagedBA
{
    public class Model
    {
        private const string BootstrapperApplicationDataFile = "BootstrapperApplicationData.xml";
        private const string BootstrapperCustomDataFile = "BootstrapperCustomData.xml";

        internal const string BundleInstallDirectoryVariable = "INSTALLDIR";
        internal const string BundleModifyVariable = "MODIFY";
        internal const string BundleEnvironmentTypeVariable = "ENVIRONMENT";
        internal const string BundleRPABotCountVariable = "BOT_COUNT";
        internal const string BundleServerAdminUsernameVariable = "ADMIN_USERNAME";
        internal const string BundleServerAdminPasswordVariable = "ADMIN_PASSWORD";
        internal const string BundleServerHostnameVariable = "CT_HOSTNAME";
        internal const string BundleAnalyticsAcceptedVariable = "ANALYTICS_ACCEPTED";
        internal const string BundleStatisticsUrlVariable = "STATISTICS_URL";
        internal const string BundleEmailVariable = "EMAIL";
        private const string BundleLaunchVariable = "LAUNCH";
        internal const string BundleLanguageVariable = "LANG";
        /// <summary>
        /// Appended to a package Id to name the engine variable that holds that package's file
        /// hash, e.g. package "Core" reads "Core_FileHash".
        /// </summary>
        internal const string BundlePackageFileHashSuffix = "_FileHash";
        private const string BundleMainPackageIdVariable = "MainPackageId";
        private const string BundleProductLauncherVariable = "ProductLauncher";
        private const string BundleProductShortNameVariable = "ProductShortName";
        private const string BundleModifiablePackagesVariable = "ModifiablePackages";

        private const string BurnBundleLayoutDirectoryVariable = "WixBundleLayoutDirectory";
        private const string BurnBundleOriginalSourceFolderVariable = "WixBundleOriginalSourceFolder";
        private const string BurnBundleOriginalSourceVariable = "WixBundleOriginalSource";
        private const string BurnBundleVersionVariable = "WixBundleVersion";
        private const string BurnBundleElevated = "WixBundleElevated";

        private const string UpdatedBundleCachePathVariable = "UpdatedBundleCachePath";
        internal const string BUNDLE_PACKAGES_STATE_KEY = "BundlePackagesState";
        internal const string BUNDLE_PACKAGES_LIST_KEY = "BundlePackagesList";

        private Version version;
        private string failureMessage;
        /// <summary>
        /// Null means no explicit choice has been made, so RestartAllowed derives its answer from
        /// the command-line restart and display settings.
        /// </summary>
        private bool? restartAllowed;
        private LaunchAction plannedAction;
        private CultureInfo currentCulture;

        public Bundle Bundle { get; private set; }
        /// <summary>
        /// Starts as the combined Server and Dev value, so the setter writes ENVIRONMENT only when
        /// a different value is assigned.
        /// </summary>
        private EnvironmentType environmentType = EnvironmentType.Server | EnvironmentType.Dev;

        /// <summary>
        /// Qualifies every element name looked up in the bootstrapper application data manifest;
        /// elements in the custom data file are looked up without it.
        /// </summary>
        public XNamespace ManifestNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        public Model(BootstrapperApplication bootstrapper)
        {
            this.Bootstrapper = bootstrapper;
            this.Bundle = new Bundle();
            Initialize();
        }

        public BootstrapperApplication Bootstrapper { get; private set; }
        public Command Command { get { return this.Bootstrapper.Command; } }
        public Engine Engine { get { return this.Bootstrapper.Engine; } }
        public int Result { get; set; }
        public ApplyRestart RestartResult { get; set; }

        public List<CultureInfo> SupportedCultures { get; private set; }
        /// <summary>
        /// Fixed level passed to each PackageFeature built in Initialize.
        /// </summary>
        public int InstallLevel { get { return 1; } }
        public string BundleOriginalSourceFolder { get; private set; }
        public string BundleOriginalSource { get; private set; }

        public EnvironmentType EnvironmentType
        {
            get
            {
                return this.environmentType;
            }
            set
            {
                // Skipping equal values avoids rewriting the engine variable when nothing changed.
                if (this.environmentType != value)
                {
                    this.environmentType = value;
                    // Spaces are stripped from the enum text, so a combined value listed as
                    // "Server, Dev" is stored as "Server,Dev", which the case-insensitive
                    // Enum.TryParse in InitializeInstallationType can read back.
                    SetBundleStringVariable(BundleEnvironmentTypeVariable, this.environmentType.ToString().Replace(" ", ""));
                }
            }
        }
        public bool IsEnvironmentTypeSetFromCommandLine { get; private set; }
        public bool IsInstallDirectorySetFromCommandLine { get; private set; }

        public bool IsFreeInstaller
        {
            get
            {
                // Matches "free" anywhere in the running process name, ignoring case, e.g. a
                // process named "Setup-Free" gives true.
                return Process.GetCurrentProcess().ProcessName.IndexOf("free", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public bool RestartRequired
        {
            // True only when the apply step reported a restart and the command-line restart policy
            // ranks above Never in the enum order.
            get { return this.RestartResult != ApplyRestart.None && this.Command.Restart > Restart.Never; }
        }

        /// Indicates if the user has been prompted for restart (meaning a restart is required after executed).
        public bool RestartAllowed
        {
            set { this.restartAllowed = value; }
            get
            {
                if (this.restartAllowed.HasValue)
                {
                    return this.restartAllowed.Value;
                }
                else
                {
                    // Without an explicit choice, a required restart is allowed automatically when
                    // the UI is below full display, so no prompt can be shown, or when the restart
                    // policy ranks above Prompt.
                    return (this.RestartRequired && ((this.Command.Display < Display.Full) || (this.Command.Restart > Restart.Prompt)));
                }
            }
        }

        public string FailureMessage
        {
            get
            {
                if (String.IsNullOrEmpty(this.failureMessage))
                {
                    // With no stored text, the message comes from the Win32 system text for the
                    // Result code.
                    return new Win32Exception(this.Result).Message;
                }
                else
                {
                    return this.failureMessage;
                }
            }
            set
            {
                this.failureMessage = value;
            }
        }

        public Dictionary<string, BundlePackage> BundlePackages { get => Bundle.Packages; }

        public Version Version
        {
            get
            {
                if (null == this.version)
                {
                    // Read once from the engine's version variables and cached for later calls.
                    this.version = this.Engine.VersionVariables[BurnBundleVersionVariable];
                }

                return this.version;
            }
        }

        public bool Elevated
        {
            // Only the exact string "1" counts; a missing variable yields null and therefore
            // false.
            get { return GetBundleStringVariable(BurnBundleElevated) == "1"; }
        }

        public string InstallDirectory
        {
            get { return GetBundleStringVariable(BundleInstallDirectoryVariable); }

            set
            {
                SetBundleStringVariable(BundleInstallDirectoryVariable, value);
            }
        }

        public string LayoutDirectory
        {
            get
            {
                return GetBundleStringVariable(BurnBundleLayoutDirectoryVariable);
            }

            set
            {
                SetBundleStringVariable(BurnBundleLayoutDirectoryVariable, value);
            }
        }

        public string AdminUsername
        {
            get
            {
                return GetBundleStringVariable(BundleServerAdminUsernameVariable);
            }
            set
            {
                SetBundleStringVariable(BundleServerAdminUsernameVariable, value);
            }
        }

        public string AdminPassword
        {
            get
            {
                return GetBundleStringVariable(BundleServerAdminPasswordVariable);
            }
            set
            {
                SetBundleStringVariable(BundleServerAdminPasswordVariable, value);
            }
        }


        public string ServerHostname
        {
            get
            {
                return GetBundleStringVariable(BundleServerHostnameVariable);
            }
            set
            {
                SetBundleStringVariable(BundleServerHostnameVariable, value);
            }
        }
        public string Email
        {
            get
            {
                return GetBundleStringVariable(BundleEmailVariable);
            }
            set
            {
                SetBundleStringVariable(BundleEmailVariable, value);
            }
        }


        public int RPABotCount
        {
            get
            {
                // The variable must hold an integer string; a missing or non-numeric value makes
                // int.Parse throw.
                return int.Parse(GetBundleStringVariable(BundleRPABotCountVariable));
            }
            set
            {
                SetBundleStringVariable(BundleRPABotCountVariable, value.ToString());
            }
        }

        public bool AnalyticsAccepted
        {
            get
            {
                // Anything other than "0", including a missing variable, counts as accepted.
                return GetBundleStringVariable(BundleAnalyticsAcceptedVariable) != "0";
            }

            set
            {
                SetBundleStringVariable(BundleAnalyticsAcceptedVariable, value ? "1" : "0");
            }
        }

        public string StatisticsUrl
        {
            get
            {
                var url = GetBundleStringVariable(BundleStatisticsUrlVariable);

                // A blank or missing URL is replaced by the resource default and written back, so
                // later reads and the engine see the same value.
                if (string.IsNullOrWhiteSpace(url))
                {
                    SetBundleStringVariable(BundleStatisticsUrlVariable, Resources.StatisticsURL);

                    return Resources.StatisticsURL;
                }

                return url;
            }

            set
            {
                SetBundleStringVariable(BundleStatisticsUrlVariable, value);
            }
        }

        public bool LaunchRequested
        {
            get
            {
                var val = GetBundleStringVariable(BundleLaunchVariable);

                // Launch is on when the variable is "1", or when it is unset and the UI runs at
                // full display; "0" always turns it off.
                return val == "1" || (string.IsNullOrEmpty(val) && Command.Display == Display.Full);
            }
            set
            {
                SetBundleStringVariable(BundleLaunchVariable, value ? "1" : "0");
            }
        }

        public CultureInfo CurrentCulture
        {
            get
            {
                return this.currentCulture;
            }

            set
            {
                // The culture changes only if it differs, is in SupportedCultures and
                // LocalizationUtility.SetCulture succeeds; SupportedCultures must already be
                // filled, which Initialize does just before its first assignment.
                if (this.currentCulture != value && this.SupportedCultures.Contains(value) && LocalizationUtility.SetCulture(value))
                {
                    this.currentCulture = value;
                    SetBundleStringVariable(BundleLanguageVariable, value.Name);
                }
            }
        }

        public int RecommendedRPABotCount
        {
            get
            {
                // Example: 16 GB free gives 16/2-3 = 5 bots; with 8 cores the minimum is 5, which
                // lies inside the 2 to 16 clamp. With 4 GB free, 4/2-3 = -1 becomes 1 and is then
                // raised to 2 by the final clamp.
                var botCountFromMemory = (int)Math.Max(1, Math.Ceiling((ComputerUtility.GetFreeMemoryInGigaBytes() / 2) - 3));
                var botCountFromCpu = Math.Min(botCountFromMemory, ComputerUtility.GetLogicalCPUCores());
                return Math.Min(16, Math.Max(2, botCountFromCpu));
            }
        }

        public bool MultipleBotSupport
        {
            get
            {
                return ComputerUtility.IsWindowsServer();
            }
        }

        public string MainPackageId
        {
            get
            {
                return GetBundleStringVariable(BundleMainPackageIdVariable);
            }
        }

        public string LaunchProduct
        {
            get
            {
                // FormatString expands variable references in the launcher value; a single space
                // stands in when the variable is missing.
                return this.Engine.FormatString(this.GetBundleStringVariable(BundleProductLauncherVariable) ?? " ");
            }
        }

        public string ProductShortName
        {
            get
            {
                return GetBundleStringVariable(BundleProductShortNameVariable);
            }
        }

        public LaunchAction PlannedAction
        {
            get
            {
                return this.plannedAction;
            }

            set
            {
                if (this.plannedAction != value)
                {
                    this.plannedAction = value;
                }
                // Runs even when the action is unchanged, so MODIFY is recomputed against the
                // current environment and related bundle each time it is set.
                SetModifyVariable();
            }
        }

        public void Initialize()
        {
            // Burn fills these variables with the folder and path of the original bundle source.
            BundleOriginalSourceFolder = Engine.StringVariables[BurnBundleOriginalSourceFolderVariable];
            BundleOriginalSource = Engine.StringVariables[BurnBundleOriginalSourceVariable];

            XElement bootstrapperApplicationData = GetApplicationData(BootstrapperApplicationDataFile);

            Bundle.Name = bootstrapperApplicationData.Element(ManifestNamespace + "WixBundleProperties").Attribute("DisplayName").Value;
            Bundle.Id = bootstrapperApplicationData.Element(ManifestNamespace + "WixBundleProperties").Attribute("Id").Value;

            // Prerequisite packages used by the managed host are excluded from BundlePackages by
            // matching Id.
            var mbaPrereqs = bootstrapperApplicationData.Descendants(ManifestNamespace + "WixMbaPrereqInformation")
                .Select(x => new MBAPrereqPackage(x)).ToList();

            var packagesToProces = bootstrapperApplicationData.Descendants(ManifestNamespace + "WixPackageProperties")
                .Select(x => new BundlePackage(x))
                .Where(pkg => !mbaPrereqs.Any(preReq => preReq.Id == pkg.Id));

            // For each package the hash comes from the "<Id>_FileHash" variable, and it is
            // modifiable if its Id appears exactly in the comma-separated ModifiablePackages list;
            // "A,B" marks B, but "A, B" does not because items are not trimmed. Dictionary.Add
            // throws on a duplicate Id.
            foreach (var package in packagesToProces)
            {
                package.Hash = Engine.StringVariables[package.Id + BundlePackageFileHashSuffix];
                package.IsModifiable = Engine.StringVariables[BundleModifiablePackagesVariable].Split(',').Contains(package.Id);
                BundlePackages.Add(package.Id, package);
            }

            // The main package is flagged only when the MainPackageId variable names a package
            // that was loaded.
            if (this.BundlePackages.ContainsKey(this.MainPackageId))
            {
                this.BundlePackages[this.MainPackageId].IsMainPackage = true;
            }

            var packagePayloads = bootstrapperApplicationData.Descendants(ManifestNamespace + "WixPayloadProperties");

            foreach (var payload in packagePayloads)
            {
                // A payload's "Payload" attribute is matched against package Ids; payloads with no
                // matching package are ignored, and DownloadUrl is optional.
                var packageId = payload.Attribute("Payload").Value;
                if (this.BundlePackages.TryGetValue(packageId, out var package))
                {
                    package.Source = payload.Attribute("Name").Value;

                    if (payload.Attribute("DownloadUrl") != null)
                    {
                        package.DownloadUrl = payload.Attribute("DownloadUrl").Value;
                    }
                }
            }

            var packageFeatures = bootstrapperApplicationData.Descendants(ManifestNamespace + "WixPackageFeatureInfo");

            foreach (var pkgFeature in packageFeatures)
            {
                var feature = new PackageFeature(pkgFeature, this.InstallLevel);
                // Each feature must refer to a loaded package, otherwise the dictionary indexer
                // throws.
                var package = this.BundlePackages[feature.PackageId];
                package.Features.Add(feature.Id, feature);
            }

            this.Bundle.Conditions.AddRange(bootstrapperApplicationData.Descendants(this.ManifestNamespace + "WixBalCondition")
                .Select(x => new BundleCondition(x)));

            this.Bundle.OverridableVariables.AddRange(bootstrapperApplicationData.Descendants(this.ManifestNamespace + "WixStdbaOverridableVariable")
                .Select(x => x.Attribute("Name").Value));

            // The custom data file uses unqualified element names, and each item receives the
            // bundle's disk space function to compute its own requirement.
            this.Bundle.UxSelectableItems.AddRange(GetApplicationData(BootstrapperCustomDataFile).Descendants("UxSelectableItem")
                .Select(x => new UxSelectableItem(x, this.Bundle.GetRequredDiskSpace)));

            // Order matters: command-line overrides need OverridableVariables loaded above, and
            // the environment type is parsed afterwards so a command-line ENVIRONMENT value takes
            // effect.
            ProcessCommandLine();
            InitializeInstallationType();

            SupportedCultures = LocalizationUtility.GetSupportedCultures();
            // The starting culture is chosen from the LANG variable, which the command line may
            // have set.
            CurrentCulture = LocalizationUtility.GetInitialCulture(this.GetBundleStringVariable(BundleLanguageVariable), SupportedCultures);
        }

        public XElement GetApplicationData(string xmlFile)
        {
            // The XML file is resolved against the folder containing this assembly; a missing file
            // makes StreamReader throw, and only the document's root element is returned.
            var assemblyFolder = Path.GetDirectoryName(this.GetType().Assembly.Location);
            var xmlFilePath = Path.Combine(assemblyFolder, xmlFile);

            using (var fileReader = new StreamReader(xmlFilePath))
            {
                var bootstrapperApplicationDataXml = fileReader.ReadToEnd();
                var bootstrapperApplicationDataDocument = XDocument.Parse(bootstrapperApplicationDataXml);
                return bootstrapperApplicationDataDocument.Root;
            }
        }       

        private void ProcessCommandLine()
        {
            this.Engine.Log(LogLevel.Verbose, "Processing command line arguments.");
            var args = Command.GetCommandLineArgs();

            foreach (var arg in args)
            {
                // The name is everything before the first '=' and the value must be non-empty,
                // e.g. "ENVIRONMENT=Dev" gives name ENVIRONMENT and value Dev, while "X=" does not
                // match. The pair is applied only if the name is in the overridable list, compared
                // case-sensitively.
                var nameValueMatch = Regex.Match(arg, @"^(?<name>[^=]+)=(?<value>.+)$");
                if (nameValueMatch.Success && Bundle.OverridableVariables.Contains(nameValueMatch.Groups["name"].Value))
                {

                    if (nameValueMatch.Groups["name"].Value == BundleEnvironmentTypeVariable)
                    {
                        this.IsEnvironmentTypeSetFromCommandLine = true;
                    }

                    this.Engine.StringVariables[nameValueMatch.Groups["name"].Value] = nameValueMatch.Groups["value"].Value;
                }

                // Matched without regard to case; only the first '=' splits, and a relative path
                // is resolved against the current directory, e.g. "InstallFolder=App" in C:\tmp
                // gives C:\tmp\App, while an absolute path is kept as given.
                if (arg.StartsWith("InstallFolder=", StringComparison.InvariantCultureIgnoreCase))
                {
                    var folderArg = arg.Split(new char[] { '=' }, 2);

                    this.InstallDirectory = Path.Combine(Environment.CurrentDirectory, folderArg[1]);
                    this.IsInstallDirectorySetFromCommandLine = true;
                }

                // Accepts "/p:" or "/packages:" followed by a package list; the list is kept only
                // if Bundle.Validate accepts it, and a later valid argument replaces an earlier
                // one.
                var packagesMatch = Regex.Match(arg, @"^/p(ackages)?:(?<values>.*)$");
                if (packagesMatch.Success)
                {
                    var packages = PackagesFeaturesDict.Parse(packagesMatch.Groups["values"].Value);

                    if (Bundle.Validate(packages))
                    {
                        Bundle.PackagesRequestedFromCommandLine = packages;
                    }
                }
            }
        }

        private void InitializeInstallationType()
        {
            // Parsing ignores case; a missing or unparsable ENVIRONMENT value throws, which aborts
            // Initialize and the constructor.
            if (Enum.TryParse(GetBundleStringVariable(BundleEnvironmentTypeVariable), true, out EnvironmentType environmentType))
            {
                this.EnvironmentType = environmentType;
            }
            else
            {
                throw new ArgumentException("Cannot parse ENVIRONMENT value.");
            }
        }

        public void GetConfigurationFromRelatedBundle()
        {
            var relatedBundle = Bundle.RelatedBundle;

            Engine.Log(LogLevel.Verbose, "Custom BA - get configuration from related bundle");
           
            // Undefined means the related bundle gives no environment, so the current one is kept.
            if(relatedBundle.EnvironmentType != EnvironmentType.Undefined)
            {
                this.EnvironmentType = relatedBundle.EnvironmentType;
            }

            // An install folder given on the command line takes precedence over the related
            // bundle's folder.
            if (!string.IsNullOrEmpty(relatedBundle.InstallDirectory) && !IsInstallDirectorySetFromCommandLine)
            {
                InstallDirectory = relatedBundle.InstallDirectory;
            }

            // Goes through the CurrentCulture setter, so an unsupported or failing culture leaves
            // the current one in place.
            CurrentCulture = relatedBundle.Culture;
            
            // Parameters with null values are skipped, so they cannot overwrite existing
            // variables.
            foreach (var parameter in relatedBundle.Parameters.Where(item => item.Value != null))
            {
                SetBundleStringVariable(parameter.Key, parameter.Value);
            }
            SetBundleStringVariable(UpdatedBundleCachePathVariable, relatedBundle.BundleCachePath);
        }

        public void GetCurentConfigurationParameters()
        {
            Engine.Log(LogLevel.Verbose, "Custom BA - get current configuration parameters");

            // The hostname is computed from the install directory and environment only when no
            // value is already set.
            if(string.IsNullOrEmpty(ServerHostname))
            {
                ServerHostname = AppUtility.GetServerHostname(InstallDirectory, EnvironmentType);
            }            
        }        

        private void SetModifyVariable()
        {
            var modifyVariableValue = string.Empty;
            if (this.plannedAction == LaunchAction.Modify && this.Bundle.RelatedBundle != null)
            {
                // MODIFY is "1" when modifying within the same environment as the related bundle
                // and "2" when the environment differs; any other action, or no related bundle,
                // leaves it empty.
                modifyVariableValue = this.EnvironmentType == this.Bundle.RelatedBundle.EnvironmentType ? "1" : "2";
            }

            SetBundleStringVariable(BundleModifyVariable, modifyVariableValue);
        }       

        public string GetBundleStringVariable(string variableName)
        {
            // Checking Contains first returns null for undefined variables, which the property
            // getters treat as absent.
            if (this.Engine.StringVariables.Contains(variableName))
            {
                return this.Engine.StringVariables[variableName];
            }

            return null;
        }

        public void SetBundleStringVariable(string variableName, string value)
        {
            // Creates the variable if it does not exist, otherwise overwrites it.
            this.Engine.StringVariables[variableName] = value;
        }
    }
}
