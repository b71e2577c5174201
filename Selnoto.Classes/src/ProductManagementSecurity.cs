/*
 * Declares four product management security descriptors. All are empty subclasses of the enabled
 * base with ProductManagementLicense and the Product entity, differing only in class name and
 * Caption.
 */
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Configure Products Panels")]
    public class CanConfigureProductsPanels : EnabledSecurityDescriptor<ProductManagementLicense, Product>
    {
        public CanConfigureProductsPanels() : base()
        {
        }
    }

    [Caption("Change Product GL Codes")]
    public class CanChangeProductGLCodes : EnabledSecurityDescriptor<ProductManagementLicense, Product>
    {
        public CanChangeProductGLCodes() : base()
        {
        }
    }

    [Caption("View Product Lookup Dock")]
    public class CanViewProductDock : EnabledSecurityDescriptor<ProductManagementLicense, Product>
    {
        public CanViewProductDock() : base()
        {
        }
    }

    /// <summary>
    /// The Caption speaks of treatment POs, yet the entity type argument is Product, the same as
    /// the panel and dock descriptors.
    /// </summary>
    [Caption("Create Treatment POs")]
    public class CanCreateTreatmentPO : EnabledSecurityDescriptor<ProductManagementLicense, Product>
    {
        public CanCreateTreatmentPO() : base()
        {
        }
    }
}
