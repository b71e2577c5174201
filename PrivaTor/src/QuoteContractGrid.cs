/*
 * Grid of quote contracts shown as the detail of one quote, with a per-row menu that turns a
 * contract into job records. Reload adds MasterDetailFilter to every load, so only the master
 * quote's contracts appear, and CreateItem links new rows to that quote. A contract with no job
 * scope offers job creation: it reuses a job already on the quote or builds a new one from the
 * quote, then adds a scope and links it back to the contract. A contract with a scope instead
 * offers building a bill of materials from the stock lines of its proposals' cost sheets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.WPF;
using ObmeLor.DynamicGrid;
using ObmeLor.Core;
using ObmeLor.Wpf;
using PRS.Shared;
using ObmeLor.Clients;

namespace PrivaTor
{
    public class QuoteContractGrid : DynamicDataGrid<QuoteContract>, IMasterDetailControl<Quote, QuoteContract>
    {
        public Quote Master { get; set; }

        public QuoteContractGrid()
        {
            // The menu actions read the quote ID, description, tax fields and job scope IDs from
            // each row, and these columns cover them without displaying them.
            HiddenColumns.Add(x => x.Quote.ID);

            HiddenColumns.Add(x => x.Description);

            HiddenColumns.Add(x => x.ExTax);
            HiddenColumns.Add(x => x.IncTax);
            HiddenColumns.Add(x => x.TaxCode.ID);
            HiddenColumns.Add(x => x.TaxCode.Code);
            HiddenColumns.Add(x => x.TaxCode.Rate);
            HiddenColumns.Add(x => x.JobScope.ID);
            HiddenColumns.Add(x => x.JobScope.Job.ID);

            ActionColumns.Add(new DynamicMenuColumn( BuildMenu ));
        }


        public Filter<QuoteContract> MasterDetailFilter
        {
            get
            {
                // A missing or unsaved master gives a filter that matches nothing, so the grid
                // stays empty rather than listing every contract.
                if(Master == null || Master.ID == Guid.Empty)
                    return new Filter<QuoteContract>().None();
                return new Filter<QuoteContract>(x=>x.Quote.ID).IsEqualTo(Master.ID);
            }
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
        }

        void BuildMenu(DynamicMenuColumn column, CoreRow row)
        {
            // A null row gets no menu.
            if (row == null)
                return;
            var menu = column.GetMenu();
            var contract = row.ToObject<QuoteContract>();


            // An empty JobScope.ID means no job has been made for this contract yet, so each row
            // offers exactly one of the two actions.
            if (contract.JobScope.ID == Guid.Empty)
            {
                menu.AddItem("Create Job", PRS.Shared.Lucide.pencil_ruler, contract, CreateJob, true);
            }
            else
            {
                menu.AddItem("Send Bill of Materials", null, contract, SendBOM, true);
            }
        }

        void SendBOM(QuoteContract contract)
        {
            // A scope can be linked while its job ID is still empty, so this is checked before any
            // query runs.
            if (contract.JobScope.Job.ID == Guid.Empty)
            {
                MessageWindow.ShowMessage("Contract is not linked to a job.", "No Job");
                return;
            }

            // Three queries walk from contract to proposals, then to cost sheets grouped by
            // proposal ID, then to stock-type items grouped by cost sheet ID. Each query fetches
            // only the columns used below.
            var proposals = Client.Query<QuoteContractProposal>(
                new Filter<QuoteContractProposal>(x => x.Contract.ID).IsEqualTo(contract.ID),
                Columns.None<QuoteContractProposal>().Add(x => x.ID),
                new SortOrder<QuoteContractProposal>(x => x.Sequence)).ToArray<QuoteContractProposal>();

            var costSheets = Client.Query<QuoteProposalCostSheet>(
                    new Filter<QuoteProposalCostSheet>(x => x.Proposal.ID).InList(proposals.Select(x => x.ID).ToArray()),
                    Columns.None<QuoteProposalCostSheet>()
                        .Add(x => x.CostSheet.ID)
                        .Add(x => x.Proposal.ID)
                        .Add(x => x.Qty),
                    new SortOrder<QuoteProposalCostSheet>(x => x.Sequence))
                .ToObjects<QuoteProposalCostSheet>()
                .GroupByDictionary(x => x.Proposal.ID);

            var items = Client.Query<QuoteCostSheetItem>(
                new Filter<QuoteCostSheetItem>(x => x.CostSheet.ID).InList(costSheets.SelectMany(x => x.Value).Select(x => x.CostSheet.ID).ToArray())
                    .And(x => x.Type).IsEqualTo(QuoteCostSheetItemLineType.Stock),
                Columns.None<QuoteCostSheetItem>()
                .Add(x => x.CostSheet.ID)
                .Add(x => x.Product.ID)
                .Add(x => x.Style.ID)
                .Add(x => x.Qty)
                .Add(x => x.Cost)
                .AddDimensionsColumns(x => x.Dimensions),
                null).ToObjects<QuoteCostSheetItem>().GroupByDictionary(x => x.CostSheet.ID);

            var bom = new JobBillOfMaterials();
            bom.Job.CopyFrom(contract.JobScope.Job);
            bom.Description = contract.Description;
            var bomSheets = new List<JobBillOfMaterialsItem>();
            // Sequence starts at 1 and is pre-incremented, so three items get 2, 3 and 4.
            var sequence = 1;
            // Proposals without cost sheets and cost sheets without stock items are skipped by
            // TryGetValue. Items follow proposal sequence, then cost sheet sequence.
            foreach (var proposal in proposals)
                if (costSheets.TryGetValue(proposal.ID, out var proposalCostSheets))
                    foreach (var proposalCostSheet in proposalCostSheets)
                        if (items.TryGetValue(proposalCostSheet.CostSheet.ID, out var stockItems))
                            foreach (var item in stockItems)
                            {
                                var bomSheet = new JobBillOfMaterialsItem();
                                bomSheet.Job.CopyFrom(contract.JobScope.Job);
                                bomSheet.Product.CopyFrom(item.Product);
                                bomSheet.Style.CopyFrom(item.Style);
                                bomSheet.Dimensions.CopyFrom(item.Dimensions);
                                bomSheet.Scope.CopyFrom(contract.JobScope);
                                // Item quantity is scaled by how often its cost sheet is used in
                                // the proposal: 4 per sheet with a sheet Qty of 3 gives 12.
                                bomSheet.Quantity = item.Qty * proposalCostSheet.Qty;
                                bomSheet.UnitCost = item.Cost;
                                bomSheet.Sequence = ++sequence;
                                bomSheets.Add(bomSheet);
                            }
            
            // The header is saved even when no items were found. It is saved before the items,
            // then copied onto each item so they point to it.
            Client.Save(bom, "Created from Quote Contract " + contract.Description);
            foreach (var bomSheet in bomSheets)
                bomSheet.BillOfMaterials.CopyFrom(bom);
            Client.Save(bomSheets, "Created from Quote CostSheet");
            MessageWindow.ShowMessage("Bill of Materials successfully created.", "Success");
        }

        void CreateJob(QuoteContract quoteContract)
        {
            // The count of jobs already on the same quote decides the flow. None creates a new job
            // without asking, one asks whether to reuse it, and several ask and then let the user
            // pick from a list.
            var existingJobs = Client.Query<Job>(
                new Filter<Job>(x => x.Quote.ID).IsEqualTo(quoteContract.Quote.ID),
                Columns.None<Job>().Add(x => x.ID).Add(x => x.Name).Add(x => x.JobNumber)).ToArray<Job>();

            Job? job;
            if (existingJobs.Length == 1)
            {
                var result =
                        MessageWindow.New().Title("New Job?")
                            .Message("Job '" + existingJobs[0].JobNumber + " - " + existingJobs[0].Name + "' is already attached to this quote. " +
                                     "Do you want to create a new job, or add this contract to the existing job?")
                            .AddYesButton("New Job").AddNoButton("Existing Job")
                            .AddCancelButton()
                            .Display();
                // Cancel stops the whole action, and Yes leaves job null so a new job is created
                // below.
                if (result.Result == MessageWindowResult.Cancel)
                    return;
                if (result.Result == MessageWindowResult.No)
                    job = existingJobs[0];
                else
                    job = null;
            }
            else if (existingJobs.Length > 1)
            {
                var result =
                        MessageWindow.New().Title("New Job?")
                            .Message("This quote already has jobs attached to it. Do you want to create a new job, " +
                                     "or add this contract to an existing job?")
                            .AddYesButton("New Job").AddNoButton("Existing Job")
                            .AddCancelButton()
                            .Display();
                if (result.Result == MessageWindowResult.Cancel)
                    return;
                if (result.Result == MessageWindowResult.No)
                {
                    var grid = new DynamicItemsListGrid<Job>
                    {
                        Items = existingJobs.ToList()
                    };
                    grid.Reconfigure(options => options.Clear());

                    var dlg = new DynamicContentDialog(grid, true)
                    {
                        Title = "Select Job"
                    };

                    // Save becomes available once a row is selected, and a double-click accepts
                    // the dialog. SelectedRows[0] is then the chosen job.
                    grid.OnSelectItem += (o, e) => dlg.CanSave = true;
                    grid.OnDoubleClick += (o, e) => dlg.DialogResult = true;

                    grid.Refresh(true);

                    // Closing the picker without accepting abandons the action before anything is
                    // saved.
                    if (dlg.ShowDialog() == true)
                        job = grid.LoadItem(grid.SelectedRows[0]);
                    else
                        return;
                }
                else
                    job = null;
            }
            else
                job = null;

            if (job == null)
            {
                // The quote is reloaded with only the fields copied to the job. First throws if no
                // quote matches the contract's quote ID.
                var quote = Client.Query<Quote>(new Filter<Quote>(x=>x.ID).IsEqualTo(quoteContract.Quote.ID), 
                    Columns.None<Quote>().Add(x=>x.ID).Add(x=>x.Number).Add(x=>x.Title).Add(x=>x.Customer.ID).Add(x=>x.Contact.ID).Add(x=>x.Account.ID)
                        .AddSubColumns(x=>x.SiteAddress, Columns.Local<Address>())).ToObjects<Quote>().First();
                
                job = new Job();
                job.Name = quote.Title;
                job.Customer.CopyFrom(quote.Customer);
                job.Contact.CopyFrom(quote.Contact);
                job.SiteAddress.CopyFrom(quote.SiteAddress);
                job.Account.CopyFrom(quote.Account);
                job.Quote.CopyFrom(quote);
                Client.Save(job, "Created from Quote " + quote.Number);
            }

            // Each contract gets its own Original scope carrying its description and tax amounts,
            // whether the job is new or reused.
            var scope = new JobScope();
            scope.Job.CopyFrom(job);
            scope.Type = JobScopeType.Original;
            scope.Description = quoteContract.Description;
            scope.ExTax = quoteContract.ExTax;
            scope.TaxCode.CopyFrom(quoteContract.TaxCode);
            scope.IncTax = quoteContract.IncTax;
            scope.Tax = quoteContract.Tax;

            Client.Save(scope, "Created from Quote Contract " + quoteContract.Description);

            // Linking the scope to the contract and saving it switches this row's menu from Create
            // Job to Send Bill of Materials on refresh.
            quoteContract.JobScope.CopyFrom(scope);

            SaveItem(quoteContract);
            Refresh(false, true);
        }

        protected override void Reload(Filters<QuoteContract> criteria, Columns<QuoteContract> columns, ref SortOrder<QuoteContract> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The master filter is appended to the criteria the base grid supplies.
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// Rows can only be added once a saved quote is the master.
        /// </summary>
        protected override bool CanCreateItems() => base.CanCreateItems() && (Master?.ID ?? Guid.Empty) != Guid.Empty;
        
        public override QuoteContract CreateItem()
        {
            var result = base.CreateItem();
            // Both the ID and the synchronised quote fields are set. With no master, a blank Quote
            // is used and the link stays empty.
            result.Quote.ID = Master?.ID ?? Guid.Empty;
            result.Quote.Synchronise(Master ?? new Quote());
            return result;
        }

    }
}
