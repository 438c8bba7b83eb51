/*
 * Describes one MSI package feature read from an XML element, with its detected State and the
 * RequestedState the UI will ask for. The constructor parses all attributes, and a missing or
 * non-numeric one throws. It then sets the default request by comparing Level with installLevel.
 * SetRequestedState and SetRequestedStateFromCurrentState then let the user's choice or the
 * detected state replace that default.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Xml.Linq;

namespace Wix.ManagedBA
{
    public class PackageFeature
    {
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string PackageId { get; private set; }
        public FeatureState State { get; set; }
        public FeatureState RequestedState { get; private set; }
        public string ParentId { get; private set; }
        public string Description { get; private set; }
        public int Level { get; private set; }
        public FeatureAttributes Attributes { get; private set; }
        public int Display { get; private set; }

        public bool DisallowAbsent => Attributes.HasFlag(FeatureAttributes.UIDisallowAbsent);
        /// <summary>
        /// Odd Display values mean expanded, e.g. 3 is expanded and 4 is not.
        /// </summary>
        public bool IsExpandedInitially => (Display % 2) == 1;
        public bool IsDisabled => (Level == 0);
        public bool IsRequestedToInstall => (RequestedState == FeatureState.Local);

        public void SetRequestedState(bool shouldInstall)
        {
            if (shouldInstall)
            {
                RequestedState = FeatureState.Local;
                return;
            }
            RequestedState = FeatureState.Absent;
        }

        public void SetRequestedStateFromCurrentState()
        {
            // An Unknown state leaves the current request unchanged.
            if (State != FeatureState.Unknown)
            {
                SetRequestedState(State == FeatureState.Local);
            }
        }

        private void SetDefaultRequestedState(int installLevel)
        {
            // Level 0 is never installed by default; with installLevel 1, Level 1 is Local and
            // Level 3 is Absent.
            if (Level > 0 && Level <= installLevel)
            {
                RequestedState = FeatureState.Local;
                return;
            }
            RequestedState = FeatureState.Absent;
        }

        public PackageFeature(XNode xnode, int installLevel=1)
        {
            var element = XElement.Parse(xnode.ToString());
            Id = element.Attribute("Feature").Value;
            Name = element.Attribute("Title").Value;
            PackageId = element.Attribute("Package").Value;
            Description = element.Attribute("Description").Value;
            ParentId = element.Attribute("Parent").Value;
            Level = int.Parse(element.Attribute("Level").Value);
            // The numeric flags are cast directly, so unknown bits are kept.
            Attributes = (FeatureAttributes)int.Parse(element.Attribute("Attributes").Value);
            Display = int.Parse(element.Attribute("Display").Value);
            SetDefaultRequestedState(installLevel);
        }
    }
}
