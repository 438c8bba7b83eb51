namespace Wix.ManagedBA.Properties
{
    using System.Resources;

    /// <summary>
    /// Strongly typed access to Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Wix.ManagedBA.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static string SupportedCultures
        {
            get { return ResourceManager.GetString("SupportedCultures"); }
        }

        internal static string KeySign
        {
            get { return ResourceManager.GetString("KeySign"); }
        }

        internal static string DefaultConfiguration
        {
            get { return ResourceManager.GetString("DefaultConfiguration"); }
        }

        internal static string StatisticsURL
        {
            get { return ResourceManager.GetString("StatisticsURL"); }
        }
    }
}
