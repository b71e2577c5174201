using System;

using System.ComponentModel;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Project (0) is the default.
    /// </summary>
    public enum JobType    { Project, Service, TimeAndMaterials = Service }
    
    /// <summary>
    /// Describes a job status.
    /// </summary>
    public interface IJobStatus
    {
        /// <summary>
        /// Gets or Sets the Code for the Job Status
        /// </summary>
        String Code { get; set; }
        
        /// <summary>
        /// Gets or Sets the description for the job status
        /// </summary>
        String Description { get; set; }
        
        /// <summary>
        /// Gets or Sets the active status for the job Status
        /// </summary>
        bool Active { get; set; }
    }
}
