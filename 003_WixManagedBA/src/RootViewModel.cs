/*
 * A WPF view model for a WiX managed bootstrapper UI. It exposes installer state, wizard
 * navigation, user input and validation to data bindings. Most input properties read and write
 * CustomBA.Model and raise change notifications for themselves and for any property that depends
 * on them. Commands are created on first access and cached. Next and Back move through pages
 * chosen by GetNextWizardPage and remember history on a stack. Validation goes through the
 * IDataErrorInfo indexer, which maps a property name to a localized error string, and
 * ValidateInstallation runs three of those checks in sequence.
 */
namespace Wix.ManagedBA
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Forms;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Control = System.Windows.Controls.Control;
    using Application = System.Windows.Application;
    using MessageBox = System.Windows.MessageBox;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    using System.Linq;
    using View;
    using System.Globalization;

    /// <summary>
    /// For IDataErrorInfo, the indexer returns an error text for each property name, and an empty
    /// string means the value is valid; Error is always empty, so there is no object-level error.
    /// </summary>
    public class RootViewModel : PropertyNotifyBase, IDataErrorInfo
    {
        /// <summary>
        /// Typed as IRelayCommand rather than ICommand so that UpdateCanExecuteState can be called
        /// when CancelEnabled changes.
        /// </summary>
        private IRelayCommand cancelCommand;
        private ICommand restartCommand;
        private ICommand closeCommand;
        private ICommand openLogCommand;
        private ICommand openUrlCommand;
        private ICommand selectInstallFolderCommand;
        private ICommand toggleLicenseCommand;
        private IRelayCommand testConnectionCommand;
        private ICommand nextCommand;
        private ICommand backCommand;

        /// <summary>
        /// The getter reads this under lock(this); the cancel command sets it through Canceled
        /// while it holds the same lock.
        /// </summary>
        private bool canceled;
        private bool cancelEnabled = true;
        private bool rollback;
        private bool licenseAccepted;
        /// <summary>
        /// True while a connection test is awaiting its result; the command's CanExecute returns
        /// false during that time, which blocks a second concurrent test.
        /// </summary>
        private bool testConnectionCommandExecuting;
        /// <summary>
        /// Null until RecommendedRPABotCount is first read, then cached so the calculation and its
        /// side effect on RPABotCount happen only once.
        /// </summary>
        private int? recommendedRPABotCount;

        private InstallationState installState;
        private DetectionState detectState;
        private WizardPage wizardPage;

        /// <summary>
        /// Tri-state value: null means no result yet, either untested or a test in progress; true
        /// or false is the last test's outcome.
        /// </summary>
        private bool? serverAvailable = null;

        private ObservableCollection<Node> featureTree;

        /// <summary>
        /// Requires 5 to 20 ASCII letters or digits; for example "admin" passes, "adm" is too
        /// short, and "admin_1" fails on the underscore.
        /// </summary>
        private readonly string USERNAME_REGEX = "^[A-Za-z0-9]{5,20}$";
        /// <summary>
        /// Requires 8 to 20 ASCII letters or digits; no other characters are allowed.
        /// </summary>
        private readonly string PASSWORD_REGEX = "^[A-Za-z0-9]{8,20}$";

        /// <summary>
        /// Page history: NextCommand and ToggleLicenseCommand push the page being left, and
        /// BackCommand pops it to return there.
        /// </summary>
        private Stack<WizardPage> pageChain = new Stack<WizardPage>();

        /// <summary>
        /// The child view models receive this instance, and the license text is loaded here
        /// immediately, so a missing resource fails construction.
        /// </summary>
        public RootViewModel()
        {
            this.InstallationViewModel = new InstallationViewModel(this);
            this.ProgressViewModel = new ProgressViewModel(this);
            LicenseAgreementDocument = GetLicenseAgreementDocument();
        }

        public InstallationViewModel InstallationViewModel { get; private set; }

        public ProgressViewModel ProgressViewModel { get; private set; }

        public IntPtr ViewWindowHandle { get; set; }

        public BundlePackage CurrentPackage { get; set; }

        public FlowDocument LicenseAgreementDocument { get; private set; }

        public bool DownloadFailed { get; set; }

        /// <summary>
        /// Built on the first read only; if building fails, the empty tree is still cached as
        /// non-null, so it is never rebuilt.
        /// </summary>
        public ObservableCollection<Node> FeatureTree
        {
            get
            {
                if (featureTree == null)
                {
                    featureTree = BuildProductFeatureTree();
                }
                return featureTree;
            }
        }

        /// <summary>
        /// True only when a package is current, it asks for its own UI, and the planned action is
        /// neither uninstall nor repair.
        /// </summary>
        public bool ShowInternalUIForCurrentPackage
        {
            get { return CurrentPackage != null && CurrentPackage.DisplayInternalUI && CustomBA.Model.PlannedAction != LaunchAction.Uninstall && CustomBA.Model.PlannedAction != LaunchAction.Repair; }
        }

        /// <summary>
        /// Handles the window's Closing event. If CloseDisabled is true, closing is refused at
        /// once. While the installer is waiting, planning or applying, it offers the cancel prompt,
        /// and the window closes only if the user confirmed and the state is still Waiting. For
        /// example, confirming during Applying sets Canceled but keeps the window open. In any
        /// other state, such as Applied, the close goes ahead.
        /// </summary>
        public void WindowClosing(object sender, CancelEventArgs e)
        {
            if (CloseDisabled)
            {
                e.Cancel = true;
                return;
            }

            if (InstallState == InstallationState.Waiting || InstallState == InstallationState.Planning || InstallState == InstallationState.Applying)
            {
                if (CancelCommand.CanExecute(null))
                {
                    CancelCommand.Execute(null);
                }

                e.Cancel = !(Canceled && InstallState == InstallationState.Waiting);
            }
        }

        public string ShortVersion
        {
            get { return CustomBA.Model.Version.ToString(3); }
        }

        public EnvironmentType EnvironmentType
        {
            get
            {
                return CustomBA.Model.EnvironmentType;
            }
            set
            {
                if (value != CustomBA.Model.EnvironmentType)
                {
                    CustomBA.Model.EnvironmentType = value;
                    // Raises both notifications so that a binding on DiskSpaceRequired re-reads
                    // the value for the new type.
                    OnPropertyChanged(nameof(EnvironmentType));
                    // The required space depends on the environment type.
                    OnPropertyChanged(nameof(DiskSpaceRequired));
                }
            }
        }

        public bool IsFreeInstallation
        {
            // The free-installer flag counts only when detection found no existing installation.
            get { return CustomBA.Model.IsFreeInstaller && DetectState == DetectionState.Absent; }
        }

        public bool LocalizationEnable
        {
            // The language choice is offered only when there are at least two cultures, and only
            // before the install starts or on the help screen. The InstallState setter raises the
            // change for this property.
            get { return SupportedCultures.Count > 1 && (InstallState == InstallationState.Waiting || InstallState == InstallationState.Help); }
        }

        public List<CultureInfo> SupportedCultures
        {
            get { return CustomBA.Model.SupportedCultures; }
        }

        public CultureInfo CurrentCulture
        {
            get
            {
                return CustomBA.Model.CurrentCulture;
            }
            set
            {
                if (value != CustomBA.Model.CurrentCulture)
                {
                    CustomBA.Model.CurrentCulture = value;
                    OnPropertyChanged(nameof(CurrentCulture));
                }
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                if (closeCommand == null)
                {
                    // Has no CanExecute predicate, so closing is always available as a command;
                    // WindowClosing can still veto it.
                    closeCommand = new RelayCommand(param => CustomBA.View.Close());
                }
                return closeCommand;
            }
        }

        public bool CloseDisabled
        {
            // True in Planning or Applying when a cancel is already requested or cancelling is
            // disabled. For example, in Applying with canceled false and cancelEnabled true, this
            // gives false, so a close attempt reaches the cancel prompt instead.
            get { return (this.canceled || !this.cancelEnabled) && (InstallState == InstallationState.Planning || InstallState == InstallationState.Applying); }
        }

        public IRelayCommand CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {

                    // Asks for confirmation with a localized message titled with the bundle name,
                    // and only a Yes answer sets Canceled. The lock is held while the dialog is
                    // open, so any thread reading Canceled waits until the user answers.
                    cancelCommand = new RelayCommand(param =>
                    {
                        lock (this)
                        {
                            string message = Application.Current.Resources["ApplicationCancelConfirm"].ToString();
                            string title = CustomBA.Model.Bundle.Name;

                            if (MessageBoxResult.Yes == MessageBox.Show(CustomBA.View, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning))
                            {
                                Canceled = true;
                                CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA: user canceled execution.");
                            }
                        }
                    }, param => CancelEnabled && !this.Canceled);
                }
                return cancelCommand;
            }
        }

        public bool CancelEnabled
        {
            get
            {
                return this.cancelEnabled;
            }
            set
            {
                if (this.cancelEnabled != value)
                {
                    this.cancelEnabled = value;
                    OnPropertyChanged(nameof(CancelEnabled));
                    // CloseDisabled depends on cancelEnabled, so its binding must be refreshed as
                    // well.
                    OnPropertyChanged(nameof(CloseDisabled));

                    // Can command must be manually evaluated because canExecute changes trigger the command re-evaluation, but this happens on background thread.
                    // See: https://msdn.microsoft.com/en-us/library/system.windows.input.icommand.canexecutechanged(v=vs.110).aspx
                    CustomBA.Dispatcher.Invoke(new Action(() => { this.CancelCommand.UpdateCanExecuteState(); }));
                }
            }
        }

        public bool Canceled
        {
            get
            {
                lock (this)
                {
                    return this.canceled;
                }
            }

            // This setter takes no lock itself; the cancel command calls it from inside
            // lock(this).
            set
            {
                if (this.canceled != value)
                {
                    this.canceled = value;
                    OnPropertyChanged(nameof(Canceled));
                    // CloseDisabled depends on canceled.
                    OnPropertyChanged(nameof(CloseDisabled));
                }
            }
        }

        public ICommand RestartCommand
        {
            get
            {
                if (restartCommand == null)
                {
                    // Marks the restart as allowed before closing the window. The command is
                    // available only when the model says a restart is needed and the command line
                    // asked to prompt for it.
                    restartCommand = new RelayCommand(param =>
                    {
                        CustomBA.Model.RestartAllowed = true;
                        CustomBA.View.Close();
                    }, param => CustomBA.Model.RestartRequired && CustomBA.Model.Command.Restart == Restart.Prompt);
                }
                return restartCommand;
            }
        }

        public bool RestartEnabled
        {
            // The argument is passed to the predicate, which ignores it.
            get { return RestartCommand.CanExecute(this); }
        }

        public ICommand OpenLogCommand
        {
            get
            {
                if (openLogCommand == null)
                {
                    openLogCommand = new RelayCommand(param => CustomBA.OpenLog());
                }
                return openLogCommand;
            }
        }

        public ICommand OpenUrlCommand
        {
            get
            {
                if (openUrlCommand == null)
                {
                    // The parameter must be a Uri, because the cast throws otherwise. Uri's
                    // equality operator compares values, so a separate Uri instance equal to the
                    // "GetStartedVideoUrl" resource also triggers the statistics event.
                    openUrlCommand = new RelayCommand(param =>
                    {
                        Uri uri = (Uri)param;
                        CustomBA.LaunchProcess(uri.ToString());

                        if (uri == (Uri)Application.Current.Resources["GetStartedVideoUrl"])
                        {
                            StatisticsUtility.SendEventAsync("Click on Getting Started Video");
                        }
                    });
                }
                return openUrlCommand;
            }
        }

        public IRelayCommand TestConnectionCommand
        {
            get
            {
                if (testConnectionCommand == null)
                {
                    // The handler is async. It sets the busy flag and clears ServerAvailable to
                    // null, so the UI shows no result while the test runs, then stores the result
                    // and clears the flag. UpdateCanExecuteState is called last so the button
                    // re-enables.
                    testConnectionCommand = new RelayCommand(async param =>
                    {
                        testConnectionCommandExecuting = true;
                        ServerAvailable = null;

                        ServerAvailable = await AppUtility.TestConnection(ServerHostname, AdminUsername, AdminPassword);
                        testConnectionCommandExecuting = false;

                        TestConnectionCommand.UpdateCanExecuteState();
                    }, param => !testConnectionCommandExecuting);
                }
                return testConnectionCommand;
            }
        }

        public bool? ServerAvailable
        {
            get
            {
                return serverAvailable;
            }

            set
            {
                // Lifted bool? comparison: null, false and true are three distinct values, so
                // going from null to false still notifies.
                if (serverAvailable != value)
                {
                    serverAvailable = value;
                    OnPropertyChanged(nameof(ServerAvailable));
                }
            }
        }

        public ICommand SelectInstallFolderCommand
        {
            get
            {
                if (selectInstallFolderCommand == null)
                {
                    selectInstallFolderCommand = new RelayCommand(param =>
                    {
                        // The dialog starts at My Computer and preselects the current directory
                        // when it exists. The WindowWrapper makes the WPF window its owner. Only
                        // an OK result changes InstallDirectory, and its setter normalizes the
                        // chosen path.
                        using (var dialog = new FolderBrowserDialog())
                        {
                            dialog.RootFolder = Environment.SpecialFolder.MyComputer;
                            if (Directory.Exists(this.InstallDirectory))
                            {
                                dialog.SelectedPath = this.InstallDirectory;
                            }

                            if (dialog.ShowDialog(new WindowWrapper(this.ViewWindowHandle)) == System.Windows.Forms.DialogResult.OK)
                            {
                                this.InstallDirectory = dialog.SelectedPath;
                            }
                        }
                    });
                }
                return selectInstallFolderCommand;
            }
        }

        public ICommand NextCommand
        {
            get
            {
                if (nextCommand == null)
                {
                    nextCommand = new RelayCommand(param =>
                    {
                        // Runs view-level validation first; if it fails, the page stays put and
                        // nothing is pushed.
                        if (!Validator.Validate(CustomBA.View))
                        {
                            return;
                        }

                        var nextWizardPage = GetNextWizardPage(WizardPage);
                        if (nextWizardPage != WizardPage.None)
                        {
                            // The current page is pushed before switching, so Back can return to
                            // it.
                            pageChain.Push(WizardPage);
                            WizardPage = nextWizardPage;
                        }
                    }, param => GetNextWizardPage(WizardPage) != WizardPage.None);
                }
                return nextCommand;
            }

        }

        public ICommand BackCommand
        {
            get
            {
                if (backCommand == null)
                {
                    backCommand = new RelayCommand(param =>
                    {
                        // Pops only from a non-empty stack whose top is a real page; a None entry
                        // on top would make Back do nothing.
                        if (pageChain.Count > 0 && pageChain.Peek() != WizardPage.None)
                        {
                            this.WizardPage = pageChain.Pop();
                        }
                    }, param => pageChain.Count > 0);
                }
                return backCommand;
            }

        }

        /// <summary>
        /// For an installed product, the wizard starts at MaintenanceWelcome and moves one step
        /// further when a next page exists. Uninstall leads straight to the Uninstall page, Modify
        /// to ModifyWelcome, and any other action stays on MaintenanceWelcome. The skipped welcome
        /// page is never pushed on pageChain, so Back cannot reach it. Every other detection state
        /// starts at Welcome.
        /// </summary>
        private WizardPage GetFirstWizardPage()
        {
            if (DetectState == DetectionState.Present)
            {
                var wizardPage = WizardPage.MaintenanceWelcome;
                if (GetNextWizardPage(wizardPage) != WizardPage.None)
                {
                    wizardPage = GetNextWizardPage(wizardPage);
                }
                return wizardPage;
            }
            else
            {
                return WizardPage.Welcome;
            }
        }

        /// <summary>
        /// Returns None when there is no next page, which hides Next. Example flows: a new Dev
        /// install that is not free goes Welcome, Email, FeatureSelection, ServerParameters,
        /// InstallDir. A Server install goes FeatureSelection, ServerBots, ServerUser, InstallDir.
        /// An update from an older version jumps from Welcome straight to InstallDir.
        /// </summary>
        private WizardPage GetNextWizardPage(WizardPage wizardPage)
        {
            switch (wizardPage)
            {
                case WizardPage.Welcome:
                    if (DetectState == DetectionState.Older)
                    {
                        return WizardPage.InstallDir;
                    }
                    else
                    {
                        return WizardPage.Email;
                    }
                case WizardPage.Email:
                    return WizardPage.FeatureSelection;
                case WizardPage.FeatureSelection:
                    // Dev is matched by equality, while Server is matched by HasFlag. Any other
                    // value that lacks the Server flag reaches the break and yields None.
                    if (EnvironmentType == EnvironmentType.Dev)
                    {
                        if (!IsFreeInstallation)
                        {
                            return WizardPage.ServerParameters;
                        }
                        else
                        {
                            // If we don't show Server Parameters page, then we should gather user information here
                            return WizardPage.ServerUser;
                        }
                    }
                    else if (this.EnvironmentType.HasFlag(EnvironmentType.Server))
                    {
                        return WizardPage.ServerBots;
                    }
                    break;
                case WizardPage.ServerBots:
                    return WizardPage.ServerUser;
                case WizardPage.ServerUser:
                    return WizardPage.InstallDir;
                case WizardPage.ServerParameters:
                    return WizardPage.InstallDir;
                case WizardPage.MaintenanceWelcome:
                    // Any other action, such as Repair, falls through to None, so the maintenance
                    // welcome is the final page.
                    if (PlannedAction == LaunchAction.Uninstall)
                    {
                        return WizardPage.Uninstall;
                    }
                    else if (PlannedAction == LaunchAction.Modify)
                    {
                        return WizardPage.ModifyWelcome;
                    }
                    break;
                case WizardPage.ModifyWelcome:
                    //For silent integration + start with server, we start with MaintenanceWelcome skipping FeatureSelection page
                    if (CustomBA.Model.IsEnvironmentTypeSetFromCommandLine)
                    {
                        // Recursion returns the page that would follow FeatureSelection for the
                        // current environment type, for example ServerBots for a Server
                        // environment.
                        return GetNextWizardPage(WizardPage.FeatureSelection);
                    }
                    else
                    {
                        return WizardPage.FeatureSelection;
                    }

            }

            return WizardPage.None;
        }

        public bool ShowNextButton
        {
            get
            {
                // Exactly one of Next, Install or Modify is shown, because Next appears only when
                // neither of the other two does.
                return !ShowInstallButton && !ShowModifyButton;
            }
        }

        public bool ShowInstallButton
        {
            get
            {
                // On the InstallDir page of a fresh install, the Install button replaces Next.
                return PlannedAction == LaunchAction.Install && WizardPage == WizardPage.InstallDir;
            }
        }

        public bool ShowModifyButton
        {
            get
            {
                // A modify run ends on ServerUser or ServerParameters, so the Modify button
                // appears there.
                return PlannedAction == LaunchAction.Modify && (WizardPage == WizardPage.ServerUser || WizardPage == WizardPage.ServerParameters);
            }
        }

        public DetectionState DetectState
        {
            get
            {
                return this.detectState;
            }

            set
            {
                if (this.detectState != value)
                {
                    this.detectState = value;
                    OnPropertyChanged(nameof(DetectState));
                }
            }
        }

        public bool IsUpdate
        {
            get { return this.DetectState == DetectionState.Older; }
        }

        public InstallationState InstallState
        {
            get
            {
                return this.installState;
            }

            set
            {
                if (this.installState != value)
                {
                    // CloseDisabled and LocalizationEnable are derived from the install state, so
                    // they are notified here as well.
                    this.installState = value;
                    OnPropertyChanged(nameof(InstallState));
                    OnPropertyChanged(nameof(CloseDisabled));
                    OnPropertyChanged(nameof(LocalizationEnable));
                }
            }
        }

        public LaunchAction PlannedAction
        {
            get
            {
                return CustomBA.Model.PlannedAction;
            }
            set
            {
                // Writes straight to the model; unlike most setters here, it raises no change
                // notification.
                if (value != CustomBA.Model.PlannedAction)
                {
                    CustomBA.Model.PlannedAction = value;
                }
            }
        }

        public WizardPage WizardPage
        {
            get
            {
                // None is taken to mean the wizard has not started. The first read picks the start
                // page from DetectState and PlannedAction, so both must be set before any binding
                // reads this property.
                if (wizardPage == WizardPage.None)
                {
                    wizardPage = GetFirstWizardPage();
                }
                return wizardPage;
            }

            // Private, so pages change only through Next, Back and the license command.
            private set
            {
                if (wizardPage != value)
                {
                    this.wizardPage = value;
                    OnPropertyChanged(nameof(WizardPage));
                }
            }
        }

        public string InstallDirectory
        {
            get
            {
                return CustomBA.Model.InstallDirectory;
            }
            set
            {
                // Normalizes the input. An empty value becomes the system drive root plus the
                // product short name without spaces, for example "C:\DemoApp\". A value that
                // IsLogicalDrive accepts becomes that drive's root plus the same folder name, for
                // example "D:\DemoApp\". Any other value gets a trailing separator, so "D:\Tools"
                // becomes "D:\Tools\".
                string directory = value;

                if (string.IsNullOrWhiteSpace(directory))
                {
                    directory = Path.Combine(Path.GetPathRoot(System.Environment.SystemDirectory), CustomBA.Model.ProductShortName.Replace(" ", "") + @"\");
                }
                else if (ComputerUtility.IsLogicalDrive(directory))
                {
                    directory = Path.Combine(new DriveInfo(directory).Name, CustomBA.Model.ProductShortName.Replace(" ", "") + "\\");
                }
                else if (!ComputerUtility.IsPathEndsWithDirectorySeparator(directory))
                {
                    directory = String.Concat(directory, Path.DirectorySeparatorChar);
                }

                // There is no equality check, so every assignment re-stores the value and
                // notifies. DiskSpaceAvailable is also notified because free space depends on the
                // chosen drive.
                CustomBA.Model.InstallDirectory = directory;
                OnPropertyChanged(nameof(InstallDirectory));
                OnPropertyChanged(nameof(DiskSpaceAvailable));
            }
        }

        public bool AnalyticsAccepted
        {
            get
            {
                return CustomBA.Model.AnalyticsAccepted;
            }
            set
            {
                if (CustomBA.Model.AnalyticsAccepted != value)
                {
                    CustomBA.Model.AnalyticsAccepted = value;
                    OnPropertyChanged(nameof(AnalyticsAccepted));
                }
            }
        }

        /// <summary>
        /// Kept only in this view model, not in CustomBA.Model.
        /// </summary>
        public bool LicenseAccepted
        {
            get
            {
                return licenseAccepted;
            }
            set
            {
                if (licenseAccepted != value)
                {
                    licenseAccepted = value;
                    OnPropertyChanged(nameof(LicenseAccepted));
                }
            }
        }

        public ICommand ToggleLicenseCommand
        {
            get
            {
                if (toggleLicenseCommand == null)
                {
                    // Pushes the current page first, so BackCommand leaves the license page and
                    // returns to where it was opened.
                    toggleLicenseCommand = new RelayCommand(param =>
                    {
                        pageChain.Push(WizardPage);
                        WizardPage = WizardPage.LicenseAgreement;
                    });
                }
                return toggleLicenseCommand;
            }
        }

        public bool LaunchEnabled
        {
            get
            {
                // True only after a successful apply of an install or modify; uninstall and repair
                // never offer a launch.
                return InstallState == InstallationState.Applied && (PlannedAction == LaunchAction.Install || PlannedAction == LaunchAction.Modify);
            }
        }

        public bool LaunchRequested
        {
            get
            {
                return CustomBA.Model.LaunchRequested;
            }
            set
            {
                if (CustomBA.Model.LaunchRequested != value)
                {
                    CustomBA.Model.LaunchRequested = value;
                    OnPropertyChanged(nameof(LaunchRequested));
                }
            }
        }

        public bool Rollback
        {
            get
            {
                return this.rollback;
            }

            set
            {
                if (this.rollback != value)
                {
                    this.rollback = value;
                    OnPropertyChanged(nameof(Rollback));
                }
            }
        }

        public string AdminUsername
        {
            get
            {
                return CustomBA.Model.AdminUsername;
            }
            set
            {
                if (CustomBA.Model.AdminUsername != value)
                {
                    CustomBA.Model.AdminUsername = value;
                    OnPropertyChanged(nameof(AdminUsername));
                }
            }
        }

        public string AdminPassword
        {
            get
            {
                return CustomBA.Model.AdminPassword;
            }
            set
            {
                if (CustomBA.Model.AdminPassword != value)
                {
                    CustomBA.Model.AdminPassword = value;
                    OnPropertyChanged(nameof(AdminPassword));
                    // Explicitly update InputPassword validation
                    OnPropertyChanged(nameof(PasswordValidation));
                }
            }
        }

        // We don't bind UI to this, this fake property is provided for validation:
        // AdminUsername and AdminPassword - if both fields are empty - we skip the validation
        public string PasswordValidation
        {
            get
            {
                return string.Empty;
            }
            // Discards any value; the property exists only so the indexer can report a password
            // error under this name.
            set { }
        }

        public string ServerHostname
        {
            get
            {
                return CustomBA.Model.ServerHostname;
            }
            set
            {
                if (CustomBA.Model.ServerHostname != value)
                {
                    // Remove protocol and trim ending symbols
                    CustomBA.Model.ServerHostname = Regex.Replace(value, "^.*?://", "").Trim(new char[] { '\\', '/', ' ' });
                    OnPropertyChanged(nameof(ServerHostname));
                }
            }
        }

        public string Email
        {
            get
            {
                return CustomBA.Model.Email;
            }
            set
            {
                if (CustomBA.Model.Email != value)
                {
                    CustomBA.Model.Email = value.Trim();
                    OnPropertyChanged(nameof(Email));
                }
            }
        }

        public bool MultipleBotSupport
        {
            get
            {
                return CustomBA.Model.MultipleBotSupport;
            }
        }

        public int RPABotCount
        {
            get
            {
                return CustomBA.Model.RPABotCount;
            }
            set
            {
                if (CustomBA.Model.RPABotCount != value)
                {
                    CustomBA.Model.RPABotCount = value;
                    OnPropertyChanged(nameof(RPABotCount));
                }
            }
        }

        public int RecommendedRPABotCount
        {
            // Computed on the first read only. Without multiple-bot support the value is 1.
            get
            {
                if (recommendedRPABotCount == null)
                {
                    recommendedRPABotCount = MultipleBotSupport ? CustomBA.Model.RecommendedRPABotCount : 1;
                    // This getter has a side effect: for a first install, or for a modify that
                    // changes the environment type, it overwrites RPABotCount. Because the result
                    // is cached, later reads leave the user's edits alone. An update, where
                    // Install is combined with IsUpdate, keeps the existing count.
                    if ((PlannedAction == LaunchAction.Install && !IsUpdate) ||
                        (PlannedAction == LaunchAction.Modify && EnvironmentType != CustomBA.Model.Bundle.RelatedBundle.EnvironmentType))
                    {
                        // Here we assign recommended number of bots to be installed for the first time on the server installation
                        // or when the product upgrades from the developer installation to the server one. In the latter case we need to
                        // use the updated value of RecommendedRPABotCount (which depends on the new EnvironmentType)
                        RPABotCount = recommendedRPABotCount.Value;
                    }
                }
                return recommendedRPABotCount.Value;
            }
        }

        public double DiskSpaceAvailable
        {
            get
            {
                // Measured again on every read, for the drive of the current InstallDirectory.
                return ComputerUtility.GetFreeDiskSpaceInGigabytes(InstallDirectory);
            }
        }

        public double DiskSpaceRequired
        {
            get
            {
                // Depends on the environment type, which is why the EnvironmentType setter
                // notifies this property.
                return CustomBA.Model.Bundle.GetRequredDiskSpace(EnvironmentType);
            }
        }

        public bool UpdateNotSupported
        {
            get
            {
                // True only when upgrading from an installed version below 2.0 to one at 2.0 or
                // later. For example, 1.9 installed with 2.1 offered gives true; 2.0 installed
                // gives false.
                return DetectState == DetectionState.Older &&
                    CustomBA.Model.Version >= new Version("2.0") &&
                    CustomBA.Model.Bundle.RelatedBundle.Version < new Version("2.0");
            }
        }

        public bool IsSimpleModify
        {
            get
            {
                // A modify that keeps the installed environment type. The credential checks in the
                // indexer let both credentials stay empty in this case.
                return PlannedAction == LaunchAction.Modify &&
                    CustomBA.Model.Bundle.RelatedBundle != null &&
                    EnvironmentType == CustomBA.Model.Bundle.RelatedBundle.EnvironmentType;
            }
        }

        FlowDocument GetLicenseAgreementDocument()
        {
            // The TextRange spans the whole empty document, so loading the RTF resource into it
            // fills the document.
            FlowDocument document = new FlowDocument();
            TextRange textRange = new TextRange(document.ContentStart, document.ContentEnd);
            using (var stream = Application.GetResourceStream(new Uri("Resources/Copyright.rtf", UriKind.Relative)).Stream)
            {
                textRange.Load(stream, System.Windows.DataFormats.Rtf);
            }
            return document;
        }

        ObservableCollection<Node> BuildProductFeatureTree()
        {
            ObservableCollection<Node> tree = new ObservableCollection<Node>();
            try
            {
                // The first selectable item becomes the single root, and every later item becomes
                // its direct child, giving a two-level tree. If the list is empty, First throws,
                // and the exception is logged and an empty tree returned.
                tree.Add(new SelectableNode(CustomBA.Model.Bundle.UxSelectableItems.First(), this));
                foreach (var item in CustomBA.Model.Bundle.UxSelectableItems.Skip(1))
                {
                    tree[0].Children.Add(new SelectableNode(item, this) { Parent = tree[0] });
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Build feature tree failed");
            }

            return tree;
        }

        public string Error
        {
            get { return string.Empty; }
        }

        public string this[string columnName]
        {
            get
            {
                // The binding engine queries this per bound property name. Names not listed here,
                // and valid values, return an empty string.
                string result = string.Empty;
                string packageName;
                switch (columnName)
                {
                    case "ServerHostname":
                        if (string.IsNullOrWhiteSpace(ServerHostname))
                        {
                            result = Application.Current.Resources["ServerHostnameRequiredHint"].ToString();
                        }
                        break;
                    case "AdminUsername":
                        if (AdminUsername == null || !Regex.IsMatch(AdminUsername, USERNAME_REGEX))
                        {
                            // In a simple modify where both credentials are empty, no error is
                            // given, and the password field is told to re-validate so it clears
                            // too. The password case below mirrors this by notifying
                            // AdminUsername.
                            if (IsSimpleModify && string.IsNullOrEmpty(AdminUsername) && string.IsNullOrEmpty(AdminPassword))
                            {
                                OnPropertyChanged(nameof(PasswordValidation));
                            }
                            else
                            {
                                result = Application.Current.Resources["ServerUsernameRestrictionHint"].ToString();
                            }
                        }
                        break;
                    case "PasswordValidation":
                        if (AdminPassword == null || !Regex.IsMatch(AdminPassword, PASSWORD_REGEX))
                        {
                            if (IsSimpleModify && string.IsNullOrEmpty(AdminPassword) && string.IsNullOrEmpty(AdminUsername))
                            {
                                OnPropertyChanged(nameof(AdminUsername));
                            }
                            else
                            {
                                result = Application.Current.Resources["ServerPasswordRestrictionHint"].ToString();
                            }
                        }
                        break;
                    case "InstallDirectory":
                        // The result is whatever message IsPathValid writes to its out parameter;
                        // its return value is not used.
                        ComputerUtility.IsPathValid(this.InstallDirectory, out result);
                        break;
                    case "DiskSpaceAvailable":
                        // For example, 5 required against 3.2 available reports the
                        // not-enough-space text; equal values pass.
                        if (DiskSpaceRequired > DiskSpaceAvailable)
                        {
                            result = Application.Current.Resources["InstallDirNotEnoughSpaceText"].ToString();
                        }
                        break;
                    case "Email":
                        // The null check matters because EmailAddressAttribute.IsValid treats null
                        // as valid.
                        if (Email == null || !new EmailAddressAttribute().IsValid(Email))
                        {
                            result = Application.Current.Resources["EmailInvalidText"].ToString();
                        }
                        break;
                    case "EnvironmentType":
                        // Only the exact Server value is rejected without multi-bot support,
                        // whereas navigation tests the Server flag with HasFlag.
                        if (EnvironmentType.Equals(EnvironmentType.Server) && !MultipleBotSupport)
                        {
                            result = Application.Current.Resources["EnvironmentServerRestrictionText"].ToString();
                        }
                        break;

                    case "UpdateNotSupported":
                        if (UpdateNotSupported)
                        {
                            result = Application.Current.Resources["UpdateNotSupportedErrorText"].ToString();
                        }
                        break;
                    case "IncompatibleProduct":
                        // Checked only when the product itself is not installed. The product found
                        // by the upgrade code held in the bundle variable has its name stored in a
                        // bundle variable before the message is formatted through the engine,
                        // which expands bundle variables.
                        if (DetectState != DetectionState.Present && BundleUtility.FindProductByBundleUpgradeCode(CustomBA.Model.GetBundleStringVariable("IncompatibleProduct"), out packageName))
                        {
                            CustomBA.Model.SetBundleStringVariable("IncompatibleProductName", packageName);
                            result = CustomBA.Model.Engine.FormatString(Application.Current.Resources["IncompatibleProductErrorText"].ToString());
                        }
                        break;

                    default:
                        break;
                }
                return result;
            }
        }

        /// <summary>
        /// Runs the environment, update and incompatible-product checks in that order and stops at
        /// the first error. For example, a failing update check returns false with its text, and
        /// the incompatible-product lookup never runs. message is written only on failure.
        /// </summary>
        public bool ValidateInstallation(ref string message)
        {
            string error = this["EnvironmentType"];
            if (String.IsNullOrEmpty(error))
            {
                error = this["UpdateNotSupported"];
            }

            if (String.IsNullOrEmpty(error))
            {
                error = this["IncompatibleProduct"];
            }

            if (!String.IsNullOrEmpty(error))
            {
                Logger.InfoFormat("Validation failed: " + error);
                message = error;
                return false;
            }
            return true;
        }

    }
}
