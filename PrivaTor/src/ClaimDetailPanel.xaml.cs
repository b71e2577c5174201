/*
 * Combines two child grids, ContractWorks and Variations, into one claim panel, flagging the first
 * as contract works and the second as variations. LoadFrom gives both children the same edit
 * context and then refreshes each. ReadOnly and ApproveAll are passed on to both children, and
 * each total is the sum of the two children's totals. A totals change in either child is raised
 * again as this panel's OnTotalsChanged, with the panel as sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for ClaimDetailPanel.xaml
    /// </summary>
    public partial class ClaimDetailPanel : UserControl
    {
        public event EventHandler OnTotalsChanged;

        public ClaimDetailPanel()
        {
            InitializeComponent();
            ContractWorks.Variations = false;
            Variations.Variations = true;

            // Listeners attach once to this panel instead of to each child grid, and they get the
            // panel rather than the child as sender.
            ContractWorks.OnTotalsChanged += (_, _) => OnTotalsChanged?.Invoke(this, EventArgs.Empty);
            Variations.OnTotalsChanged += (_, _) => OnTotalsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void LoadFrom(ClaimEditContext context)
        {
            ContractWorks.SetContext(context, variations: false);
            Variations.SetContext(context, variations: true);
            ContractWorks.Refresh(true, true);
            Variations.Refresh(true, true);
        }

        public bool ReadOnly
        {
            set
            {
                ContractWorks.ReadOnly = value;
                Variations.ReadOnly = value;
            }
        }

        /// <summary>
        /// Each total adds the two grids, so contract works of 1000 plus variations of 250 reports
        /// 1250.
        /// </summary>
        public double TotalScopeValue => ContractWorks.TotalScopeValue + Variations.TotalScopeValue;
        public double TotalPreviouslyBilled => ContractWorks.TotalPreviouslyBilled + Variations.TotalPreviouslyBilled;
        public double TotalThisClaim => ContractWorks.TotalThisClaim + Variations.TotalThisClaim;
        public double TotalApproved => ContractWorks.TotalApproved + Variations.TotalApproved;
        public double TotalDifference => ContractWorks.TotalDifference + Variations.TotalDifference;

        public void ApproveAll()
        {
            ContractWorks.ApproveAll();
            Variations.ApproveAll();
        }
    }
}
