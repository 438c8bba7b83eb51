/*
 * Builds a bundle package entry for a prerequisite package from XML, using its PackageId as both
 * Id and Name, with no features.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Xml.Linq;

namespace Wix.ManagedBA
{
    public class MBAPrereqPackage : BundlePackage
    {
        public MBAPrereqPackage(XNode xnode)
        {
            Features = new System.Collections.Generic.Dictionary<string, PackageFeature>();
            var element = XElement.Parse(xnode.ToString());
            Id = element.Attribute("PackageId").Value;
            Name = Id;
        }
    }
}
