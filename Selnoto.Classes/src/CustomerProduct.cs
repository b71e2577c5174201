/*
 * Records one pairing of a customer and a product together with a discount. It implements the
 * many-to-many interface in both directions, so it can be reached from either Customer or Product.
 * Viewing is governed by Customer's view permission type, while editing and deletion are governed
 * by Customer's edit permission type. The entity is licensed under ProductManagementLicense.
 */
using System;
using System.Linq.Expressions;

#nullable enable

using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Product))]
    [EntitySecurity(
        CanView = typeof(CanView<Customer>),
        CanEdit = typeof(CanEdit<Customer>),
        CanDelete = typeof(CanEdit<Customer>)
    )]
    public class CustomerProduct : Entity, IPersistent, IRemotable, ICustomerProduct,
        IManyToMany<Customer, Product>,
        IManyToMany<Product, Customer>,
        ILicense<ProductManagementLicense>, IExportable, IImportable
    {
        
        private CustomerLink? _customer;

        
        /// <summary>
        /// Customer and Product both declare a cascade delete relationship. Their EditorSequence
        /// values place them first and second, ahead of Discount.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(1)]
        public CustomerLink? Customer
        {
            get => GetValue(ref _customer);
            set => SetValue(ref _customer, value);
        }
        
        private ProductLink? _product;
        
        [EntityRelationship(DeleteAction.Cascade)]
        [EditorSequence(2)]
        public ProductLink? Product
        {
            get => GetValue(ref _product);
            set => SetValue(ref _product, value);
        }

        private double _discount;

        [EditorSequence(3)]
        [Comment("Discount for this product, given as a percentage.")]
        public double Discount
        {
            get => GetValue<double>(ref _discount);
            set => SetValue<double>(ref _discount, value);
        }
        
        private ProductCharge? _charge;

        /// <summary>
        /// Any code that still reads or writes Charge gets an obsolete warning at compile time.
        /// </summary>
        [Obsolete("Replaced by Discount")]
        public ProductCharge? Charge
        {
            get => GetValue(ref _charge);
            set => SetValue(ref _charge, value);
        }
    }
}
