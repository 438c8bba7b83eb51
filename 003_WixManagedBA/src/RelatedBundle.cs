using System;
using System.Collections.Generic;
using System.Globalization;

namespace Wix.ManagedBA
{
    /// <summary>
    /// An installed bundle of this product, with the configuration it persisted in its cache
    /// (state.rsm); what it did not persist stays null, or Undefined for the environment type.
    /// </summary>
    public class RelatedBundle
    {
        /// <summary>
        /// The persisted variables carried over as they are; INSTALLDIR, ENVIRONMENT and LANG have
        /// their own properties, since the command line and the supported cultures may win over them.
        /// </summary>
        private static readonly string[] ParameterNames =
        {
            Model.BundleRPABotCountVariable,
            Model.BundleServerHostnameVariable,
            Model.BundleEmailVariable,
            Model.BundleAnalyticsAcceptedVariable,
            Model.BundleStatisticsUrlVariable
        };

        public string Id { get; private set; }
        public Version Version { get; private set; }
        public string BundleCachePath { get; private set; }
        public EnvironmentType EnvironmentType { get; private set; }
        public string InstallDirectory { get; private set; }
        public CultureInfo Culture { get; private set; }
        public Dictionary<string, string> Parameters { get; private set; }
        public PackagesFeaturesDict InstalledPackagesFeatures { get; private set; }

        public RelatedBundle(string id, Version version)
        {
            Id = id;
            Version = version;
            BundleCachePath = BundleUtility.GetBundleCachePath(id);

            EnvironmentType environmentType;
            Enum.TryParse(BundleUtility.GetBundlePersistedVariable(id, Model.BundleEnvironmentTypeVariable), true, out environmentType);
            EnvironmentType = environmentType;

            InstallDirectory = BundleUtility.GetBundlePersistedVariable(id, Model.BundleInstallDirectoryVariable);

            var language = BundleUtility.GetBundlePersistedVariable(id, Model.BundleLanguageVariable);
            if (!string.IsNullOrEmpty(language))
            {
                try
                {
                    Culture = CultureInfo.GetCultureInfo(language);
                }
                catch (CultureNotFoundException)
                {
                    Logger.InfoFormat("Related bundle culture '{0}' is unknown.", language);
                }
            }

            Parameters = new Dictionary<string, string>();
            foreach (var name in ParameterNames)
            {
                Parameters[name] = BundleUtility.GetBundlePersistedVariable(id, name);
            }

            var packagesState = BundleUtility.GetBundlePersistedVariable(id, Model.BUNDLE_PACKAGES_STATE_KEY);
            if (packagesState != null)
            {
                InstalledPackagesFeatures = PackagesFeaturesDict.Parse(packagesState);
            }
        }
    }
}
