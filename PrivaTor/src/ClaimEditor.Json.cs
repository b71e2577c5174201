using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace PrivaTor;

/// <summary>
/// Data for the claim editor: the job, its approved scopes, the claim being edited and what prior
/// claims have billed per scope.
/// </summary>
public class ClaimEditContext
{
    /// <summary>Retention deducted by earlier claims, for the "Cumulative retained" summary line.</summary>
    public double PreviouslyRetained { get; private set; }

    /// <summary>
    /// Loads a job's claim-editor data (scopes, the claim being edited or a new one, and per-scope
    /// history from prior claims). <paramref name="invoiceID"/> may be empty, in which case a new,
    /// unsaved claim is started for the job.
    /// </summary>
    public void Load(Guid jobID, Guid invoiceID)
    {
        MultiQuery q = new MultiQuery();
        q.Add<Job>(
            FilterBuilder.IsEqualTo<Job, Guid>(Filter<Job>.Where(x => x.ID), jobID),
            Columns.None<Job>()
                .Add(x => x.ID)
                .Add(x => x.JobNumber)
                .Add(x => x.Name)
                .Add(x => x.Account.ID)
                .Add(x => x.Account.GLCode.ID)
                .Add(x => x.Customer.ID)
                .Add(x => x.Customer.GLCode.ID)
                .Add(x => x.Retention.Rate)
                .Add(x => x.Retention.Maximum)
                .Add(x => x.Retention.IncludeVariations)
        );
        // Only approved scopes are loaded. They are sorted by number, so the lines come out in
        // scope-number order.
        q.Add<JobScope>(
            FilterBuilder.IsEqualTo<JobScope, bool>(
                FilterBuilder.IsEqualTo<JobScope, Guid>(Filter<JobScope>.Where(x => x.Job.ID), jobID).And(x => x.Status.Approved),
                true
            ),
            Columns.None<JobScope>()
                .Add(x => x.ID)
                .Add(x => x.Number)
                .Add(x => x.SourceRef)
                .Add(x => x.Description)
                .Add(x => x.ExTax)
                .Add(x => x.MaterialsExTax)
                .Add(x => x.Type)
                .Add(x => x.Parent.ID)
                .Add(x => x.TaxCode.ID)
                .Add(x => x.TaxCode.Code)
                .Add(x => x.TaxCode.Rate),
            new SortOrder<JobScope>(x => x.Number, SortDirection.Ascending)
        );
        q.Add<InvoiceLine>(
            FilterBuilder.IsEqualTo<InvoiceLine, InvoiceType>(
                FilterBuilder.IsEqualTo<InvoiceLine, Guid>(Filter<InvoiceLine>.Where(x => x.Invoice.Job.ID), jobID).And(x => x.Invoice.Type),
                InvoiceType.Claim
            ),
            Columns.None<InvoiceLine>()
                .Add(x => x.ID)
                .Add(x => x.Invoice.ID)
                .Add(x => x.Invoice.Number)
                .Add(x => x.Scope.ID)
                .Add(x => x.Description)
                .Add(x => x.Quantity)
                .Add(x => x.Amount)
                .Add(x => x.ExTax)
                .Add(x => x.ClaimAmount)
                .Add(x => x.PercentComplete)
                .Add(x => x.Comment)
                .Add(x => x.TaxCode.ID)
                .Add(x => x.TaxCode.Code)
                .Add(x => x.TaxRate)
                .Add(x => x.Tax)
        );
        q.Add<Invoice>(
            FilterBuilder.IsEqualTo<Invoice, InvoiceType>(
                FilterBuilder.IsEqualTo<Invoice, Guid>(Filter<Invoice>.Where(x => x.Job.ID), jobID).And(x => x.Type),
                InvoiceType.Claim
            ),
            Columns.None<Invoice>()
                .Add(x => x.ID)
                .Add(x => x.Number)
                .Add(x => x.Status.Approved)
                .Add(x => x.Retained)
        );
        q.Add<Assignment>(
            FilterBuilder.IsEqualTo<Assignment, Guid>(Filter<Assignment>.Where(x => x.Job.ID), jobID),
            Columns.None<Assignment>().Add(x => x.JobScope.ID).Add(x => x.Actual.Duration).Add(x => x.Employee.HourlyRate)
        );
        q.Query();

        // If the job is not found, a job holding only the ID is used, and its retention settings
        // keep their defaults.
        Job = q.Get<Job>().ToObjects<Job>().FirstOrDefault() ?? new Job { ID = jobID };
        JobScope[] scopes = q.Get<JobScope>().ToObjects<JobScope>().ToArray();
        var lines = q.Get<InvoiceLine>().ToObjects<InvoiceLine>().ToList();

        // Every collection is cleared before it is refilled, so Load can run again on the same
        // context without leaving old entries behind.
        LabourByScope.Clear();
        // Time not booked against a scope is left out. Labour is hours times the employee's hourly
        // rate, so 7.5 hours at 40 gives 300. A scope with no time reads as 0 through Labour.
        foreach (var group in q.Get<Assignment>().ToObjects<Assignment>().Where(a => a.JobScope.ID != Guid.Empty).GroupBy(a => a.JobScope.ID))
        {
            LabourByScope[group.Key] = group.Sum(a => a.Actual.Duration.TotalHours * a.Employee.HourlyRate);
        }

        if (invoiceID != Guid.Empty)
        {
            // An ID that matches no invoice falls back to a new, unsaved claim rather than
            // failing.
            Invoice = new Client<Invoice>().Query(FilterBuilder.IsEqualTo<Invoice, Guid>(Filter<Invoice>.Where(x => x.ID), invoiceID))
                .Rows.FirstOrDefault()?.ToObject<Invoice>() ?? NewInvoice(jobID);
        }
        else
        {
            Invoice = NewInvoice(jobID);
        }

        // This is read after the invoice has been chosen, so it is the number of the claim
        // actually being edited or of the new one.
        int currentNumber = Invoice.Number;
        var invoices = q.Get<Invoice>().ToObjects<Invoice>().ToList();
        var approvedByInvoice = invoices.ToDictionary(i => i.ID, i => i.Status.Approved);
        // Only approved claims count, and never the claim being edited. When the current number is
        // zero or less, every approved claim counts. Otherwise only lower-numbered ones do, so
        // reopening an earlier claim ignores retention taken by later claims.
        PreviouslyRetained = invoices
            .Where(i => i.ID != Invoice.ID && i.Status.Approved && (currentNumber <= 0 || i.Number < currentNumber))
            .Sum(i => i.Retained);
        // Uses the same rule as the retention total above, so the baseline and retained figures
        // agree. A line whose invoice was not returned by the claim query counts as not approved.
        bool PriorApprovedClaim(InvoiceLine l) =>
            approvedByInvoice.TryGetValue(l.Invoice.ID, out bool approved) && approved && (currentNumber <= 0 || l.Invoice.Number < currentNumber);

        Scopes.Clear();
        Lines.Clear();
        BaselineBilled.Clear();
        foreach (var scope in scopes)
        {
            Scopes[scope.ID] = scope;

            // The same JobScope ID is billed by several claims; fold all approved claims before this one
            // into a single total and show it as one line, rather than one row per prior invoice.
            double priorTotal = lines.Where(l => l.Scope.ID == scope.ID && l.Invoice.ID != Invoice.ID && PriorApprovedClaim(l)).Sum(l => l.ExTax);
            BaselineBilled[scope.ID] = priorTotal;

            // An existing line for this scope within the claim being edited keeps the user's saved
            // claim values; otherwise this is a scope that hasn't been billed yet on this claim, so
            // prefill % complete from what prior claims have billed and default the claim amount to 0.
            var existing = Invoice.ID != Guid.Empty ? lines.FirstOrDefault(l => l.Scope.ID == scope.ID && l.Invoice.ID == Invoice.ID) : null;
            var line = existing ?? new InvoiceLine();
            // The scope details, description, tax code and tax rate are rewritten on saved lines
            // too, so they always reflect the scope as it stands now. Saved claim amounts and
            // percentages are left alone.
            line.Invoice.ID = Invoice.ID;
            line.Quantity = 1;
            line.Description = scope.Description;
            PopulateScopeLink(line, scope);

            if (existing == null)
            {
                double scopeValue = scope.ExTax;
                // Prefills progress from what prior claims billed. Example: 2500 billed on a 10000
                // scope gives 25%. A scope valued at about zero gets 0% so the division never runs
                // on zero.
                line.PercentComplete = CoreUtils.IsEffectivelyEqual(scopeValue, 0, 0.00001F) ? 0.0 : (priorTotal / scopeValue) * 100.0;
                line.ClaimAmount = 0;
                line.Amount = 0;
                line.ExTax = 0;
            }

            Lines.Add(line);
        }
    }

