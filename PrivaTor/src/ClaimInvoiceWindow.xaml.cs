/*
 * A dialog for editing one claim invoice of a job. It fills the status and payment-term pickers,
 * loads a ClaimEditContext, and switches between a summary view and a worksheet view that both
 * read and edit that shared context. A totals change in either view recomputes retention, unless
 * the user has overridden it, and refreshes the footer figures. Saving writes the invoice header
 * first and then its lines with tax recomputed. Quick approve, print, email and the audit trail
 * act on the invoice by its ID, and a posted invoice disables all editing controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf.Reports;
using Selnoto.Classes;
using Syncfusion.Windows.Shared;

namespace PrivaTor
{
    public partial class ClaimInvoiceWindow : Window
    {
        /// <summary>
        /// Reads through to the context's invoice on every access rather than caching a value.
        /// </summary>
        public Guid InvoiceID => _context.Invoice.ID;

        /// <summary>
        /// The single source of claim data: Summary and Worksheet load from it through LoadFrom,
        /// and their edits land in it.
        /// </summary>
        private readonly ClaimEditContext _context = new ClaimEditContext();
        private readonly List<InvoiceStatus> _statuses;
        private readonly List<PaymentTerms> _paymentTerms;
        /// <summary>
        /// Once true, OnClaimChanged stops recalculating retention, so a figure entered by the user
        /// or changed by the summary survives later line edits. Nothing in this class sets it back
        /// to false.
        /// </summary>
        private bool _retentionOverridden;
        /// <summary>
        /// Set while code writes Retention.Value, so the spinner's ValueChanged handler can ignore
        /// the write instead of treating it as a user override.
        /// </summary>
        private bool _updatingRetention;

        public ClaimInvoiceWindow(Guid jobID, Guid invoiceID)
        {
            InitializeComponent();

            _statuses = new Client<InvoiceStatus>().Query(null, null, new SortOrder<InvoiceStatus>(x => x.Description))
                .ToObjects<InvoiceStatus>().ToList();
            ClaimStatus.ItemsSource = _statuses;
            ClaimStatus.DisplayMemberPath = "Description";

            var terms = new Client<PaymentTerms>()
                .Query(Filter<PaymentTerms>.Where(x => x.Active).IsEqualTo(true)
                                        .And(x => x.AccountsReceivable).IsEqualTo(true),
                    null, new SortOrder<PaymentTerms>(x => x.Code))
                .ToObjects<PaymentTerms>().ToList();
            _paymentTerms = new List<PaymentTerms> { new PaymentTerms { Description = "" } };
            _paymentTerms.AddRange(terms);
            ClaimPaymentTerm.ItemsSource = _paymentTerms;
            ClaimPaymentTerm.DisplayMemberPath = "Description";

            // Load must finish before anything below reads _context.Invoice.
            using (new WaitCursor()) _context.Load(jobID, invoiceID);

            // DateTime.MinValue means "unset": the claim date defaults to today and the period
            // dates show blank.
            ClaimDate.SelectedDate = _context.Invoice.Date == DateTime.MinValue ? DateTime.Today : _context.Invoice.Date;
            PeriodStart.SelectedDate = _context.Invoice.PeriodStart == DateTime.MinValue ? null : _context.Invoice.PeriodStart;
            PeriodEnd.SelectedDate = _context.Invoice.PeriodEnd == DateTime.MinValue ? null : _context.Invoice.PeriodEnd;
            // If the invoice's status ID is not in the list, nothing is selected and SaveClaim
            // leaves the status unchanged.
            ClaimStatus.SelectedItem = _statuses.FirstOrDefault(s => s.ID == _context.Invoice.Status.ID);
            ClaimPaymentTerm.SelectedItem = _paymentTerms.FirstOrDefault(t => t.ID == _context.Invoice.Terms.ID) ?? _paymentTerms[0];
            ClaimDescription.Text = _context.Invoice.Description ?? "";

            // A new invoice, or a saved one with zero retention, starts in auto-calculate mode. A
            // saved invoice retaining 500, for example, is treated as overridden, so line edits
            // will not recompute it.
            _retentionOverridden = _context.Invoice.ID != Guid.Empty && !CoreUtils.IsEffectivelyEqual(_context.Invoice.Retained, 0.0);
            // Pushes the stored value into the spinner under the guard, so loading does not count
            // as a user override.
            SetRetention(_context.Invoice.Retained);

            Summary.OnTotalsChanged += (_, _) => OnClaimChanged();
            Worksheet.OnTotalsChanged += (_, _) => OnClaimChanged();

            // A user edit of the spinner becomes the override and is written into the context
            // before the summary and footer refresh.
            Retention.ValueChanged += (_, _) =>
            {
                if (_updatingRetention) return;
                _retentionOverridden = true;
                _context.Invoice.Retained = Retention.Value.GetValueOrDefault();
                Summary.RefreshRetention();
                UpdateFooter();
            };
            // The summary can change retention itself. The spinner is updated under the guard so
            // its handler does not fire and call RefreshRetention back into the summary.
            Summary.OnRetentionChanged += (_, _) =>
            {
                _retentionOverridden = true;
                _updatingRetention = true;
                Retention.Value = _context.Invoice.Retained;
                _updatingRetention = false;
                UpdateFooter();
            };

            ApplyReadOnly();
            ShowPage(0);
        }

        /// <summary>A claim that has been posted cannot be edited; it can only be viewed, printed or emailed.</summary>
        private bool IsReadOnly => _context.Invoice.PostedStatus == PostedStatus.Posted;

        /// <summary>
        /// Two separate conditions: posting locks editing, while having an ID (being saved) is what
        /// enables print, email and audit.
        /// </summary>
        private void ApplyReadOnly()
        {
            bool locked = IsReadOnly;
            bool saved = _context.Invoice.ID != Guid.Empty;

            Summary.ReadOnly = locked;
            Worksheet.ReadOnly = locked;

            ClaimDate.IsEnabled = !locked;
            PeriodStart.IsEnabled = !locked;
            PeriodEnd.IsEnabled = !locked;
            ClaimStatus.IsEnabled = !locked;
            ClaimPaymentTerm.IsEnabled = !locked;
            ClaimDescription.IsEnabled = !locked;
            Retention.IsEnabled = !locked;
            SaveButton.IsEnabled = !locked;
            QuickApproveButton.IsEnabled = !locked;

            // Print / Email / Audit work on the saved claim, whether locked or not.
            PrintButton.IsEnabled = saved;
            EmailButton.IsEnabled = saved;
            AuditTrailButton.IsEnabled = saved;
        }

        private InvoiceStatus SelectedStatus => ClaimStatus.SelectedItem as InvoiceStatus;

        /// <summary>
        /// In auto mode retention comes from the context's calculation on the sum of line ExTax
        /// plus previously retained; either way the footer is redrawn.
        /// </summary>
        private void OnClaimChanged()
        {
            if (!_retentionOverridden)
                SetRetention(_context.CalculateRetention(_context.Lines.Sum(l => l.ExTax), _context.PreviouslyRetained));
            UpdateFooter();
        }

        private void ShowSummary_Click(object sender, RoutedEventArgs e) => ShowPage(0);
        private void ShowWorksheet_Click(object sender, RoutedEventArgs e) => ShowPage(1);

        /// <summary>
        /// The chosen view is reloaded from the context on every switch, so it shows edits made in
        /// the other view. The footer panel is visible only on page 1.
        /// </summary>
        private void ShowPage(int index)
        {
            if (index == 0)
            {
                Summary.LoadFrom(_context);
                Summary.Visibility = Visibility.Visible;
                Worksheet.Visibility = Visibility.Collapsed;
            }
            else
            {
                Worksheet.LoadFrom(_context);
                Worksheet.Visibility = Visibility.Visible;
                Summary.Visibility = Visibility.Collapsed;
            }
            SummaryButton.IsEnabled = index != 0;
            WorksheetButton.IsEnabled = index != 1;
            SummaryFooter.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
            UpdateFooter();
        }

        /// <summary>
        /// Updates spinner and context together under the guard, then tells the summary; clearing
        /// the guard before RefreshRetention lets a resulting OnRetentionChanged update the spinner
        /// normally.
        /// </summary>
        private void SetRetention(double value)
        {
            _updatingRetention = true;
            Retention.Value = value;
            _context.Invoice.Retained = value;
            _updatingRetention = false;
            Summary.RefreshRetention();
        }

        /// <summary>
        /// Example: baselines totalling 10,000, this claim's amounts 2,000 and scope ExTax 40,000
        /// give cumulative 12,000, 30.0% claimed and 28,000 yet to be claimed. When approved is
        /// effectively zero, the percentage is shown as 0.0% rather than dividing.
        /// </summary>
        private void UpdateFooter()
        {
            double thisClaim = _context.Lines.Sum(l => l.ClaimAmount);
            double claimedToDate = _context.Lines.Sum(l => l.ExTax);
            double contractValue = _context.Scopes.Values.Sum(s => _context.Baseline(s.ID));
            double approved = _context.Scopes.Values.Sum(s => s.ExTax);
            double cumulative = contractValue + thisClaim;
            double retention = _context.Invoice.Retained;
            TotalThisClaim.Text = $"{thisClaim:C2}";
            TotalClaimToDate.Text = $"{cumulative:C2}";
            ClaimedPercent.Text = CoreUtils.IsEffectivelyEqual(approved, 0.0) ? "0.0%" : $"{cumulative / approved * 100:N1}%";
            YetToBeClaimed.Text = $"{approved - cumulative:C2}";
            TotalApproved.Text = $"{claimedToDate:C2}";
            TotalNetApproved.Text = $"{claimedToDate - retention:C2}";
            DifferenceToClaimedAmount.Text = $"{claimedToDate - thisClaim:C2}";
        }

        /// <summary>
        /// Copies the form into the invoice and saves it before the lines, because each line needs
        /// the invoice ID stamped on it. It always returns true; exceptions from the saves
        /// propagate to the caller.
        /// </summary>
        private bool SaveClaim()
        {
            var invoice = _context.Invoice;
            invoice.Type = InvoiceType.Claim;
            invoice.Date = ClaimDate.SelectedDate ?? DateTime.Today;
            // Blank period pickers are stored as DateTime.MinValue, matching the convention used
            // when loading.
            invoice.PeriodStart = PeriodStart.SelectedDate ?? DateTime.MinValue;
            invoice.PeriodEnd = PeriodEnd.SelectedDate ?? DateTime.MinValue;
            if (SelectedStatus != null)
                invoice.Status.CopyFrom(SelectedStatus);
            if (ClaimPaymentTerm.SelectedItem is PaymentTerms term)
                invoice.Terms.ID = term.ID;
            invoice.Description = ClaimDescription.Text;
            // Retention is taken from the spinner as it stands, with an empty value saved as zero.
            invoice.Retained = Retention.Value.GetValueOrDefault();

            using (new WaitCursor())
            {
                new Client<Invoice>().Save(invoice, "Progress claim saved from Claim editor");

                foreach (var line in _context.Lines)
                {
                    line.Invoice.ID = invoice.ID;
                    // TaxRate is a percentage: ExTax 1,000 at rate 10 gives Tax 100 and IncTax
                    // 1,100.
                    line.Tax = line.ExTax * line.TaxRate / 100.0;
                    line.IncTax = line.ExTax + line.Tax;
                }
                // Only lines that already exist, or that carry a non-zero amount or a comment, are
                // sent, so untouched new lines are never created.
                var detail = _context.Lines.Where(l => l.ID != Guid.Empty || !CoreUtils.IsEffectivelyEqual(l.ClaimAmount, 0.0)
                                                  || !CoreUtils.IsEffectivelyEqual(l.ExTax, 0.0) || !string.IsNullOrEmpty(l.Comment)).ToList();
                if (detail.Any())
                    new Client<InvoiceLine>().Save(detail, "Progress claim lines saved from Claim editor");
            }
            return true;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // ApplyReadOnly runs before closing so the button states match the saved invoice, then
            // setting DialogResult closes the dialog.
            if (SaveClaim()) { ApplyReadOnly(); DialogResult = true; }
        }

        private void QuickApprove_Click(object sender, RoutedEventArgs e)
        {
            // Takes the first status flagged Approved, in description order.
            var approved = _statuses.FirstOrDefault(s => s.Approved);
            if (approved == null)
            {
                MessageBox.Show("No 'Approved' invoice status is configured.\nAdd one via Setup → Invoice Statuses first.",
                    "Quick Approve", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show("Quick Approve copies the claimed amounts into the approved column for every line. Continue?",
                    "Quick Approve", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The worksheet writes the approvals into the shared context, and the summary is
            // reloaded to show them. OnClaimChanged then recomputes retention and totals before
            // the claim is saved and the dialog closed.
            Worksheet.ApproveAll();
            Summary.LoadFrom(_context);
            ClaimStatus.SelectedItem = approved;
            OnClaimChanged();
            if (SaveClaim()) DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            var claim = _context.Invoice;

            // The report model is filtered by the invoice ID, so it shows the invoice as stored
            // under that ID.
            var model = new InvoiceDataModel(Filter<Invoice>.Where<Guid>(x => x.ID).IsEqualTo(claim.ID));

            // Uses the first matching "Invoice" template for this section and data model.
            // Otherwise it uses an in-memory default with the same keys, which is not saved here.
            var template =
                new Client<ReportTemplate>().Load(Filter<ReportTemplate>.Where(x => x.Section)
                    .IsEqualTo("InvoiceListGrid").And(x => x.DataModel).IsEqualTo(model.Name).And(x => x.Name)
                    .IsEqualTo("Invoice")).OrderBy(x => x.Name).FirstOrDefault() ??
                new ReportTemplate
                {
                    DataModel = model.Name,
                    Section = "InvoiceListGrid",
                    Name = "Invoice"
                };
            ReportUtils.PreviewReport(template, model, false, Security.IsAllowed<CanDesignReports>());
        }

        private void Email_Click(object sender, RoutedEventArgs e)
        {
            var claim = _context.Invoice;

            // A null result covers every failure path, so the emailed date and recipient list are
            // stamped and saved only after a successful send.
            var emails = DoEmailInvoice(claim.ID, claim.Number, claim.Customer.ID);

            if (emails != null)
            {
                claim.EmailedDate = DateTime.Now;
                claim.EmailTo = string.Join("; ", emails);
                new Client<Invoice>().Save(claim, "Invoice emailed to customer.");
            }
        }

        /// <summary>
        /// Checks the mailer is configured and connected, renders the invoice to PDF and writes it
        /// to the temp folder. It then sets the sender from the current user's employee record and
        /// collects recipients before sending. It returns the recipient addresses, or null after
        /// showing a message.
        /// </summary>
        private List<string> DoEmailInvoice(Guid invoiceid, int invoicenumber, Guid customerid)
        {
            var mailer = ClientFactory.CreateMailer();
            if (mailer == null)
            {
                System.Windows.MessageBox.Show(
                    "Email is not configured. Please set up your Email Settings in HR → User Accounts.");
                return null;
            }

            if (!mailer.Connect())
            {
                System.Windows.MessageBox.Show(
                    "Unable to connect to mail server. Please check your Email Settings in HR → User Accounts.");
                return null;
            }

            var model = new InvoiceDataModel(Filter<Invoice>.Where<Guid>(x => x.ID).IsEqualTo(invoiceid));

            var template =
                new Client<ReportTemplate>().Load(Filter<ReportTemplate>.Where(x => x.Section)
                    .IsEqualTo("InvoiceListGrid").And(x => x.DataModel).IsEqualTo(model.Name).And(x => x.Name)
                    .IsEqualTo("Invoice")).OrderBy(x => x.Name).FirstOrDefault() ??
                new ReportTemplate
                {
                    DataModel = model.Name,
                    Section = "InvoiceListGrid",
                    Name = "Invoice"
                };

            var reportBytes = ReportUtils.ReportToPDF(template, model, true);

            // The file name depends only on the invoice number, so sending the same invoice again
            // overwrites the earlier file.
            var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Invoice {invoicenumber}.pdf");
            System.IO.File.WriteAllBytes(tempPath, reportBytes);

            var fromEmployee = new Client<Employee>()
                .Load(Filter<Employee>.Where(x => x.User.ID).IsEqualTo(ClientFactory.UserGuid)).FirstOrDefault();

            var mail = mailer.CreateMessage();

            // Without an employee record for the current user, From is left unset.
            if (fromEmployee is not null)
                mail.From = fromEmployee.Email;

            var emails = new List<string>();

            if (customerid != Guid.Empty)
            {
                // Recipients are the customer's contacts flagged accounts payable that have a
                // non-empty email. Only when there are none does it fall back to the customer's
                // own email.
                var customerContacts = new Client<CustomerContact>().Load(
                    Filter<CustomerContact>.Where(x => x.Customer.ID).IsEqualTo(customerid)
                        .And(x => x.Contact.Email).IsNotEqualTo("").And(x => x.Type.AccountsPayable)
                        .IsEqualTo(true));

                emails.AddRange(customerContacts.Select(x => x.Contact.Email));

                if (!emails.Any())
                {
                    var customer = new Client<Selnoto.Classes.Customer>()
                        .Load(Filter<Selnoto.Classes.Customer>.Where(x => x.ID).IsEqualTo(customerid)
                            .And(x => x.Email).IsNotEqualTo(""))
                        .FirstOrDefault();

                    if (customer is not null)
                        emails.Add(customer.Email);
                }
            }

            // Also reached when the invoice has no customer, because the lookup above is then
            // skipped.
            if (!emails.Any())
            {
                System.Windows.MessageBox.Show("No email address found for this customer.");
                return null;
            }

            mail.To = emails;

            // The attachment's name is the full temp path, paired with the same PDF bytes written
            // to disk.
            mail.Attachments = [new Tuple<string, byte[]>(tempPath, reportBytes)];

            mail.Subject = "New Invoice Available";
            mail.Body = "Please find your invoice attached.";

            // Only failures from SendMessage are caught here; errors from rendering, file writing
            // or lookups propagate to the click handler.
            try
            {
                mailer.SendMessage(mail);
                System.Windows.MessageBox.Show(
                    $"Invoice {invoicenumber} has been emailed successfully to:\n{string.Join("\n", emails)}",
                    "Email Sent", MessageBoxButton.OK, MessageBoxImage.Information);
                return emails;
            }
            catch (Exception exception)
            {
                System.Windows.MessageBox.Show(
                    $"Failed to send email for Invoice {invoicenumber}.\n\nError: {exception.Message}", "Email Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        private void AuditTrail_Click(object sender, RoutedEventArgs e)
        {
            // Opens the audit history for the invoice ID as a modal window.
            new AuditWindow(_context.Invoice.ID).ShowDialog();
        }
    }
}
