/*
 * Adds an assignee to a problem record, held as an employee lookup link; setting a link that
 * Equals the current one is ignored, otherwise the change is stored and announced with old and new
 * values.
 */
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class ManagedProblem: Problem
    {
        [EditorSequence(2), Caption("Assigned To", IncludePath = false)]
        public EmployeeLookupLink AssignedTo
        {
            get => GetValue<EmployeeLookupLink>();
            set
            {
                if (Equals(AssignedTo, value))
                    return;

                var old = AssignedTo;
                SetValue(value);
                var @new = AssignedTo;
                OnPropertyChanged(nameof(AssignedTo), old, @new);
            }
        }
    }
}
