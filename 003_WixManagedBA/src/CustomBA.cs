/*
 * Runs the managed bootstrapper application. Run sets up logging, a WPF Application, the shared
 * Model and Dispatcher, and the root view model. It starts detection unless help was requested,
 * and shows the RootView in passive or full display. It then blocks in the dispatcher loop until
 * shutdown and turns Model.Result and Model.RestartResult into the exit code passed to
 * Engine.Quit. The static Model, View and Dispatcher are set inside Run and read by the static
 * helpers, so those helpers can only work after Run has assigned them. PlanLayout picks a layout
 * folder and then calls Plan, which records the action on the model before the engine plans it.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace Wix.ManagedBA
{
    internal class CustomBA : Microsoft.Tools.WindowsInstallerXml.Bootstrapper.BootstrapperApplication
    {
        public static Model Model { get; private set; }
        public static RootView View { get; private set; }
        public static Dispatcher Dispatcher { get; private set; }

        public void EnsureApplicationResources()
        {
            // Reuses an existing Application; constructing a new one makes it Application.Current,
            // which the next lines rely on.
            if (Application.Current == null)
            {
                new Application();
            }

            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown; // don't shutdown when the dependency install is complete.
            Application.ResourceAssembly = System.Reflection.Assembly.GetExecutingAssembly(); // set the default resource assembly to this assembly.
        }

        public static void OpenLog()
        {
            // Without a WixBundleLog variable nothing is opened; otherwise the log file is passed
            // to Notepad with the open verb.
            if (Model.Engine.StringVariables.Contains("WixBundleLog"))
            {
                var path = Model.Engine.StringVariables["WixBundleLog"];
                LaunchProcess("notepad.exe", path, "open", null);
            }
        }

        public static System.Diagnostics.Process LaunchProcess(
            string targetPath,
            string parameters = "",
            string verb = "",
            string obfuscatedParameters = null,
            string workingDirectory = "",
            System.Diagnostics.ProcessWindowStyle windowsStyle = System.Diagnostics.ProcessWindowStyle.Normal)
        {
            try
            {
                Model.Engine.Log(LogLevel.Verbose, $"Launch '{targetPath}' with parameters '{obfuscatedParameters ?? parameters}'");

                var process = new System.Diagnostics.Process();
                // Shell execute is required for Verb to take effect.
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.FileName = targetPath;
                process.StartInfo.Arguments = parameters;
                process.StartInfo.Verb = verb;
                process.StartInfo.WorkingDirectory = workingDirectory;
                process.StartInfo.WindowStyle = windowsStyle;
                process.Start();
                return process;
            }
            catch (Exception ex)
            {
                Model.Engine.Log(LogLevel.Verbose, $"Exception: {ex.ToString()}");
            }

            return null;
        }

        public static void Plan(LaunchAction action)
        {
            // The model holds the action being planned, so other code can read which action the
            // engine was asked for.
            Model.PlannedAction = action;
            Model.Engine.Plan(Model.PlannedAction);
        }

        public static void PlanLayout()
        {
            var command = Model.Command;

            // First, get the layout directory
            if (string.IsNullOrEmpty(command.LayoutDirectory))
            {
                Model.LayoutDirectory = Directory.GetCurrentDirectory(); // default to the current directory

                // If we are in full display mode, then ask the user for a place to layout
                if (command.Display == Display.Full)
                {
                    var layoutCanceled = false;
                    // Invoke runs the dialog on the UI thread and blocks until it returns, so
                    // layoutCanceled is set before it is read below.
                    Dispatcher.Invoke(new System.Action(() =>
                    {
                        var dialog = new FolderBrowserDialog();
                        dialog.RootFolder = Environment.SpecialFolder.MyComputer;
                        dialog.SelectedPath = Model.LayoutDirectory;
                        var result = dialog.ShowDialog();
                        if (System.Windows.Forms.DialogResult.OK == result)
                        {
                            Model.LayoutDirectory = dialog.SelectedPath;
                        }
                        else
                        {
                            // Cancelling the dialog closes the view once the user confirms the
                            // cancel; then nothing is planned.
                            View.Close();
                            layoutCanceled = !View.IsVisible;
                        }
                    }));
                    if (layoutCanceled)
                        return;
                }
            }
            else
            {
                // A layout directory given on the command line is used as is, with no dialog.
                Model.LayoutDirectory = Model.Command.LayoutDirectory;
            }

            // Plan the provided action
            Plan(Model.Command.Action);
        }

        protected override void Run()
        {
            // The handler only logs the exception; it does not change the exit code.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            Logger.Initialize(Engine);

            int returnCode = 0;
            try
            {
                Engine.Log(LogLevel.Verbose, "Running the Custom WiX BA.");

                // Publishes the display mode name, such as "Full" or "Passive", as a bundle string
                // variable.
                Engine.StringVariables["BootstrapperDisplayMode"] = Command.Display.ToString();

                // Create a new Application *before* creating any windows (views).
                // Prevent aplication shutdown till we've created the main window.
                EnsureApplicationResources();

                // Set model
                Model = new Model(this);

                // Get dispatcher
                Dispatcher = Dispatcher.CurrentDispatcher;

                // Created before detection so help mode can set its state; after the dispatcher
                // loop, its Canceled flag is read for the exit code.
                var rvm = new RootViewModel();

                if (Command.Action != LaunchAction.Help)
                {
                    Engine.Detect();
                }
                else
                {
                    // Help mode skips detection and only marks the view model.
                    rvm.InstallState = InstallationState.Help;
                }

                // Create a main UI in case of passive or full display modes
                if ((Model.Command.Display == Display.Passive) || (Model.Command.Display == Display.Full) )
                {
                    // Display modes other than passive and full run with no window.
                    Engine.Log(LogLevel.Verbose, "Creating a main UI.");
                    View = new RootView(rvm);
                    View.Show();
                }

                // Run the application
                System.Windows.Threading.Dispatcher.Run();

                // Get return code
                returnCode = HResult.HResultToWin32(Model.Result);
                // HResultToWin32 keeps only the low 16 bits, e.g. 0x80070652 becomes 1618; a
                // successful result that the user canceled is reported as 1602 instead.
                if (HResult.Succeeded(Model.Result) && rvm.Canceled)
                {
                    returnCode = Win32Error.ERROR_INSTALL_USEREXIT;
                }

                // A restart outcome overrides every earlier code, including errors and the
                // user-exit code.
                if (Model.RestartResult == ApplyRestart.RestartRequired)
                {
                    returnCode = Win32Error.ERROR_SUCCESS_REBOOT_REQUIRED;
                }
                else if (Model.RestartResult == ApplyRestart.RestartInitiated)
                {
                    returnCode = Win32Error.ERROR_SUCCESS_REBOOT_INITIATED;
                }
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Verbose, $"EXCEPTION: {ex.ToString()}");
                // Any exception during setup or the loop ends the bundle with -1.
                returnCode = -1;
            }

            Engine.Quit(returnCode);
        }

        /// <summary>
        /// Checks bundle conditions in order and stops at the first one that evaluates false,
        /// writing its formatted message into message; when all pass, message is left unchanged.
        /// </summary>
        public static bool EvaluateConditions(ref string message)
        {
            foreach (var cond in Model.Bundle.Conditions)
            {
                if (!Model.Engine.EvaluateCondition(cond.Condition))
                {
                    message = Model.Engine.FormatString(cond.Message);
                    Model.Engine.Log(LogLevel.Verbose, $"Condition failed: {message}");
                    return false;
                }
            }
            return true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var mainException = (e.ExceptionObject as Exception);
            Engine.Log(LogLevel.Verbose, $"EXCEPTION: {mainException.ToString()}");
        }
    }
}
