/*
 * Declares licence token types, one per module, each an empty subclass of LicenseToken whose only
 * distinguishing data is its Caption attribute. No type adds fields or behaviour, so adding a
 * module licence means adding another such subclass with its own caption.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Warehouse Control")]
    public class WarehouseLicense : LicenseToken
    {
        /// <summary>
        /// The explicit constructor only chains to the base parameterless constructor and adds
        /// nothing.
        /// </summary>
        public WarehouseLicense() : base()
        {
        }
    }

    [Caption("Project Management")]
    public class ProjectManagementLicense : LicenseToken
    {
        public ProjectManagementLicense() : base()
        {
        }
    }

    [Caption("Manufacturing")]
    public class ManufacturingLicense : LicenseToken
    {
        public ManufacturingLicense() : base()
        {
        }
    }

    [Caption("Product Management")]
    public class ProductManagementLicense : LicenseToken
    {
        public ProductManagementLicense() : base()
        {
        }
    }

    [Caption("Equipment Management")]
    public class EquipmentLicense : LicenseToken
    {
        public EquipmentLicense() : base()
        {
        }
    }

    [Caption("Human Resources")]
    public class HumanResourcesLicense : LicenseToken
    {
        public HumanResourcesLicense() : base()
        {
        }
    }

    [Caption("Accounts Receivable")]
    public class AccountsReceivableLicense : LicenseToken
    {
        public AccountsReceivableLicense() : base()
        {
        }
    }

    [Caption("Web Access")]
    public class WebAccessLicense : LicenseToken
    {
        public WebAccessLicense() : base()
        {
        }
    }

    [Caption("Dashboards")]
    public class DashboardLicense : LicenseToken
    {
        public DashboardLicense() : base()
        {
        }
    }

    [Caption("Data Entry Module")]
    public class DataEntryLicense : LicenseToken
    {
        public DataEntryLicense() : base()
        {
        }
    }

    /// <summary>
    /// From here some class names use the Licence spelling, so code must refer to each type exactly
    /// as written.
    /// </summary>
    [Caption("Meetings Module")]
    public class MeetingLicence : LicenseToken
    {
        public MeetingLicence() : base()
        {
        }
    }

    [Caption("Mobile Access")]
    public class MobileAccessLicence : LicenseToken
    {
        public MobileAccessLicence() : base()
        {
        }
    }

    [Caption("Desktop Access")]
    public class DesktopAccessLicence : LicenseToken
    {
        public DesktopAccessLicence() : base()
        {
        }
    }

    /// <summary>
    /// This class and the next declare no constructor, relying on the implicit public parameterless
    /// one, which behaves like the explicit ones above.
    /// </summary>
    [Caption("Logikal ERP Access")]
    public class CalveNoicense : LicenseToken
    {
    }

    [Caption("V6 ERP Access")]
    public class V6License : LicenseToken
    {
    }
}
