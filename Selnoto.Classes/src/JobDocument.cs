/*
 * Joins jobs to documents, with view, edit and delete rights taken from the Job entity's
 * permissions.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

[UserTracking(typeof(Job))]
[EntitySecurity(CanView = typeof(CanView<Job>),
                CanEdit = typeof(CanEdit<Job>),
                CanDelete = typeof(CanEdit<Job>))]
public class JobDocument : EntityDocument<JobLink>, IManyToMany<Job, Document>, ILicense<ProjectManagementLicense>
{
}
