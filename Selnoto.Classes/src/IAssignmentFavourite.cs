/*
 * Describes a saved assignment shortcut, pairing IDs with display text for a job, an ITP and an
 * activity, plus a title and activity colour.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IAssignmentFavourite
    {
        String Title { get; set; }

        Guid JobID { get; set; }
        String JobNumber { get; set; }

        Guid ITPID { get; set; }
        String ITPCode { get; set; }
        
        Guid ActivityID { get; set; }
        string ActivityColor { get; set; }
        String ActivityName { get; set; }
    }
}
