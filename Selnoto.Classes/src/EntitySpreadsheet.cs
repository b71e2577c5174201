using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// A spreadsheet kept against one record (its Parent). Superceded is set when a newer copy
    /// replaces it, and is DateTime.MinValue while it is current.
    /// </summary>
    public abstract class EntitySpreadsheet<TEntity, TEntityLink> : Entity, IRemotable, IPersistent, ISpreadsheet<TEntity, TEntityLink>, ILicense<CoreLicense>
        where TEntityLink : EntityLink<TEntity>, new()
        where TEntity : Entity, new()
    {
        [NullEditor]
        public TEntityLink Parent { get; set; }

        [EditorSequence(1)]
        [TextBoxEditor(Visible = Visible.Default)]
        public String Code { get; set; } = "";

        [EditorSequence(2)]
        [TextBoxEditor(Visible = Visible.Default)]
        public String Description { get; set; } = "";

        [EditorSequence(3)]
        [DateTimeEditor(Editable = Editable.Disabled)]
        public DateTime Superceded { get; set; }

        [NullEditor]
        public Byte[] Data { get; set; } = Array.Empty<byte>();
    }

    public class JobSpreadsheet : EntitySpreadsheet<Job, JobLink> { }

    public class CustomerSpreadsheet : EntitySpreadsheet<Customer, CustomerLink> { }

    public class EmployeeSpreadsheet : EntitySpreadsheet<Employee, EmployeeLink> { }

    public class ProductSpreadsheet : EntitySpreadsheet<Product, ProductLink> { }

    public class QuoteSpreadsheet : EntitySpreadsheet<Quote, QuoteLink> { }

    public class SupplierSpreadsheet : EntitySpreadsheet<Supplier, SupplierLink> { }
}
