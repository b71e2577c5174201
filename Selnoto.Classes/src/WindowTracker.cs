/*
 * Records, for an employee, a window string along with the job, ITP link and activity in context,
 * as a persisted, remotable entity under the core license. Each setter skips unchanged values,
 * reads the old value, stores the new one through SetValue and raises a change event with the old
 * and new values.
 */
using ObmeLor.Core;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    [UserTracking(typeof(User))]
    public class WindowTracker : Entity, IRemotable, IPersistent, ILicense<CoreLicense>
    {
        private EmployeeLink fEmployee;
        private string fWindow;

        private JobLink fJob;
        /// <summary>
        /// Backs the ITP property; the field and property names differ, so a rename has to change
        /// both.
        /// </summary>
        private JobITPLink fPlan;
        private ActivityLink fActivity;
        
        [NullEditor]
        public EmployeeLink Employee
        {
            get { return GetValue<EmployeeLink>(nameof(Employee), ref fEmployee); }
            set
            {
                // Static Equals treats two nulls as equal, so clearing an already empty employee
                // raises no event.
                if (Equals(fEmployee, value)) return;
                var oldValue = Employee;
                SetValue(nameof(Employee), ref fEmployee, value);
                OnPropertyChanged(nameof(Employee), oldValue, Employee);
            }
        }

        [TextBoxEditor]
        public string Window
        {
            get { return GetValue<string>(nameof(Window), ref fWindow); }
            set
            {
                // String == compares text, so rewriting the same window name does nothing.
                if (fWindow == value) return;
                var oldValue = Window;
                SetValue(nameof(Window), ref fWindow, value);
                OnPropertyChanged(nameof(Window), oldValue, Window);
            }
        }

        /// <summary>
        /// Job, ITP and Activity carry no editor attribute, unlike Employee and Window.
        /// </summary>
        public JobLink Job
        {
            get { return GetValue<JobLink>(nameof(Job), ref fJob); }
            set
            {
                if (Equals(fJob, value)) return;
                var oldValue = Job;
                SetValue(nameof(Job), ref fJob, value);
                OnPropertyChanged(nameof(Job), oldValue, Job);
            }
        }
        
        public JobITPLink ITP
        {
            get { return GetValue<JobITPLink>(nameof(ITP), ref fPlan); }
            set
            {
                if (Equals(fPlan, value)) return;
                var oldValue = ITP;
                SetValue(nameof(ITP), ref fPlan, value);
                OnPropertyChanged(nameof(ITP), oldValue, ITP);
            }
        }
        
        public ActivityLink Activity
        {
            get { return GetValue<ActivityLink>(nameof(Activity), ref fActivity); }
            set
            {
                if (Equals(fActivity, value)) return;
                var oldValue = Activity;
                SetValue(nameof(Activity), ref fActivity, value);
                OnPropertyChanged(nameof(Activity), oldValue, Activity);
            }
        }
    }
}
