/*
 * Drives the bootstrapper's interactive and silent flow through its detect, plan and apply phases
 * by handling engine events and exposing commands and enable flags to the view. The detection
 * handlers record bundle, package and feature states on the shared static model and the root view
 * model. DetectComplete then fails, waits for a user command, or plans automatically when the
 * display is not full. Plan waits for elevation before asking for a plan, and the plan handlers
 * choose package and feature states and queue packages that are not present for download from
 * Amazon S3. PlanComplete starts either that download, whose completion handler later calls Apply,
 * or Apply directly, and ApplyComplete saves results and then closes or reinstalls the previous
 * bundle.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Wix.ManagedBA
{
    /// <summary>
    /// Keeps little state of its own: only the downgrade flag, the last error message and the
    /// per-package retry counts. Everything else is read from or written to the root view model and
    /// the static model, so the root's DetectState and InstallState act as the shared state that
    /// every command's CanExecute check reads.
    /// </summary>
    public class InstallationViewModel : PropertyNotifyBase
    {
        #region Members
        private RootViewModel root;

        /// <summary>
        /// Set only by DetectedRelatedBundle for a downgrade relation; once true, DetectComplete
        /// fails with a product version error instead of waiting for a command.
        /// </summary>
        private bool downgrade;

        private ICommand installCommand;
        private ICommand repairCommand;
        private ICommand uninstallCommand;
        private ICommand changeCommand;
        /// <summary>
        /// Last error text written by ExecuteError, either the engine's message alone or a code and
        /// message with the cancel suffix.
        /// </summary>
        private string message;

        /// <summary>
        /// Counts ResolveSource calls per package or container id so each payload gets a bounded
        /// number of download attempts; ApplyBegin clears it, so the limit holds per apply run.
        /// </summary>
        private Dictionary<string, int> downloadRetries;

        #endregion Members

        #region Constructor
        /// <summary>
        /// Handlers are attached here, so the instance must exist before the engine raises its
        /// detect events, or those events would be missed.
        /// </summary>
        public InstallationViewModel(RootViewModel root)
        {
            this.root = root;
            this.downloadRetries = new Dictionary<string, int>();

            // The enable flags have no backing fields and are computed from the root's states, so
            // they only refresh in bindings when RootPropertyChanged re-raises them.
            this.root.PropertyChanged += this.RootPropertyChanged;

            // Attach to bootstrapper events.
            CustomBA.Model.Bootstrapper.DetectBegin += this.DetectBegin;
            CustomBA.Model.Bootstrapper.DetectRelatedBundle += this.DetectedRelatedBundle;
            CustomBA.Model.Bootstrapper.DetectRelatedMsiPackage += this.DetectRelatedMsiPackage;
            CustomBA.Model.Bootstrapper.DetectMsiFeature += this.DetectMsiFeature;
            CustomBA.Model.Bootstrapper.DetectPackageComplete += this.DetectPackageComplete;
            CustomBA.Model.Bootstrapper.DetectComplete += this.DetectComplete;
            CustomBA.Model.Bootstrapper.PlanBegin += this.PlanBegin;
            CustomBA.Model.Bootstrapper.PlanPackageBegin += this.PlanPackageBegin;
            CustomBA.Model.Bootstrapper.PlanRelatedBundle += this.PlanRelatedBundle;
            CustomBA.Model.Bootstrapper.PlanMsiFeature += this.PlanMsiFeature;
            CustomBA.Model.Bootstrapper.PlanPackageComplete += this.PlanPackageComplete;
            CustomBA.Model.Bootstrapper.PlanComplete += this.PlanComplete;
            CustomBA.Model.Bootstrapper.ApplyBegin += this.ApplyBegin;
            CustomBA.Model.Bootstrapper.Error += this.ExecuteError;
            CustomBA.Model.Bootstrapper.ResolveSource += this.ResolveSource;
            CustomBA.Model.Bootstrapper.ApplyComplete += this.ApplyComplete;
            CustomBA.Model.Bootstrapper.Shutdown += this.Shutdown;
            CustomBA.Model.Bootstrapper.LaunchApprovedExeComplete += this.LaunchApprovedExeComplete;

            // Attach to downloader events
            AmazonS3Downloader.DownloadCompleteEvent += AmazonDownloadComplete;
        }

        #endregion Contructor

        #region Properties
        /// <summary>
        /// Maps a change of the root's DetectState or InstallState to notifications for all six
        /// computed enable flags; changes to any other root property are ignored.
        /// </summary>
        private void RootPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DetectState" || e.PropertyName == "InstallState")
            {
                OnPropertyChanged("CompleteEnabled");
                OnPropertyChanged("ExitEnabled");
                OnPropertyChanged("RepairEnabled");
                OnPropertyChanged("InstallEnabled");
                OnPropertyChanged("UninstallEnabled");
                OnPropertyChanged("ChangeEnabled");
            }
        }

        public string Message
        {
            get { return this.message; }
            set
            {
                // Skipping equal values means setting the same text twice raises no second
                // notification.
                if (this.message != value)
                {
                    this.message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        /// <summary>
        /// Backed by the shared model rather than a field, so other code reading the model sees the
        /// same text; the setter notifies even when the value is unchanged.
        /// </summary>
        public String FailureMessage
        {
            get { return CustomBA.Model.FailureMessage; }
            set
            {
                CustomBA.Model.FailureMessage = value;
                OnPropertyChanged("FailureMessage");
            }
        }

        public bool Downgrade
        {
            get { return this.downgrade; }
            set
            {
                if (this.downgrade != value)
                {
                    this.downgrade = value;
                    OnPropertyChanged("Downgrade");
                }
            }
        }

        public ICommand CloseCommand
        {
            get { return this.root.CloseCommand; }
        }

        public bool ExitEnabled
        {
            // Exit is allowed in every state but Applying, so Waiting, Planning, Failed and
            // Applied all enable it.
            get { return this.root.InstallState != InstallationState.Applying; }
        }

        public ICommand InstallCommand
        {
            get
            {
                if (this.installCommand == null)
                {
                    // Created once on first access. Install is available only when nothing is
                    // installed (Absent) or an older bundle was found (Older), and the root is
                    // Waiting, which DetectComplete sets only after conditions pass. If validation
                    // of the view fails, nothing is planned and the state stays Waiting.
                    this.installCommand = new RelayCommand(param =>
                    {
                        if (Validator.Validate(CustomBA.View))
                        {
                            this.Plan(LaunchAction.Install);
                        }
                    },
                    param => (this.root.DetectState == DetectionState.Absent || this.root.DetectState == DetectionState.Older) && (this.root.InstallState == InstallationState.Waiting));
                }

                return this.installCommand;
            }
        }

        public bool InstallEnabled
        {
            // The parameter is passed only to satisfy CanExecute; the predicate ignores it.
            get { return this.InstallCommand.CanExecute(this); }
        }

        public ICommand RepairCommand
        {
            get
            {
                if (this.repairCommand == null)
                {
                    // Repair, Uninstall and Change share the same predicate, so all three need
                    // DetectState Present; if DetectedRelatedBundle turned it into Newer, Older or
                    // Same, these stay disabled.
                    this.repairCommand = new RelayCommand(param => this.Plan(LaunchAction.Repair),
                                                          param => (this.root.DetectState == DetectionState.Present) && (this.root.InstallState == InstallationState.Waiting));
                }

                return this.repairCommand;
            }
        }

        public bool RepairEnabled
        {
            get { return this.RepairCommand.CanExecute(this); }
        }

        public bool CompleteEnabled
        {
            // True only after ApplyComplete sets Applied on a successful status.
            get { return this.root.InstallState == InstallationState.Applied; }
        }

        public ICommand UninstallCommand
        {
            get
            {
                if (this.uninstallCommand == null)
                {
                    this.uninstallCommand = new RelayCommand(param => this.Plan(LaunchAction.Uninstall),
                                                             param => (this.root.DetectState == DetectionState.Present) && (this.root.InstallState == InstallationState.Waiting));
                }

                return this.uninstallCommand;
            }
        }

        public bool UninstallEnabled
        {
            get { return this.UninstallCommand.CanExecute(this); }
        }

        public ICommand ChangeCommand
        {
            get
            {
                if (this.changeCommand == null)
                {
                    // Validates the view like InstallCommand, then plans a Modify; an invalid view
                    // leaves the state at Waiting.
                    this.changeCommand = new RelayCommand(param =>
                    {
                        if (Validator.Validate(CustomBA.View))
                        {
                            this.Plan(LaunchAction.Modify);
                        }
                    },
                    param => (this.root.DetectState == DetectionState.Present) && (this.root.InstallState == InstallationState.Waiting));
                }

                return this.changeCommand;
            }
        }

        public bool ChangeEnabled
        {
            get { return this.ChangeCommand.CanExecute(this); }
        }

        public bool NotElevated
        {
            // Inverse of the model's Elevated flag, the same flag Plan polls after asking the
            // engine to elevate.
            get { return !CustomBA.Model.Elevated; }
        }

        #endregion Properties

        #region Methods

        private void DetectBegin(object sender, DetectBeginEventArgs e)
        {
            // A first guess from the engine's installed flag; DetectedRelatedBundle may later
            // overwrite it with Newer, Older or Same.
            this.root.DetectState = e.Installed ? DetectionState.Present : DetectionState.Absent;

            // It is important to get the current configuration variables before detecting packages,
            // because a list of packages needed for detection is obtained from the configuration.
            if (e.Installed)
            {
                // Points RelatedBundle at this bundle's own id and version, so code that later
                // reads RelatedBundle.Version has a value even when no related bundle event
                // arrives.
                CustomBA.Model.Bundle.RelatedBundle = new RelatedBundle(CustomBA.Model.Bundle.Id, CustomBA.Model.Version);
                CustomBA.Model.GetCurentConfigurationParameters();
            }

            // Seeded from the command-line action; the plan, download and apply handlers branch on
            // PlannedAction, not on the command.
            CustomBA.Model.PlannedAction = CustomBA.Model.Command.Action;

            // Set design type to Dev
            if (root.IsFreeInstallation)
            {
                CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA - set default Dev installation type for Free installer");
                // Free installations are forced to Dev, which PlanBegin then uses to select
                // packages and to pin the bot count to 1.
                root.EnvironmentType = EnvironmentType.Dev;
            }
        }

        private void DetectedRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Replaces whatever DetectBegin stored; with several related bundles each event
            // overwrites it, so the last one reported wins.
            CustomBA.Model.Bundle.RelatedBundle = new RelatedBundle(e.ProductCode, e.Version);

            // Get parameters from the newer Wix bundle
            CustomBA.Model.GetConfigurationFromRelatedBundle();

            // Mapping: Downgrade gives Newer plus the downgrade flag, MajorUpgrade gives Older,
            // and an unrelated-operation upgrade relation with an equal version gives Same. Any
            // other combination leaves DetectState as DetectBegin set it.
            if (e.Operation == RelatedOperation.Downgrade)
            {
                this.Downgrade = true;
                this.root.DetectState = DetectionState.Newer;
            }
            else if (e.Operation == RelatedOperation.MajorUpgrade)
            {
                this.root.DetectState = DetectionState.Older;
            }
            else if ((e.Operation == RelatedOperation.None) && (e.Version.CompareTo(CustomBA.Model.Version) == 0) && (e.RelationType == RelationType.Upgrade))
            {
                this.root.DetectState = DetectionState.Same;
            }
        }

        private void DetectRelatedMsiPackage(object sender, DetectRelatedMsiPackageEventArgs e)
        {
            BundlePackage bundlePackage = CustomBA.Model.BundlePackages[e.PackageId];

            // Compares the bundle's package version with the installed one: bundle 2.0 over
            // installed 1.5 gives Older; equal versions fall to the else branch and give Newer.
            if (bundlePackage.Version > e.Version)
            {
                bundlePackage.State = DetectionState.Older;
            }
            else
            {
                bundlePackage.State = DetectionState.Newer;
            }

            CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA detected related package: " + e.PackageId + ", state: " + bundlePackage.State);

            try
            {
                // Reads the installed product's features through Windows Installer. Only features
                // the bundle package knows are updated, and any installed state other than Local
                // is recorded as Absent. Any failure in the loop is swallowed, leaving remaining
                // features with their previous states.
                ProductInstallation productInstallation = new ProductInstallation(e.ProductCode);
                foreach (FeatureInstallation featureInstallation in productInstallation.Features)
                {
                    if (bundlePackage.Features.ContainsKey(featureInstallation.FeatureName))
                    {
                        bundlePackage.Features[featureInstallation.FeatureName].State =
                        (featureInstallation.State == InstallState.Local) ? FeatureState.Local : FeatureState.Absent;

                        CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA detected related package: " + e.PackageId + ", feature: " +
                                        featureInstallation.FeatureName + ", state: " +
                                        bundlePackage.Features[featureInstallation.FeatureName].State);
                    }
                }
            }
            catch { }
        }

        private void DetectMsiFeature(object sender, DetectMsiFeatureEventArgs e)
        {
            BundlePackage bundlePackage = CustomBA.Model.BundlePackages[e.PackageId];

            // Packages marked Older or Newer already took their feature states from the installed
            // product in DetectRelatedMsiPackage, so the engine's per-feature report is not
            // allowed to overwrite them.
            if ((bundlePackage.State != DetectionState.Older) && (bundlePackage.State != DetectionState.Newer))
            {
                bundlePackage.Features[e.FeatureId].State = e.State;
            }
        }

        private void DetectPackageComplete(object sender, DetectPackageCompleteEventArgs e)
        {
            BundlePackage bundlePackage = CustomBA.Model.BundlePackages[e.PackageId];

            // Only Present overrides the package state; any other engine state keeps the Older,
            // Newer or default value set earlier.
            if (e.State == PackageState.Present)
            {
                bundlePackage.State = DetectionState.Present;
            }
        }

        private void DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            try
            {
                string conditionFailures = string.Empty;
                // Both checks append to the same failure text by reference. Because of the
                // short-circuit, ValidateInstallation runs only when EvaluateConditions passes, so
                // its messages appear only then.
                if (!CustomBA.EvaluateConditions(ref conditionFailures) || !root.ValidateInstallation(ref conditionFailures))
                {
                    CustomBA.Model.Result = HResult.E_WIXSTDBA_CONDITION_FAILED;
                    FailureMessage = conditionFailures;
                    this.root.InstallState = InstallationState.Failed;
                }
                else
                {
                    // Waiting is set first and default requested states are derived from
                    // DetectState; the version checks below can still turn the state into Failed.
                    this.root.InstallState = InstallationState.Waiting;
                    CustomBA.Model.Bundle.SetPackagesDefaultRequstedState(this.root.DetectState);

                    if (HResult.Succeeded(e.Status))
                    {
                        // A downgrade or a same-version install fails with a product version
                        // error, and the message comes from the Downgrade or SameVersion resource
                        // respectively.
                        if (this.Downgrade || this.root.DetectState == DetectionState.Same)
                        {
                            CustomBA.Model.Result = HResult.HResultFromWin32(Win32Error.ERROR_PRODUCT_VERSION);
                            String message = this.Downgrade
                                ? Application.Current.Resources["Downgrade"].ToString()
                                : Application.Current.Resources["SameVersion"].ToString();
                            CustomBA.Model.Engine.Log(LogLevel.Verbose, message);
                            this.FailureMessage = message;
                            this.root.InstallState = InstallationState.Failed;
                        }
                        else
                        {
                            if (LaunchAction.Layout == CustomBA.Model.Command.Action)
                            {
                                // We should not reach plan phase for the layout command, it is triggered directly
                                // from custom method for caching of installation packages
                                CustomBA.PlanLayout();
                            }
                            else
                            {
                                // With a full display the flow stops here and waits for a command;
                                // passive or silent runs plan the command-line action at once.
                                if (CustomBA.Model.Command.Display != Display.Full)
                                {
                                    // When the installation process is in automatic (non-interactive) mode,
                                    // we go through the plan steps automatically
                                    CustomBA.Model.Engine.Log(LogLevel.Verbose, "Invoking automatic plan for non-interactive mode.");
                                    this.Plan(CustomBA.Model.Command.Action);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Detection itself reported a failure status, so the run fails without a
                        // version check.
                        this.root.InstallState = InstallationState.Failed;
                    }                    
                }                
            }
            finally
            {
                // Runs even if the try block throws. A failed run with a non-full display closes
                // here because no user is there to press Exit.
                if (root.InstallState == InstallationState.Failed)
                {
                    if (CustomBA.Model.Command.Display != Display.Full)
                        FinishInstallation();
                }
            }
        }

        /// <summary>
        /// Declared async void, so callers do not wait; control returns to them at the first await.
        /// While not elevated it asks the engine to elevate, then polls every 100 ms until
        /// elevation is seen or the root is canceled, with no timeout.
        /// </summary>
        private async void Plan(LaunchAction action)
        {
            this.root.InstallState = InstallationState.Planning;

            if (!CustomBA.Model.Elevated)
            {
                CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA: Elevate engine");
                CustomBA.Model.Engine.Elevate(this.root.ViewWindowHandle);

                // Wait while engine elevated          
                while (!CustomBA.Model.Elevated && !this.root.Canceled)
                {
                    await Task.Delay(100);
                }

                // A cancel during the wait ends the run as a user exit instead of planning.
                if (this.root.Canceled)
                {
                    this.root.InstallState = InstallationState.Failed;
                    CustomBA.Model.Result = HResult.HResultFromWin32(Win32Error.ERROR_INSTALL_USEREXIT);
                    if (CustomBA.Model.Command.Display != Display.Full)
                        FinishInstallation();
                    return;
                }
            }

            // Planning is requested only once the engine is elevated, or when it already was.
            CustomBA.Plan(action);
        }

        private void PlanRelatedBundle(object sender, PlanRelatedBundleEventArgs e)
        {
            // Every related bundle is requested absent, whatever the planned action is.
            e.State = RequestState.Absent;
        }

        private void PlanBegin(object sender, PlanBeginEventArgs e)
        {
            this.root.InstallState = InstallationState.Planning;

            if (CustomBA.Model.PlannedAction == LaunchAction.Install ||
                CustomBA.Model.PlannedAction == LaunchAction.Modify)
            {
                // Selects packages and features for the chosen environment type and stores them as
                // requested states, which PlanPackageBegin and PlanMsiFeature read afterwards.
                PackagesFeaturesDict packageConfiguration = CustomBA.Model.Bundle.GetSelectedPackages(this.root.EnvironmentType);
                CustomBA.Model.Bundle.SetPackagesRequstedState(packageConfiguration);

                if (this.root.EnvironmentType.HasFlag(EnvironmentType.Server))
                {
                    //if bot is installed on separate machine then ServerHostname property must be ""
                    this.root.ServerHostname = "";
                }

                // Dev environments and setups without multiple bot support are pinned to exactly
                // one bot.
                if(this.root.EnvironmentType == EnvironmentType.Dev || !this.root.MultipleBotSupport)
                {
                    this.root.RPABotCount = 1;
                }

                // For an update, the previous version comes from RelatedBundle, otherwise null;
                // the environment label is "Free" for free installations, else the enum's name.
                StatisticsUtility.Initialize(CustomBA.Model.StatisticsUrl, this.root.Email, this.root.AnalyticsAccepted,
                            CustomBA.Model.PlannedAction, CustomBA.Model.Version, this.root.IsUpdate ?
                            CustomBA.Model.Bundle.RelatedBundle.Version : null,
                            this.root.IsFreeInstallation ? "Free" : this.root.EnvironmentType.ToString(), this.root.RPABotCount);
                // Not awaited, so planning goes on while the start event is sent.
                StatisticsUtility.SendStartEventAsync();

                // Only Install and Modify check memory; a cancel marks the root canceled, so
                // ApplyBegin and ExecuteError also treat the run as canceled.
                if (CheckFreeMemory() == Result.Cancel)
                {
                    this.root.Canceled = true;
                    e.Result = Result.Cancel;
                    return;
                }
            }

            // Runs for every action, including Repair and Uninstall.
            if(CheckApplicationRunning() == Result.Cancel)
            {
                this.root.Canceled = true;
                e.Result = Result.Cancel;
            }
        }

        private Result CheckFreeMemory()
        {
            // The check applies only to a full display with the Server flag set; every other run
            // returns Ok at once.
            if (CustomBA.Model.Command.Display == Display.Full && this.root.EnvironmentType.HasFlag(EnvironmentType.Server))
            {
                // Re-checks after each dialog: with 1.5 GB free the box is shown; if the user
                // frees memory and retries and 2.5 GB is then free, the loop ends with Ok. Only a
                // Cancel answer stops it.
                while (ComputerUtility.GetFreeMemoryInGigaBytes() < 2.0)
                {
                    CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA - not enough memory on machine to continue installation.");
                    String caption = CustomBA.Model.Bundle.Name;
                    String message = CustomBA.Model.Engine.FormatString(Application.Current.Resources["FreeMemoryMessage"].ToString());
                
                    // The native box is marshalled to the dispatcher thread, and Invoke blocks
                    // this handler until the user answers.
                    NativeMessageBoxResult result = CustomBA.Dispatcher.Invoke(() => NativeMethods.MessageBox(
                       this.root.ViewWindowHandle, message, caption, 53));
                    // Close installation if user does not want to free up space or does not have enough memory
                    if (result == NativeMessageBoxResult.Cancel)
                    {
                        return Result.Cancel;
                    }
                }
            }
            return Result.Ok;
        }

        private Result CheckApplicationRunning()
        {
            // Triggers when the application is running or any process runs from the install
            // directory.
            if (AppUtility.IsAppRunning() || AppUtility.DetectProcessInPath(this.root.InstallDirectory))
            {
                CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA - FenvaLio application\\processes are running.");
                String caption = CustomBA.Model.Bundle.Name;
                String message = CustomBA.Model.Engine.FormatString(Application.Current.Resources["ApplicationCloseMessage"].ToString());
                // Only a full display asks; in passive or silent mode this returns Ok and planning
                // continues with the processes still running. In a full display, OK also
                // continues.
                if (CustomBA.Model.Command.Display == Display.Full && MessageBoxResult.Cancel == CustomBA.Dispatcher.Invoke(() =>
                    MessageBox.Show(CustomBA.View, message, caption, MessageBoxButton.OKCancel, MessageBoxImage.None)))
                {
                    return Result.Cancel;
                }
            }
            return Result.Ok;
        }
        private void PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            // The package named by the MbaNetfxPackageId variable is never planned; the Contains
            // check avoids reading a variable that is not defined.
            if (CustomBA.Model.Engine.StringVariables.Contains("MbaNetfxPackageId") &&
                e.PackageId.Equals(CustomBA.Model.Engine.StringVariables["MbaNetfxPackageId"], StringComparison.Ordinal))
            {
                e.State = RequestState.None;
            }
            else if (CustomBA.Model.BundlePackages[e.PackageId].Customizable)
            {
                 RequestState requestedState = CustomBA.Model.BundlePackages[e.PackageId].RequestedState; // original values might be overwritten when the passive action is canceled
                 
		        if (CustomBA.Model.PlannedAction == LaunchAction.Install)
                 {
                     e.State = requestedState;
                     CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA plan: Package - " + e.PackageId + "; Requested state - " + e.State);
                 }
                 else if (CustomBA.Model.PlannedAction == LaunchAction.Modify)
                 {
                     // During Modify, a modifiable package that is present and still requested
                     // Present is planned as Repair rather than Present; any other case, such as
                     // requesting Absent, uses the requested state directly.
                     if (CustomBA.Model.BundlePackages[e.PackageId].IsModifiable && 
                          CustomBA.Model.BundlePackages[e.PackageId].State == DetectionState.Present &&
                          requestedState == RequestState.Present)
                     {
                         e.State = RequestState.Repair;
                     }
                     else
                     {
                         e.State = requestedState;
                     }
                     CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA plan: Package - " + e.PackageId + "; Requested state - " + e.State);
                 }
            }
        }

        private void PlanMsiFeature(object sender, PlanMsiFeatureEventArgs e)
        {
            if (CustomBA.Model.BundlePackages[e.PackageId].Customizable)
            {
                // State is what detection found and RequestedState is what PlanBegin selected;
                // Modify compares the two.
                FeatureState featureState = CustomBA.Model.BundlePackages[e.PackageId].Features[e.FeatureId].State;
                FeatureState featureRequestedState = CustomBA.Model.BundlePackages[e.PackageId].Features[e.FeatureId].RequestedState;

                if (CustomBA.Model.PlannedAction == LaunchAction.Install)
                {
                    e.State = featureRequestedState;
                    CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA plan: Package - " + e.PackageId + "; Feature - " +
                                    e.FeatureId + "; Requested state - " + e.State);
                }
                else if (CustomBA.Model.PlannedAction == LaunchAction.Modify)
                {
                    // For example a feature detected Local and requested Local gets Unknown, so no
                    // change is requested, while one detected Absent and requested Local gets
                    // Local.
                    if (CustomBA.Model.BundlePackages[e.PackageId].IsModifiable &&
                        CustomBA.Model.BundlePackages[e.PackageId].State == DetectionState.Present &&
                        featureState == featureRequestedState)
                    {
                        e.State = FeatureState.Unknown;
                    }
                    else
                    {
                        e.State = featureRequestedState;
                    }
                    CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA plan: Package - " + e.PackageId + "; Feature - " +
                                    e.FeatureId + "; Requested state - " + e.State);
                }
            }
        }

        private void PlanPackageComplete(object sender, PlanPackageCompleteEventArgs e)
        {
            // Only packages whose execute action is Install can need a download.
            if (e.Execute == ActionState.Install)
            {
                BundlePackage package = CustomBA.Model.BundlePackages[e.PackageId];
                // The destination is the package's relative source under the folder the bundle was
                // run from, which is where Exists looks for it.
                var source = Path.Combine(CustomBA.Model.BundleOriginalSourceFolder, package.Source);

                // A download is queued only for customizable packages found neither beside the
                // bundle nor in the cache.
                if (package.Customizable && !package.Exists(CustomBA.Model.BundleOriginalSourceFolder) && !package.IsCached())
                {
                    CustomBA.Model.Engine.Log(LogLevel.Verbose, "Plan download package '" + e.PackageId + "' from Amazon S3 to - " + source);

                    // Add an S3 request
                    AmazonS3Downloader.PlanDownload(source, package.Source);
                }
            }
        }

        private void PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            if (HResult.Succeeded(e.Status))
            {
                // Set before any download starts, so Exit stays disabled during the download as
                // well as during apply.
                this.root.InstallState = InstallationState.Applying;

                if (CustomBA.Model.PlannedAction == LaunchAction.Install ||
                    CustomBA.Model.PlannedAction == LaunchAction.Modify)
                {
                    // With queued downloads, Apply is not called here: the return hands control to
                    // AmazonDownloadComplete, which calls Apply only after a successful download.
                    // Without the return, apply would start before the packages exist.
                    if (AmazonS3Downloader.QueueLength > 0)
                    {
                        CustomBA.Model.Engine.Log(LogLevel.Verbose, "Get download configuration.");
                        Dictionary<string, string> keys = InstallUtility.GetDownloadConfiguration();

                        CustomBA.Model.Engine.Log(LogLevel.Verbose, "Start download packages from Amazon S3.");
                        StatisticsUtility.SendEventAsync("Started Download");

                        // Start Amazon downloader
                        AmazonS3Downloader.DownloadAllAsync(keys);

                        return;
                    }

                    // User-specific files are written before Apply on both paths, and
                    // ApplyComplete deletes them afterwards.
                    InstallUtility.WriteUserSpecificFiles(CustomBA.Model.BundleOriginalSourceFolder, this.root.Email, this.root.EnvironmentType);
                }

                // Start the engine
                CustomBA.Model.Engine.Apply(this.root.ViewWindowHandle);
            }
            else
            {
                // A failed plan records the engine status as the bundle result.
                this.root.InstallState = InstallationState.Failed;
                CustomBA.Model.Result = e.Status;

                if (CustomBA.Model.Command.Display != Display.Full)
                {
                    // On error, we force the display to close.
                    this.FinishInstallation();
                }

                if (CustomBA.Model.PlannedAction == LaunchAction.Install ||
                    CustomBA.Model.PlannedAction == LaunchAction.Modify)
                {
                    // Failure statistics are sent only for Install and Modify, the actions for
                    // which PlanBegin initialized statistics.
                    StatisticsUtility.SendFailureEventAsync(this.root.Canceled);
                }
            }
        }

        private void AmazonDownloadComplete(object sender, DownloadCompleteArgs e)
        {
            // Success continues the flow PlanComplete paused: write the user-specific files, then
            // start apply.
            if (!e.IsCanceled && !e.IsFaulted)
            {
                CustomBA.Model.Engine.Log(LogLevel.Verbose, "Download packages from Amazon S3 was successful.");
                StatisticsUtility.SendEventAsync("Successful Download");

                InstallUtility.WriteUserSpecificFiles(CustomBA.Model.BundleOriginalSourceFolder, this.root.Email, this.root.EnvironmentType);

                CustomBA.Model.Engine.Apply(this.root.ViewWindowHandle);
            }
            else
            {
                // Cancel and fault are reported separately; in both cases the run ends as Failed
                // below.
                if (e.IsCanceled)
                {
                    CustomBA.Model.Engine.Log(LogLevel.Verbose, "Download packages from Amazon S3 was canceled.");
                    CustomBA.Model.Result = HResult.HResultFromWin32(Win32Error.ERROR_INSTALL_USEREXIT);
                    StatisticsUtility.SendEventAsync("Download cancelled");
                }
                else if (e.IsFaulted)
                {
                    CustomBA.Model.Engine.Log(LogLevel.Verbose, "Download packages from Amazon S3 was failed.");
                    CustomBA.Model.Engine.Log(LogLevel.Verbose, "EXCEPTION: " + e.Exception);
                    StatisticsUtility.SendEventAsync("Download failed");
                    // The result is the exception's HResult, and the failure text joins the
                    // resource message with the exception message.
                    CustomBA.Model.Result = e.Exception.HResult;
                    this.FailureMessage = $"{Application.Current.Resources["DownloadErrorMessage"]} - {e.Exception.Message}";
                    root.DownloadFailed = true;
                }

                // No apply happens after a canceled or faulted download.
                this.root.InstallState = InstallationState.Failed;

                if (CustomBA.Model.Command.Display != Display.Full)
                {
                    // On error, we force the display to close.
                    this.FinishInstallation();
                }

                StatisticsUtility.SendFailureEventAsync(this.root.Canceled);
            }
        }

        private void ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            // Clear the list of retries.
            this.downloadRetries.Clear();

            // A cancel set while planning or downloading, or by ExecuteError, cancels apply at its
            // start.
            if (this.root.Canceled)
            {
                e.Result = Result.Cancel;
            }
        }

        private void ExecuteError(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            // The lock serializes error handling, so concurrent errors read and set Canceled and
            // Message one at a time.
            lock (this)
            {
                // Once the root is canceled, every later error is answered with Cancel, and an
                // engine-reported cancel or user exit sets Canceled too.
                if (this.root.Canceled || e.ErrorCode == Win32Error.ERROR_CANCELLED || e.ErrorCode == Win32Error.ERROR_INSTALL_USEREXIT)
                {
                    Message =
                        Application.Current.Resources["RootViewErrorCode"].ToString() + " " + e.ErrorCode + ". " + e.ErrorMessage + ". " +
                        Application.Current.Resources["RootViewErrorCancel"].ToString();

                    this.root.Canceled = true;
                    e.Result = Result.Cancel;

                }
                else
                {
                    // For other errors only a full display prompts; in passive or silent runs
                    // e.Result keeps the engine's default.
                    Message = e.ErrorMessage;

                    if (Display.Full == CustomBA.Model.Command.Display)
                    {
                        if (ErrorType.HttpServerAuthentication == e.ErrorType || ErrorType.HttpProxyAuthentication == e.ErrorType)
                        {
                            // Ask to try again for HTTP authentication failures.
                            e.Result = Result.TryAgain;
                        }
                        else if (!this.root.ShowInternalUIForCurrentPackage)
                        {
                            // Use UI hint sent from the engine to decide type of message box to display to the user; default is to
                            // display an error dialog.
                            string caption = CustomBA.Model.Bundle.Name;

                            if (root.CurrentPackage != null)
                            {
                                caption = root.CurrentPackage.Name;
                            }

                            int uiOptions = e.UIHint;
                            // Trace: a hint of 0 has no bits under 0xF0, so 16 is ORed in and the
                            // options become 16; a hint of 0x31 already has bits there and stays
                            // 0x31.
                            if ((uiOptions & 0xF0) == 0) // detect if the engine didn't sent an uiOptions with a specific type of messagebox use the default error handler.
                            {
                                uiOptions |= 16;
                            }

                            CustomBA.View.Dispatcher.Invoke(() =>
                            {
                                // Invoke blocks until the user answers, and the button chosen
                                // becomes the engine's result for this error.
                                e.Result = NativeMethods.MessageBox(this.root.ViewWindowHandle, e.ErrorMessage, caption, uiOptions);
                            });
                        }
                    }
                }
            }
        }

        private void ResolveSource(object sender, ResolveSourceEventArgs e)
        {
            int count = 0;
            // A new id leaves count at 0. Trace: calls one to three see counts 0, 1, 2 and return
            // Download when a download source exists; the fourth sees 3 and returns Ok. An empty
            // source returns Ok on the first call.
            this.downloadRetries.TryGetValue(e.PackageOrContainerId, out count);

            // Track that we received this event for this package.
            this.downloadRetries[e.PackageOrContainerId] = count + 1;

            // Never retry more than 3 times for any particular package since it might be e.g. a non-existent payload.
            e.Result = count < 3 && !String.IsNullOrEmpty(e.DownloadSource) ? Result.Download : Result.Ok;
        }

        private void ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // Status and restart result are kept on the model for when the bootstrapper exits.
            CustomBA.Model.Result = e.Status;
            CustomBA.Model.RestartResult = e.Restart;

            if (CustomBA.Model.PlannedAction == LaunchAction.Install ||
                CustomBA.Model.PlannedAction == LaunchAction.Modify)
            {
                // Bundle state and the package list are saved only after a successful Install or
                // Modify.
                if (HResult.Succeeded(e.Status))
                {
                    // Save current installation state
                    BundleUtility.SaveBundleState(CustomBA.Model.Bundle);

                    // Save packages which installed with Wix Engine
                    BundleUtility.SaveBundlePackagesList(CustomBA.Model.Bundle);

                    StatisticsUtility.SendSuccessEventAsync();
                }
                else
                {
                    StatisticsUtility.SendFailureEventAsync(this.root.Canceled);
                }
            }

            // User-specific files are removed after every apply, whatever the action or outcome.
            InstallUtility.DeleteUserSpecificFiles(CustomBA.Model.BundleOriginalSourceFolder);

            // A failed Install over an older version where any package already ran tries to
            // reinstall the previous bundle. When that returns true, this method returns early: no
            // finish, and InstallState stays Applying until LaunchApprovedExeComplete sets Failed.
            if (!HResult.Succeeded(e.Status) && (CustomBA.Model.PlannedAction == LaunchAction.Install) && (this.root.DetectState == DetectionState.Older))
            {
                if (CustomBA.Model.BundlePackages.Values.Any(pkg => pkg.Executed))
                {
                    // Reinstall previous version
                    CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA: reinstall previous bundle.");

                    // The progress text shows the product's short name with the previous bundle's
                    // version.
                    this.root.ProgressViewModel.Message = CustomBA.Model.ProductShortName + " " + CustomBA.Model.Bundle.RelatedBundle.Version;
                    if (BundleUtility.ReinstallPreviousBundle(CustomBA.Model.Bundle.RelatedBundle, this.root.ViewWindowHandle))
                    {
                        return;
                    }
                }
            }

            // A non-full display always closes; a full display closes here only after a successful
            // UpdateReplace, otherwise the window stays open to show the result.
            if (CustomBA.Model.Command.Display != Display.Full)
            {
                FinishInstallation();
            }
            else
            {
                // Inline UI updates UI without restart
                if (HResult.Succeeded(e.Status) && LaunchAction.UpdateReplace == CustomBA.Model.PlannedAction)
                {
                    // The bundle is updated, no reboot required ...
                    CustomBA.Model.Engine.Log(LogLevel.Verbose, "Automatically closing the window since update successful.");

                    FinishInstallation();
                }
            }

            // Still runs after FinishInstallation, because in full and passive modes the window
            // close is only queued on the dispatcher.
            this.root.InstallState = HResult.Succeeded(e.Status) ? InstallationState.Applied : InstallationState.Failed;
        }

        private void Shutdown(object sender, ShutdownEventArgs e)
        {
            // When a restart is required and allowed, the product is not launched; launching needs
            // both the enabled flag and the request.
            if (CustomBA.Model.RestartRequired && CustomBA.Model.RestartAllowed)
            {
                e.Result = Result.Restart;
            }
            else
            {
                if (this.root.LaunchEnabled && this.root.LaunchRequested)
                {
                    CustomBA.LaunchProcess(CustomBA.Model.LaunchProduct, "", "", null, "", System.Diagnostics.ProcessWindowStyle.Normal);
                }
            }
        }

        private void LaunchApprovedExeComplete(object sender, LaunchApprovedExeCompleteArgs e)
        {
            // On success, wait for the spawned executable to complete.
            if (HResult.Succeeded(e.Status))
            {
                CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA: reinstall previous bundle - waiting for the process to complete.");

                // Waits up to one hour for the launched process to exit; a timeout is only logged.
                if (ComputerUtility.WaitProcessIsClosed(e.ProcessId, TimeSpan.FromHours(1)))
                {
                    CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA: reinstall previous bundle - process completed.");
                }
                else
                {
                    CustomBA.Model.Engine.Log(LogLevel.Verbose, "Custom BA: reinstall previous bundle - prematurely interrupt waiting.");
                }
            }

            if (CustomBA.Model.Command.Display != Display.Full)
            {
                FinishInstallation();
            }

            // Ends as Failed whatever e.Status or the wait returned.
            this.root.InstallState = InstallationState.Failed;
        }
        #endregion Methods

        #region Util
        /// <summary>
        /// Full and passive displays queue a close of the view with BeginInvoke, so the caller does
        /// not block; any other display shuts down the dispatcher instead.
        /// </summary>
        private void FinishInstallation()
        {
            if (CustomBA.Model.Command.Display == Display.Full || CustomBA.Model.Command.Display == Display.Passive)
            {
                // Close window asynchronously
                CustomBA.Model.Engine.Log(LogLevel.Verbose, "Automatically closing the window.");

                CustomBA.Dispatcher.BeginInvoke((Action)(() => CustomBA.View.Close()));
            }
            else
            {
                // Close application
                CustomBA.Dispatcher.InvokeShutdown();
            }
        }
        #endregion
    }
}
