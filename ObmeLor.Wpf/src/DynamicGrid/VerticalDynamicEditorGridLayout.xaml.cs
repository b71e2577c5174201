/*
 * Lays out a dynamic editor with edit pages in an upper tab control and all other pages in a lower
 * one. LoadPages sorts pages by PageType, then Order, then caption, and places them. It also
 * records the largest minimum sizes, so TotalWidth and TotalHeight can report the space needed.
 * Selecting a tab in either control passes its page to SelectPage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.DynamicGrid;

public partial class VerticalDynamicEditorGridLayout : DynamicEditorGridLayout
{
    private double _totalWidth;
    private double _editorHeight;
    private double _pageHeight;

    public override bool TabStripVisible { get => Editors.TabStripVisible; set => Editors.TabStripVisible = value; }

    public override double TotalWidth => _totalWidth;
    public override double TotalHeight => _editorHeight + _pageHeight;

    public GridLength EditorHeight
    {
        get => EditorRow.Height;
        set => EditorRow.Height = value;
    }

    public VerticalDynamicEditorGridLayout()
    {
        InitializeComponent();
    }

    public override void LoadPages(IEnumerable<IDynamicEditorPage> pages)
    {
        Editors.Items.Clear();
        OtherPages.Items.Clear();
        
        foreach (var page in pages.OrderBy(x=>x.PageType).ThenBy(x=>x.Order).ThenBy(x=>x.Caption()))
        {
            var tabItem = new DynamicTabItem();
            tabItem.Header = page.Caption();
            
            if (page is FrameworkElement element)
                element.Margin = new Thickness(0, 2, 0, 0);
            
            tabItem.Content = page;
            var minSize = page.MinimumSize();
            // Edit pages set the width and the upper height, while other pages only add to the
            // lower height. For example, edit pages needing 300 and 420 high, plus one other page
            // needing 200, give a TotalHeight of 620.
            if (page is DynamicEditorGrid.DynamicEditPage)
            {
                Editors.Items.Add(tabItem);
                _editorHeight = Math.Max(_editorHeight, minSize.Height);
                _totalWidth = Math.Max(_totalWidth, minSize.Width);
            }
            else
            {
                OtherPages.Items.Add(tabItem);
                _pageHeight = Math.Max(_pageHeight, minSize.Height);
            }
        }

        Editors.SelectedIndex = 0;
    }

    /// <summary>
    /// True while SelectPage runs, so selection changes raised during that time are ignored instead
    /// of re-entering.
    /// </summary>
    private bool bChanging = false;
    private void Editors_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (bChanging)
            return;
        
        // SelectionChanged bubbles up from controls inside the pages, so only events raised by the
        // two tab controls themselves are acted on.
        if ((ReferenceEquals(e.OriginalSource, Editors) || ReferenceEquals(e.OriginalSource, OtherPages)) &&
            e.OriginalSource is DynamicTabControl tabControl)
        {
            if (tabControl.SelectedItem is DynamicTabItem tabItem)
            {
                bChanging = true;
                try
                {
                    if (tabItem is not null && tabItem.Content is IDynamicEditorPage page)
                        SelectPage(page);
                }
                finally
                {
                    bChanging = false;
                }
            }
        }
    }

    private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Caps the editor row so about 50 pixels stay for the lower page tabs. A grid under 50
        // high gives a cap of zero.
        EditorRow.MaxHeight = Math.Max(0, e.NewSize.Height - 50);
    }
}
