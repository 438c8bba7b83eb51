using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Wix.ManagedBA
{
    /// <summary>
    /// The installer's window; RootViewModel drives it. Closing it ends CustomBA.Run's dispatcher
    /// loop.
    /// </summary>
    public partial class RootView : Window
    {
        private readonly RootViewModel viewModel;

        public RootView(RootViewModel viewModel)
        {
            this.viewModel = viewModel;
            this.DataContext = viewModel;
            InitializeComponent();

            // The handle exists before the window shows, for the engine calls that need a parent.
            viewModel.ViewWindowHandle = new WindowInteropHelper(this).EnsureHandle();
            this.Closing += viewModel.WindowClosing;
            this.Closed += (sender, e) => this.Dispatcher.InvokeShutdown();
        }

        // PasswordBox.Password is no dependency property, so it is copied by hand both ways.
        private void PasswordBox_Loaded(object sender, RoutedEventArgs e)
        {
            ((PasswordBox)sender).Password = this.viewModel.AdminPassword ?? "";
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.viewModel.AdminPassword = ((PasswordBox)sender).Password;
        }
    }
}
