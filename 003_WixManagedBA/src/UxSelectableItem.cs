/*
 * A user-selectable install option read from XML, naming the packages and features it covers and
 * its disk and RAM needs. RequiredDiskSize is computed from PackageIds only when a size function
 * is passed; otherwise it stays 0.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Wix.ManagedBA
{
    public class UxSelectableItem
    {
        public string Id { get; private set; }
        public EnvironmentType EnvironmentType { get; private set; }
        public string DisplayName { get; private set; }
        public string Description { get; private set; }
        public PackagesFeaturesDict PackageIds { get; private set; }
        public double RequiredDiskSize { get; private set; }
        public double RequiredRAMSize { get; private set; }

        public bool ShouldInstall(EnvironmentType environmentType)
        {
            // True when the argument has every flag of this item's EnvironmentType; an item with
            // only flag A matches A or A|B but not B.
            return environmentType.HasFlag(EnvironmentType);
        }

        public UxSelectableItem(XNode xnode, Func<PackagesFeaturesDict, double> getRequiredSize=null)
        {
            var element = XElement.Parse(xnode.ToString());
            Id = element.Attribute("Id").Value;
            Description = Id;
            DisplayName = element.Attribute("DisplayName").Value;
            EnvironmentType = (EnvironmentType)Enum.Parse(typeof(EnvironmentType), element.Attribute("EnvironmentType").Value);
            PackageIds = PackagesFeaturesDict.Parse(element.Attribute("PackageIds").Value);
            // Parsed with the invariant culture so "1.5" reads the same under any OS locale.
            RequiredRAMSize = double.Parse(element.Attribute("RequiredRAM").Value, CultureInfo.InvariantCulture);
            if (getRequiredSize != null)
            {
                RequiredDiskSize = getRequiredSize(this.PackageIds);
            }
        }
    }
}
