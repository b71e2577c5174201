/*
 * Rebuilds every line of one invoice from the chargeable time, materials and expenses linked to
 * it, replacing whatever lines the invoice had before. GenerateInvoiceLines loads the invoice and
 * starts TimeLines, PartLines and ExpenseLines at once. It waits for all three, deletes the
 * invoice's existing lines and then saves the new ones. Each builder runs its server queries on
 * background tasks and folds the source records into InvoiceLineDetail accumulators, keyed by a
 * Guid that the chosen summary mode picks. It then turns each accumulator into one InvoiceLine.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PRS.Shared
{
    public static class InvoiceUtilities
    {
        /// <summary>
        /// Running total for one output invoice line. The first record that lands in a group sets
        /// Description and TaxCode, and each later record only adds to Quantity and Charge.
        /// </summary>
        private class InvoiceLineDetail
        {
            public String Description { get; set; }
            public TaxCodeLink TaxCode { get; set; }
            public double Quantity { get; set; }
            public double Charge { get; set; }

            public InvoiceLineDetail()
            {
                // TaxCode is created here so the builders can call CopyFrom on it straight away,
                // without a null check.
                TaxCode = new TaxCodeLink();
            }
        }

        /// <summary>
        /// Builds labour lines from the chargeable assignments attached to the invoice, priced from
        /// customer activity summaries unless an assignment overrides its charge.
        /// </summary>
        private static async Task<InvoiceLine[]> TimeLines(Invoice invoice, InvoiceTimeCalculation timesummary)
        {
            var timelines = new Dictionary<Guid, InvoiceLineDetail>();

            var op = Task.Run(() =>
            {
                // Fetches the activity rates for this customer and the rows stored against
                // Guid.Empty, which serve as the default. They are keyed by (customer, activity),
                // so the loop can try the customer-specific rate first.
                return Client.Query<CustomerActivitySummary>(
                    FilterBuilder.InList<CustomerActivitySummary, Guid>(Filter<CustomerActivitySummary>.Where(x => x.Customer.ID), new[] { invoice.Customer.ID, Guid.Empty }),
                    Columns.None<CustomerActivitySummary>()
                        .Add(x => x.Customer.ID)
                        .Add(x => x.Activity.ID)
                        .Add(x => x.Activity.Code)
                        .Add(x => x.Activity.Description)
                        .Add(x => x.Charge.TaxCode.ID)
                        .Add(x => x.Charge.TaxCode.Rate)
                        .Add(x => x.Charge.Chargeable)
                        .Add(x => x.Charge.FixedCharge)
                        .Add(x => x.Charge.ChargeRate)
                        .Add(x => x.Charge.ChargePeriod)
                        .Add(x => x.Charge.MinimumCharge)
                ).ToObjects<CustomerActivitySummary>()
                    .GroupByDictionary(x => (x.Customer.ID, x.Activity.ID));
            });

            // Only assignments on this invoice whose Charge.Chargeable is true are billed.
            var assignments = FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(Filter<Assignment>.Where(x => x.Invoice.ID), invoice.ID).And(x => x.Charge.Chargeable), true);

            var assignmentsTask = Task.Run(() =>
            {
                return Client.Query<Assignment>(
                    assignments,
                    Columns.None<Assignment>()
                        .Add(x => x.ID)
                        .Add(x => x.Activity.ID)
                        .Add(x => x.Activity.Description)
                        .Add(x => x.Date)
                        .Add(x => x.Title)
                        .Add(x => x.Description)
                        .Add(x => x.Charge.OverrideCharge)
                        .Add(x => x.Charge.Charge)
                        .Add(x => x.Charge.OverrideQuantity)
                        .Add(x => x.Charge.Quantity)
                        .Add(x => x.Actual.Duration),
                    new SortOrder<Assignment>(x => x.Date)
                ).ToArray<Assignment>();
            });

            var activities = await op;

            foreach (var assignment in await assignmentsTask)
            {
                // Detailed gives one line per assignment and Activity one line per activity. Any
                // other mode puts everything under Guid.Empty, which makes a single line.
                var groupID = timesummary switch
                {
                    InvoiceTimeCalculation.Detailed => assignment.ID,
                    InvoiceTimeCalculation.Activity => assignment.Activity.ID,
                    _ => Guid.Empty
                };

                // Only the first assignment in a group supplies this text. With Activity mode
                // every assignment in the group has the same activity description, so that is the
                // text the line keeps.
                var line = timesummary switch
                {
                    InvoiceTimeCalculation.Detailed => $"{assignment.Date:dd MMM yy} - {assignment.Title}: {assignment.Description}",
                    InvoiceTimeCalculation.Activity => $"{assignment.Activity.Description}",
                    _ => "Labour"
                };

                // An overridden quantity is stored in hours and turned into a TimeSpan, so both
                // branches can be handled as durations.
                var quantity = assignment.Charge.OverrideQuantity
                    ? TimeSpan.FromHours(assignment.Charge.Quantity)
                    : assignment.Actual.Duration;

                // Uses the customer's own rate for the activity if there is one, then the default
                // rate, and otherwise a new summary with its default values, so summary is never
                // null.
                var summary = activities.GetValueOrDefault((invoice.Customer.ID, assignment.Activity.ID))?.FirstOrDefault() ??
                                activities.GetValueOrDefault((Guid.Empty, assignment.Activity.ID))?.FirstOrDefault() ??
                                new CustomerActivitySummary();

                double charge;
                // An overridden charge is treated as a rate per hour. The raw duration is used,
                // without rounding to a period or applying a fixed or minimum charge.
                if (assignment.Charge.OverrideCharge)
                    charge = quantity.TotalHours * assignment.Charge.Charge;
                else
                {
                    // A zero charge period is taken as one hour. Without this, the division two
                    // lines down would divide by zero hours.
                    var chargePeriod = summary.Charge.ChargePeriod.Equals(TimeSpan.Zero) ? TimeSpan.FromHours(1) : summary.Charge.ChargePeriod;
                    // The rounded quantity replaces the raw duration, so the hours added to the
                    // line further down are the rounded ones as well.
                    quantity = quantity.Ceiling(chargePeriod);
                    // ChargeRate is per period, so it is converted to a rate per hour. For
                    // example, 60 per 30-minute period gives 120 per hour, and 1.5 hours then
                    // costs FixedCharge + 180, or MinimumCharge if that is higher.
                    var chargeRate = summary.Charge.ChargeRate / chargePeriod.TotalHours;
                    // The fixed and minimum charges apply to each assignment, not to the grouped
                    // line, so a line that merges several assignments can include them several
                    // times.
                    charge = Math.Max(summary.Charge.FixedCharge + quantity.TotalHours * chargeRate, summary.Charge.MinimumCharge);
                }

                // The tax code comes from the rate summary matched for the first assignment in the
                // group.
                if (!timelines.TryGetValue(groupID, out var linedetail))
                {
                    linedetail = new()
                    {
                        Description = line
                    };
                    linedetail.TaxCode.CopyFrom(summary.Charge.TaxCode);
                    timelines.Add(groupID, linedetail);
                }
                // Quantity is added up in hours, whichever way the duration was found.
                linedetail.Quantity += quantity.TotalHours;
                linedetail.Charge += charge;
            }

            // A Collapsed invoice shows the labour total with a quantity of 1. Other modes show
            // the total hours.
            return timelines.Values.ToArray(line =>
            {
                var invoiceLine = new InvoiceLine
                {
                    Invoice = { ID = invoice.ID },
                    Description = line.Description,
                    Quantity = timesummary == InvoiceTimeCalculation.Collapsed ? 1 : line.Quantity,
                    ExTax = line.Charge,
                };
                invoiceLine.TaxCode.CopyFrom(line.TaxCode);
                return invoiceLine;
            });
        }

        /// <summary>
        /// Builds materials lines from the chargeable stock movements on the invoice. Prices come
        /// from a product instance, from the product's default markup, or from an override, and a
        /// customer discount is applied where one exists.
        /// </summary>
        private static async Task<InvoiceLine[]> PartLines(Invoice invoice, InvoiceMaterialCalculation partsummary, InvoicingStrategy strategy)
        {
            var op = Task.Run(() =>
            {
                // Customer-specific and default (Guid.Empty) product discounts, keyed by
                // (customer, product).
                return Client.Query<CustomerProduct>(
                    FilterBuilder.InList<CustomerProduct, Guid>(Filter<CustomerProduct>.Where(x => x.Customer.ID), new[] { invoice.Customer.ID, Guid.Empty }),
                    Columns.None<CustomerProduct>()
                        .Add(x => x.Customer.ID)
                        .Add(x => x.Product.ID)
                        .Add(x => x.Discount)
                ).ToObjects<CustomerProduct>()
                    .GroupByDictionary(x => (x.Customer.ID, x.Product.ID));
            });

            // The same filter is used for the movement query and as the subquery that narrows
            // which product instances are loaded.
            var stockMovementFilter = FilterBuilder.IsEqualTo(
                        FilterBuilder.IsEqualTo(Filter<StockMovement>.Where(x => x.Invoice.ID), invoice.ID)
                        .And(x => x.Charge.Chargeable), true);

            // Loads chargeable product instances only for the products that appear in this
            // invoice's movements. When several rows share a (product, style, dimensions) key, the
            // first one is kept.
            var productInstancesTask = Task.Run(() =>
            {
                return Client.Query<ProductInstance>(
                    FilterBuilder.InQuery(
                        FilterBuilder.IsEqualTo(Filter<ProductInstance>.Where(x => x.Charge.Chargeable), true)
                        .And(x => x.Product.ID),
                        stockMovementFilter,
                        x => x.Product.ID),
                    Columns.None<ProductInstance>()
                        .Add(x => x.Product.ID)
                        .Add(x => x.Style.ID)
                        .AddDimensionsColumns(x => x.Dimensions)
                        .Add(x => x.Charge.PriceType)
                        .Add(x => x.Charge.Price)
                        .Add(x => x.Charge.Markup)
                ).ToObjects<ProductInstance>()
                    .GroupBy(x => (x.Product.ID, x.Style.ID, x.Dimensions))
                    .ToDictionary(
                        x => x.Key,
                        x => x.First()
                    );
            });

            var movementsTask = Task.Run(() => {
                return Client.Query<StockMovement>(stockMovementFilter,
                        Columns.None<StockMovement>()
                            .Add(x => x.ID)
                            .Add(x => x.Qty)
                            .Add(x => x.Units)
                            .Add(x => x.Cost)
                            .Add(x => x.Product.ID)
                            .Add(x => x.Product.Name)
                            .Add(x => x.Product.CostCentre.ID)
                            .Add(x => x.Product.CostCentre.Description)
                            .Add(x => x.Product.DefaultMarkUp)
                            .Add(x => x.Product.TaxCode.ID)
                            .Add(x => x.Product.TaxCode.Rate)
                            .Add(x => x.Product.DefaultMarkUp)
                            .Add(x => x.Style.ID)
                            .Add(x => x.Style.Code)
                            .AddDimensionsColumns(x => x.Dimensions)
                            .Add(x => x.Charge.OverrideCharge)
                            .Add(x => x.Charge.Charge)
                            .Add(x => x.Charge.OverrideQuantity)
                            .Add(x => x.Charge.Quantity)
                    ).ToArray<StockMovement>();
            });

            var partlines = new Dictionary<Guid, InvoiceLineDetail>();

            var customerProducts = await op;
            var productInstances = await productInstancesTask;

            foreach (var movement in await movementsTask)
            {
                // Groups each movement on its own (Detailed), by product, or by cost centre. Any
                // other mode puts everything in one Guid.Empty group.
                var groupID = partsummary switch
                {
                    InvoiceMaterialCalculation.Detailed => movement.ID,
                    InvoiceMaterialCalculation.Product => movement.Product.ID,
                    InvoiceMaterialCalculation.CostCentre => movement.Product.CostCentre.ID,
                    _ => Guid.Empty
                };

                var line = partsummary switch
                {
                    InvoiceMaterialCalculation.Detailed => $"{movement.Product.Name}: {movement.Style.Code}; {movement.Dimensions.UnitSize}",
                    InvoiceMaterialCalculation.Product => movement.Product.Name,
                    InvoiceMaterialCalculation.CostCentre => movement.Product.CostCentre.Description,
                    _ => "Materials"
                };

                // This is null when no chargeable instance matches the movement's product, style
                // and dimensions exactly. In that case pricing falls back to the product's default
                // markup below.
                var productInstance = productInstances.GetValueOrDefault((movement.Product.ID, movement.Style.ID, movement.Dimensions));
                // The customer's own discount is tried first, then the default one. This can still
                // be null, which means no discount.
                var customerProduct = customerProducts.GetValueOrDefault((invoice.Customer.ID, movement.Product.ID))?.FirstOrDefault() ??
                                customerProducts.GetValueOrDefault((Guid.Empty, movement.Product.ID))?.FirstOrDefault();

                // With the Waiter strategy the sign of Units is flipped before it is used as the
                // billed quantity. An overridden quantity is used as it stands.
                var quantity = movement.Charge.OverrideQuantity 
                    ? movement.Charge.Quantity 
                    : movement.Units * (strategy == InvoicingStrategy.Waiter ? -1 : 1);

                // This is a multiplier, not a unit count. It is 1 minus the discount percentage
                // over 100, and it is exactly 1 when there is no CustomerProduct.
                var units = 1 - (customerProduct?.Discount ?? 0) / 100;

                double charge;

                // An overridden charge is a price per unit and skips both the instance pricing and
                // the customer discount.
                if (movement.Charge.OverrideCharge)
                    charge = quantity * movement.Charge.Charge;
                else
                {
                    if (productInstance != null)
                    {
                        // A Fixed price ignores the movement's cost. A Markup price adds the
                        // instance's markup percentage to the cost. Any other price type throws,
                        // and the exception stops the whole invoice generation.
                        var rate = productInstance.Charge.PriceType switch
                        {
                            ProductPriceType.Fixed => productInstance.Charge.Price,
                            ProductPriceType.Markup => movement.Cost * (1 + productInstance.Charge.Markup / 100),
                            _ => throw new InvalidEnumException<ProductPriceType>(productInstance.Charge.PriceType)
                        };

                        charge = quantity * rate * units;
                    }
                    else
                    {
                        // DefaultMarkUp is a percentage added on top of the cost, like the
                        // instance markup above. For example, cost 10 with markup 50 gives 15 per
                        // unit.
                        charge = quantity * movement.Cost * (1 + movement.Product.DefaultMarkUp / 100) * units;
                    }
                }

                // The first movement in a group sets the description and takes its tax code from
                // the product.
                if (!partlines.TryGetValue(groupID, out var linedetail))
                {
                    linedetail = new()
                    {
                        Description = line
                    };
                    // Grouped lines start at a quantity of 1, and they never add to it because of
                    // the check below. Only Detailed lines add up the movement quantities.
                    if (partsummary != InvoiceMaterialCalculation.Detailed)
                        linedetail.Quantity = 1;

                    linedetail.TaxCode.CopyFrom(movement.Product.TaxCode);
                    partlines.Add(groupID, linedetail);
                }

                if (partsummary == InvoiceMaterialCalculation.Detailed)
                    linedetail.Quantity += quantity;
                linedetail.Charge += charge;
            }

            // Detailed and Product lines use the stored quantity, which for Product is the 1 set
            // when the group was created. Cost-centre and other modes always show 1.
            return partlines.Values.ToArray(line =>
            {
                var invoiceLine = new InvoiceLine
                {
                    Invoice = { ID = invoice.ID },
                    Description = line.Description,
                    Quantity = new[] {  InvoiceMaterialCalculation.Detailed, 
                                        InvoiceMaterialCalculation.Product }.Contains(partsummary) 
                                    ? line.Quantity 
                                    : 1,
                    ExTax = line.Charge,
                };
                invoiceLine.TaxCode.CopyFrom(line.TaxCode);
                return invoiceLine;
            });

        }

        /// <summary>
        /// Builds expense lines from the chargeable bill lines on the invoice, marking up each
        /// bill's ex-tax amount by the customer's markup unless the charge is overridden.
        /// </summary>
        private static async Task<InvoiceLine[]> ExpenseLines(Invoice invoice, InvoiceExpensesCalculation expensesSummary)
        {
            var op = Task.Run(() =>
            {
                return Client.Query<BillLine>(
                    FilterBuilder.IsEqualTo(FilterBuilder.IsEqualTo(Filter<BillLine>.Where(x => x.Invoice.ID), invoice.ID).And(x => x.Charge.Chargeable), true),
                    Columns.None<BillLine>()
                        .Add(x => x.ID)
                        .Add(x => x.Description)
                        .Add(x => x.ExTax)
                        .Add(x => x.TaxCode.ID)
                        .Add(x => x.TaxCode.Rate)
                        .Add(x => x.Charge.OverrideCharge)
                        .Add(x => x.Charge.Charge)
                        .Add(x => x.Charge.OverrideQuantity)
                        .Add(x => x.Charge.Quantity)
                    ).ToArray<BillLine>();
            });
            var expenselines = new Dictionary<Guid, InvoiceLineDetail>();

            foreach (var expense in await op)
            {
                // Detailed gives one line per bill line. Every other mode merges all expenses into
                // one Guid.Empty line labelled "Expenses".
                var groupID = expensesSummary == InvoiceExpensesCalculation.Detailed
                    ? expense.ID
                    : Guid.Empty;

                var line = expensesSummary == InvoiceExpensesCalculation.Detailed
                    ? $"{expense.Description ?? ""}"
                    : $"Expenses";

                // Each bill line counts as one unit unless its quantity is overridden.
                var quantity = expense.Charge.OverrideQuantity ? expense.Charge.Quantity : 1;

                double charge;
                // An overridden charge is a price per unit. Otherwise the bill's ex-tax amount is
                // raised by the customer's Markup percentage.
                if (expense.Charge.OverrideCharge)
                    charge = quantity * expense.Charge.Charge;
                else
                    charge = quantity * expense.ExTax * (1 + invoice.Customer.Markup / 100);

                // The tax code of the first bill line in a group is used for the whole merged
                // line.
                if (!expenselines.TryGetValue(groupID, out var linedetail))
                {
                    linedetail = new()
                    {
                        Description = line
                    };
                    linedetail.TaxCode.CopyFrom(expense.TaxCode);
                    expenselines.Add(groupID, linedetail);
                }
                linedetail.Quantity += quantity;
                linedetail.Charge += charge;
            }

            // Collapsed shows a quantity of 1. Other modes show the summed quantity, which for a
            // merged line is the count of bill lines when no quantities are overridden.
            return expenselines.Values.ToArray(line =>
            {
                var invoiceLine = new InvoiceLine
                {
                    Invoice = { ID = invoice.ID },
                    Description = line.Description,
                    Quantity = expensesSummary == InvoiceExpensesCalculation.Collapsed ? 1 : line.Quantity,
                    ExTax = line.Charge,
                };
                invoiceLine.TaxCode.CopyFrom(line.TaxCode);
                return invoiceLine;
            });
        }

        /// <summary>
        /// Replaces all lines of the given invoice with freshly calculated ones and reports its
        /// progress through the optional progress callback. It blocks the caller until the save
        /// finishes.
        /// </summary>
        public static void GenerateInvoiceLines(
            Guid invoiceid, 
            InvoiceTimeCalculation timesummary,
            InvoiceMaterialCalculation partsummary,
            InvoiceExpensesCalculation expensesSummary,
            InvoicingStrategy strategy,
            IProgress<string>? progress)
        {
            if (progress != null) progress.Report("Loading Invoice");

            // Looks the invoice up by ID and takes the first match, or null if there is none.
            var invoice = Client.Query<Invoice>(FilterBuilder.IsEqualTo(Filter<Invoice>.Where(x => x.ID), invoiceid)).ToObjects<Invoice>().FirstOrDefault();

            if (invoice == null)
            {
                // A missing invoice is logged and the method returns before anything is queried,
                // deleted or saved.
                Logger.Send(LogType.Error, "", $"Could not find invoice with ID {invoiceid}");
                return;
            }

            if(progress != null) progress.Report("Loading Detail Data");

            // Get Lines
            var timeTask = TimeLines(invoice, timesummary);
            // All three builders start here and run their queries at the same time. None of them
            // shares mutable state with the others.
            var partTask = PartLines(invoice, partsummary, strategy);
            var expTask = ExpenseLines(invoice, expensesSummary);

            if (progress != null) progress.Report("Calculating...");

            // Result blocks until each query finishes. Exceptions from these tasks come out here
            // wrapped in AggregateException, before the cleanup has started.
            var lines = CoreUtils.Concatenate(timeTask.Result, partTask.Result, expTask.Result);

            // Clean up any existing invoice lines
            var cleanupTask = Task.Run(() => {
                // Loads only the IDs of the lines already on the invoice, which is enough for the
                // delete that follows.
                var lines = new Client<InvoiceLine>().Query(FilterBuilder.IsEqualTo(Filter<InvoiceLine>.Where(x => x.Invoice.ID), invoice.ID), Columns.None<InvoiceLine>().Add(x => x.ID)).Rows.Select(x => x.ToObject<InvoiceLine>()).ToArray();
                // Deletes the old lines with an empty audit note.
                new Client<InvoiceLine>().Delete(lines, "");
            });

            // The deletion must finish before the save. Otherwise the query above could also pick
            // up, and delete, the new lines, since they carry the same invoice ID.
            cleanupTask.Wait();

            if (progress != null) progress.Report("Creating Invoice Lines");
            // Saves every new line in one call, with a note that they were recalculated from time
            // and materials.
            Client.Save(lines,"Recalculating Invoice from Time and Materials");
        }

    }
}
