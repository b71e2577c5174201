/*
 * Turns a batch of stock movements into Timberline import rows and writes them to a CSV file the
 * user picks. BeforePost shapes the data model so it holds every movement of each selected
 * transaction, plus the product and job fields the rows need, and then lets the configured script
 * adjust it. Process runs DoProcess, which groups movements by Transaction, builds a direct-cost
 * or GL line for each movement that needs one, and passes each line to the script for approval. A
 * transaction is exported only when every movement in it succeeds; otherwise all of its movements
 * are reported as failed. AfterPost hands the model to the script's AfterPost.
 */
using ObmeLor.Core;
using ObmeLor.Poster;
using ObmeLor.Poster.Timberline;
using ObmeLor.Scripting;

using Selnoto.Classes;

using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;


namespace PRS.Shared
{
    /// <summary>
    /// Script and Settings are assigned from outside before the posting methods run. Script may
    /// stay unset, and then every script hook is skipped and every line passes.
    /// </summary>
    public class StockMovementTimberlinePoster : ITimberlinePoster<StockMovement, StockMovementTimberlineSettings>
    {
        private ScriptDocument? _script;
        public ScriptDocument Script { get => _script!; set => _script = value; }
        public StockMovementTimberlineSettings Settings { get; set; } = default!;

        /// <summary>
        /// Marks the company logo, company information and employee tables as not default, limits
        /// the main StockMovement table to ID and Transaction, and adds the tables that DoProcess
        /// reads. The script runs last so that it sees, and can change, the finished model. The
        /// method always returns true.
        /// </summary>
        public bool BeforePost(IDataModel<StockMovement> model)
        {
            model.SetIsDefault<Document>(false, "CompanyLogo");
            model.SetIsDefault<CoreTable>(false, "CompanyInformation");
            model.SetIsDefault<Employee>(false, null);

            model.SetColumns<StockMovement>(Columns.None<StockMovement>().Add(x => x.ID).Add(x => x.Transaction));
            // FullTransactions is a child table joined on Transaction, so it holds every movement
            // that shares a transaction with a selected one, not just the selected movements.
            // DoProcess groups this table, which lets it judge whole transactions.
            model.AddChildTable<StockMovement, StockMovement>(x => x.Transaction, x => x.Transaction, null, Columns.None<StockMovement>().Add(x => x.ID).Add(x => x.Transaction).Add(x => x.Job.ID).Add(x => x.Product.ID).Add(x => x.Type).Add(x => x.Units).Add(x => x.Cost).Add(x => x.Value).Add(x => x.Date).Add(x => x.Batch.ID), null, true, "StockMovement", "FullTransactions");

            // The Product and Job lookups key off the Product.ID and Job.ID of the
            // FullTransactions rows, so each movement in a transaction can find its product's cost
            // centre and GL codes and its job number.
            model.AddLookupTable<StockMovement, Product>(x => x.Product.ID, x => x.ID, null, Columns.None<Product>().Add(x => x.ID).Add(x => x.Name).Add(x => x.CostCentre.Code).Add(x => x.PurchaseGL.Code).Add(x => x.SellGL.Code), null, true, "FullTransactions", null);
            model.AddLookupTable<StockMovement, Job>(x => x.Job.ID, x => x.ID, null, Columns.None<Job>().Add(x => x.ID).Add(x => x.JobNumber), null, true, "FullTransactions", null);

            _script?.Execute("Module", "BeforePost", new object[] { model });
            return true;
        }

        /// <summary>
        /// Hands a built direct-cost line to the script's ProcessDirectCostLine, which may edit it;
        /// a false result fails the movement. With no script set, the line passes.
        /// </summary>
        private bool ProcessDirectCostLine(IDataModel<StockMovement> model, StockMovement stockMovement, StockMovementTimberlineDirectCost line)
        {
            return _script?.Execute("Module", "ProcessDirectCostLine", new object[] { model, stockMovement, line }) ?? true;
        }

        /// <summary>
        /// The same hook for GL lines, calling the script's ProcessGLLine.
        /// </summary>
        private bool ProcessGLLine(IDataModel<StockMovement> model, StockMovement stockMovement, StockMovementTimberlineGL line)
        {
            return _script?.Execute("Module", "ProcessGLLine", new object[] { model, stockMovement, line }) ?? true;
        }

