/*
 * Lays out a supplier bill's dynamic editor pages in three tab controls: edit pages captioned
 * "Dates", all other edit pages, and non-edit pages. It grows stored width and height figures from
 * each page's minimum size to report the layout's total size. PO amount, bill amount, the approval
 * flag and the status are bindable through INotifyPropertyChanged, with the root grid bound to
 * this object. A tab chosen in the editor or other-pages control is passed to SelectPage behind a
 * reentry guard. The approval buttons raise Approve with a status picked from the button's
 * caption.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Generic;

using Selnoto.Classes;

using ObmeLor.DynamicGrid;
using System.Windows.Markup;

namespace PrivaTor
{
    public partial class SupplierBillEditLayout : DynamicEditorGridLayout, INotifyPropertyChanged, IComponentConnector
    {
        /// <summary>
        /// Visibility reads and writes only the Editors tab strip; the Dates and OtherPages strips
        /// are not affected.
        /// </summary>
        public override bool TabStripVisible
        {
            get => Editors.TabStripVisible;
            set => Editors.TabStripVisible = value;
        }

        private double _totalWidth;
        public override double TotalWidth => _totalWidth;

        private double _datesHeight;
        private double _editorHeight;
        private double _pageHeight;

        /// <summary>
        /// Takes the larger of the dates and editor heights and adds the other-pages height, e.g.
        /// 120, 300 and 200 give 500.
        /// </summary>
        public override double TotalHeight => Math.Max(_datesHeight, _editorHeight) + _pageHeight;

        public event Action<BillApprovalStatus> Approve;

        public double POAmount
        {
            get => _poAmount;
            // Setting either amount also raises BillLessThanPO so bindings on that derived flag
            // refresh.
            set { _poAmount = value; OnPropertyChanged(nameof(POAmount)); OnPropertyChanged(nameof(BillLessThanPO)); }
        }

        public double BillAmount
        {
            get => _billAmount;
            set { _billAmount = value; OnPropertyChanged(nameof(BillAmount)); OnPropertyChanged(nameof(BillLessThanPO)); }
        }

        public bool CanApprove
        {
            get => _canApprove;
            set { _canApprove = value; OnPropertyChanged(nameof(CanApprove)); }
        }

        private BillApprovalStatus _status = BillApprovalStatus.UnApproved;
        public BillApprovalStatus Status { get => _status; set{ _status = value; OnPropertyChanged(nameof(Status)); } }

        /// <summary>
        /// Equality counts as not exceeding the PO: bill 100 and PO 100 give true.
        /// </summary>
        public bool BillLessThanPO => BillAmount <= POAmount;

        public SupplierBillEditLayout()
        {
            InitializeComponent();
            // Bindings inside the XAML root grid resolve against this layout's own properties.
            RootGrid.DataContext = this;
        }

        /// <summary>
        /// Each call clears all three tab controls, but the size fields are not reset and only grow
        /// through Math.Max.
        /// </summary>
        public override void LoadPages(IEnumerable<IDynamicEditorPage> pages)
        {
            Editors.Items.Clear();
            OtherPages.Items.Clear();
            Dates.Items.Clear();
            // Sorting by page type, then order, then caption fixes the order in which tabs are
            // added.
            foreach (var page in pages.OrderBy(x => x.PageType).ThenBy(x => x.Order).ThenBy(x => x.Caption()))
            {
                var tab = new DynamicTabItem();
                tab.Header = page.Caption();
                if (page is FrameworkElement fe)
                    fe.Margin = new Thickness (0, 2, 0, 0);
                tab.Content = page;

                var pageSize = page.MinimumSize();

                // Edit pages go to Dates or Editors by caption; only non-edit pages feed
                // _pageHeight, and only editor pages feed _totalWidth.
                if (page is ObmeLor.DynamicGrid.DynamicEditorGrid.DynamicEditPage)
                {
                    if (page.Caption() == "Dates")
                    {
                        Dates.Items.Add(tab);
                        _datesHeight = Math.Max(_editorHeight, pageSize.Height);
                    }
                    else
                    {
                        Editors.Items.Add(tab);
                        _editorHeight = Math.Max(_editorHeight, pageSize.Height);
                        _totalWidth = Math.Max(_totalWidth, pageSize.Width);
                    }
                }
                else
                {
                    OtherPages.Items.Add(tab);
                    _pageHeight = Math.Max(_pageHeight, pageSize.Height);
                }
            }
            // The Dates control collapses when no edit page has that caption.
            Dates.Visibility = Dates.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            Dates.SelectedIndex = 0;
            Editors.SelectedIndex = 0;
            OtherPages.SelectedIndex = 0;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool bChanging = false;

        private void Editors_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectPage can change tab selections and so re-enter this handler; the flag drops
            // those nested calls.
            if (bChanging) return;

            // SelectionChanged bubbles up from selectors nested inside pages, so any other source
            // is ignored, including the Dates control.
            if (e.OriginalSource != Editors && e.OriginalSource != OtherPages) return;

            if (e.OriginalSource is not DynamicTabControl tabControl) return;
            if (tabControl.SelectedItem is not DynamicTabItem tabItem) return;

            bChanging = true;
            try
            {
                if (tabItem is DynamicTabItem tab
                    && tab.Content is IDynamicEditorPage page)
                {
                    SelectPage(page);
                }
            }
            finally
            {
                // Clearing the flag in finally keeps the handler working even if SelectPage
                // throws.
                bChanging = false;
            }
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the editor row 50 units shorter than the grid and never negative: a grid of
            // 400 gives 350, and a grid of 30 gives 0.
            EditorRow.MaxHeight = Math.Max(0, e.NewSize.Height - 50);
        }

        private double _poAmount;
        private double _billAmount;
        private bool _canApprove;

        private void ApproveButton_Click(object sender, RoutedEventArgs e)
        {
            // The status depends on the caption text: "Approve" raises Approved, "Reject" raises
            // Rejected, and any other sender or caption raises UnApproved.
            if (sender is Button button && button.Content is string cont && cont == "Approve")
            {
                Approve?.Invoke(BillApprovalStatus.Approved);
            }
            else if (sender is Button button2 && button2.Content is string cont2 && cont2 == "Reject")
            {
                Approve?.Invoke(BillApprovalStatus.Rejected);
            }
            else
            {
                Approve?.Invoke(BillApprovalStatus.UnApproved);
            }
        }
    }
}
