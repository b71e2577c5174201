using ObmeLor.Core;
using Selnoto.Classes;

namespace Selnoto.Stores
{
    public class AssignmentFormStore : EntityFormStore<AssignmentForm, Assignment, AssignmentLink>
    {
        protected override void UpdateParentStatus(IDigitalFormInstance instance, Assignment parent)
        {
            // Mark the assignment status on the assignment according to completion status on form.
            if (CoreUtils.IsEmpty(instance.FormCompleted) != CoreUtils.IsEmpty(parent.Completed))
                parent.Completed = instance.FormCompleted;
        }
    }
}
