namespace Agent.Localization
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resource
    {
        
        private static CustomResourceManager resourceMan;
        
        internal Resource()
        {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static CustomResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    resourceMan = new CustomResourceManager("Agent.Localization.Resource", typeof(Resource).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
