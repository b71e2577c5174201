/*
 * Declares empty permission marker classes for V6 settings and imports, each bound to V6License
 * through its generic base and labelled by Caption.
 */
using ObmeLor.Core;

namespace Selnoto.Classes.SecurityDescriptors
{
    #region V6
    
    [Caption("Edit V6 Settings")]
    public class EditV6Settings : EnabledSecurityDescriptor<V6License> { }
    [Caption("Import Projects from V6")]
    public class ImportV6Projects : EnabledSecurityDescriptor<V6License> { }
    [Caption("Import Bills of Materials from V6")]
    public class ImportV6BillsOfMaterials : EnabledSecurityDescriptor<V6License> { }
    [Caption("Import Requisitions from V6")]
    public class ImportV6Requisitions : EnabledSecurityDescriptor<V6License> { }
    [Caption("Import Designs from V6")]
    public class ImportV6Designs : EnabledSecurityDescriptor<V6License> { }
    /// <summary>
    /// ViewV6SQL alone derives from DisabledSecurityDescriptor; the settings and import classes use
    /// EnabledSecurityDescriptor.
    /// </summary>
    [Caption("View V6 SQL")]
    public class ViewV6SQL : DisabledSecurityDescriptor<V6License> { }
    
    #endregion
    
}
