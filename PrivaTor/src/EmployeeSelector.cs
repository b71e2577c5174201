/*
 * Plain data carriers for an employee selector: the selected team and employee Guid arrays, a
 * settings object holding a split position, and two EventArgs types that pass a settings object or
 * a selection to event handlers.
 */
using System;

namespace PrivaTor
{
    public class EmployeeSelectorData
    {
        public Guid[] Teams { get; set; }

        public Guid[] Employees { get; set; }

        public EmployeeSelectorData(Guid[] teams, Guid[] employees)
        {
            this.Teams = teams;
            this.Employees = employees;
        }

        /// <summary>
        /// The parameterless form gives one-element arrays, Guid.Empty for teams and
        /// CoreUtils.FullGuid for employees.
        /// </summary>
        public EmployeeSelectorData() : this(new[] { Guid.Empty }, new[] { ObmeLor.Core.CoreUtils.FullGuid }) { }
    }

    public class EmployeeSelectorSettings
    {
        public double SplitPosition { get; set; }

        public EmployeeSelectorSettings()
        {
            this.SplitPosition = 200;
        }
    }

    public class EmployeeSelectorSettingsChangedArgs : EventArgs
    {
        public EmployeeSelectorSettings Settings { get; private set; }

        public EmployeeSelectorSettingsChangedArgs(EmployeeSelectorSettings settings)
        {
            this.Settings = settings;
        }
    }

    public class EmployeeSelectorSelectionChangedArgs : EventArgs
    {
        public EmployeeSelectorData Selection { get; private set; }

        public EmployeeSelectorSelectionChangedArgs(EmployeeSelectorData selection)
        {
            Selection = selection;
        }
    }
}
