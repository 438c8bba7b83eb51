/*
 * Checks which cultures LocalizationUtility supports and how GetInitialCulture picks one. A
 * requested culture, or its parent, is used when supported. Otherwise the system culture is used
 * when supported, and otherwise English. CurrentCulture is set to German and then Russian to drive
 * the fallback, and is restored in finally.
 */
using System.Globalization;
using System.Linq;
using Wix.ManagedBA;
using Xunit;

namespace Tests.WixManagedBA
{
    public class CultureTests
    {
        [Fact]
        public void CultureIsTheRequestedOneTheSystemOneOrEnglish()
        {
            var supported = LocalizationUtility.GetSupportedCultures();
            Assert.Equal(new[] { "en", "ru" }, supported.Select(c => c.Name));

            var systemCulture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal("ru", LocalizationUtility.GetInitialCulture("ru", supported).Name);
                // A specific culture maps to its supported neutral parent: "ru-RU" gives "ru".
                Assert.Equal("ru", LocalizationUtility.GetInitialCulture("ru-RU", supported).Name);
                // With the system on unsupported de-DE, an unsupported or unknown request ends at
                // "en".
                Assert.Equal("en", LocalizationUtility.GetInitialCulture("fr-FR", supported).Name);
                Assert.Equal("en", LocalizationUtility.GetInitialCulture("no-such-culture", supported).Name);

                CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
                // With no request, the supported system culture ru-RU gives "ru".
                Assert.Equal("ru", LocalizationUtility.GetInitialCulture(null, supported).Name);
                // An unsupported request falls back to the system's "ru" before English is tried.
                Assert.Equal("ru", LocalizationUtility.GetInitialCulture("fr", supported).Name);
            }
            finally
            {
                CultureInfo.CurrentCulture = systemCulture;
            }
        }
    }
}
