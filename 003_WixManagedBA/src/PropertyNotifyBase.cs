using System.ComponentModel;

namespace Wix.ManagedBA
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the bindings.
    /// </summary>
    public abstract class PropertyNotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
