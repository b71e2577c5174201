/*
 * Pairs a job with an assignment activity link.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IJobActivity
    {
        JobLink Job { get; set; }
        AssignmentActivityLink Activity { get; set; }
    }
}
