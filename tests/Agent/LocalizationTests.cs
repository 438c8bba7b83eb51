/*
 * Checks that the resource manager picks a localized string by culture. "en" and "ru" each get
 * their own text. "ru-RU" gets the same string as "ru", and "de" gets the same string as "en".
 */
using Agent.Localization;
using System.Globalization;
using Xunit;

namespace Tests.Agent
{
    public class LocalizationTests
    {
        [Fact]
        public void GetString_TakesTheLanguageOrFallsBackToNeutral()
        {
            var english = Resource.ResourceManager.GetString("IconNotifyTextDev", new CultureInfo("en"));
            var russian = Resource.ResourceManager.GetString("IconNotifyTextDev", new CultureInfo("ru"));

            Assert.StartsWith("Developer components", english);
            Assert.StartsWith("Компоненты разработчика", russian);
            Assert.Equal(russian, Resource.ResourceManager.GetString("IconNotifyTextDev", new CultureInfo("ru-RU")));
            Assert.Equal(english, Resource.ResourceManager.GetString("IconNotifyTextDev", new CultureInfo("de")));
        }
    }
}
