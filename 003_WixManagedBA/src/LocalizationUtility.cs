/*
 * Chooses and loads the UI language. GetSupportedCultures parses a semicolon- or comma-separated
 * list from the resources and always includes the default "en" culture. GetInitialCulture tries a
 * requested name, then the OS culture, then the default, each time also trying the two-letter
 * neutral form. SetCulture merges the matching XAML resource dictionary into the application
 * resources and removes earlier language dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace Wix.ManagedBA
{
    public static class LocalizationUtility
    {
        public static readonly CultureInfo DefaultCulture = CultureInfo.GetCultureInfo("en");

        public static List<CultureInfo> GetSupportedCultures()
        {
            var supportedCultures = Properties.Resources.SupportedCultures;

            var cultures = new List<CultureInfo>();
            try
            {
                // One unparsable name ends the loop: the cultures added before it are kept and the
                // names after it are skipped.
                foreach (var culture in supportedCultures.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    cultures.Add(CultureInfo.GetCultureInfo(culture));
                }
            }
            catch
            {
                Logger.InfoFormat("Supported cultures: Cannot parse the list '{0}'.", supportedCultures);
            }

            // The list is never empty, and the last fallback of GetInitialCulture is always in it.
            if (!cultures.Contains(DefaultCulture))
            {
                cultures.Add(DefaultCulture);
            }

            Logger.InfoFormat("Supported cultures: {0}", string.Join(",", cultures.Select(x => x.Name)));
            return cultures;
        }

        public static CultureInfo GetInitialCulture(string cultureName, List<CultureInfo> supportedCultures)
        {
            if (!string.IsNullOrEmpty(cultureName))
            {
                try
                {
                    var initialCulture = CultureInfo.GetCultureInfo(cultureName);
                    if (supportedCultures.Contains(initialCulture))
                    {
                        return initialCulture;
                    }

                    // Names of five or more characters, such as "de-CH", count as specific
                    // cultures; "de-CH" falls back to "de".
                    if (initialCulture.Name.Length >= 5)
                    {
                        // Fall back to neutral.
                        initialCulture = CultureInfo.GetCultureInfo(initialCulture.TwoLetterISOLanguageName);
                        if (supportedCultures.Contains(initialCulture))
                        {
                            return initialCulture;
                        }
                    }
                }
                catch
                {
                    // Ignore errors fall back to OS setting.
                }

                // Reached when the name is invalid or neither it nor its neutral form is
                // supported.
                Logger.InfoFormat("Culture '{0}' is not supported.", cultureName);
            }

            try
            {
                var osCulture = CultureInfo.CurrentCulture;
                if (supportedCultures.Contains(osCulture))
                {
                    return osCulture;
                }

                if (osCulture.Name.Length >= 5)
                {
                    // Fall back to neutral.
                    osCulture = CultureInfo.GetCultureInfo(osCulture.TwoLetterISOLanguageName);
                    if (supportedCultures.Contains(osCulture))
                    {
                        return osCulture;
                    }
                }
            }
            catch
            {
                // Ignore errors fall back to the default culture.
            }

            // Logs the OS culture that was rejected before returning the default.
            Logger.InfoFormat("Culture '{0}' is not supported.", CultureInfo.CurrentCulture);
            return DefaultCulture;
        }

        public static bool SetCulture(CultureInfo culture)
        {
            Logger.InfoFormat("Set resource dictionary for culture - " + culture.Name);

            // For culture "de", the path is "Localization/Resources.de.xaml".
            string rsrcPath = string.Format("Localization/Resources.{0}.xaml", culture.Name);

            var languageDictionary = new ResourceDictionary();
            try
            {
                // Setting Source loads the dictionary, so a missing file throws here and returns
                // false before any old dictionary is removed.
                languageDictionary.Source = new Uri(rsrcPath, UriKind.Relative);
                Application.Current.Resources.MergedDictionaries.Add(languageDictionary);
                Logger.InfoFormat("Load resources from path: " + rsrcPath);
            }
            catch
            {
                Logger.InfoFormat("Resource path not found: " + rsrcPath);
                return false;
            }

            // The new dictionary is excluded, and every other merged dictionary with a
            // "ResourceDictionaryName" key is removed. The list is copied first so the collection
            // isn't changed while it is being enumerated.
            var oldResourceDictionaries = Application.Current.Resources.MergedDictionaries
                .Where(dict => dict != languageDictionary && dict.Contains("ResourceDictionaryName"))
                .ToList();

            foreach (ResourceDictionary oldResourceDictionary in oldResourceDictionaries)
            {
                Application.Current.Resources.MergedDictionaries.Remove(oldResourceDictionary);
            }

            return true;
        }
    }
}
