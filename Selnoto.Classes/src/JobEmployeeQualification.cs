/*
 * Joins one required job qualification to one employee qualification that can meet it. View, edit
 * and delete rights come from JobQualification, and deleting needs only edit rights.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(
        CanView = typeof(CanView<JobQualification>),
        CanEdit = typeof(CanEdit<JobQualification>),
        CanDelete = typeof(CanEdit<JobQualification>))]
    [UserTracking(typeof(Qualification))]
    public class JobEmployeeQualification : Entity, IRemotable, IPersistent, ILicense<HumanResourcesLicense>
    {
        [
            EntityRelationship(DeleteAction.DoNothing)
        ]
        public JobQualificationLink Required
        {
            get => GetValue<JobQualificationLink>(nameof(Required));
            set
            {
                // Assigning an equal link returns early, so nothing is written and no change event
                // fires. The old value is read before SetValue so that the event carries both the
                // old and the new value.
                if (Equals(Required, value))
                    return;
                var oldValue = Required;
                SetValue(nameof(Required), value);
                OnPropertyChanged(nameof(Required), oldValue, Required);
            }
        }

        [
            EntityRelationship(DeleteAction.DoNothing)
        ]
        public EmployeeQualificationLink Available
        {
            get => GetValue<EmployeeQualificationLink>(nameof(Available));
            set
            {
                // Uses the same equality guard and old-then-new notification as Required.
                if (Equals(Available, value))
                    return;
                var oldValue = Available;
                SetValue(nameof(Available), value);
                OnPropertyChanged(nameof(Available), oldValue, Available);
            }
        }
    }
}
