using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Wix.ManagedBA.View
{
    /// <summary>
    /// An entry of the feature tree.
    /// </summary>
    public class Node : PropertyNotifyBase
    {
        public ObservableCollection<Node> Children { get; } = new ObservableCollection<Node>();

        public Node Parent { get; set; }
    }

    /// <summary>
    /// A feature tree entry for one selectable item: checked while the root's environment type
    /// holds the item's type; checking or clearing it adds or removes that type.
    /// </summary>
    public class SelectableNode : Node
    {
        private readonly RootViewModel root;

        public SelectableNode(UxSelectableItem item, RootViewModel root)
        {
            this.Item = item;
            this.root = root;
            this.root.PropertyChanged += this.RootPropertyChanged;
        }

        public UxSelectableItem Item { get; private set; }

        public string DisplayName
        {
            get { return this.Item.DisplayName; }
        }

        public bool IsChecked
        {
            get
            {
                return this.Item.ShouldInstall(this.root.EnvironmentType);
            }
            set
            {
                this.root.EnvironmentType = value
                    ? this.root.EnvironmentType | this.Item.EnvironmentType
                    : this.root.EnvironmentType & ~this.Item.EnvironmentType;
            }
        }

        private void RootPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(RootViewModel.EnvironmentType))
            {
                OnPropertyChanged(nameof(IsChecked));
            }
        }
    }
}
