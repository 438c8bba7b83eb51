using System;

namespace Wix.ManagedBA
{
    /// <summary>
    /// The components an installation holds; written to and parsed from the ENVIRONMENT variable
    /// as flags, e.g. "Server,Dev".
    /// </summary>
    [Flags]
    public enum EnvironmentType
    {
        Undefined = 0,
        Dev = 1,
        Server = 2
    }

    /// <summary>
    /// What detection found for the bundle or one of its packages, compared with this bundle.
    /// </summary>
    public enum DetectionState
    {
        Absent,
        Present,
        Older,
        Newer,
        Same
    }

    public enum InstallationState
    {
        Initializing,
        Waiting,
        Planning,
        Applying,
        Applied,
        Failed,
        Help
    }

    /// <summary>
    /// None means no page yet; RootViewModel resolves it to the first page.
    /// </summary>
    public enum WizardPage
    {
        None,
        Welcome,
        Email,
        FeatureSelection,
        ServerParameters,
        ServerBots,
        ServerUser,
        InstallDir,
        LicenseAgreement,
        MaintenanceWelcome,
        ModifyWelcome,
        Uninstall
    }
}
