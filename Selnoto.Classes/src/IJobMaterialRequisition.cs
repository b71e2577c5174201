/*
 * Declares a dated, numbered material requisition belonging to a job, with a description.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IJobMaterialRequisition
    {
        DateTime Date { get; set; }
        
        JobLink Job { get; set; }
        
        int Number { get; set; }
        
        String Description { get; set; }
    }
}
