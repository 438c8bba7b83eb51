/*
 * Overrides ResourceManager's lookup so that resource sets come only from streams embedded in the
 * main assembly, named by base name and culture. The lookup walks from the requested culture
 * toward the invariant culture and caches each set it finds in the inherited ResourceSets table.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text;

namespace Agent.Localization
{
    /// <summary>
    /// This resource manager loads resources from resource files embedded in this assembly
    /// </summary>
    public class CustomResourceManager : ResourceManager
    {
        public CustomResourceManager(string baseName, Assembly assembly) : base(baseName, assembly) { }

        /// <summary>
        /// Example: de-AT is requested, only a de stream is embedded, and tryParents is true; de-AT
        /// misses, its parent de is found and cached, and the set is then also cached under de-AT
        /// so the next lookup hits directly.
        /// </summary>
        protected override ResourceSet InternalGetResourceSet(CultureInfo culture, bool createIfNotExists, bool tryParents)
        {
            var localResourceSets = ResourceSets;
            var requestedCulture = culture;

            ResourceSet rs = null;

            // First, check for the resourceset
            while (true)
            {
                lock (localResourceSets)
                {
                    if (localResourceSets.ContainsKey(culture.Name))
                    {
                        rs = (ResourceSet)localResourceSets[culture.Name];
                        break;
                    }
                }

                // next attempt is to find it from the file we have embedded
                var resourceStream = MainAssembly.GetManifestResourceStream(GetResourceFileName(culture));

                // When createIfNotExists is false, an embedded stream is not loaded, so only sets
                // already in the cache can be returned.
                if (createIfNotExists && resourceStream != null)
                {
                    rs = new ResourceSet(resourceStream);
                    AddResourceSet(localResourceSets, culture.Name, ref rs);
                    break;
                }
                resourceStream?.Dispose();

                // The invariant culture is its own parent, so the walk must stop here.
                if (culture.Name == CultureInfo.InvariantCulture.Name)
                {
                    break;
                }

                culture = culture.Parent;

                if (tryParents && rs == null)
                {
                    continue;
                }

                break;
            }

            // This runs only when the set was found under a parent culture, since a set found
            // under the requested culture is already cached by that name.
            if (rs != null && !ReferenceEquals(culture, requestedCulture))
            {
                AddResourceSet(localResourceSets, requestedCulture.Name, ref rs);
            }
            return rs;

        }

        /// <summary>
        /// Base name Agent.Localization.Resource with fr-FR gives
        /// Agent.Localization.Resource_fr-FR.resources, and the invariant culture gives
        /// Agent.Localization.Resource.resources.
        /// </summary>
        protected override string GetResourceFileName(CultureInfo culture)
        {
            var sb = new StringBuilder();
            sb.Append(BaseNameField);
            if (culture.Name != CultureInfo.InvariantCulture.Name)
            {
                sb.Append('_');
                sb.Append(culture.Name);
            }

            sb.Append(".resources");
            return sb.ToString();
        }

        private static void AddResourceSet(Hashtable localResourceSets, string cultureName, ref ResourceSet rs)
        {
            lock (localResourceSets)
            {
                // If another thread cached a set under this name first, the cached one wins: the
                // new set is disposed unless it is stored under another name, and rs is replaced
                // so the caller returns the cached set.
                if (localResourceSets.ContainsKey(cultureName))
                {
                    var cachedSet = (ResourceSet)localResourceSets[cultureName];
                    if (ReferenceEquals(cachedSet, rs))
                    {
                        return;
                    }

                    if (!localResourceSets.ContainsValue(rs))
                        rs.Dispose();

                    rs = cachedSet;
                }
                else
                {
                    localResourceSets.Add(cultureName, rs);
                }
            }
        }
    }
}
