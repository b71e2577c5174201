/*
 * Declares project management security descriptors as empty subclasses of the enabled or disabled
 * base, each with ProjectManagementLicense and one entity type. The entity types are Job,
 * JobBillOfMaterials, JobRequisition, JobRequisitionItem, JobDocumentSetMileStone or Setout. Five
 * use the enabled base: viewing the job dock, viewing all jobs, approving bills of materials,
 * approving job requisitions and viewing mile stone files. Every other descriptor here uses the
 * disabled base.
 */
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View Jobs Dock Panel")]
    public class CanViewJobDock : EnabledSecurityDescriptor<ProjectManagementLicense, Job>
    {
        public CanViewJobDock() : base()
        {
        }
    }

    /// <summary>
    /// Uses the disabled base, while CanViewJobDock and CanViewAllJobs on the same Job entity use
    /// the enabled base.
    /// </summary>
    [Caption("Create Jobs from Imported Emails")]
    public class CanCreateJobsFromEmails : DisabledSecurityDescriptor<ProjectManagementLicense, Job>
    {
        public CanCreateJobsFromEmails() : base()
        {
        }
    }

    [Caption("Approve Bills of Materials")]
    public class CanApproveBillsOfMaterials : EnabledSecurityDescriptor<ProjectManagementLicense, JobBillOfMaterials>
    {
        public CanApproveBillsOfMaterials() : base()
        {
        }
    }

    [Caption("Approve Job Requisitions")]
    public class CanApproveJobRequisitions : EnabledSecurityDescriptor<ProjectManagementLicense, JobRequisition>
    {
        public CanApproveJobRequisitions() : base()
        {
        }
    }

    /// <summary>
    /// Four descriptors use JobDocumentSetMileStone. Editing dates, viewing general documents and
    /// opening the native PDF viewer are on the disabled base, and viewing mile stone files is on
    /// the enabled base.
    /// </summary>
    [Caption("Change Dates on Document MileStones")]
    public class CanEditJobDocumentSetMileStoneDates : DisabledSecurityDescriptor<ProjectManagementLicense,
        JobDocumentSetMileStone>
    {
        public CanEditJobDocumentSetMileStoneDates() : base()
        {
        }
    }

    [Caption("View Web General Documents from App")]
    public class CanViewGeneralJobDocuments : DisabledSecurityDescriptor<ProjectManagementLicense,
        JobDocumentSetMileStone>
    {
        public CanViewGeneralJobDocuments() : base()
        {
        }
    }

    [Caption("View Job Documents Mile Stone Files")]
    public class CanViewJobDocumentMileStoneFiles : EnabledSecurityDescriptor<ProjectManagementLicense,
        JobDocumentSetMileStone>
    {
        public CanViewJobDocumentMileStoneFiles() : base()
        {
        }
    }

    /// <summary>
    /// Enabled base with the Job entity; the class itself holds no job filtering logic.
    /// </summary>
    [Caption("View All Jobs (Not Restricted to Jobs Employee is Assigned to")]
    public class CanViewAllJobs : EnabledSecurityDescriptor<ProjectManagementLicense, Job>
    {
        public CanViewAllJobs() : base()
        {
        }
    }

    [Caption("Open Mobile Native PDF Viewer")]
    public class CanOpenMobileNativePDFViewer : DisabledSecurityDescriptor<ProjectManagementLicense,
        JobDocumentSetMileStone>
    {
        public CanOpenMobileNativePDFViewer() : base()
        {
        }
    }

    /// <summary>
    /// Three Setout descriptors split approval, mark-up and approval without a group into separate
    /// types, all on the disabled base.
    /// </summary>
    [Caption("Can Approve Setouts")]
    public class CanApproveSetouts : DisabledSecurityDescriptor<ProjectManagementLicense, Setout>
    {
        public CanApproveSetouts() : base()
        {
        }
    }

    [Caption("Can Mark Up Setouts")]
    public class CanMarkUpSetouts : DisabledSecurityDescriptor<ProjectManagementLicense, Setout>
    {
        public CanMarkUpSetouts() : base()
        {
        }
    }
    
    [Caption("Can approve setouts with no group")]
    public class CanApproveSetoutsWithoutGroup :  DisabledSecurityDescriptor<ProjectManagementLicense, Setout>
    {
        public CanApproveSetoutsWithoutGroup() : base()
        {
        }
    }
    
    /// <summary>
    /// Although the Caption speaks of job requisitions, the entity type argument is Job, not
    /// JobRequisition or JobRequisitionItem.
    /// </summary>
    [Caption("Can cancel all job requisitions")]
    public class CanCancelAllJobRequisitions : DisabledSecurityDescriptor<ProjectManagementLicense, Job>
    {
        public CanCancelAllJobRequisitions() : base()
        {
        }
    }
    
    [Caption("Can release all job reserves")]
    public class CanReleaseJobReserves : DisabledSecurityDescriptor<ProjectManagementLicense, Job>
    {
        public CanReleaseJobReserves() : base()
        {
        }
    }

    /// <summary>
    /// The only descriptor here keyed on JobRequisitionItem.
    /// </summary>
    [Caption("Can edit allocated job requisitions")]
    public class CanEditAllocatedJobRequisitions : DisabledSecurityDescriptor<ProjectManagementLicense, JobRequisitionItem>
    {
        public CanEditAllocatedJobRequisitions() : base()
        {
            
        }
    }

    /// <summary>
    /// Another Job descriptor on the disabled base; its Caption limits it to the project details
    /// page, which the type arguments do not express.
    /// </summary>
    [Caption("Can change job status in project details page")]
    public class CanChangeJobStatusDetailPage : DisabledSecurityDescriptor<ProjectManagementLicense, Job>
    {
        public CanChangeJobStatusDetailPage() : base()
        {
        }
    }

    /// <summary>
    /// The three stockholding button descriptors, release, write off and issue, each take Job as
    /// their entity type rather than a stock holding type, and all use the disabled base.
    /// </summary>
    [Caption("Can use [release stock] button in project -> stockholding ")]
    public class CanUseReleaseButton : DisabledSecurityDescriptor<ProjectManagementLicense, Job>
    {
        public CanUseReleaseButton() : base()
        {
        }
    }
    
    [Caption("Can use [write off stock] button in project -> stockholding ")]
    public class CanUseWriteOffButton : DisabledSecurityDescriptor<ProjectManagementLicense, Job>
    {
        public CanUseWriteOffButton() : base()
        {
        }
    }
    
    [Caption("Can use [issue] button in project -> stockholding ")]
    public class CanUseIssueButton : DisabledSecurityDescriptor<ProjectManagementLicense, Job>
    {
        public CanUseIssueButton() : base()
        {
        }
    }
    
}
