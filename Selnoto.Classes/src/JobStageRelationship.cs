/*
 * A Gantt relationship between job and job stage links, adding only the license marker.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class JobStageRelationship : GanttRelationship<JobLink, JobStageLink>, ILicense<ProjectManagementLicense>
    {
    }
}