        /// <summary>
        /// Walks each transaction group and collects (movement, line) pairs in successful for the
        /// movements that passed, while script rejections go straight into result. A movement whose
        /// Type matches none of the cases below is added to neither list.
        /// </summary>
        private StockMovementTimberlineResult DoProcess(IDataModel<StockMovement> model)
        {
            var result = new StockMovementTimberlineResult();

            var mvtTable = model.GetTable<StockMovement>();
            var mvtTransactions = model.GetTable<StockMovement>("FullTransactions");
            var movementTransactions = mvtTransactions.ToObjects<StockMovement>().GroupBy(x => x.Transaction);
            // Indexing these dictionaries with an ID that is absent from the lookup tables throws
            // KeyNotFoundException, and ToDictionary throws on duplicate IDs.
            var products = model.GetTable<Product>().ToObjects<Product>().ToDictionary(x => x.ID, x => x);
            var jobs = model.GetTable<Job>().ToObjects<Job>().ToDictionary(x => x.ID, x => x);

            foreach (var mvtTransaction in movementTransactions)
            {
                var transaction = mvtTransaction.ToArray();

                // A net-zero transfer is exactly one StockIn and one StockOut on the same job
                // whose Qty and Qty × Cost both sum to zero. For example, +5 at 10 and -5 at 10
                // give 0 and 0. Such pairs get no direct-cost lines but still count as successful.
                bool isNetZeroTransfer = (Settings.IgnoreNetZeroTransfers
                    && transaction.Length == 2
                    && transaction.Any(x => x.Type == StockMovementType.StockIn)
                    && transaction.Any(x => x.Type == StockMovementType.StockOut)
                    && transaction[0].Job.ID == transaction[1].Job.ID
                    && transaction.Sum(x => x.Qty).IsEffectivelyEqual(0)
                    && transaction.Sum(x => x.Qty * x.Cost).IsEffectivelyEqual(0));

                // Holds the movements that passed, with a null line for those that need no export
                // line; its count is compared with the transaction size afterwards.
                List<(StockMovement, IStockMovementTimberlineLine)> successful = new List<(StockMovement, IStockMovementTimberlineLine)>();
                foreach (var movement in transaction)
                {
                    switch (movement.Type)
                    {
                        case StockMovementType.Use:
                            // Use without a job becomes a GL line that credits the product's
                            // purchase GL and debits its SellGL code, with NotWhiteSpaceOr falling
                            // back to Settings.StockTakeGL. Use on a job produces no line.
                            if (movement.Job.ID == Guid.Empty)
                            {
                                var glLine = new StockMovementTimberlineGL();
                                glLine = CreatePartialGLLine(glLine, movement, products);
                                var product = products[movement.Product.ID];
                                glLine.DebitAccount = product.SellGL.Code.NotWhiteSpaceOr(Settings.StockTakeGL);
                                // Amount is negated, so a Value of -50 yields 50 and a Value of 50
                                // yields -50.
                                glLine.Amount = -glLine.Amount;
                                if(ProcessGLLine(model, movement, glLine)) {
                                    AddConditional(movement, glLine, successful);
                                } else {
                                    result.AddFailed(movement, "Failed by script.");
                                }
                            }
                            else
                            {
                                AddConditional(movement, null, successful);
                            }

                            break;
                        // Invoice movements are always accepted with no line.
                        case StockMovementType.Invoice:
                            AddConditional(movement, null, successful);
                            break;
                        case StockMovementType.Adjust:
                            // Adjustments with zero units or zero value have nothing to post, so
                            // they pass with no line.
                            if (movement.Units.IsEffectivelyEqual(0) || movement.Value.IsEffectivelyEqual(0))
                                AddConditional(movement, null, successful);
                            else
                            {
                                if(movement.Job.ID == Guid.Empty) {
                                    var adjustLine = new StockMovementTimberlineGL();
                                    adjustLine = CreatePartialGLLine(adjustLine, movement, products);
                                    var product = products[movement.Product.ID];
                                    // Unlike the Use case, the accounts are swapped and Amount
                                    // keeps its sign: the purchase GL is debited and the sell GL,
                                    // or StockTakeGL, is credited.
                                    adjustLine.DebitAccount = adjustLine.CreditAccount;
                                    adjustLine.CreditAccount = product.SellGL.Code.NotWhiteSpaceOr(Settings.StockTakeGL);
                                    if(ProcessGLLine(model, movement, adjustLine)) {
                                        AddConditional(movement, adjustLine, successful);
                                    } else {
                                        result.AddFailed(movement, "Failed by script.");
                                    }
                                } else {
                                    // Adjustments on a job become direct-cost lines against that
                                    // job.
                                    var adjustLine = CreateDirectCostLine(movement, jobs, products);
                                    if(ProcessDirectCostLine(model, movement, adjustLine)) {
                                        AddConditional(movement, adjustLine, successful);
                                    } else {
                                        result.AddFailed(movement, "Failed by script.");
                                    }
                                }
                            }
                            break;
                        case StockMovementType.StockIn:
                        case StockMovementType.StockOut:
                            // StockIn and StockOut post a direct-cost line only when they are tied
                            // to a job and are not part of a net-zero transfer; otherwise they
                            // pass with no line.
                            if (movement.Job.ID != Guid.Empty && !isNetZeroTransfer)
                            {
                                var directCostLine = CreateDirectCostLine(movement, jobs, products);
                                if (ProcessDirectCostLine(model, movement, directCostLine))
                                    AddConditional(movement, directCostLine, successful);
                                else result.AddFailed(movement, "Failed by script.");
                            }
                            else
                            {
                                AddConditional(movement, null, successful);
                            }
                            break;
                    }
                }

                // Fewer successes than movements means at least one movement was failed by the
                // script or fell through the switch. The movements that did pass are then failed
                // as well, so a transaction is exported whole or not at all. Movements failed by
                // the script keep their own message.
                if (successful.Count < transaction.Length)
                {
                    // Transaction not successfully posted.
                    foreach (var mvt in successful.Select(x => x.Item1))
                        result.AddFailed(mvt, "Transaction was unsuccessful.");
                }
                else
                {
                    // Return the successful transactions
                    foreach (var (mvt, line) in successful)
                        result.AddSuccess(mvt, line);
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a direct-cost line for a job movement. The job number comes from the job lookup
        /// and the cost code from the product's cost centre, Units and UnitCost are rounded to four
        /// places, and the type is IVCost. CreatePartialGLLine then adds the shared dates,
        /// description, amount and credit account.
        /// </summary>
        private StockMovementTimberlineDirectCost CreateDirectCostLine(StockMovement movement, Dictionary<Guid, Job> jobs, Dictionary<Guid, Product> products)
        {
            var job = jobs[movement.Job.ID];
            var product = products[movement.Product.ID];
            var dcLine = new StockMovementTimberlineDirectCost
            {
                Job = job.JobNumber,
                Extra = "",
                CostCode = product.CostCentre.Code,
                Category = "",
                Units = Math.Round(movement.Units, 4),
                UnitCost = Math.Round(movement.Cost, 4),
                TransactionType = StockMovementTimberlineTransactionType.IVCost,
            };
            dcLine = CreatePartialGLLine(dcLine, movement, products);
            return dcLine;
        }

        /// <summary>
        /// Fills the fields that both line types share and returns the same object. Amount is the
        /// movement's Value rounded to four places, so 12.345678 becomes 12.3457, and CreditAccount
        /// is the product's purchase GL code. Callers then set or swap the debit side.
        /// </summary>
        private T CreatePartialGLLine<T>(T line, StockMovement movement, Dictionary<Guid, Product> products) where T : IStockMovementTimberlineLine
        {
            var product = products[movement.Product.ID];
            line.TransactionDate = movement.Date;
            line.AccountingDate = movement.Date;
            line.Description = product.Name;
            line.Amount = Math.Round(movement.Value, 4);
            line.CreditAccount = product.PurchaseGL.Code;
            return line;
        }


        /// <summary>
        /// Records a movement as successful. The pair keeps a null line when no line was given,
        /// when the line's Ignore flag is set, or when IgnoreMovementsWithNoPurchaseGL is on and
        /// the credit account is blank. Such a movement counts as passed but carries no line to
        /// export.
        /// </summary>
        private void AddConditional(StockMovement mvt, IStockMovementTimberlineLine? line, List<(StockMovement, IStockMovementTimberlineLine)> successful)
        {
            if (line?.Ignore == true || (Settings.IgnoreMovementsWithNoPurchaseGL && line?.CreditAccount.IsNullOrWhiteSpace() == true))
            {
                // Ignore this movement
                successful.Add((mvt, null!));
            }
            else
            {
                successful.Add((mvt, line!));
            }
        }

        /// <summary>
        /// Builds the result before asking for a file, so the script hooks have already run by the
        /// time the dialog opens. Cancelling throws PostCancelledException. Otherwise each distinct
        /// line is written as one CSV row using the invariant culture, with DC and GL rows, each
        /// with their own column sets, mixed in one file.
        /// </summary>
        public IPostResult<StockMovement> Process(IDataModel<StockMovement> model)
        {
            var result = DoProcess(model);
            var saveDialog = new SaveFileDialog
            {
                Title = "Select Output File",
                Filter = "CSV Files (*.csv)|*.csv",
            };
            if (saveDialog.ShowDialog() == true)
            {
                using (var writer = new StreamWriter(saveDialog.FileName))
                using (var csv = new CsvHelper.CsvWriter(writer, System.Globalization.CultureInfo.InvariantCulture))
                {
                    // Distinct compares line objects by reference, since neither line class
                    // overrides equality, so only the same object appearing twice is collapsed.
                    foreach (var line in result.Exports.Distinct())
                    {
                        // The switch picks the concrete type so that CsvHelper writes that class's
                        // indexed columns.
                        switch (line)
                        {
                            case StockMovementTimberlineDirectCost s:
                                csv.WriteRecord(s);
                                break;
                            case StockMovementTimberlineGL s:
                                csv.WriteRecord(s);
                                break;
                        }
                        csv.NextRecord();
                    }
                }
            }
            else
                throw new ObmeLor.Core.Postable.PostCancelledException();
            return result;
        }

        /// <summary>
        /// Passes only the model to the script's AfterPost; the result is not handed to it.
        /// </summary>
        public void AfterPost(IDataModel<StockMovement> model, IPostResult<StockMovement> result)
        {
            // All done
            _script?.Execute("Module", "AfterPost", new object[] { model });
        }
    }

}
