/*
 * Lays out a bill editor in three areas. The bill-document grid goes into DocumentControl, edit
 * pages become tabs in Editors, and every other page becomes a tab in OtherPages. A tab selected
 * in either tab control passes its page to SelectPage, and the bChanging flag blocks re-entry
 * while that runs. Resizing the document area sets the grid's row height to the new width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for SupplierBillEditDocumentLayout.xaml
    /// </summary>
    public partial class SupplierBillEditDocumentLayout : DynamicEditorGridLayout, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// True only while SelectPage runs from a tab change, so any nested selection change it
        /// causes is ignored.
        /// </summary>
        private Boolean bChanging = false;

        /// <summary>
        /// Reads and writes the Editors tab strip only; OtherPages is not affected.
        /// </summary>
        public override bool TabStripVisible
        {
            get
            {
                return Editors.TabStripVisible;
            }
            set
            {
                Editors.TabStripVisible = value;
            }
        }

        public override double TotalWidth
        {
            get
            {
                return 0;
            }
        }

        public override double TotalHeight
        {
            get
            {
                return 0;
            }
        }

        public SupplierBillEditDocumentLayout() 
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both tab controls and the document area are cleared first, so pages from an earlier call
        /// do not remain.
        /// </summary>
        public override void LoadPages(IEnumerable<IDynamicEditorPage> pages)
        {
            Editors.Items.Clear();
            OtherPages.Items.Clear();

            // Reset the document control
            DocumentControl.Content = null;

            // Pages are ordered by type, then order, then caption. If more than one document grid
            // appears, each replaces the last in DocumentControl and no tab is made for it.
            foreach (var page in pages.OrderBy(x => x.PageType).ThenBy(x => x.Order).ThenBy(x => x.Caption()))
            {
                if (page is DynamicDocumentGrid<BillDocument, Bill, BillLink> grid)
                {
                    grid.SimpleTemplate = true;
                    DocumentControl.Content = grid;
                    continue;
                }
                
                var item = new DynamicTabItem()
                {
                    Header = page.Caption(),
                    Content = page
                };
                if(page is DynamicEditorGrid.DynamicEditPage)
                    Editors.Items.Add(item);
                else
                    OtherPages.Items.Add(item);
            }
            // After filling, the first tab of each control is selected.
            Editors.SelectedIndex = 0;
            OtherPages.SelectedIndex = 0;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private void Editors_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (bChanging)
                return;
            // SelectionChanged bubbles up from selectors inside the pages, so only changes raised
            // by the two tab controls themselves are handled.
            if (e.OriginalSource == Editors || e.OriginalSource == OtherPages)
            {
                if (e.OriginalSource is not DynamicTabControl tc)
                    return;

                var item = tc.SelectedItem as DynamicTabItem;
                if (item is null)
                    return;

                // The finally block resets the flag even if SelectPage throws, so later tab
                // changes still work.
                bChanging = true;
                try
                {
                    if (item is DynamicTabItem tab)
                    {
                        if (tab.Content is IDynamicEditorPage page)
                        {
                            SelectPage(page);
                        }
                    }
                }
                finally
                {
                    bChanging = false;
                }
            }
        }

        private void DocumentWidthChanged(object sender, SizeChangedEventArgs e)
        {
            if (DocumentControl.Content is DynamicDocumentGrid<BillDocument, Bill, BillLink> grid)
            {
                // The grid's row height is set equal to the area's new width; for example, a
                // 300-wide area gives rows 300 high.
                grid.RowHeight = e.NewSize.Width;
            }
        }
    }
}
