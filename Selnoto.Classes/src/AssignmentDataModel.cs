/*
 * Data model over Assignment records, named "Assignments", adding no tables beyond the base
 * class's.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Assignments")]
    public class AssignmentDataModel : BaseDataModel<Assignment>
    {

        public AssignmentDataModel(Filter<Assignment> filter) : base(filter) { }
        public override string Name => "Assignments";
    }
}
