using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Wix.ManagedBA;

// Burn's managed host creates this class and calls its Run.
[assembly: BootstrapperApplication(typeof(CustomBA))]