    private static Invoice NewInvoice(Guid jobID)
    {
        var invoice = new Invoice { Type = InvoiceType.Claim, Date = DateTime.Today, Job = { ID = jobID } };
        // A new claim takes the first status flagged as the progress-claim default. If there is
        // none, the status is left blank.
        var defaultStatus = new Client<InvoiceStatus>().Query(FilterBuilder.IsEqualTo<InvoiceStatus, bool>(Filter<InvoiceStatus>.Where(x => x.ProgressClaimDefault), true))
            .Rows.FirstOrDefault()
            ?.ToObject<InvoiceStatus>();
        if (defaultStatus != null)
        {
            invoice.Status.CopyFrom(defaultStatus);
        }
        return invoice;
    }

    private static void PopulateScopeLink(InvoiceLine line, JobScope scope)
    {
        line.Scope.ID = scope.ID;
        line.Scope.Number = scope.Number;
        line.Scope.Description = scope.Description;
        line.Scope.SourceRef = scope.SourceRef;
        line.Scope.ExTax = scope.ExTax;
        line.Scope.Type = scope.Type;
        line.Scope.TaxCode.ID = scope.TaxCode.ID;
        line.TaxCode.ID = scope.TaxCode.ID;
        line.TaxRate = scope.TaxCode.Rate;
    }

