/*
 * Loads Consignment records and exposes each as a shell with editable number, description and
 * arrival dates. It also exposes ID and display pairs for the supplier and the consignment type.
 * ConfigureColumns ties every property to a path on the entity, reaching through the Supplier and
 * Type links for the linked values. Text search covers the consignment number and the supplier
 * name.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class ConsignmentModel : CoreRepository<ConsignmentModel, ConsignmentShell, Consignment>
    {
        /// <summary>
        /// Unlike the other repositories here, the filename callback is a required, non-nullable
        /// argument, so every caller must supply one.
        /// </summary>
        public ConsignmentModel(IModelHost host, Func<Filter<Consignment>> filter, Func<string> filename) : base(host, filter, filename)
        {
        }
    }
    
    public class ConsignmentShell : Shell<ConsignmentModel, Consignment>
    {
        public string Number
        {
            get => Get<string>();
            set => Set(value);
        }
        
        public string Description
        {
            get => Get<string>();
            set => Set(value);
        }
        
        public Guid SupplierID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string SupplierName
        {
            get => Get<string>();
            set => Set(value);
        }
        
        public Guid TypeID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string TypeDescription
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// Both arrival dates are non-nullable DateTime, so an unset date surfaces as whatever
        /// value the row holds for that column rather than as null.
        /// </summary>
        public DateTime EstimatedWarehouseArrival
        {
            get => Get<DateTime>();
            set => Set(value);
        }

        public DateTime ActualWarehouseArrival
        {
            get => Get<DateTime>();
            set => Set(value);
        }
        
        /// <summary>
        /// Each key is produced with nameof, so renaming a property keeps its mapping in step.
        /// SupplierID/SupplierName and TypeID/TypeDescription are read through the linked Supplier
        /// and Type rather than stored on the consignment itself.
        /// </summary>
        protected override void ConfigureColumns(ShellColumns<ConsignmentModel, Consignment> columns)
        {
            columns
                .Map(nameof(Number), x => x.Number)
                .Map(nameof(Description), x => x.Description)
                .Map(nameof(SupplierID), x => x.Supplier.ID)
                .Map(nameof(SupplierName), x => x.Supplier.Name)
                .Map(nameof(TypeID), x => x.Type.ID)
                .Map(nameof(TypeDescription), x => x.Type.Description)
                .Map(nameof(EstimatedWarehouseArrival), x => x.EstimatedWarehouseArrival)
                .Map(nameof(ActualWarehouseArrival), x => x.ActualWarehouseArrival);
        }

        /// <summary>
        /// Description is not part of the search, only Number and SupplierName.
        /// </summary>
        public override string[] TextSearchValues() => [Number, SupplierName];
    }
}
