/*
 * Builds a small Bundle from WiX-style XML elements: three packages, three features and two
 * selectable items. It checks how environment flags select and merge packages and how disk space
 * is summed. It also checks how package and feature lists are validated, which packages and
 * features count as requested, and the text form of PackagesFeaturesDict.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using Wix.ManagedBA;
using Xunit;

namespace Tests.WixManagedBA
{
    public class BundleTests
    {
        /// <summary>
        /// Sizes below are given in bytes as fractions of this value, and GetRequredDiskSpace
        /// answers in these units.
        /// </summary>
        private const long GB = 1L << 30;

        // Studio (features Core, level 1, and Samples, level 3) and Server (feature Main) are
        // customizable; Runtime has no feature, so it is not.
        private static Bundle MakeBundle()
        {
            var bundle = new Bundle();
            // Each tuple holds the package id, its package size and its installed size.
            foreach (var (id, size, installed) in new[] { ("Studio", GB / 2, GB), ("Server", GB / 4, GB / 2), ("Runtime", GB, GB) })
            {
                bundle.Packages[id] = new BundlePackage(XElement.Parse(
                    $"<WixPackageProperties Package='{id}' DisplayName='{id}' Version='1.0.0.0' DisplayInternalUI='no' PackageType='Msi' PackageSize='{size}' InstalledSize='{installed}' />"));
            }
            // Samples gets level 3, which decides its starting requested state in the
            // requested-features test.
            foreach (var (package, feature, level) in new[] { ("Studio", "Core", 1), ("Studio", "Samples", 3), ("Server", "Main", 1) })
            {
                var packageFeature = new PackageFeature(XElement.Parse(
                    $"<WixPackageFeatureInfo Package='{package}' Feature='{feature}' Title='{feature}' Description='' Parent='' Level='{level}' Attributes='0' Display='1' />"));
                bundle.Packages[package].Features.Add(packageFeature.Id, packageFeature);
            }
            // The Dev item asks for Studio's Core feature and the whole Runtime package. The
            // Server item asks for Studio's Samples feature and the whole Server package.
            foreach (var (id, packages) in new[] { ("Dev", "Studio:Core;Runtime"), ("Server", "Studio:Samples;Server") })
            {
                bundle.UxSelectableItems.Add(new UxSelectableItem(XElement.Parse(
                    $"<UxSelectableItem Id='{id}' DisplayName='{id}' EnvironmentType='{id}' PackageIds='{packages}' RequiredRAM='4' />"), bundle.GetRequredDiskSpace));
            }
            return bundle;
        }

        [Fact]
        public void EnvironmentSelectsItemPackagesMergedWithTheirDiskSpace()
        {
            var bundle = MakeBundle();

            Assert.Equal("Studio:Core;Runtime", bundle.GetSelectedPackages(EnvironmentType.Dev).ToString());
            // Combining both flags merges Studio's features into "Core,Samples" and lists each
            // package once.
            Assert.Equal("Studio:Core,Samples;Runtime;Server", bundle.GetSelectedPackages(EnvironmentType.Dev | EnvironmentType.Server).ToString());
            // Undefined matches no item, so the selection is empty.
            Assert.Empty(bundle.GetSelectedPackages(EnvironmentType.Undefined));

            // Customizable packages count their file twice plus their installed size.
            Assert.Equal(2.0, bundle.GetRequredDiskSpace(EnvironmentType.Dev));
            // Studio gives 2 × 0.5 + 1 = 2 and Server gives 2 × 0.25 + 0.5 = 1, so the total is
            // 3.0. The totals leave no share for Runtime.
            Assert.Equal(3.0, bundle.GetRequredDiskSpace(EnvironmentType.Dev | EnvironmentType.Server));
            // The item was given GetRequredDiskSpace when it was built, so its RequiredDiskSize
            // matches the Dev total.
            Assert.Equal(2.0, bundle.UxSelectableItems[0].RequiredDiskSize);
        }

        [Fact]
        public void RequiredRamReadsTheSameInEveryCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // ru-RU uses a comma as its decimal separator, so a parse that followed the
                // current culture would not read "1.5" as 1.5.
                CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
                var item = new UxSelectableItem(XElement.Parse(
                    "<UxSelectableItem Id='Dev' DisplayName='Dev' EnvironmentType='Dev' PackageIds='Studio' RequiredRAM='1.5' />"));
                Assert.Equal(1.5, item.RequiredRAMSize);
            }
            finally
            {
                // Restores the culture so later tests on this thread see the one they started
                // with.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ValidateAcceptsKnownPackagesAndFeaturesOnly()
        {
            var bundle = MakeBundle();

            // "All" is accepted as a feature name next to Studio's real ones.
            Assert.True(bundle.Validate(PackagesFeaturesDict.Parse("Studio:Core,All;Runtime")));
            // The unknown package name appears quoted in the exception message; the next line
            // checks the same for an unknown feature.
            Assert.Contains("'Nope'", Assert.Throws<Exception>(() => bundle.Validate(PackagesFeaturesDict.Parse("Studio;Nope"))).Message);
            Assert.Contains("'Extra'", Assert.Throws<Exception>(() => bundle.Validate(PackagesFeaturesDict.Parse("Studio:Core,Extra"))).Message);
        }

        [Fact]
        public void RequestedPackagesFeaturesListOnlyRequestedCustomizablePackages()
        {
            var bundle = MakeBundle();

            // Features start requested by level (Samples' level 3 is above the install level).
            Assert.Equal("Studio:Core;Server:Main", bundle.GetRequestedPackagesFeatures().ToString());

            bundle.Packages["Studio"].Features["Core"].SetRequestedState(false);
            bundle.Packages["Server"].SetRequestedState(false);
            // With Core off and Server off, Studio is still listed, but without a feature list.
            Assert.Equal("Studio", bundle.GetRequestedPackagesFeatures().ToString());

            // The main package stays requested.
            bundle.Packages["Server"].IsMainPackage = true;
            bundle.Packages["Server"].SetRequestedState(false);
            // After the same call, a main package keeps its place and its Main feature.
            Assert.Equal("Studio;Server:Main", bundle.GetRequestedPackagesFeatures().ToString());
        }

        [Fact]
        public void PackagesFeaturesTextRoundTrips()
        {
            // Spaces around names and colons are trimmed, and a package written without features
            // maps to null. ToString writes the compact form, and parsing that form gives the same
            // text again.
            var dict = PackagesFeaturesDict.Parse("FenvaLioStudio:Core,All;FenvaLioServer; FenvaLioOCR : Main ");

            Assert.Equal(new[] { "Core", "All" }, dict["FenvaLioStudio"]);
            Assert.Null(dict["FenvaLioServer"]);
            Assert.Equal(new[] { "Main" }, dict["FenvaLioOCR"]);
            Assert.Equal("FenvaLioStudio:Core,All;FenvaLioServer;FenvaLioOCR:Main", dict.ToString());
            Assert.Equal(dict.ToString(), PackagesFeaturesDict.Parse(dict.ToString()).ToString());
        }
    }
}
