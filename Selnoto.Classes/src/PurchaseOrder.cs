/*
 * PurchaseOrder is a persisted purchase order entity whose properties read and write private
 * fields through GetValue and SetValue, and report each real change with before and after values
 * via OnPropertyChanged. The static constructor ties SupplierCode and SupplierName to the linked
 * supplier's Code and Name. DoPropertyChanged watches IssuedDate and fills IssuedBy with the
 * current user's employee when the date becomes set, and blanks it when the date is cleared. The
 * AutoIncrement methods describe how PONumber is generated. The static UpdateCosts prices purchase
 * order items from supplier products, supplier discounts or stock, and records every change in a
 * caller-supplied dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTrackingAttribute(typeof(Bill))]
    public class PurchaseOrder :
        Entity,
        IPostable,
        IOneToMany<Supplier>,
        IRemotable,
        IPersistent,
        IStringAutoIncrement<PurchaseOrder>,
        IDataEntryInstance,
        ILicense<AccountsPayableLicense>
    {
        /// <summary>
        /// Backing fields are read and written only through GetValue and SetValue in the matching
        /// property. Watch the names: _notes backs Description, while _notes2 backs Notes.
        /// </summary>
        private string _purchaseOrderNumber;
        private SupplierLink _supplier;
        private string _notes;
        private PurchaseOrderCategoryLink? _category;
        private EmployeeLink _raisedBy;
        private DateTime _dueDate;
        private DateTime _issueDate;
        private EmployeeLink _issuedBy;
        /// <summary>
        /// The tax, balance and quantity fields hold values that the Aggregate attributes on their
        /// properties declare as totals.
        /// </summary>
        private double _extax;
        private double _tax;
        private double _inctax;
        private double _balance;
        private DateTime _dateEntered;
        private DateTime _checkDate;
        private DateTime _closeDate;
        private DateTime _cancelledDate;
        /// <summary>
        /// Starts as an empty array, so a new order's Notes is not null until someone assigns null.
        /// </summary>
        private string[] _notes2 = Array.Empty<string>();
        private double _unreceived;
        private double _received;
        private string _supplierCode;
        private string _supplierName;
        private DateTime _posted;
        private PostedStatus _postedStatus;
        private string? _postedNote;
        private string? _postedReference;
        private PurchaseOrderStatus _status;

        /// <summary>
        /// UpdateCosts compares its columnName against this column. Only an edit to an item's
        /// product ID lets supplier code and description be overwritten.
        /// </summary>
        private static Column<PurchaseOrderItem> POProductIDColumn = new Column<PurchaseOrderItem>(x => x.Product.ID);

        /// <summary>
        /// Runs once, before the type is first used, so the supplier links are registered before
        /// any instance exists.
        /// </summary>
        static PurchaseOrder()
        {
            // Registers SupplierCode and SupplierName against the Supplier link's Code and Name.
            // These two strings are tied to the chosen supplier rather than edited on their own.
            LinkedProperties.Register<PurchaseOrder, SupplierLink, string>(x => x.Supplier, x => x.Code, x => x.SupplierCode, null);
            LinkedProperties.Register<PurchaseOrder, SupplierLink, string>(x => x.Supplier, x => x.Name, x => x.SupplierName, null);
        }

        [UniqueCodeEditor(Visible = Visible.Never, Editable = Editable.Never)]
        [EditorSequence(0)]
        public string PONumber
        {
            get => GetValue(ref _purchaseOrderNumber!);
            set
            {
                // An ordinal comparison makes a change in letter case count as a change. An equal
                // value returns early, so no notification is raised.
                if(String.Equals(_purchaseOrderNumber, value, StringComparison.Ordinal))
                    return;
                
                // before and after are read back through the getter, so the notification carries
                // the values that the getter reports, not the raw argument.
                var x = this;
                var before = x.PONumber;
                SetValue(ref _purchaseOrderNumber!, value);
                var after = x.PONumber;
                OnPropertyChanged("PONumber", before, after);
            }
        }
        
        [RequiredColumn]
        [EntityRelationship(DeleteAction.Restrict)]
        [EditorSequence(1)]
        public SupplierLink Supplier
        {
            get => GetValue(ref _supplier!);
            set
            {
                var x = this;
                // The setter raises two notifications, SupplierLink first and then Supplier. This
                // is needed because the obsolete SupplierLink getter returns this same value, and
                // listeners on either name must see the change.
                if(Equals(_supplier, value))
                    return;

                var beforeLink = x.SupplierLink;
                var beforeSupplier = x.Supplier;
                SetValue(ref _supplier!, value);
                var afterLink = x.SupplierLink;
                OnPropertyChanged("SupplierLink", beforeLink, afterLink);
                var afterSupplier = x.Supplier;
                OnPropertyChanged("Supplier", beforeSupplier, afterSupplier);
            }
        }

        [Obsolete("Replaced by Supplier")]
        [ObsoleteProperty("Supplier")]
        public SupplierLink SupplierLink
        {
            // Reads straight through to Supplier, so both names always expose the same link
            // object.
            get => Supplier;
            set
            {
                var x = this;
                if(Equals(SupplierLink, value))
                    return;
                
                var before = x.SupplierLink;
                var after = x.SupplierLink;
                OnPropertyChanged("SupplierLink", before, after);
            }
        }

        /// <summary>
        /// Stored in _notes, not in _notes2. The free-text Notes array is a separate field.
        /// </summary>
        [MemoEditor]
        [EditorSequence(2)]
        public string Description
        {
            get => GetValue(ref _notes!);
            set
            {
                var x = this;
                if(String.Equals(_notes, value, StringComparison.Ordinal))
                    return;
                
                var before = x.Description;
                SetValue(ref _notes!, value);
                var after = x.Description;
                OnPropertyChanged("Description", before, after);
            }
        }

        [EditorSequence(3)]
        public PurchaseOrderCategoryLink? Category
        {
            get => GetValue(ref _category!);
            set
            {
                var x = this;
                if(Equals(_category, value))
                    return;
                
                var before = x.Category;
                SetValue(ref _category!, value);
                var after = x.Category;
                OnPropertyChanged("Category", before, after);
            }
        }
        
        [EditorSequence(4)]
        public EmployeeLink RaisedBy
        {
            get => GetValue(ref _raisedBy!);
            set
            {
                var x = this;
                if(Equals(_raisedBy, value))
                    return;
                
                var before = x.RaisedBy;
                SetValue(ref _raisedBy!, value);
                var after = x.RaisedBy;
                OnPropertyChanged("RaisedBy", before, after);
            }
        }

        [DateEditor]
        [EditorSequence(5)]
        public DateTime DueDate
        {
            get => GetValue(ref _dueDate);
            set
            {
                var x = this;
                if(DateTime.Equals(_dueDate, value))
                    return;
                
                var before = x.DueDate;
                SetValue(ref _dueDate, value);
                var after = x.DueDate;
                OnPropertyChanged("DueDate", before, after);
            }
        }

        /// <summary>
        /// A change here is picked up in DoPropertyChanged, which sets IssuedBy.
        /// IssuedDateInformation shows the issuer's name next to this editor.
        /// </summary>
        [DateTimeEditor(Information = typeof(IssuedDateInformation))]
        [RequiredColumn]
        [LoggableProperty]
        [EditorSequence(6)]
        public DateTime IssuedDate
        {
            get => GetValue(ref _issueDate);
            set
            {
                var x = this;
                if(DateTime.Equals(_issueDate, value))
                    return;
                
                var before = x.IssuedDate;
                SetValue(ref _issueDate, value);
                var after = x.IssuedDate;
                OnPropertyChanged("IssuedDate", before, after);
            }
        }
        /// <summary>
        /// Filled by DoPropertyChanged when IssuedDate moves between empty and set. The
        /// EmployeeLookup below adds Name to the lookup columns.
        /// </summary>
        [NullEditor]
        [LookupDefinition(typeof(EmployeeLookup))]
        public EmployeeLink IssuedBy
        {
            get => GetValue(ref _issuedBy!);
            set
            {
                var x = this;
                if(Equals(_issuedBy, value))
                    return;
                
                var before = x.IssuedBy;
                SetValue(ref _issuedBy!, value);
                var after = x.IssuedBy;
                OnPropertyChanged("IssuedBy", before, after);
            }
        }

        /// <summary>
        /// Exact double comparison. Because NaN never equals itself, assigning NaN again still
        /// raises a notification.
        /// </summary>
        [CurrencyEditor(Editable = Editable.ReadOnly, Summary = Summary.ReadOnly)]
        [Aggregate(typeof(PurchaseOrderExTax))]
        public double ExTax 
        {
            get => GetValue(ref _extax);
            set
            {
                var x = this;
                if(_extax == value)
                    return;
                
                var before = x.ExTax;
                SetValue(ref _extax, value);
                var after = x.ExTax;
                OnPropertyChanged("ExTax", before, after);
            }
        }

        [CurrencyEditor(Editable = Editable.ReadOnly, Summary = Summary.ReadOnly)]
        [Aggregate(typeof(PurchaseOrderTax))]
        public double Tax
        {
            get => GetValue(ref _tax);
            set
            {
                var x = this;
                if(_tax == value)
                    return;
                
                var before = x.Tax;
                SetValue(ref _tax, value);
                var after = x.Tax;
                OnPropertyChanged("Tax", before, after);
            }
        }

        [CurrencyEditor(Editable = Editable.ReadOnly, Summary = Summary.ReadOnly)]
        [Aggregate(typeof(PurchaseOrderIncTax))]
        public double IncTax
        {
            get => GetValue(ref _inctax);
            set
            {
                var x = this;
                if(_inctax == value)
                    return;
                
                var before = x.IncTax;
                SetValue(ref _inctax, value);
                var after = x.IncTax;
                OnPropertyChanged("IncTax", before, after);
            }
        }

        [CurrencyEditor(Editable = Editable.ReadOnly, Summary = Summary.ReadOnly)]
        [Aggregate(typeof(PurchaseOrderBalance))]
        public double Balance
        {
            get => GetValue(ref _balance);
            set
            {
                var x = this;
                if(_balance == value)
                    return;
                
                var before = x.Balance;
                SetValue(ref _balance, value);
                var after = x.Balance;
                OnPropertyChanged("Balance", before, after);
            }
        }

        /// <summary>
        /// Same guard-and-notify pattern as the other setters, without the local alias.
        /// </summary>
        [EditorSequence("Additional", 2)]
        [LoggableProperty]
        [TimestampEditor]
        public DateTime DataEntered
        {
            get => GetValue(ref _dateEntered);
            set
            {
                if(DateTime.Equals(_dateEntered, value))
                    return;
                
                var before = DataEntered;
                SetValue(ref _dateEntered, value);
                OnPropertyChanged("DataEntered", before, DataEntered);
            }
        }

        [EditorSequence("Additional", 3)]
        [TimestampEditor]
        [LoggableProperty]
        public DateTime CheckedDate
        {
            get => GetValue(ref _checkDate);
            set
            {
                var x = this;
                if(DateTime.Equals(_checkDate, value))
                    return;
                
                var before = x.CheckedDate;
                SetValue(ref _checkDate, value);
                var after = x.CheckedDate;
                OnPropertyChanged("CheckedDate", before, after);
            }
        }

        [RequiredColumn]
        [LoggableProperty]
        [TimestampEditor]
        [EditorSequence("Additional", 4)]
        public DateTime ClosedDate
        {
            get => GetValue(ref _closeDate);
            set
            {
                var x = this;
                if(DateTime.Equals(_closeDate, value))
                    return;
                
                var before = x.ClosedDate;
                SetValue(ref _closeDate, value);
                var after = x.ClosedDate;
                OnPropertyChanged("ClosedDate", before, after);
            }
        }
        
        [TimestampEditor]
        [LoggableProperty]
        [EditorSequence("Additional",5)]
        public DateTime CancelledDate
        {
            get => GetValue(ref _cancelledDate);
            set
            {
                var x = this;
                if(DateTime.Equals(_cancelledDate, value))
                    return;
                
                var before = x.CancelledDate;
                SetValue(ref _cancelledDate, value);
                var after = x.CancelledDate;
                OnPropertyChanged("CancelledDate", before, after);
            }
        }
        /// <summary>
        /// Equals on arrays compares references. Assigning a new array with the same contents still
        /// notifies, while changing elements of the current array in place goes unnoticed.
        /// </summary>
        [NotesEditor]
        [EditorSequence(7)]
        public string[] Notes
        {
            get => GetValue(ref _notes2!);
            set
            {
                var x = this;
                if(Equals(_notes2, value))
                    return;
                
                var before = x.Notes;
                SetValue(ref _notes2!, value);
                var after = x.Notes;
                OnPropertyChanged("Notes", before, after);
            }
        }

        /// <summary>
        /// The received and unreceived quantity totals use the same exact-equality guard as the
        /// currency totals.
        /// </summary>
        [DoubleEditor(Editable = Editable.ReadOnly, Summary = Summary.ReadOnly)]
        [Aggregate(typeof(PurchaseOrderUnreceivedQtyAggregate))]
        public double Unreceived
        {
            get => GetValue(ref _unreceived);
            set
            {
                var x = this;
                if(_unreceived == value)
                    return;

                var before = x.Unreceived;
                SetValue(ref _unreceived, value);
                var after = x.Unreceived;
                OnPropertyChanged("Unreceived", before, after);
            }
        }
        
        [DoubleEditor(Editable = Editable.ReadOnly, Summary = Summary.ReadOnly)]
        [Aggregate(typeof(PurchaseOrderReceivedQtyAggregate))]
        public double Received
        {
            get => GetValue(ref _received);
            set
            {
                var x = this;
                if(_received == value)
                    return;

                var before = x.Received;
                SetValue(ref _received, value);
                var after = x.Received;
                OnPropertyChanged("Received", before, after);
            }
        }

        [NullEditor]
        public string SupplierCode
        {
            get => GetValue(ref _supplierCode!);
            set
            {
                var x = this;
                if(String.Equals(_supplierCode, value, StringComparison.Ordinal))
                    return;
                
                var before = x.SupplierCode;
                SetValue(ref _supplierCode!, value);
                var after = x.SupplierCode;
                OnPropertyChanged("SupplierCode", before, after);
            }
        }
        
        [NullEditor]
        public string SupplierName
        {
            get => GetValue(ref _supplierName!);
            set
            {
                var x = this;
                if(String.Equals(_supplierName, value, StringComparison.Ordinal))
                    return;

                var before = x.SupplierName;
                SetValue(ref _supplierName!, value);
                var after = x.SupplierName;
                OnPropertyChanged("SupplierName", before, after);
            }
        }

        /// <summary>
        /// Static, so one prefix is shared by every instance. It is marked not to persist or
        /// serialize, and AutoIncrementPrefix returns it.
        /// </summary>
        [DoNotPersist]
        [DoNotSerialize]
        public static string? PONumberPrefix { get; set; }

        /// <summary>
        /// Posted, PostedStatus, PostedNote and PostedReference together hold the outcome of
        /// posting the order.
        /// </summary>
        [NullEditor]
        [LoggableProperty]
        public DateTime Posted
        {
            get => GetValue(ref _posted);
            set
            {
                if(DateTime.Equals(_posted, value))
                    return;
                
                var before = Posted;
                SetValue(ref _posted, value);
                OnPropertyChanged("Posted", before, Posted);
            }
        }

        [NullEditor]
        [LoggableProperty]
        [RequiredColumn]
        public PostedStatus PostedStatus
        {
            get => GetValue(ref _postedStatus);
            set
            {
                if(_postedStatus == value)
                    return;
                
                var before = PostedStatus;
                SetValue(ref _postedStatus, value);
                OnPropertyChanged("PostedStatus", before, PostedStatus);
            }
        }

        [NullEditor]
        public string? PostedNote
        {
            get => GetValue(ref _postedNote);
            set
            {
                if(String.Equals(_postedNote, value, StringComparison.Ordinal))
                    return;
                
                var before = PostedNote;
                SetValue(ref _postedNote, value);
                OnPropertyChanged("PostedNote", before, PostedNote);
            }
        }

        [NullEditor]
        public string? PostedReference
        {
            get => GetValue(ref _postedReference);
            set
            {
                if(String.Equals(_postedReference, value, StringComparison.Ordinal))
                    return;
                
                var before = PostedReference;
                SetValue(ref _postedReference, value);
                OnPropertyChanged("PostedReference", before, PostedReference);
            }
        }

        /// <summary>
        /// Obsolete with error set to true, so any compiled reference to Status fails to build.
        /// Only code that reaches it by name at runtime can still use it.
        /// </summary>
        [Obsolete("Replaced by multiple Datetime stamps", true)]
        [NullEditor]
        public PurchaseOrderStatus Status
        {
            get => GetValue(ref _status);
            set
            {
                var x = this;
                if(_status == value)
                    return;
                
                var before = x.Status;
                SetValue(ref _status, value);
                var after = x.Status;
                OnPropertyChanged("Status", before, after);
            }
        }

        /// <summary>
        /// Guards against re-entry. Updating IssuedBy inside DoPropertyChanged can raise further
        /// property changes, and this flag stops those nested calls from running the IssuedDate
        /// logic again.
        /// </summary>
        private bool bChanging = false;

        protected override void DoPropertyChanged(string name, object? before, object? after)
        {
            // The base handling runs first, for every change, including nested ones that the flag
            // then skips.
            base.DoPropertyChanged(name, before, after);
            if (bChanging) return;
            bChanging = true;
            // Acts only on IssuedDate, and only when both values arrive boxed as DateTime.
            if (name.Equals("IssuedDate") && before is DateTime beforeDate && after is DateTime afterDate)
            {
                // Fires only when the date switches between empty and set. Moving from one set
                // date to another leaves IssuedBy unchanged.
                if (afterDate.IsEmpty() != beforeDate.IsEmpty())
                {
                    // Setting a date looks up the employee whose User.ID equals
                    // ClientFactory.UserGuid, loading only ID and Name, and takes the first row.
                    // Clearing the date, or finding no such employee, falls back to a blank new
                    // Employee.
                    var issued = afterDate.IsEmpty() ? new Employee() : Client.Query(
                        FilterBuilder.IsEqualTo(Filter<Employee>.Where(x => x.User.ID), ClientFactory.UserGuid),
                        Columns.None<Employee>().Add(x => x.ID).Add(x => x.Name)).Rows.FirstOrDefault()?.ToObject<Employee>() ?? new Employee();
                    // The existing IssuedBy link is updated in place rather than replaced, so the
                    // IssuedBy setter is not invoked. The ID is assigned and then Synchronise is
                    // given the same employee.
                    IssuedBy.ID = issued.ID;
                    IssuedBy.Synchronise(issued);
                }
            }
            // Reset so the next top-level property change is handled again.
            bChanging = false;
        }

        /// <summary>
        /// PONumber is the field the auto-increment logic fills.
        /// </summary>
        public Expression<Func<PurchaseOrder, string>> AutoIncrementField() => x => x.PONumber;

        /// <summary>
        /// A null filter applies no restriction on which orders the numbering considers.
        /// </summary>
        public Filter<PurchaseOrder>? AutoIncrementFilter() => null;

        /// <summary>
        /// Uses the shared static prefix, which may be null.
        /// </summary>
        public string? AutoIncrementPrefix() => PONumberPrefix;

        /// <summary>
        /// D6 pads the counter to six digits. For example, 42 formats as 000042 and 1234567 stays
        /// 1234567.
        /// </summary>
        public string AutoIncrementFormat() => "{0:D6}";

        /// <summary>
        /// The starting counter value reported to the auto-increment logic is 1.
        /// </summary>
        public int AutoIncrementDefault() => 1;

        /// <summary>
        /// Supplies the IssuedBy employee's name as extra information for the IssuedDate editor.
        /// </summary>
        private class IssuedDateInformation : EditorInformation<PurchaseOrder>
        {
            public override string GetInfo(PurchaseOrder item)
            {
                return item.IssuedBy.Name;
            }
        }

        /// <summary>
        /// Starts from the base lookup columns and adds the employee's Name.
        /// </summary>
        private class EmployeeLookup : LookupDefinitionGenerator<Employee, PurchaseOrder>
        {
            public override Columns<Employee> DefineColumns()
            {
                return base.DefineColumns().Add(x => x.Name);
            }
        }
        
        /// <summary>
        /// Sets Cost and ForeignCurrencyCost, and after a product change also SupplierCode and
        /// Description, on each item. Every write goes through MonitorProperty, so changes gathers
        /// the edits. The lookup order per item is: an exact job-specific supplier product, then a
        /// general supplier product with an optional discount, then a stock instance's NettCost,
        /// and finally zero. Supplier products are loaded for supplierid but matched against each
        /// item's PurchaseOrder.Supplier.ID, so a match needs those two to be equal.
        /// </summary>
        public static void UpdateCosts(IEnumerable<PurchaseOrderItem> items, Guid supplierid, Dictionary<string, object> changes, string columnName)
        {
            // The items are materialised once, reusing the array when one is passed, so the
            // sequence is not enumerated several times.
            var _items = items as PurchaseOrderItem[] ?? items.ToArray();
            // Items with an empty product ID are left out of the queries. They remain in the loop,
            // match no loaded row, and end with Cost and ForeignCurrencyCost of 0.
            var productIDs = _items.Where(x => x.Product.ID != Guid.Empty)
                .Select(x => x.Product.ID).ToArray();
            // Guid.Empty is appended so that general, non-job discounts load alongside each item's
            // job discounts. Distinct removes repeated job IDs.
            var jobIDs = _items
                .Where(x => x.Product.ID != Guid.Empty)
                .Select(x => x.Job.ID).ToList().Append(Guid.Empty).Distinct().ToArray();

            // With no products to look up, nothing is queried and no item is changed.
            if (productIDs.Length == 0)
                return;

            // Three queries are added, run together by Query, and then read back by type with Get.
            MultiQuery query = new MultiQuery();
            // No job filter is applied, so both job-specific and general supplier products for
            // this supplier come back, ready for the two-step match below.
            query.Add(
                Filter<SupplierProduct>.Where(x => x.Supplier.ID).IsEqualTo(supplierid)
                    .And(x => x.Product.ID).InList(productIDs),
                Columns.None<SupplierProduct>()
                    .Add(x => x.Product.ID)
                    .Add(x => x.Style.ID)
                    .AddDimensionsColumns(x => x.Dimensions, Dimensions.ColumnsType.Local)
                    .Add(x => x.Job.ID)
                    .Add(x => x.SupplierCode)
                    .Add(x => x.SupplierDescription)
                    .Add(x => x.Supplier.ID)
                    .Add(x => x.ForeignCurrencyPrice)
                    .Add(x => x.TradePrice)
                    .Add(x => x.CostPrice)
                    .Add(x => x.DiscountGroup.ID));
            // Restricts discounts to the loaded jobs and to groups used by any supplier product of
            // these products.
            query.Add(
                Filter<SupplierDiscount>.Where(x => x.Job.ID).InList(jobIDs)
                    .And(x => x.Group.ID).InQuery(
                        Filter<SupplierProduct>.Where(x => x.Product.ID).InList(productIDs),
                        x => x.DiscountGroup.ID),
                Columns.None<SupplierDiscount>()
                    .Add(x => x.Group.ID)
                    .Add(x => x.Job.ID)
                    .Add(x => x.Group.Type)
                    .Add(x => x.Value)
            );
            // Stock instances are fetched for the products regardless of supplier. They are the
            // last resort before a zero cost.
            query.Add(
                Filter<ProductInstance>.Where(x => x.Product.ID).InList(productIDs),
                Columns.None<ProductInstance>()
                    .Add(x => x.Product.ID)
                    .Add(x => x.Style.ID)
                    .AddDimensionsColumns(x => x.Dimensions, Dimensions.ColumnsType.Local)
                    .Add(x => x.NettCost)
            );
            query.Query();

            var products = query.Get<SupplierProduct>().ToArray<SupplierProduct>();
            var discounts = query.Get<SupplierDiscount>().ToArray<SupplierDiscount>();
            var stocks = query.Get<ProductInstance>().ToArray<ProductInstance>();

            foreach (var item in _items)
            {
                // An exact match needs the supplier, product, style, dimensions and job all to
                // agree.
                var supplierProduct = products.FirstOrDefault(x =>
                    x.Supplier.ID == item.PurchaseOrder.Supplier.ID &&
                    x.Product.ID == item.Product.ID &&
                    x.Style.ID == item.Style.ID &&
                    x.Dimensions.Equals(item.Dimensions) &&
                    x.Job.ID == item.Job.ID
                );
                if (supplierProduct != null)
                {
                    // Update any product, description or description text using the supplier product.
                    if (POProductIDColumn.IsEqualTo(columnName))
                    {
                        // Blank supplier codes and descriptions are skipped, so existing item text
                        // is kept.
                        if (!CoreUtils.IsNullOrWhiteSpace(supplierProduct.SupplierCode))
                            MonitorProperty(item, x => x.SupplierCode, supplierProduct.SupplierCode);
                        if (!CoreUtils.IsNullOrWhiteSpace(supplierProduct.SupplierDescription))
                            MonitorProperty(item, x => x.Description, supplierProduct.SupplierDescription);
                    }

                    // Update the cost using the supplier's costing for the product.
                    MonitorProperty(item, x => x.ForeignCurrencyCost, supplierProduct.ForeignCurrencyPrice);
                    // A job-specific supplier product sets costs straight from its prices.
                    // Discounts are not applied on this branch.
                    MonitorProperty(item, x => x.Cost, supplierProduct.CostPrice);
                }
                else
                {
                    // Probably can't find a Job-specific item, try again without the job (General Supplier product).
                    supplierProduct = products.FirstOrDefault(x =>
                        x.Supplier.ID == item.PurchaseOrder.Supplier.ID &&
                        x.Product.ID == item.Product.ID &&
                        x.Style.ID == item.Style.ID &&
                        x.Dimensions.Equals(item.Dimensions) &&
                        x.Job.ID == Guid.Empty
                    );
                    if (supplierProduct != null)
                    {
                        if (POProductIDColumn.IsEqualTo(columnName))
                        {
                            // Update any product, description or description text using the supplier product.
                            if (!CoreUtils.IsNullOrWhiteSpace(supplierProduct.SupplierCode))
                                MonitorProperty(item, x => x.SupplierCode, supplierProduct.SupplierCode);
                            if (!CoreUtils.IsNullOrWhiteSpace(supplierProduct.SupplierDescription))
                                MonitorProperty(item, x => x.Description, supplierProduct.SupplierDescription);
                        }

                        // A discount for the item's own job takes priority. The general discount
                        // for the group is used only when none exists.
                        var discount = discounts.FirstOrDefault(x => x.Job.ID == item.Job.ID && x.Group.ID == supplierProduct.DiscountGroup.ID);
                        if (discount == null)
                        {
                            discount = discounts.FirstOrDefault(x =>
                                x.Job.ID == Guid.Empty && x.Group.ID == supplierProduct.DiscountGroup.ID);
                        }

                        if (discount != null)
                        {
                            // A Discount-type group takes a percentage off. For example, a Value
                            // of 15 gives a margin of (100 - 15) / 100 = 0.85, so a TradePrice of
                            // 200 gives a Cost of 170 and a ForeignCurrencyPrice of 50 gives 42.5.
                            // On this branch Cost comes from TradePrice, not CostPrice.
                            if (discount.Group.Type == SupplierDiscountGroupType.Discount)
                            {
                                var discValue = 100.0;
                                var margin = (discValue - discount?.Value ?? 0) / 100.0;

                                MonitorProperty(item, x => x.ForeignCurrencyCost, supplierProduct.ForeignCurrencyPrice * margin);
                                MonitorProperty(item, x => x.Cost, supplierProduct.TradePrice * margin);
                            }
                            else
                            {
                                // Any other group type uses the discount's Value directly as Cost
                                // and leaves ForeignCurrencyCost untouched.
                                MonitorProperty(item, x => x.Cost, discount.Value);
                            }
                        }
                        else
                        {
                            // With no discount the supplier's CostPrice is used and
                            // ForeignCurrencyCost is left as it was.
                            MonitorProperty(item, x => x.Cost, supplierProduct.CostPrice);
                        }
                    }
                    else
                    {
                        // No matching job product, and no non-job product.  If the product is in stock, use the stock location cost price.
                        var stock = stocks.FirstOrDefault(x =>
                            x.Product.ID == item.Product.ID &&
                            x.Style.ID == item.Style.ID &&
                            x.Dimensions.Equals(item.Dimensions));

                        // Takes the first stock instance matching product, style and dimensions.
                        // The stocks are not filtered by job or supplier.
                        if (stock != null)
                        {
                            MonitorProperty(item, x => x.Cost, stock.NettCost);
                        }
                        else
                        {
                            // Indicate that there is no cost price.
                            MonitorProperty(item, x => x.Cost, 0.0);
                        }

                        // Whether or not stock was found, an item without a supplier product
                        // always ends with a ForeignCurrencyCost of 0.
                        MonitorProperty(item, x => x.ForeignCurrencyCost, 0.0);
                    }
                }
            }

            // Wraps each assignment in CoreUtils.MonitorChanges with the shared changes
            // dictionary. The property path is built from the expression with dot separators, so x
            // => x.Cost targets Cost on the item.
            void MonitorProperty<TType>(PurchaseOrderItem target, Expression<Func<PurchaseOrderItem, TType>> property, TType value)
            {
                CoreUtils.MonitorChanges(
                    target,
                    () => CoreUtils.SetPropertyValue(target, CoreUtils.GetFullPropertyName(property, "."), value),
                    changes);
            }
        }
    }
}