    /// <summary>What's been billed for a scope on prior approved claims.</summary>
    public double Baseline(Guid scopeID) => BaselineBilled.GetValueOrDefault(scopeID);

    /// <summary>
    /// True while the claim line's approved amount still matches the claimed amount.
    /// </summary>
    public static bool ApprovedFollowsClaim(InvoiceLine line) => CoreUtils.IsEffectivelyEqual(line.Amount, line.ClaimAmount, 0.00001F);

    /// <summary>Contract material value for a scope.</summary>
    public double Materials(Guid scopeID) => Scopes.TryGetValue(scopeID, out var s) ? s.MaterialsExTax : 0;

    /// <summary>Labour value for a scope, from employee time worked against the job.</summary>
    public double Labour(Guid scopeID) => LabourByScope.GetValueOrDefault(scopeID);

    /// <summary>Variations are billed under a separate heading, after the contract works.</summary>
    public static bool IsVariation(JobScopeType type) => type == JobScopeType.Variation;

    /// <summary>Lines for the given group (contract works, i.e. non-variations, or variations).</summary>
    public IEnumerable<InvoiceLine> LinesForGroup(bool variations) => Lines.Where(l => IsVariation(l.Scope.Type) == variations);

    /// <summary>Total contract works value (non-variation scopes).</summary>
    public double ContractValue => Scopes.Values.Where(s => !IsVariation(s.Type)).Sum(s => s.ExTax);

    /// <summary>Total variation scope value.</summary>
    public double VariationValue => Scopes.Values.Where(s => IsVariation(s.Type)).Sum(s => s.ExTax);

    /// <summary>
    /// Retention owed on this claim; <paramref name="thisClaimValue"/> is the total ex-tax being claimed now.
    /// </summary>
    public double CalculateRetention(double thisClaimValue, double previouslyRetained)
    {
        // The cap is a percentage of the contract value, plus variations only when the job says
        // so. The maximum and the rate are both percentages, so 5 means 5%.
        double maximum = (Job.Retention.IncludeVariations ? ContractValue + VariationValue : ContractValue) * Job.Retention.Maximum / 100.0;
        double fromRate = thisClaimValue * Job.Retention.Rate / 100.0;
        // Clamped at zero so a claim made after the cap is already used up, or overshot, never
        // gives retention back. Example: contract 100000 with a 5% maximum caps retention at 5000;
        // with 4800 already retained and a 10% rate on a 5000 claim (500), only 200 is held.
        return Math.Max(0, Math.Min(maximum - previouslyRetained, fromRate));
    }

    public Invoice Invoice { get; private set; } = new Invoice();

    public Job Job { get; private set; } = new Job();

    public List<InvoiceLine> Lines { get; } = new List<InvoiceLine>();

    public Dictionary<Guid, JobScope> Scopes { get; } = new Dictionary<Guid, JobScope>();

    public Dictionary<Guid, double> BaselineBilled { get; } = new Dictionary<Guid, double>();

    public Dictionary<Guid, double> LabourByScope { get; } = new Dictionary<Guid, double>();
}
