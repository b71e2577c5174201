/*
 * Shows invoices in an editable grid that can be tied to a master job, and shows one invoice's
 * lines in a second grid. When a master is set, its ID is added to every reload filter and copied
 * into new invoices, and a master with an empty ID blocks creation. Time-and-materials jobs and
 * claim-type invoices go to a claim editor window instead of the standard editor. Print and email
 * both build a single-invoice data model and find or create a report template, then either preview
 * it or send it as a PDF attachment and record the send on the invoice. The line grid filters by
 * its Invoice property, and its Calculate button generates lines using the panel's invoicing
 * strategy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.Wpf.Reports;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public class InvoiceGrid : DynamicDataGrid<Invoice>, IMasterDetailControl<Job, Invoice>
    {
        /// <summary>
        /// Per-user grid settings, loaded in Init and written back whenever the user picks filters,
        /// so the saved filter selection carries between sessions.
        /// </summary>
        private InvoiceGridSettings _settings;

        public Job Master { get; set; }

        /// <summary>
        /// Three cases: no master gives All, a master with an empty ID gives None, and otherwise
        /// only invoices whose Job.ID equals the master's ID are kept.
        /// </summary>
        public Filter<Invoice> MasterDetailFilter => 
            Master == null ? new Filter<Invoice>().All() :
            Master.ID == Guid.Empty ? new Filter<Invoice>().None() :
            FilterBuilder.IsEqualTo(Filter<Invoice>.Where(x => x.Job.ID), Master.ID);

        protected override void Init()
        {
            base.Init();

            // Settings must be loaded before the filter component is configured on the next line,
            // because that line reads _settings.Filters.
            _settings = new UserConfiguration<InvoiceGridSettings>("").Load();

            FilterComponent.SetSettings(_settings.Filters, false);
            FilterComponent.OnFiltersSelected += FilterComponent_OnFilterSelected;
            AddButton("Print", Lucide.printer, PrintInvoice2);
            AddButton("Email", Lucide.printer, EmailInvoice2);
            
            // These fields are hidden from display, but DoEdit and the toolbar handlers still read
            // Type, Job.ID and Customer.ID from the selected rows.
            HiddenColumns.Add(x => x.Customer.ID);
            HiddenColumns.Add(x => x.Customer.Markup);
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.SellGL.ID);
            HiddenColumns.Add(x => x.Type);

            PostUtils.AddPostColumn(this);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            
            options.RecordCount = true;
            
            options.AddRows = true;
            options.DeleteRows = true;
            options.EditRows = true;
            options.SelectColumns = true;

            options.FilterRows = true;
        }

        protected override void Reload(Filters<Invoice> criteria, Columns<Invoice> columns, ref SortOrder<Invoice> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The master-detail filter is added on every reload, so the grid stays scoped to the
            // current master whatever filters the user has chosen.
            criteria.Add(MasterDetailFilter);

            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override bool CanCreateItems()
        {
            // Creation is allowed with no master or with a master that has a real ID. With an
            // empty-ID master, a new invoice would get Job.ID empty, and the None filter would
            // keep it out of the grid.
            return base.CanCreateItems() && (Master == null ||  Master.ID != Guid.Empty);;
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // For time & materials projects, always open the line-selection dialog directly,
            // skipping the standard Invoice screen.
            if (Master != null && Master.ID != Guid.Empty && Master.ProjectType.Type == JobType.TimeAndMaterials)
            {
                // Passes Guid.Empty for the invoice, whereas DoEdit passes the selected invoice's
                // ID.
                OpenClaimEditor(Master.ID, Guid.Empty);
                return;
            }

            base.DoAdd(openEditorOnDirectEdit);
        }

        protected override void DoEdit()
        {
            // When the user double-clicks a T&M invoice (Type == Claim), open the
            // line-selection editor on the selected lines rather than the flat grid form.
            var row = SelectedRows.FirstOrDefault();
            if (row != null)
            {
                // Only claim-type invoices take the claim-editor path; any other type, or an empty
                // selection, falls through to base.DoEdit.
                var type = row.Get<Invoice, InvoiceType>(x => x.Type);
                if (type == InvoiceType.Claim)
                {
                    // Use job ID from the invoice record if available, fall back to master
                    var jobID = row.Get<Invoice, Guid>(x => x.Job.ID);
                    if (jobID == Guid.Empty) jobID = Master?.ID ?? Guid.Empty;
                    // If neither the row nor the master supplies a job, the claim editor is
                    // skipped and the standard editor opens instead.
                    if (jobID != Guid.Empty)
                    {
                        var invoice = row.Get<Invoice, Guid>(x => x.ID);
                        OpenClaimEditor(jobID, invoice);
                        return;
                    }
                }
            }
            base.DoEdit();
        }

        private void OpenClaimEditor(Guid jobID, Guid invoiceID)
        {
            var window = new ClaimInvoiceWindow(jobID, invoiceID)
            {
                Owner = Window.GetWindow(this)
            };
            // The grid is refreshed only when the dialog returns true; a cancelled or closed
            // dialog leaves the loaded rows unchanged.
            if (window.ShowDialog() == true)
                Refresh(false);
        }

        public override Invoice CreateItem()
        {
            var result = base.CreateItem();

            // With no master, the job link gets Guid.Empty and is synchronised from a blank Job.
            result.Job.ID = Master?.ID ?? Guid.Empty;
            result.Job.Synchronise(Master ?? new Job());

            // Queries statuses flagged ServiceDefault and copies the first returned one into the
            // new invoice. If none is flagged, the status stays as base.CreateItem left it. No
            // sort is given, so if several are flagged the query order decides which one wins.
            if (new Client<InvoiceStatus>().Query(FilterBuilder.IsEqualTo(Filter<InvoiceStatus>.Where(x => x.ServiceDefault), true)).Rows.FirstOrDefault()?.ToObject<InvoiceStatus>() is { } status)
                result.Status.CopyFrom(status);

            return result;
        }
        
        public override void LoadEditorButtons(Invoice item, DynamicEditorButtons buttons)
        {
            base.LoadEditorButtons(item, buttons);
            // Editor buttons act on the Invoice object being edited, while the toolbar buttons
            // added in Init act on selected grid rows. Both routes end in DoPrintInvoice or
            // DoEmailInvoice.
            buttons.Add(new DynamicEditorButton("Print", Lucide.printer, item, PrintInvoice));
            buttons.Add(new DynamicEditorButton("Email", Lucide.mail_open, item, EmailInvoice));
        }

        private ReportTemplate LoadTemplate(DataModel model, string templatename)
        {
            // Templates are matched on section, data model name and template name. When no stored
            // template matches, an unsaved template carrying those three values is returned, so
            // callers never get null.
            var section = "InvoiceListGrid";
            var client = new Client<ReportTemplate>();
            var template = client.Load(Filter<ReportTemplate>.Where(x => x.Section).IsEqualTo(section)
                                                              .And(x => x.DataModel).IsEqualTo(model.Name)
                                                              .And(x => x.Name).IsEqualTo(templatename),
                new SortOrder<ReportTemplate>(x => x.Name),
                null)
                .FirstOrDefault();
            if (template is null)
            {
                template = new ReportTemplate { DataModel = model.Name, Section = section, Name = templatename };
            }
            return template;
        }

        private bool PrintInvoice2(Button btn, CoreRow[] rows)
        {
            // Exactly one selected row is required; zero or several rows only show a message.
            if (rows.Length != 1)
            {
                MessageBox.Show("Please select one Invoice to print!");
                return false;
            }

            var row = rows.First();
            var invoiceid = row.Get<Invoice, Guid>(x => x.ID);
            var jobid = row.Get<Invoice, Guid>(x => x.Job.ID);
            var customerid = row.Get<Invoice, Guid>(x => x.Customer.ID);

            DoPrintInvoice(jobid, invoiceid, customerid);
            
            return false;
        }

        private void PrintInvoice(object sender, object item)
        {
            if (item is not Invoice invoice)
                return;

            DoPrintInvoice(invoice.Job.ID, invoice.ID, invoice.Customer.ID);
        }

        private void DoPrintInvoice(Guid jobid, Guid invoiceid, Guid customerid)
        {
            // The model is filtered to this one invoice ID, so the report covers only that
            // invoice.
            var model = new InvoiceDataModel(FilterBuilder.IsEqualTo(Filter<Invoice>.Where(x => x.ID), invoiceid));
            var template = LoadTemplate(model, "Invoice");

            // Report design from the preview is offered only to users allowed CanDesignReports.
            ReportUtils.PreviewReport(template, model, false, Security.IsAllowed<CanDesignReports>());
        }

        private bool EmailInvoice2(Button btn, CoreRow[] rows)
        {
            if (rows.Length != 1)
            {
                MessageBox.Show("Please select an Invoice to email!");
                return false;
            }
            
            var row = rows.First();
            
            var invoicenumber = row.Get<Invoice, int>(x => x.Number);
            var invoiceid = row.Get<Invoice, Guid>(x => x.ID);
            var customerid = row.Get<Invoice, Guid>(x => x.Customer.ID);

            // A null result means nothing was sent: no mailer, no connection, no recipients or a
            // send error. Only a non-null list updates the row and the stored invoice.
            var emailedTo = DoEmailInvoice(invoiceid, invoicenumber, customerid);
            if (emailedTo != null)
            {
                var today = DateTime.Now;
                // The row is updated and invalidated so the grid shows the emailed date without a
                // reload. The stored invoice is then saved with the same timestamp.
                row.Set<Invoice, DateTime>(x => x.EmailedDate, today);
                this.InvalidateRow(row);
    
                var client = new Client<Invoice>();
                // The invoice is reloaded by ID before saving. If it no longer exists, only the
                // on-screen row carries the new date.
                var invoice = client.Load(Filter<Invoice>.Where(x => x.ID).IsEqualTo(invoiceid)).FirstOrDefault();
                if (invoice != null)
                {
                    invoice.EmailedDate = today;
                    // Recipients are stored as one string; for example, two recipients A and B
                    // become "A; B".
                    invoice.EmailTo = string.Join("; ", emailedTo);
                    ObmeLor.Clients.Client.Save(invoice, "Invoice emailed to customer.");
                }
            }
            return false;
        }

        private void EmailInvoice(object sender, object item)
        {
            if (item is not Invoice invoice)
                return;

            var emailedTo = DoEmailInvoice(invoice.ID, invoice.Number, invoice.Customer.ID);

            if (emailedTo != null)
            {
                // Unlike the toolbar path, this sets the fields on the editor's own Invoice object
                // and saves it directly, with no grid row to update.
                invoice.EmailedDate = DateTime.Now;
                invoice.EmailTo = string.Join("; ", emailedTo);
                ObmeLor.Clients.Client.Save(invoice, "Invoice emailed to customer.");
            }
        }

        private List<string> DoEmailInvoice(Guid invoiceid, int invoicenumber, Guid customerid)
        {
            // Mailer setup failures return before any PDF is generated or written to disk.
            var mailer = ClientFactory.CreateMailer();

            if (mailer == null)
            {
                MessageBox.Show("Email is not configured. Please set up your Email Settings in HR → User Accounts.");
                return null;
            }

            if (!mailer.Connect())
            {
                MessageBox.Show("Unable to connect to mail server. Please check your Email Settings in HR → User Accounts.");
                return null;
            }

            var model = new InvoiceDataModel(FilterBuilder.IsEqualTo(Filter<Invoice>.Where(x => x.ID), invoiceid));
            var template = LoadTemplate(model, "Invoice");
            var data = ReportUtils.ReportToPDF(template, model, true);

            var filename = $"Invoice {invoicenumber}.pdf";
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), filename);
            // For invoice number 1042 this writes "Invoice 1042.pdf" in the user's temp folder,
            // overwriting any existing file of that name. The same bytes are attached below
            // alongside the path.
            System.IO.File.WriteAllBytes(path, data);

            // Get sender email from current user
            var employeeClient = new Client<Employee>();
            // The sender is the employee linked to the logged-in user. If no employee is found,
            // From stays as CreateMessage set it.
            var currentEmployee = employeeClient.Load(
                Filter<Employee>.Where(x => x.User.ID).IsEqualTo(ClientFactory.UserGuid)
            ).FirstOrDefault();

            var message = mailer.CreateMessage();
            if (currentEmployee != null)
                message.From = currentEmployee.Email;

            // Build TO list — contacts with AccountsPayable + customer email as fallback
            var toList = new List<string>();

            // Recipients come from the customer's AccountsPayable contacts that have a non-empty
            // email. An empty customer ID skips every lookup and ends at the no-address message
            // below.
            if (customerid != Guid.Empty)
            {
                var client = new Client<CustomerContact>();
                var filter = Filter<CustomerContact>.Where(x => x.Customer.ID).IsEqualTo(customerid)
                                                    .And(x => x.Contact.Email).IsNotEqualTo("")
                                                    .And(x => x.Type.AccountsPayable).IsEqualTo(true);

                var contacts = client.Load(filter);
                toList.AddRange(contacts.Select(x => x.Contact.Email));

                // Fall back to customer email if no contacts found
                if (!toList.Any())
                {
                    var customerClient = new Client<Customer>();
                    var customer = customerClient.Load(
                        Filter<Customer>.Where(x => x.ID).IsEqualTo(customerid)
                                        .And(x => x.Email).IsNotEqualTo("")
                    ).FirstOrDefault();
                    if (customer != null)
                        toList.Add(customer.Email);
                }
            }

            if (!toList.Any())
            {
                MessageBox.Show("No email address found for this customer.");
                return null;
            }

            message.To = toList;
            message.Attachments = new[] { Tuple.Create(path, data) };
            message.Subject = "New Invoice Available";
            message.Body = "Please find your invoice attached.";

            // Send errors are caught and shown to the user, and null is returned so neither caller
            // records the invoice as emailed.
            try
            {
                mailer.SendMessage(message);
                MessageBox.Show($"Invoice {invoicenumber} has been emailed successfully to:\n{string.Join("\n", toList)}", "Email Sent", MessageBoxButton.OK, MessageBoxImage.Information);
                return toList;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to send email for Invoice {invoicenumber}.\n\nError: {ex.Message}", "Email Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        private void FilterComponent_OnFilterSelected(DynamicGridSelectedFilterSettings settings)
        {
            // Each filter selection is saved at once, overwriting the stored user settings with
            // the current in-memory copy.
            _settings.Filters = settings;
            new UserConfiguration<InvoiceGridSettings>("").Save(_settings);
        }
    }

    /// <summary>
    /// Grid of lines for one invoice; the owner sets Job, Invoice and InvoiceSettings. With no
    /// Invoice, it adds the None filter and refuses new lines.
    /// </summary>
    class InvoiceLineGrid : DynamicDataGrid<InvoiceLine>
    {
        Job _job;
        public Job Job
        {
            get => _job; 
            set
            {
                _job = value;
                // Reconfiguring lets the Calculate button's isVisible check, which reads Job and
                // its project type, be evaluated again for the new job.
                Reconfigure();
            }
        }

        /// <summary>
        /// Supplies the InvoicingStrategy passed to line generation. CalculateLines reads it
        /// without a null check, so it must be set before Calculate is used.
        /// </summary>
        public InvoicePanelSettings InvoiceSettings { get; set; }

        protected override void Init()
        {
            base.Init();
                
            AddEditButton("Calculate", Lucide.calculator, CalculateLines, isVisible: options => Job != null && Job.ProjectType.Type == JobType.TimeAndMaterials);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            
            options.RecordCount = true;
            
            options.AddRows = true;
            options.DeleteRows = true;
            options.EditRows = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
        }
        
        /// <summary>
        /// Reload, CanCreateItems, CreateItem and CalculateLines all depend on this value, but
        /// setting it does not itself reload the grid.
        /// </summary>
        public Invoice Invoice { get; set; }

        private bool CalculateLines(Button sender, CoreRow[] rows)
        {
 
            if (Invoice == null)
            {
                MessageBox.Show("Please Select or Create an Invoice First!");
                return false;
            }

            // The dialog opens with Individual time, AllMaterials and DoNotCalculate for expenses,
            // and the user may change any of them before confirming.
            var dlg = new InvoiceCalculationSelector
            {
                TimeCalculation = InvoiceTimeCalculation.Individual,
                MaterialCalculation = InvoiceMaterialCalculation.AllMaterials,
                ExpensesCalculation = InvoiceExpensesCalculation.DoNotCalculate
            };

            if (dlg.ShowDialog() == true)
            {
                var time = dlg.TimeCalculation;
                var materials = dlg.MaterialCalculation;
                var expenses = dlg.ExpensesCalculation;
                                

                // Lines are generated for the invoice's ID under a modal progress window. True is
                // returned only after the dialog was confirmed and generation has run.
                Progress.ShowModal("Calculating Invoice", progress =>
                {
                    InvoiceUtilities.GenerateInvoiceLines(Invoice.ID, time, materials, expenses, InvoiceSettings.InvoicingStrategy, progress);
                });
                
                return true;
                
            }
            return false;
        }

        
        protected override void Reload(Filters<InvoiceLine> criteria, Columns<InvoiceLine> columns,
            ref SortOrder<InvoiceLine> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            if (Invoice == null)
            {
                criteria.Add(Filter.None<InvoiceLine>());
            }
            else
            {
                criteria.Add(FilterBuilder.IsEqualTo(Filter<InvoiceLine>.Where(x => x.Invoice.ID), Invoice.ID));
            }
            
            base.Reload(criteria, columns, ref sort, token, action);
        }
        
        protected override bool CanCreateItems()
        {
            return Invoice != null;
        }
        
        public override InvoiceLine CreateItem()
        {
            var result = base.CreateItem();

            // Added new line so copy the Invoice details to it
            if (Invoice != null)
            {
                // A new line takes the invoice link and the invoice's sell GL, so it starts on the
                // same GL account as its invoice.
                result.Invoice.CopyFrom(Invoice);
                result.SellGL.ID = Invoice.SellGL.ID;
            }

            return result;
        }

    }
}
