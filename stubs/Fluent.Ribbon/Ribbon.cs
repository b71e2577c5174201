// Stand-in for Fluent.Ribbon (not served): a plain ribbon on WPF's own controls. The ribbon is a tab control of
// RibbonTabItems, each showing its RibbonGroupBoxes side by side; buttons show their large icon over their header.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("urn:fluent-ribbon", "Fluent")]

namespace Fluent
{
    /// <summary>
    /// Fluent's RibbonWindow draws its own title bar with the ribbon in it; this stub is a plain
    /// WPF window.
    /// </summary>
    public class RibbonWindow : Window
    {
    }

    [ContentProperty(nameof(Tabs))]
    public class Ribbon : TabControl
    {
        public Ribbon()
        {
            ItemsSource = Tabs;
        }

        public ObservableCollection<RibbonTabItem> Tabs { get; } = new();

        public RibbonTabItem? SelectedTabItem
        {
            get => SelectedItem as RibbonTabItem;
            set => SelectedItem = value;
        }

        /// <summary>A collapsed ribbon shows its tab headers only.</summary>
        public bool IsCollapsed
        {
            get => _collapsed;
            set
            {
                _collapsed = value;
                foreach (var tab in Tabs)
                    tab.GroupsPanel.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        private bool _collapsed;
    }

    [ContentProperty(nameof(Groups))]
    public class RibbonTabItem : TabItem
    {
        internal readonly StackPanel GroupsPanel = new() { Orientation = Orientation.Horizontal };

        public RibbonTabItem()
        {
            Content = GroupsPanel;
            Groups.CollectionChanged += (_, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Reset)
                    GroupsPanel.Children.Clear();
                foreach (RibbonGroupBox group in e.OldItems ?? Array.Empty<RibbonGroupBox>())
                    GroupsPanel.Children.Remove(group);
                foreach (RibbonGroupBox group in e.NewItems ?? Array.Empty<RibbonGroupBox>())
                    GroupsPanel.Children.Add(group);
            };
        }

        public ObservableCollection<RibbonGroupBox> Groups { get; } = new();
    }

    /// <summary>A captioned group of ribbon items laid out in a row.</summary>
    public class RibbonGroupBox : HeaderedItemsControl
    {
        public RibbonGroupBox()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(StackPanel)) { });
            ItemsPanel.VisualTree.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BorderBrushProperty, Brushes.LightGray);
            border.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0));
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetValue(ContentPresenter.ContentSourceProperty, "Header");
            header.SetValue(DockPanel.DockProperty, Dock.Bottom);
            header.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            panel.AppendChild(header);
            panel.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            border.AppendChild(panel);
            Template = new ControlTemplate(typeof(RibbonGroupBox)) { VisualTree = border };
        }

        /// <summary>The dialog launcher is not drawn; the flag is kept.</summary>
        public bool IsLauncherVisible { get; set; }
    }

    /// <summary>Shows the large icon (an element or an image source) above the header.</summary>
    internal static class RibbonContent
    {
        public static object Build(object? icon, object? header)
        {
            var panel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(2) };
            var image = icon switch
            {
                ImageSource source => new Image { Source = source, Width = 32, Height = 32 },
                UIElement element when VisualTreeHelper.GetParent(element) == null && LogicalTreeHelper.GetParent(element) == null => element,
                _ => null
            };
            if (image is FrameworkElement sized && double.IsNaN(sized.Height))
                sized.Height = 32;
            if (image != null)
                panel.Children.Add(image);
            panel.Children.Add(new TextBlock { Text = header?.ToString() ?? "", HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            return panel;
        }

        public static void Refresh(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Button button)
                button.Content = Build(button.LargeIcon ?? button.Icon, button.Header);
            else if (d is DropDownButton drop)
                drop.Icon = drop.LargeIcon is ImageSource source ? new Image { Source = source, Width = 16, Height = 16 } : drop.LargeIcon;
        }
    }

    /// <summary>
    /// Every button here is laid out at Fluent's large size, icon over header, and there is no Size
    /// property to choose another.
    /// </summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(nameof(Header), typeof(object), typeof(Button), new PropertyMetadata(null, RibbonContent.Refresh));
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(object), typeof(Button), new PropertyMetadata(null, RibbonContent.Refresh));
        public static readonly DependencyProperty LargeIconProperty = DependencyProperty.Register(nameof(LargeIcon), typeof(object), typeof(Button), new PropertyMetadata(null, RibbonContent.Refresh));

        public object? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public object? LargeIcon { get => GetValue(LargeIconProperty); set => SetValue(LargeIconProperty, value); }
    }

    /// <summary>A menu header whose items drop down when it is clicked.</summary>
    public class DropDownButton : System.Windows.Controls.MenuItem
    {
        /// <summary>
        /// Fluent's DropDownButton is a ribbon button with its own popup; in this stub it is a WPF
        /// menu item.
        /// </summary>
        public static readonly DependencyProperty LargeIconProperty = DependencyProperty.Register(nameof(LargeIcon), typeof(object), typeof(DropDownButton), new PropertyMetadata(null, RibbonContent.Refresh));

        public object? LargeIcon { get => GetValue(LargeIconProperty); set => SetValue(LargeIconProperty, value); }

        public event EventHandler? DropDownOpened;

        protected override void OnSubmenuOpened(RoutedEventArgs e)
        {
            DropDownOpened?.Invoke(this, EventArgs.Empty);
            base.OnSubmenuOpened(e);
        }

        /// <summary>An empty drop-down is filled by its DropDownOpened handlers before it opens.</summary>
        protected override void OnClick()
        {
            if (Items.Count == 0)
            {
                DropDownOpened?.Invoke(this, EventArgs.Empty);
                if (Items.Count > 0)
                    IsSubmenuOpen = true;
            }
            base.OnClick();
        }
    }

    /// <summary>A drop-down button whose header also runs Click.</summary>
    public class SplitButton : DropDownButton
    {
    }

    public class MenuItem : System.Windows.Controls.MenuItem
    {
    }

    public class ContextMenu : System.Windows.Controls.ContextMenu
    {
    }

    public class Label : System.Windows.Controls.Label
    {
    }
}
