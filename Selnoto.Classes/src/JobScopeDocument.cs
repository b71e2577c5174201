/*
 * Links documents to job scopes many-to-many, secured by Job's view and edit rights.
 */
using ObmeLor.Core;

namespace Selnoto.Classes;

[EntitySecurity(typeof(CanView<Job>), typeof(CanEdit<Job>), typeof(CanEdit<Job>))]
[UserTracking(typeof(Job))]
public class JobScopeDocument : EntityDocument<JobScopeLink>, IManyToMany<JobScope, Document>,
    ILicense<ProjectManagementLicense>;
