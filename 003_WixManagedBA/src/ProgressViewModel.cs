/*
 * Turns bootstrapper engine callbacks and S3 download events into a bound percentage and status
 * message, and passes the user's cancel choice back to the engine through each callback's Result.
 * The constructor subscribes every handler to the shared model events and to the root view model's
 * PropertyChanged. Cache and execute percentages are stored separately and averaged over the phase
 * count, so ApplyPhaseCount must set a nonzero count before any cache or execute progress arrives.
 * Every handler locks this instance, and message boxes are shown through the view's dispatcher.
 */
using System;
using System.Windows;
using System.ComponentModel;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Wix.ManagedBA
{
	public class ProgressViewModel : PropertyNotifyBase
	{
		// injected 
		private RootViewModel root;

		// working properties
		private int progressPhases;
		private int progress;
		/// <summary>
		/// Each of these two holds 0 to 100 for its own phase, and Progress is their sum divided by
		/// progressPhases; for example, with 2 phases, cache at 100 and execute at 50, Progress is
		/// 150 / 2 = 75.
		/// </summary>
		private int cacheProgress;
		private int executeProgress;

		// state properties
		private string message;

		// constructor
		public ProgressViewModel(RootViewModel root)
		{
			this.root = root;
			this.root.PropertyChanged += this.RootPropertyChanged;

			// init the event handlers
			CustomBA.Model.Bootstrapper.ExecuteMsiMessage += this.ExecuteMsiMessage;
			CustomBA.Model.Bootstrapper.ExecutePackageBegin += this.ExecutePackageBegin;
			CustomBA.Model.Bootstrapper.ExecutePackageComplete += this.ExecutePackageComplete;
			CustomBA.Model.Bootstrapper.ExecuteProgress += this.ApplyExecuteProgress;
			CustomBA.Model.Bootstrapper.ApplyPhaseCount += this.ApplyPhaseCount;
			CustomBA.Model.Bootstrapper.PlanBegin += this.PlanBegin;
			CustomBA.Model.Bootstrapper.Progress += this.ApplyProgress;
			CustomBA.Model.Bootstrapper.CacheBegin += this.CacheBegin;
			CustomBA.Model.Bootstrapper.CacheAcquireProgress += this.CacheAcquireProgress;
			CustomBA.Model.Bootstrapper.CacheComplete += this.CacheComplete;
			AmazonS3Downloader.DownloadProgressEvent += this.AmazonDownloadProgress;
		}

		// properties to bind to
		public bool ProgressEnabled { get { return this.root.InstallState == InstallationState.Applying; } }
		/// <summary>
		/// Setting an equal value raises no PropertyChanged, so repeated identical updates from the
		/// engine cause no rebinding.
		/// </summary>
		public int Progress
		{
			get { return this.progress; }
			set
			{
				if (this.progress != value)
				{
					this.progress = value;
					this.OnPropertyChanged("Progress");
				}
			}
		}

		public string Message
		{
			get { return this.message; }
			set
			{
				if (this.message != value)
				{
					this.message = value;
					this.OnPropertyChanged("Message");
				}
			}
		}

		private void RootPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if ("InstallState" == e.PropertyName)
			{
				// raise property changed because ProgressEnabled property based on root.InstallState
				this.OnPropertyChanged("ProgressEnabled");
			}
		}

		private void PlanBegin(object sender, PlanBeginEventArgs e)
		{
			lock (this)
			{
				this.Message = Application.Current.Resources["OverallProgressPackageText"].ToString();
			}
		}

		private void ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
		{
			lock (this)
			{
				// A native message box is shown only for warning or user messages, with full
				// display, and when the package is not showing its own UI. Otherwise the engine's
				// result is kept unless the user has canceled.
				if (Display.Full == CustomBA.Model.Command.Display && (InstallMessage.Warning == e.MessageType || InstallMessage.User == e.MessageType) && !this.root.ShowInternalUIForCurrentPackage)
				{
					string caption = CustomBA.Model.Bundle.Name;
					if (this.root.CurrentPackage != null)
					{
						caption = this.root.CurrentPackage.Name;
					}

					// Invoke waits for the dispatcher, so e.Result holds the button the user chose
					// before the handler returns to the engine.
					CustomBA.View.Dispatcher.Invoke(new Action(() => e.Result = NativeMethods.MessageBox(this.root.ViewWindowHandle, e.Message, caption, e.DisplayParameters)));
				}
				else
				{
					e.Result = this.root.Canceled ? Result.Cancel : e.Result;
				}
			}
		}

		private void ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
		{
			lock (this)
			{
				BundlePackage package;
				// A known package becomes the current package and names the message. A matching
				// related bundle turns cancel off and shows the product name with that bundle's
				// version. Any other id is shown as is.
				if (CustomBA.Model.BundlePackages.TryGetValue(e.PackageId, out package) && package != null)
				{
					this.root.CurrentPackage = package;
					this.Message = package.Name;
				}
				else if (CustomBA.Model.Bundle.RelatedBundle != null && CustomBA.Model.Bundle.RelatedBundle.Id == e.PackageId)
				{
					this.root.CancelEnabled = false;
					this.Message = CustomBA.Model.ProductShortName + " " + CustomBA.Model.Bundle.RelatedBundle.Version;
				}
				else
				{
					this.Message = e.PackageId;
				}

				if (!e.ShouldExecute)
				{
					// if the package isn't going to execute then cancel should be disabled (the best we can do)
					this.root.CancelEnabled = false;
					// Marks the run as rolling back whenever a package is announced but will not
					// execute.
					this.root.Rollback = true;
				}

				if (e.ShouldExecute)
				{
					// Only packages that actually execute are recorded as the last executed one.
					StatisticsUtility.LastExecutedPackage = e.PackageId;
				}

				e.Result = this.root.Canceled ? Result.Cancel : Result.None;
			}
		}

		private void ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
		{
			lock (this)
			{

				if (this.root.CurrentPackage != null)
				{
					this.root.CurrentPackage.Executed = true;
				}

				// Cleared after each package, so later MSI message captions fall back to the
				// bundle name.
				this.root.CurrentPackage = null;
				e.Result = this.root.Canceled ? Result.Cancel : e.Result;
			}
		}

		private void AmazonDownloadProgress(object sender, DownloadProgressArgs e)
		{
			lock (this)
			{
				// The 100L makes the multiply run in long arithmetic before the divide, so byte
				// counts above int range still work; 500 of 2000 bytes gives 25.
				this.Progress = (int) (100L * e.TransferredBytes / e.TotalBytes);
				this.Message = string.Format("{0} - {1} / {2} ({3}%)", Application.Current.Resources["ProgressViewDownloadResources"].ToString(), GetBytesRepresentation(e.TransferredBytes), GetBytesRepresentation(e.TotalBytes), Progress);
				if (this.root.Canceled)
				{
					// The download is stopped from inside its own progress callback once the user
					// cancels.
					AmazonS3Downloader.Cancel();
				}
			}
		}

		private void ApplyPhaseCount(object sender, ApplyPhaseCountArgs e)
		{
			lock (this)
			{
				this.progressPhases = e.PhaseCount;
				// A new apply run starts the bar and message from empty.
				this.Progress = 0;
				this.Message = "";
			}
		}

		private void ApplyProgress(object sender, ProgressEventArgs e)
		{
			lock (this)
			{
				e.Result = this.root.Canceled ? Result.Cancel : Result.None;
			}
		}

		private void CacheBegin(object sender, CacheBeginEventArgs e)
		{
			lock (this)
			{
				this.Progress = 0;
				this.Message = Application.Current.Resources["ProgressViewCacheBegin"].ToString();
				e.Result = this.root.Canceled ? Result.Cancel : Result.None;
			}
		}

		private void CacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
		{
			lock (this)
			{
				this.cacheProgress = e.OverallPercentage;
				// With 1 phase and cache at 40, Progress is 40; with 2 phases it is 20 until
				// execute progress adds to it.
				this.Progress = (this.cacheProgress + this.executeProgress) / this.progressPhases;
				e.Result = this.root.Canceled ? Result.Cancel : Result.None;
			}
		}

		private void CacheComplete(object sender, CacheCompleteEventArgs e)
		{
			lock (this)
			{
				// Cache is set to a full 100 here, so its whole share counts even if the last
				// acquire progress reported less.
				this.cacheProgress = 100;
				this.Progress = (this.cacheProgress + this.executeProgress) / this.progressPhases;
				this.Message = Application.Current.Resources["ProgressViewCacheComplete"].ToString();
			}
		}

		private void ApplyExecuteProgress(object sender, ExecuteProgressEventArgs e)
		{
			lock (this)
			{
				this.executeProgress = e.OverallPercentage;
				this.Progress = (this.cacheProgress + this.executeProgress) / this.progressPhases;
				if (Display.Embedded == CustomBA.Model.Command.Display)
				{
					// In embedded mode the parent process receives both the package percentage and
					// the combined overall percentage.
					CustomBA.Model.Engine.SendEmbeddedProgress(e.ProgressPercentage, this.Progress);
				}

				if (this.root.Canceled && (LaunchAction.Install != CustomBA.Model.PlannedAction || DetectionState.Older != root.DetectState))
				{
					// We must inform BA to stop Bootstrapper.Apply to enforce overall progress finish. 
					// When uninstall older version during update the "cancel" this BA dialog must not lead to Engine stop, 
					// since this can cause System restore point failure.
					e.Result = Result.Cancel;
				}
			}
		}

		private String GetBytesRepresentation(long bytes)
		{
			// The size limits are decimal but the divisions use 1024 with integer math, so 999
			// gives "999 Bytes", 1500 gives "1 KB", 5,000,000 gives "4 MB", and 2,000,000,000
			// gives about 1.86 GB rounded to two decimals.
			if (bytes < 1000)
			{
				return bytes + " Bytes";
			}
			
			if (bytes < 1000000)
			{
				return bytes / 1024 + " KB";
			}

			if (bytes < 1000000000)
			{
				return bytes / 1024 / 1024 + " MB";
			}
			else
			{
				return Math.Round((bytes / 1024f / 1024f / 1024f), 2) + " GB";
			}
		}
	}
}
