/*
 * Models a bundle's packages and their features for a custom installer UI, and turns selections
 * into requested install states. Bundle holds the packages; its selection, size and state methods
 * only act on packages that have at least one feature. Requests arrive as a PackagesFeaturesDict
 * that maps a package id to a list of feature ids, and may come from UI selectable items or from
 * PackagesRequestedFromCommandLine. Validate checks those names, then SetPackagesRequstedState or
 * SetPackagesDefaultRequstedState pushes states onto each BundlePackage and PackageFeature and
 * logs every choice through the engine. BundlePackage is built from a manifest XML element and
 * checks whether its payload file exists by size and hash.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Wix.ManagedBA
{
    public class Bundle
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, BundlePackage> Packages { get; private set; }
        public List<BundleCondition> Conditions { get; private set; }
        public List<string> OverridableVariables { get; private set; }
        public RelatedBundle RelatedBundle { get; set; }

        public List<UxSelectableItem> UxSelectableItems { get; private set; }
        /// <summary>
        /// When this holds at least one entry, it takes precedence over detected install state in
        /// the default-state methods below.
        /// </summary>
        public PackagesFeaturesDict PackagesRequestedFromCommandLine { get; set; }

        public Bundle()
        {
            Packages = new Dictionary<string, BundlePackage>();
            Conditions = new List<BundleCondition>();
            OverridableVariables = new List<string>();
            UxSelectableItems = new List<UxSelectableItem>();
        }

        /// <summary>
        /// Only customizable packages whose requested state is Present appear. Each one gets a list
        /// of its requested feature ids, which may be empty, so a requested package with no
        /// requested features still shows up as a key.
        /// </summary>
        public PackagesFeaturesDict GetRequestedPackagesFeatures()
        {
            PackagesFeaturesDict packagesToInstall = new PackagesFeaturesDict();
            foreach (BundlePackage pkg in Packages.Values.Where(pkg => pkg.Customizable))
            {
                if (pkg.IsRequestedToInstall)
                {
                    packagesToInstall.Add(pkg.Id, new List<string>());
                    foreach (PackageFeature feature in pkg.Features.Values)
                    {
                        if (feature.IsRequestedToInstall)
                        {
                            packagesToInstall[pkg.Id].Add(feature.Id);
                        }
                    }
                }
            }
            return packagesToInstall;
        }

        public PackagesFeaturesDict GetSelectedPackages(EnvironmentType environmentType)
        {
            PackagesFeaturesDict selectedPackages = new PackagesFeaturesDict();
            
            // Each item that says it should install in this environment contributes its package
            // ids, and these are merged into one result.
            foreach (UxSelectableItem item in UxSelectableItems.Where(item => item.ShouldInstall(environmentType)))
            {
                selectedPackages.Merge(item.PackageIds);
            }
            
            return selectedPackages;
        }

        public double GetRequredDiskSpace(EnvironmentType environmentType)
        {
            var selectedPackages = GetSelectedPackages(environmentType);

            return GetRequredDiskSpace(selectedPackages);
        }

        /// <summary>
        /// Only the keys matter here; feature lists are ignored, and packages without features add
        /// nothing. For example, a total InstalledSize of 3221225472 divided by 1024 three times
        /// gives 3.0.
        /// </summary>
        public double GetRequredDiskSpace(PackagesFeaturesDict packages)
        {
            double size = 0;

            foreach (BundlePackage pkg in Packages.Values.Where(pkg => pkg.Customizable))
            {
                if (packages.ContainsKey(pkg.Id))
                {
                    size += pkg.InstalledSize;
                }
            }

            return size / 1024 / 1024 / 1024;
        }

        /// <summary>
        /// Throws on the first unknown package or feature name instead of returning false, so a
        /// true result means every name matched. "All" is accepted as a feature name, and a null
        /// feature list is skipped.
        /// </summary>
        public bool Validate(PackagesFeaturesDict dict)
        {
            foreach (string packageName in dict.Keys)
            {
                if (!Packages.ContainsKey(packageName))
                {
                    throw new Exception($"Incorrect package name - '{packageName}'");
                }

                if (dict[packageName] != null)
                {
                    foreach (string featureName in dict[packageName])
                    {
                        if (!featureName.Equals("All") && !Packages[packageName].Features.ContainsKey(featureName))
                        {
                            throw new Exception($"Incorrect package '{packageName}' feature name - '{featureName}'");
                        }
                    }
                }
            }
            return true;
        }

        public void SetPackagesRequstedState(PackagesFeaturesDict requestedPackages)
        {
            // A package is requested when its id is a key, and a main package is always requested.
            // Features are only touched when the package has a non-empty list, so an empty or null
            // list leaves its features as they were; "All" selects every feature.
            foreach (BundlePackage pkg in Packages.Values.Where(pkg => pkg.Customizable))
            {
                pkg.SetRequestedState(requestedPackages.ContainsKey(pkg.Id));
                CustomBA.Model.Engine.Log(LogLevel.Verbose, $"Custom BA: package '{pkg.Id}' selected requested state - {pkg.RequestedState}");
                if (requestedPackages.ContainsKey(pkg.Id) &&
                    requestedPackages[pkg.Id] != null && requestedPackages[pkg.Id].Count > 0)
                {
                    var requestedFeatures = requestedPackages[pkg.Id];
                    foreach (PackageFeature feature in pkg.Features.Values)
                    {
                        feature.SetRequestedState(requestedFeatures.Contains(feature.Id) || requestedFeatures.Contains("All"));
                        CustomBA.Model.Engine.Log(LogLevel.Verbose, $"Custom BA: package '{pkg.Id}' feature '{feature.Id}' selected requested state - {feature.RequestedState}");
                    }
                }
            }
        }

        /// <summary>
        /// Order of precedence: a non-empty command-line dictionary decides first. Otherwise, if
        /// the bundle is detected as Present or Older, each package copies its own detected state.
        /// Otherwise the package keeps its current request, which starts as Present from the XML
        /// constructor.
        /// </summary>
        public void SetPackagesDefaultRequstedState(DetectionState bundleDetectState)
        {
            foreach (BundlePackage pkg in Packages.Values.Where(pkg => pkg.Customizable))
            {
                if (PackagesRequestedFromCommandLine != null && PackagesRequestedFromCommandLine.Count > 0)
                {
                    pkg.SetRequestedState(PackagesRequestedFromCommandLine.ContainsKey(pkg.Id));
                }
                else if (bundleDetectState == DetectionState.Present || bundleDetectState == DetectionState.Older)
                {
                    pkg.SetRequestedStateFromCurrentState();
                }
                CustomBA.Model.Engine.Log(LogLevel.Verbose, $"Custom BA: package '{pkg.Id}' default requested state - {pkg.RequestedState}");
                SetFeaturesDefaultRequestedState(pkg);
            }
        }

        /// <summary>
        /// Uses this package's own detection state rather than the bundle's. A non-empty
        /// command-line list for the package wins, then a Present or Older package copies each
        /// feature's current state, and otherwise the feature is left unchanged.
        /// </summary>
        private void SetFeaturesDefaultRequestedState(BundlePackage package)
        {
            List<string> requestedFeatures = null;
            if (PackagesRequestedFromCommandLine != null && PackagesRequestedFromCommandLine.ContainsKey(package.Id))
            {
                requestedFeatures = PackagesRequestedFromCommandLine[package.Id];
            }
            foreach (PackageFeature feature in package.Features.Values)
            {
                if (requestedFeatures != null && requestedFeatures.Count > 0)
                {
                    feature.SetRequestedState(requestedFeatures.Contains(feature.Id) || requestedFeatures.Contains("All"));
                }
                else if (package.State == DetectionState.Present || package.State == DetectionState.Older)
                {
                    feature.SetRequestedStateFromCurrentState();
                }
                CustomBA.Model.Engine.Log(LogLevel.Verbose, $"Custom BA: package '{package.Id}' feature '{feature.Id}' default requested state - {feature.RequestedState}");
            }
        }
    }

    public class BundlePackage
    {
        /// <summary>
        /// Raw InstalledSize attribute from the manifest; the public InstalledSize property adds
        /// twice the package size to it.
        /// </summary>
        private readonly long installedSize;
        public DetectionState State {get; set;}
        public RequestState RequestedState { get; private set; }
        /// <summary>
        /// Only the XML constructor creates this dictionary.
        /// </summary>
        public Dictionary<string, PackageFeature> Features;

        public string Id {get; set;}
        public string Name {get; set;}
        public Version Version {get; set;}
        public string Source {get; set;}
        public string DownloadUrl {get; set;}
        public string Hash {get; set;}
        public bool DisplayInternalUI {get; private set;}
        public string InstallCondition {get; private set;}
        public string UpgradeCode {get; private set;}
        public string ProductCode {get; private set;}
        public string PackageType { get; private set; }
        public bool IsMainPackage { get; set; }
        public bool IsModifiable { get; set; }
        public bool Executed { get; set; }
        public long PackageSize { get; private set; }
        /// <summary>
        /// For example, PackageSize 100 and an installedSize attribute of 300 give 100 * 2 + 300 =
        /// 500.
        /// </summary>
        public long InstalledSize { get { return PackageSize * 2 + installedSize; } }

        public bool IsRequestedToInstall { get { return RequestedState == RequestState.Present; } }
        /// <summary>
        /// Having any feature is what makes a package selectable in every Bundle method that
        /// filters on this.
        /// </summary>
        public bool Customizable { get { return Features.Count > 0; } }

        public string MainFeatureName
        {
            get
            {
                // A feature with an empty ParentId is a root. With exactly one root, its name is
                // used; with zero or several roots, the package name is used.
                var withoutParent = Features.Values.Where(feature => feature.ParentId == "");
                if (withoutParent.Count() == 1)
                {
                    return withoutParent.First().Name;
                }
                return Name;
            }
        }

        public void SetRequestedState(bool shouldInstall)
        {
                // IsMainPackage overrides the request, so a main package can never be set to
                // Absent.
                if (shouldInstall || IsMainPackage)
                {
                    RequestedState = RequestState.Present;
                }
                else
                {
                    RequestedState = RequestState.Absent;
                }
        }

        public void SetRequestedStateFromCurrentState()
        {
            // Older counts as installed, so an older detected version stays requested.
            SetRequestedState(State == DetectionState.Present || State == DetectionState.Older);
        }
        public bool Exists(string directory)
        {
            FileInfo fileInfo = new FileInfo(Path.Combine(directory, Source));
            // All three checks must pass. Because && short-circuits, the hash is only computed
            // once the file exists and its length equals PackageSize.
            return fileInfo.Exists && PackageSize == fileInfo.Length && Hash == ComputerUtility.GetFileHash(fileInfo);
        }

        /// <summary>
        /// Looks under CommonApplicationData\Package Cache in a folder named after the package. An
        /// Msi uses ProductCode, a "v" and Version, for example "{P}v1.2.0" for ProductCode "{P}"
        /// and Version 1.2.0. An Exe uses Hash, and any other type returns false without touching
        /// disk.
        /// </summary>
        public bool IsCached()
        {
            string workDirectory;
            switch (PackageType)
            {
                case "Msi":
                    workDirectory = $"{ProductCode}v{Version}";
                    break;

                case "Exe":
                    workDirectory = Hash;
                    break;

                default:
                    return false;
            }
            return Exists(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Package Cache", workDirectory)
                );
        }

        public BundlePackage()
        {
        }

        public BundlePackage(XNode xnode)
        {
            Features = new Dictionary<string, PackageFeature>();
            // Re-parses the node's text as an element so that its attributes can be read. Package,
            // DisplayName, Version, DisplayInternalUI, PackageType, PackageSize and InstalledSize
            // must be present, and the two sizes must parse as longs, or construction throws.
            XElement xelement = XElement.Parse(xnode.ToString());
            Id = xelement.Attribute("Package").Value;
            Name = xelement.Attribute("DisplayName").Value;
            Version = new Version(xelement.Attribute("Version").Value);
            // Only "yes", in any letter case, gives true.
            DisplayInternalUI = xelement.Attribute("DisplayInternalUI").Value.Equals("yes", StringComparison.InvariantCultureIgnoreCase);
            // Optional attributes; when absent, the property stays null.
            if (xelement.Attribute("InstallCondition") != null)
            {
                InstallCondition = xelement.Attribute("InstallCondition").Value;
            }
            if (xelement.Attribute("UpgradeCode") != null)
            {
                UpgradeCode = xelement.Attribute("UpgradeCode").Value;
            }
            if (xelement.Attribute("ProductCode") != null)
            {
                ProductCode = xelement.Attribute("ProductCode").Value;
            }
            PackageType = xelement.Attribute("PackageType").Value;
            PackageSize = long.Parse(xelement.Attribute("PackageSize").Value);
            installedSize = long.Parse(xelement.Attribute("InstalledSize").Value);
            // New packages start as requested, so the default-state methods that change nothing
            // leave them Present.
            RequestedState = RequestState.Present;
        }
    }
}
