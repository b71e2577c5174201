/*
 * Loads consignment parcels through the repository and exposes each row as a shell with an
 * editable description and the owning consignment's ID. After each load, if no parcel rows came
 * back, the model adds one row described "All Items". A list built from this model is therefore
 * never empty. Text search on the shell matches on the description only.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class ConsignmentParcelModel : CoreRepository<ConsignmentParcelModel, ConsignmentParcelShell, global::Selnoto.Classes.ConsignmentParcel>
    {
        public ConsignmentParcelModel(IModelHost host, Func<Filter<ConsignmentParcel>> filter, Func<string>? filename = null) : base(host, filter, filename)
        {
        }

        /// <summary>
        /// Runs the base AfterLoad first, then inspects the ConsignmentParcel table in the finished
        /// query. If the table has no rows, it creates a row with NewRow(false), sets its
        /// Description to "All Items" and appends it. Example: a filter that matches zero parcels
        /// leaves exactly one row, while a filter matching three parcels leaves those three and
        /// adds nothing.
        /// </summary>
        protected override void AfterLoad(MultiQuery query)
        {
            base.AfterLoad(query);
            var data = query.Get<ConsignmentParcel>();
            if (!data.Rows.Any())
            {
                var row = data.NewRow(false);
                row.Set<ConsignmentParcel, string>(x => x.Description, "All Items");
                data.Rows.Add(row);
            }
        }
        
    }
    
    public class ConsignmentParcelShell : Shell<ConsignmentParcelModel, ConsignmentParcel>
    {
        public Guid ConsignmentID
        {
            get => Get<Guid>();
            set => Set(value);
        }
        
        public string Description
        {
            get => Get<string>();
            set => Set(value);
        }
        
        protected override void ConfigureColumns(ShellColumns<ConsignmentParcelModel, ConsignmentParcel> columns)
        {
            columns
                .Map(nameof(Description), x => x.Description)
                .Map(nameof(ConsignmentID), x => x.Consignment.ID);
        }
        

        /// <summary>
        /// Only Description is searched, so the consignment ID cannot be found by text.
        /// </summary>
        public override string[] TextSearchValues() => [Description];
    }
}
