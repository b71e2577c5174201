// Stand-in for Syncfusion.Windows.Tools.Controls (Syncfusion.Tools.WPF, paid and not served): the list, combo, toolbar and window controls the program uses, built on WPF's own controls.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Tools.Controls")]

namespace Syncfusion.Windows.Tools.Controls
{
    public class ItemCheckedEventArgs : RoutedEventArgs
    {
        public ItemCheckedEventArgs(object? item, bool isChecked) { Item = item; Checked = isChecked; }
        public object? Item { get; }
        public bool Checked { get; }
    }

    /// <summary>A list whose selected items are its ticked items.</summary>
    public class CheckListBox : ListBox
    {
        public CheckListBox() { SelectionMode = SelectionMode.Multiple; }
        public bool IsCheckOnFirstClick { get; set; }
        /// <summary>The ticked items; setting it ticks exactly the given items.</summary>
        public new IList SelectedItems
        {
            get => base.SelectedItems;
            set
            {
                base.SelectedItems.Clear();
                foreach (var item in value ?? Array.Empty<object>())
                    base.SelectedItems.Add(item);
            }
        }
        public event EventHandler<ItemCheckedEventArgs>? ItemChecked;
        protected override DependencyObject GetContainerForItemOverride() => new CheckListBoxItem();
        protected override bool IsItemItsOwnContainerOverride(object item) => item is CheckListBoxItem;
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            foreach (var item in e.AddedItems) ItemChecked?.Invoke(this, new ItemCheckedEventArgs(item, true));
            foreach (var item in e.RemovedItems) ItemChecked?.Invoke(this, new ItemCheckedEventArgs(item, false));
        }
    }

    public class CheckListBoxItem : ListBoxItem { }

    /// <summary>A combo box that can hold several selected items.</summary>
    public class ComboBoxAdv : ComboBox
    {
        public bool AllowMultiSelect { get; set; }
        public IList SelectedItems { get; set; } = new List<object>();
        public string DefaultText { get; set; } = "";
    }

    public class ToolBarAdv : ToolBar { }

    public class ColorPickerPalette : ComboBox
    {
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(nameof(Color), typeof(Color), typeof(ColorPickerPalette),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    }

    public class RibbonWindow : Window { }

    public class TabItemExt : TabItem { }

    public class AfterLabelEditEventArgs : EventArgs
    {
        public AfterLabelEditEventArgs(TabItemExt tabItem, object headerAfterEdit) { TabItem = tabItem; HeaderAfterEdit = headerAfterEdit; }
        public TabItemExt TabItem { get; }
        public object HeaderAfterEdit { get; }
    }

    public class CloseTabEventArgs : EventArgs
    {
        public TabItemExt? TargetTabItem { get; set; }
    }

    /// <summary>A tab control that reports index changes as a property change; in-place renaming of headers is not drawn here.</summary>
    public class TabControlExt : TabControl
    {
        public bool EnableLabelEdit { get; set; }
        public event EventHandler<AfterLabelEditEventArgs>? AfterLabelEdit;
        public event PropertyChangedCallback? SelectedIndexChanged;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SelectedIndexChanged?.Invoke(this, new DependencyPropertyChangedEventArgs(SelectedIndexProperty, -1, SelectedIndex));
        }
    }
    /// <summary>A separator between ribbon items.</summary>
    public class RibbonSeparator : Separator { }
    /// <summary>A ribbon button captioned by its Label.</summary>
    public class RibbonButton : Button
    {
        public string? Label { get => Content as string; set => Content = value; }
    }
}

// Namespaces the callers import without using a type from them: each holds one internal marker so it exists.
namespace Syncfusion.Windows.Tools { internal static class NamespaceMarker { } }
namespace Syncfusion.Windows.Tools.Controls.Notifications { internal static class NamespaceMarker { } }
namespace Syncfusion.Windows.Tools.Implementation { internal static class NamespaceMarker { } }
