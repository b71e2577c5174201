// Stand-in for the MYOB AccountRight API SDK's data contracts (the SDK is not served here): plain
// records holding the fields the posters fill and read, with no behaviour of their own.
using System;

namespace MYOB.AccountRight.SDK.Contracts
{
    public class CompanyFile
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public Uri? Uri { get; set; }
    }

    public class CompanyFileWithResources : CompanyFile
    {
    }

    public class CompanyFileCredentials(string username, string password)
    {
        public string Username { get; } = username;
        public string Password { get; } = password;
    }
}

namespace MYOB.AccountRight.SDK.Contracts.Version2
{
    public abstract class BaseEntity
    {
        public Guid UID { get; set; }
    }

    /// <summary>One page of a query's results.</summary>
    public class PagedCollection<T>
    {
        /// <summary>
        /// Only the items are kept: the SDK's page also carries the total count and a link to the
        /// next page, which this stub lacks.
        /// </summary>
        public T[] Items { get; set; } = [];
    }

    public enum TermsPaymentType
    {
        InAGivenNumberOfDays
    }
}

namespace MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger
{
    public class TaxCode : BaseEntity
    {
        public string? Code { get; set; }
    }

    public class Account : BaseEntity
    {
        public string? DisplayID { get; set; }
    }

    public class TaxCodeLink
    {
        public Guid UID { get; set; }
    }

    public class AccountLink
    {
        public Guid UID { get; set; }
    }
}

namespace MYOB.AccountRight.SDK.Contracts.Version2.Inventory
{
    public class ItemLink
    {
        public Guid UID { get; set; }
    }
}

namespace MYOB.AccountRight.SDK.Contracts.Version2.Contact
{
    using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
    using MYOB.AccountRight.SDK.Contracts.Version2.Sale;

    /// <summary>
    /// This stub's enum has no members, though the SDK's ContactType names the kinds of contact.
    /// </summary>
    public enum ContactType
    {
    }

    public class Address
    {
        public int Location { get; set; }
        public string? Street { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? PostCode { get; set; }
        public string? Email { get; set; }
        public string? Phone1 { get; set; }
        public string? Phone2 { get; set; }
        public string? ContactName { get; set; }
    }

    public abstract class Contact : BaseEntity
    {
        public string? CompanyName { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public bool IsIndividual { get; set; }
        public string? DisplayID { get; set; }
        public bool IsActive { get; set; }
        public Address[]? Addresses { get; set; }
    }

    public class CustomerSellingDetails
    {
        public InvoiceLayoutType SaleLayout { get; set; }
        public DocumentAction InvoiceDelivery { get; set; }
        public string? ABN { get; set; }
        public TaxCodeLink? TaxCode { get; set; }
        public TaxCodeLink? FreightTaxCode { get; set; }
    }

    public class Customer : Contact
    {
        public CustomerSellingDetails? SellingDetails { get; set; }
    }

    public class SupplierBuyingDetails
    {
        public string? ABN { get; set; }
        public TaxCodeLink? TaxCode { get; set; }
        public TaxCodeLink? FreightTaxCode { get; set; }
    }

    public class Supplier : Contact
    {
        public SupplierBuyingDetails? BuyingDetails { get; set; }
    }

    public class CardLink
    {
        public Guid UID { get; set; }
    }

    public class SupplierLink
    {
        public Guid UID { get; set; }
    }
}

namespace MYOB.AccountRight.SDK.Contracts.Version2.Sale
{
    using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
    using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;

    public enum InvoiceLayoutType
    {
        Service,
        Product
    }

    public enum DocumentAction
    {
        Item3
    }

    public enum InvoiceLineType
    {
        Transaction
    }

    public enum OrderLineType
    {
        Transaction
    }

    public enum DepositTo
    {
        Account
    }

    public enum CustomerPaymentLineType
    {
        Invoice
    }

    public class InvoiceTerms
    {
        public TermsPaymentType PaymentIsDue { get; set; }
        public int BalanceDueDate { get; set; }
    }

    public class ServiceInvoiceLine
    {
        public InvoiceLineType Type { get; set; }
        public string? Description { get; set; }
        public decimal Total { get; set; }
        public decimal TotalForeign { get; set; }
        public AccountLink? Account { get; set; }
        public TaxCodeLink? TaxCode { get; set; }
    }

    public class ServiceInvoice : BaseEntity
    {
        public string? Number { get; set; }
        public DateTime Date { get; set; }
        public InvoiceTerms? Terms { get; set; }
        public CardLink? Customer { get; set; }
        public ServiceInvoiceLine[]? Lines { get; set; }
        public bool IsTaxInclusive { get; set; }
        public string? Comment { get; set; }
        public InvoiceLayoutType InvoiceType { get; set; }
    }

    public class CustomerPaymentLine
    {
        public Guid UID { get; set; }
        public string? Number { get; set; }
        public decimal AmountApplied { get; set; }
        public CustomerPaymentLineType Type { get; set; }
    }

    public class CustomerPayment : BaseEntity
    {
        public DepositTo DepositTo { get; set; }
        public AccountLink? Account { get; set; }
        public CardLink? Customer { get; set; }
        public DateTime Date { get; set; }
        public decimal AmountReceived { get; set; }
        public string? Memo { get; set; }
        public CustomerPaymentLine[]? Invoices { get; set; }
    }
}

namespace MYOB.AccountRight.SDK.Contracts.Version2.Purchase
{
    using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
    using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
    using MYOB.AccountRight.SDK.Contracts.Version2.Sale;

    public class BillTerms
    {
        public TermsPaymentType PaymentIsDue { get; set; }
        public int BalanceDueDate { get; set; }
    }

    public class ServiceBillLine
    {
        public InvoiceLineType Type { get; set; }
        public string? Description { get; set; }
        public decimal Total { get; set; }
        public decimal TotalForeign { get; set; }
        public AccountLink? Account { get; set; }
        public TaxCodeLink? TaxCode { get; set; }
    }

    public class ServiceBill : BaseEntity
    {
        public string? Number { get; set; }
        public DateTime Date { get; set; }
        public BillTerms? Terms { get; set; }
        public string? SupplierInvoiceNumber { get; set; }
        public SupplierLink? Supplier { get; set; }
        public bool IsTaxInclusive { get; set; }
        public bool IsReportable { get; set; }
        public TaxCodeLink? FreightTaxCode { get; set; }
        public string? Comment { get; set; }
        public ServiceBillLine[]? Lines { get; set; }
    }

    public class ServicePurchaseOrderLine
    {
        public OrderLineType Type { get; set; }
        public string? Description { get; set; }
        public decimal Total { get; set; }
        public decimal TotalForeign { get; set; }
        public AccountLink? Account { get; set; }
        public TaxCodeLink? TaxCode { get; set; }
    }

    public class ServicePurchaseOrder : BaseEntity
    {
        public string? Number { get; set; }
        public DateTime Date { get; set; }
        public SupplierLink? Supplier { get; set; }
        public bool IsTaxInclusive { get; set; }
        public bool IsReportable { get; set; }
        public TaxCodeLink? FreightTaxCode { get; set; }
        public string? Comment { get; set; }
        public ServicePurchaseOrderLine[]? Lines { get; set; }
    }
}

// A namespace a caller imports without using a type from it: it holds one internal marker so it exists.
namespace MYOB.AccountRight.SDK.Extensions.ColumnFilter.Version2 { internal static class NamespaceMarker { } }
