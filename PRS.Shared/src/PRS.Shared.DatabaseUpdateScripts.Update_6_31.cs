/*
 * Moves custom modules from old section names to new ones for version 6.31. Update loads every
 * CustomModule, looks each non-blank Section up in the static _6_31_module_map, and rewrites
 * Section, DataModel and AllRecords when a match is found. Sections with no match are logged as
 * errors and left as they were. The whole list is then saved in one call, and the method reports
 * success whatever it found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared
{
    public class Update_6_31 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(6, 31);

        public override bool Update()
        {
            var customModules = DbFactory.NewProvider(Logger.Main)
                .Query<CustomModule>(new Filter<CustomModule>().All())
                .Rows.Select(x => x.ToObject<CustomModule>())
                .ToList();

            foreach (var module in customModules)
            {
                // Modules with a null, empty or whitespace Section are skipped silently and are
                // neither mapped nor logged.
                if (!string.IsNullOrWhiteSpace(module.Section))
                {
                    // The lookup uses the dictionary's default ordinal comparer, so it is
                    // case-sensitive: "Employee List" matches, while "employee list" goes to the
                    // error branch.
                    if (_6_31_module_map.TryGetValue(module.Section, out var mapping))
                    {
                        // Item1 is the new section name and Item2 the data model. For example,
                        // "Rack List" becomes Section "Shipping" with DataModel "Shipments".
                        module.Section = mapping.Item1;
                        module.DataModel = mapping.Item2;
                        module.AllRecords = true;
                    }
                    else
                    {
                        Logger.Send(
                            LogType.Error,
                            "",
                            $"Custom Module '{module.Name}' has section name '{module.Section}' and will no longer be visible!"
                        );
                    }
                }
            }

            // Saves the whole list, including modules that were skipped or had no mapping.
            DbFactory.NewProvider(Logger.Main).Save(customModules);

            return true;
        }


        /// <summary>
        /// Maps each old section name to a tuple of (new section, data model). Several entries keep
        /// the same section name and only gain a data model, such as "Quotes" → ("Quotes",
        /// "Quotes").
        /// </summary>
        private static Dictionary<string, Tuple<string, string>> _6_31_module_map =
            new Dictionary<string, Tuple<string, string>>()
            {
                { "Assignments", new Tuple<string, string>("Assignments", "Assignments") },
                { "Daily Report", new Tuple<string, string>("Daily Report", "Assignments") },
                {
                    "Delivered On Site", new Tuple<string, string>("Delivered On Site", "Delivery Items")
                },
                { "Deliveries", new Tuple<string, string>("Deliveries", "Deliveries") },
                { "Digital Forms", new Tuple<string, string>("Digital Forms", "DigitalForm") },
                { "Employee List", new Tuple<string, string>("Employees", "Employee") },
                { "Equipment List", new Tuple<string, string>("Equipment", "Equipment") },
                { "Factory Floor", new Tuple<string, string>("Factory", "Manufacturing Packets") },
                { "Incoming Consignments", new Tuple<string, string>("Consignments", "Consignment") },
                {
                    "Manufacturing Status", new Tuple<string, string>("Manufacturing Packets",
                        "Manufacturing Packets")
                },
                { "Product List", new Tuple<string, string>("Products", "Products") },
                { "Projects", new Tuple<string, string>("Job Details", "Job Details") },
                { "Purchase Orders", new Tuple<string, string>("Purchase Orders", "PurchaseOrder") },
                { "Quotes", new Tuple<string, string>("Quotes", "Quotes") },
                { "Rack List", new Tuple<string, string>("Shipping", "Shipments") },
                { "Site Requisitions", new Tuple<string, string>("Requisitions", "Requisition") },
                { "Staff TimeSheets", new Tuple<string, string>("Timesheets", "TimeSheet") },
                { "Stock Locations", new Tuple<string, string>("Stock Locations", "StockLocation") },
                { "Stock Movements", new Tuple<string, string>("Stock Movements", "StockMovement") },
                { "Task List", new Tuple<string, string>("Tasks By Status", "Kanban") }
            };
    }
}
