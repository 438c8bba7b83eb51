using System;
using System.Collections.Generic;
using System.Linq;

namespace Wix.ManagedBA
{
    /// <summary>
    /// Package id to the ids of its features. Its text form, e.g. "PkgA:Feat1,Feat2;PkgB", is
    /// what /p: takes on the command line and what the bundle persists; a package written
    /// without features parses to a null list.
    /// </summary>
    public class PackagesFeaturesDict : Dictionary<string, List<string>>
    {
        private const char PackageSeparator = ';';
        private const char FeaturesSeparator = ':';
        private const char FeatureSeparator = ',';

        public static PackagesFeaturesDict Parse(string text)
        {
            var dict = new PackagesFeaturesDict();
            foreach (var package in text.Split(new[] { PackageSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = package.Split(new[] { FeaturesSeparator }, 2);
                dict[parts[0].Trim()] = parts.Length > 1
                    ? parts[1].Split(new[] { FeatureSeparator }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList()
                    : null;
            }
            return dict;
        }

        /// <summary>
        /// Adds the packages of another dictionary; the features of a package in both are joined.
        /// </summary>
        public void Merge(PackagesFeaturesDict other)
        {
            foreach (var package in other)
            {
                if (!ContainsKey(package.Key))
                {
                    this[package.Key] = package.Value == null ? null : new List<string>(package.Value);
                }
                else if (package.Value != null)
                {
                    this[package.Key] = (this[package.Key] ?? new List<string>()).Union(package.Value).ToList();
                }
            }
        }

        public override string ToString()
        {
            return string.Join(PackageSeparator.ToString(), this.Select(package =>
                package.Value == null || package.Value.Count == 0
                    ? package.Key
                    : package.Key + FeaturesSeparator + string.Join(FeatureSeparator.ToString(), package.Value)));
        }
    }
}
