/*
 * Declares core security descriptors as empty subclasses of EnabledSecurityDescriptor or
 * DisabledSecurityDescriptor. The bases supply all behaviour, and each class only picks a license
 * type, optional entity types and a Caption string. Most use CoreLicense with no entity type. The
 * digital forms descriptor uses a different license and also implements an extra interface.
 */
using System.Collections.Generic;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Design Reports")]
    public class CanDesignReports: EnabledSecurityDescriptor<CoreLicense>
    {
        public CanDesignReports() : base()
        {
        }
    }

    [Caption("Print Reports")]
    public class CanPrintReports: EnabledSecurityDescriptor<CoreLicense>
    {
        public CanPrintReports() : base()
        {
        }
    }

    [Caption("Customise Modules")]
    public class CanCustomiseModules: EnabledSecurityDescriptor<CoreLicense>
    {
        public CanCustomiseModules() : base()
        {
        }
    }

    [Caption("Customise Database Scripts")]
    public class CanCustomiseDatabaseScripts : EnabledSecurityDescriptor<CoreLicense>
    {
        public CanCustomiseDatabaseScripts() : base()
        {
        }
    }

    /// <summary>
    /// The only descriptor in this file derived from the disabled base rather than the enabled one.
    /// </summary>
    [Caption("Import Database")]
    public class CanImportDatabase : DisabledSecurityDescriptor<CoreLicense>
    {
        public CanImportDatabase() : base()
        {
        }
    }

    [Caption("Configure Database Modules")]
    public class CanConfigureDatabaseModules : EnabledSecurityDescriptor<CoreLicense>
    {
        public CanConfigureDatabaseModules() : base()
        {
        }
    }

    [Caption("Modify Custom Fields")]
    public class CanModifyCustomFields : EnabledSecurityDescriptor<CoreLicense>
    {
        public CanModifyCustomFields() : base()
        {
        }
    }

    /// <summary>
    /// Unlike the descriptors above, this one and CanViewDocumentList also pass an entity type:
    /// DocumentType here and Document below.
    /// </summary>
    [Caption("View Document Types")]
    public class CanViewDocumentTypes : EnabledSecurityDescriptor<CoreLicense, DocumentType>
    {
        public CanViewDocumentTypes() : base()
        {
        }
    }

    [Caption("View Document Master List")]
    public class CanViewDocumentList : EnabledSecurityDescriptor<CoreLicense, Document>
    {
        public CanViewDocumentList() : base()
        {
        }
    }

    /// <summary>
    /// Uses DigitalFormsLicense instead of CoreLicense. It is the only descriptor in the file with
    /// a second interface, IDependentSecurityDescriptor, whose type argument is
    /// CanView&lt;DigitalForm&gt;.
    /// </summary>
    [Caption("Administer Digital Forms Library")]
    public class CanAdministerDigitalFormsLibrary : EnabledSecurityDescriptor<DigitalFormsLicense, DigitalForm>,
        IDependentSecurityDescriptor<CanView<DigitalForm>>
    {
        public CanAdministerDigitalFormsLibrary() : base()
        {
        }
    }
    
    [Caption("Customise Security Defaults")]
    public class CanCustomiseSecurityDefaults : EnabledSecurityDescriptor<CoreLicense>
    {
        public CanCustomiseSecurityDefaults() : base()
        {
        }
    }
}
