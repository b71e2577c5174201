/*
 * Database update script for version 8.64 that makes sure an invoice status exists and assigns it
 * to invoices that have none. CreateInvoiceStatuses either picks an existing status or creates a
 * Draft and an Approved record, and returns the chosen ID. UpdateInvoiceStatuses reloads that
 * status, then finds every invoice whose status link is empty and copies the status into it. It
 * saves those invoices in batches of 100.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared
{
    internal class Update_8_64 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(8, 64, 0);

        /// <summary>
        /// Returns true whether or not a status was found or any invoice changed.
        /// </summary>
        public override bool Update()
        {
            var provider = DbFactory.NewProvider(Logger.Main);

            var status = CreateInvoiceStatuses(provider);

            if (status != null)
            {
                UpdateInvoiceStatuses(provider, status.Value);
            }
            
            return true;
        }

        private Guid? CreateInvoiceStatuses(IProvider provider)
        {
            var statuses = provider.Query<InvoiceStatus>(
                new Filter<InvoiceStatus>().All(),
                Columns.All<InvoiceStatus>()
            ).ToArray<InvoiceStatus>();

            // When statuses already exist, the preference order is ServiceDefault, then Approved,
            // then the first row; for example, with only a Draft and an Approved status and
            // neither marked ServiceDefault, the Approved one is returned.
            if (statuses.Any())
            {
                var result = statuses.FirstOrDefault(x => x.ServiceDefault);
                if(result == null)
                {
                    result = statuses.FirstOrDefault(x => x.Approved);
                    if(result == null)
                        return statuses.FirstOrDefault()?.ID;

                    return result.ID;
                }
                return result.ID;
            }
            
            // Reached only when the table is empty. Draft becomes the progress-claim default and
            // Approved the service default.
            Logger.Send(LogType.Information, "", $"Creating Default InvoiceStatus records...");
            var defaultStatus = new InvoiceStatus()
            {
                Code = "DRAFT",
                Description = "Draft",
                Approved = false,
                ProgressClaimDefault = true,
                ServiceDefault = false
            };
            
            var approvedStatus = new InvoiceStatus()
            {
                Code = "APPROVED",
                Description = "Approved",
                Approved = true,
                ServiceDefault = true,
                ProgressClaimDefault = false
            };
            
            provider.Save([defaultStatus, approvedStatus]);
            
            // The Approved record's ID is read after the save and used as the status for existing
            // invoices.
            return approvedStatus.ID;
        }

        private void UpdateInvoiceStatuses(IProvider provider, Guid statusid)
        {
            // The status is reloaded with its Code so the log line can name it and CopyFrom has
            // that field to copy; a missing row stops the invoice update.
            var status = provider.Query<InvoiceStatus>(
                FilterBuilder.IsEqualTo<InvoiceStatus, Guid>(Filter<InvoiceStatus>.Where(x => x.ID), statusid),
                Columns.Required<InvoiceStatus>()
                    .Add<string>(x => x.Code)
            ).Rows.FirstOrDefault()?.ToObject<InvoiceStatus>();
            
            if (status == null)
            {
                Logger.Send(LogType.Information, "", $"InvoiceStatus {statusid} not found; skipping invoice update");
                return;
            }
            
            // Select out all those invoices
            var invoices = provider.Query<Invoice>(
                FilterBuilder.IsEqualTo<Invoice, Guid>(Filter<Invoice>.Where(x => x.Status.ID), Guid.Empty),
                Columns.None<Invoice>()
                    .Add(x => x.ID)
                    .Add(x => x.Status.ID)
            ).ToList<Invoice>().ToQueue();

            var count = invoices.Count;
            var current = 0;
            
            Logger.Send(LogType.Information, "", $"Applying [{status.Code}] status to {count} existing invoices");

            while (invoices.Any())
            {
                // Each pass takes up to 100 invoices, so 250 invoices are saved as 100, 100 and
                // 50, and the progress log reports 100/250, 200/250 and 250/250.
                var invoicesPortion = invoices.Dequeue(100).ToArray();
                
                foreach (var invoice in invoicesPortion)
                {
                    // CopyFrom fills each invoice's status link from the chosen status before the
                    // batch is saved.
                    invoice.Status.CopyFrom(status);
                }
                
                provider.Save(invoicesPortion);
                
                current += invoicesPortion.Length;
                Logger.Send(LogType.Information, "", $"Updated invoice statuses:\t{current}/{count}");
            }
        }
    }
}
