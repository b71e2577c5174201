/*
 * Combines a Discounts grid and a Products grid for one Job as a single "Supplier Pricing" panel.
 * Setting Master pushes the job into both grids. Setup, Refresh and discount changes each reload
 * the grids. The host gets a SupplierProduct model filtered by the job, and Selected always
 * returns an empty dictionary.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for JobSupplierPricingPanel.xaml
    /// </summary>
    public partial class JobSupplierPricingPanel: IPanel<SupplierProduct>, IMasterDetailControl<Job>
    {
        public Job? Master
        {
            // Master is read back from Discounts only. The setter assigns both grids so they
            // always show the same job.
            get => Discounts.Job;
            set
            {
                Discounts.Job = value;
                Products.Job = value;
            }
        }

        public JobSupplierPricingPanel()
        {
            InitializeComponent();
        }

        public void Setup()
        {
            // Setup refreshes Discounts before Products, using the same order as Refresh.
            Discounts.Refresh(true);
            Products.Refresh(true);
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        public void Refresh()
        {
            Discounts.Refresh(false, true);
            Products.Refresh(false, true);
        }

        public string SectionName => "Supplier Pricing";

        public DataModel DataModel(Selection selection)
        {
            // When there is no master, the filter compares against CoreUtils.FullGuid instead of a
            // job ID.
            return new AutoDataModel<SupplierProduct>(
                Filter<SupplierProduct>.Where(x => x.Job.ID).IsEqualTo(Master?.ID ?? CoreUtils.FullGuid));
        }

        public event DataModelUpdateEvent? OnUpdateDataModel;
        public bool IsReady { get; set; }

        public void CreateToolbarButtons(IPanelHost host)
        {
        }

        public System.Collections.Generic.Dictionary<string, object?[]> Selected()
        {
            // Returns an empty dictionary, so no selected rows are reported to the host from
            // either grid.
            return new System.Collections.Generic.Dictionary<string, object?[]>();
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        private void Discounts_OnOnChanged(object? sender, EventArgs e)
        {
            // Any change raised by the discount grid reloads the product grid with the same
            // arguments that Refresh uses.
            Products.Refresh(false, true);
        }
    }
}
