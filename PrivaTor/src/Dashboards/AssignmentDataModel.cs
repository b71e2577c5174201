/*
 * Wraps one Assignment, fixed at construction, as the data model named "Assignment" for scripts.
 */
using Selnoto.Classes;
using ObmeLor.Core;
namespace PrivaTor.Dashboards;

public class AssignmentDataModel : DataModel
{
    public Assignment Assignment {get; }

    public AssignmentDataModel(Assignment asgmnt) : base()
    {
        Assignment = asgmnt;
    }

    public override string Name => "Assignment";
}
