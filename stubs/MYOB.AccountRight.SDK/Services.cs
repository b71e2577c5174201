// Stand-in for the MYOB AccountRight API SDK's services (the SDK is not served here, and MYOB's
// service can't be reached from this build): each service keeps its configuration and token
// service, and every call that would reach MYOB fails with ApiCommunicationException, as an
// unreachable service does.
using System;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2;

namespace MYOB.AccountRight.SDK.Services
{
    public abstract class ServiceBase
    {
        /// <summary>
        /// webRequestFactory is ignored, as no request is ever made here.
        /// </summary>
        protected ServiceBase(IApiConfiguration configuration, object? webRequestFactory = null, IOAuthKeyService? authKey = null)
        {
            Configuration = configuration;
            AuthKey = authKey;
        }

        public IApiConfiguration Configuration { get; }
        public IOAuthKeyService? AuthKey { get; }

        protected Exception Unreachable(CompanyFile? cf) =>
            ApiCommunicationException.Unreachable(cf?.Uri?.ToString() ?? Configuration.ApiBaseUrl);
    }

    /// <summary>Lists the company files the signed-in user can open.</summary>
    public class CompanyFileService : ServiceBase
    {
        public CompanyFileService(IApiConfiguration configuration, object? webRequestFactory = null, IOAuthKeyService? authKey = null)
            : base(configuration, webRequestFactory, authKey)
        {
        }

        public CompanyFile[] GetRange() => throw Unreachable(null);
    }

    /// <summary>Reads, inserts and updates the records of one kind in a company file.</summary>
    public abstract class MutableService<T> : ServiceBase where T : BaseEntity
    {
        protected MutableService(IApiConfiguration configuration, object? webRequestFactory = null, IOAuthKeyService? authKey = null)
            : base(configuration, webRequestFactory, authKey)
        {
        }

        public PagedCollection<T> GetRange(CompanyFile cf, string queryString, CompanyFileCredentials? credentials) => throw Unreachable(cf);

        public T Get(CompanyFile? cf, Guid uid, CompanyFileCredentials? credentials, string? queryString = null, string? version = null) => throw Unreachable(cf);

        public T InsertEx(CompanyFile cf, T entity, CompanyFileCredentials? credentials) => throw Unreachable(cf);

        public T UpdateEx(CompanyFile cf, T entity, CompanyFileCredentials? credentials) => throw Unreachable(cf);
    }
}

namespace MYOB.AccountRight.SDK.Services.GeneralLedger
{
    using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;

    public class TaxCodeService(IApiConfiguration configuration, object? webRequestFactory = null, IOAuthKeyService? authKey = null)
        : MutableService<TaxCode>(configuration, webRequestFactory, authKey);

    public class AccountService(IApiConfiguration configuration, object? webRequestFactory = null, IOAuthKeyService? authKey = null)
        : MutableService<Account>(configuration, webRequestFactory, authKey);
}

namespace MYOB.AccountRight.SDK.Services.Contact
{
    using MYOB.AccountRight.SDK.Contracts.Version2.Contact;

    public class CustomerService(IApiConfiguration configuration, object? webRequestFactory = null, IOAuthKeyService? authKey = null)
        : MutableService<Customer>(configuration, webRequestFactory, authKey);

    public class SupplierService(IApiConfiguration configuration, object? webRequestFactory = null, IOAuthKeyService? authKey = null)
        : MutableService<Supplier>(configuration, webRequestFactory, authKey);
}

namespace MYOB.AccountRight.SDK.Services.Sale
{
    using MYOB.AccountRight.SDK.Contracts.Version2.Sale;

    public class ServiceInvoiceService(IApiConfiguration configuration, object? webRequestFactory = null, IOAuthKeyService? authKey = null)
        : MutableService<ServiceInvoice>(configuration, webRequestFactory, authKey);

    public class CustomerPaymentService(IApiConfiguration configuration, object? webRequestFactory = null, IOAuthKeyService? authKey = null)
        : MutableService<CustomerPayment>(configuration, webRequestFactory, authKey);
}

namespace MYOB.AccountRight.SDK.Services.Purchase
{
    using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;

    public class ServiceBillService(IApiConfiguration configuration, object? webRequestFactory = null, IOAuthKeyService? authKey = null)
        : MutableService<ServiceBill>(configuration, webRequestFactory, authKey);

    public class ServicePurchaseOrderService(IApiConfiguration configuration, object? webRequestFactory = null, IOAuthKeyService? authKey = null)
        : MutableService<ServicePurchaseOrder>(configuration, webRequestFactory, authKey);
}
