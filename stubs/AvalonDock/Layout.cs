// Stand-in for AvalonDock (not served): a dock pane is a tab control of its anchorables, which cannot be floated,
// auto-hidden or serialised. The program imports two namespaces it takes nothing from: each holds one internal
// marker so that the namespace exists in this assembly.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace AvalonDock.Controls
{
    internal static class NamespaceMarker
    {
    }
}

namespace AvalonDock.Layout.Serialization
{
    internal static class NamespaceMarker
    {
    }
}

namespace AvalonDock.Layout
{
    [ContentProperty(nameof(Children))]
    public class LayoutAnchorablePane : TabControl
    {
        public LayoutAnchorablePane()
        {
            ItemsSource = Children;
        }

        public ObservableCollection<LayoutAnchorable> Children { get; } = new();

        public void RemoveChild(LayoutAnchorable child) => Children.Remove(child);
    }

    /// <summary>A titled tab of a dock pane; the selected one is the active one.</summary>
    public class LayoutAnchorable : TabItem
    {
        public string? Title
        {
            get => Header as string;
            set => Header = value;
        }

        public bool IsActive => IsSelected;

        /// <summary>As in the layout model: visible while not hidden, whether or not its tab is the one shown.</summary>
        public new bool IsVisible => Visibility != Visibility.Collapsed;

        public event EventHandler? IsActiveChanged;

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            IsActiveChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
            IsActiveChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
