/*
 * Shows page thumbnails in a dialog and lets the user pick one or several of them. The static
 * SelectPage and SelectPages methods return index 0 without a dialog when given exactly one page.
 * Otherwise they build a Page for each byte array that decodes to an image, host the control in a
 * DynamicContentDialog, and return the chosen input indices. Clicking a thumbnail's border toggles
 * its Page and, in single-select mode, clears the other pages. It then refreshes the Select All
 * label and raises CanSave, which the dialog binds to its save state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using ObmeLor.Core;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor.Panels.Staging
{
    public partial class SelectPagesControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Bindable item for one thumbnail. Index is the position in the caller's byte-array list,
        /// not in Pages.
        /// </summary>
        public class Page : INotifyPropertyChanged
        {
            private bool _isSelected;

            public int Index { get; }

            public BitmapImage Thumbnail { get; }

            public bool IsSelected
            {
                get => _isSelected;
                // Raises PropertyChanged on every set, even when the value does not change.
                set
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }

            public double Width { get; set; }
            public double Height { get; set; }

            public Page(int index, BitmapImage thumbnail)
            {
                Index = index;
                Thumbnail = thumbnail;

                // Calculate thumbnail width/height. We have a maximum width/height of 300px
                var width = thumbnail.Width;
                var height = thumbnail.Height;
                var ratio = width / height;
                // Height is clamped before width, keeping the aspect ratio. For example, a 600x400
                // image has ratio 1.5: height 400 becomes 300 and width 450, then width 450
                // becomes 300 and height 200, giving 300x200.
                if (height > 300)
                {
                    height = 300;
                    width = ratio * height;
                }
                if (width > 300)
                {
                    width = 300;
                    height = width / ratio;
                }
                Width = width;
                Height = height;
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public List<Page> Pages { get; }

        public bool MultiSelect { get; }

        public static readonly Brush SelectedBorderBrush = new SolidColorBrush(Colors.LightBlue);
        /// <summary>
        /// Light blue at alpha 128 of 255, so the selected background is half transparent.
        /// </summary>
        public static readonly Brush SelectedBackgroundBrush = new SolidColorBrush(new Color()
        {
            A = 128,
            R = Colors.LightBlue.R,
            G = Colors.LightBlue.G,
            B = Colors.LightBlue.B
        });
        public static readonly Brush TransparentBrush = new SolidColorBrush(Colors.Transparent);

        /// <summary>
        /// True once at least one page is selected. The dialog's save enablement is bound to this
        /// property.
        /// </summary>
        public bool CanSave => Pages.Any(x => x.IsSelected);

        public DynamicContentDialog.ExtraButton SelectAllButton { get; }

        public SelectPagesControl(List<Page> pages, bool multiSelect)
        {
            Pages = pages;
            MultiSelect = multiSelect;
                    
            // Toggles everything: if any page is unselected, all pages are selected; otherwise all
            // are cleared. The label and CanSave are refreshed afterwards because setting
            // IsSelected does not notify this control.
            SelectAllButton = new DynamicContentDialog.ExtraButton("Select All", button =>
            {
                if (Pages.Any(x => x.IsSelected == false))
                {
                    foreach (var page in Pages)
                    {
                        page.IsSelected = true;
                    }
                }
                else
                {
                    foreach (var page in Pages)
                    {
                        page.IsSelected = false;
                    }
                }
                UpdateSelectButton();
                OnPropertyChanged(nameof(CanSave));
            });

            InitializeComponent();
        }
        /// <summary>
        /// The label reads "Deselect All" only when every page is selected.
        /// </summary>
        private void UpdateSelectButton()
        {
            SelectAllButton.Content = Pages.Any(x => x.IsSelected == false)
                    ? "Select All" : "Deselect All";
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Does nothing unless the clicked element's Tag holds a Page.
            if (sender is FrameworkElement el && el.Tag is Page page)
            {
                page.IsSelected = !page.IsSelected;
                // Runs only when the click selected the page. Deselecting in single-select mode
                // can leave no page selected, which makes CanSave false.
                if (page.IsSelected && !MultiSelect)
                {
                    foreach (var p in Pages)
                    {
                        // Clear all other pages that are selected
                        if (page != p)
                        {
                            p.IsSelected = false;
                        }
                    }
                }

                UpdateSelectButton();
                
                OnPropertyChanged(nameof(CanSave));
            }
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Pages whose bytes fail to decode are dropped by NotNull, so Pages can hold fewer items
        /// than the input list.
        /// </summary>
        private static bool SelectPages(IList< byte[] > pages,[NotNullWhen(true)] out List<int>? pageIndices, bool multiSelect)
        {
            var control = new SelectPagesControl(
                pages.WithIndex()
                    .Select(x =>
                    {
                        var source = ImageUtils.BitmapImageFromBytes(x.Value);
                        if (source == null)
                            return null;
                        return new Page(x.Key, source);
                    })
                    .NotNull()
                    .ToList(), multiSelect);

            var dialog = new DynamicContentDialog(control)
            {
                Title = "Select Documents",
                Width = 800,
                Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            dialog.Bind(DynamicContentDialog.CanSaveProperty, control, x => x.CanSave);
            // Select All is offered only in multi-select mode.
            if (multiSelect)
                dialog.ExtraButtons.Add(control.SelectAllButton);
            
            if( dialog.ShowDialog() == true )
            {
                // The returned numbers are Page.Index, the input indices, so dropped pages do not
                // shift them.
                pageIndices = control.Pages.WithIndex()
                    .Where(x => x.Value.IsSelected)
                    .Select(x => x.Value.Index)
                    .ToList();
                return true;
            }

            pageIndices = null;
            return false;
        }
        
        /// <summary>
        /// A single page returns index 0 without decoding it or showing the dialog.
        /// </summary>
        public static bool SelectPage( IList< byte[] > pages, out int pageIndex )
        {
            if (pages.Count == 1)
            {
                pageIndex = 0;
                return true;
            }

            if (SelectPages(pages, out var pageIndices, false))
            {
                // Takes the first selected index. In single-select mode, clicks leave at most one
                // page selected.
                pageIndex = pageIndices[0];
                return true;
            }

            // On cancel, pageIndex is still 0, so callers must check the return value.
            pageIndex = 0;
            return false;
        }
        
        public static bool SelectPages(IList< byte[] > pages, [NotNullWhen(true)] out List<int>? pageIndices)
        {
            // An empty list does not take this path and opens the dialog with no thumbnails.
            if (pages.Count == 1)
            {
                pageIndices = [0];
                return true;
            }

            return SelectPages(pages, out pageIndices, true);
        }
    }
}
