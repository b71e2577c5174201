/*
 * Links requisitions to documents many-to-many; viewing needs JobRequisition view rights, while
 * editing and deleting both need JobRequisition edit rights.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

[EntitySecurity(CanView = typeof(CanView<JobRequisition>),
    CanEdit = typeof(CanEdit<JobRequisition>),
    CanDelete = typeof(CanEdit<JobRequisition>))]
[UserTracking(typeof(Job))]
public class JobRequisitionDocument : EntityDocument<JobRequisitionLink>, 
    IManyToMany<JobRequisition, Document>,
    ILicense<ProjectManagementLicense>
{
}
