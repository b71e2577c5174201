/*
 * Defines the settings stored for the employee qualification dashboard, two maps keyed by Guid,
 * one for employees and one for qualifications, each holding a bool. It also declares the element
 * that places the dashboard in the HumanResources group with these settings.
 */
using System;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using PrivaTor.WidgetGroups;
using Selnoto.Classes;
using System.Collections.Generic;
using ObmeLor.WPF;
using System.Windows;
using ObmeLor.Configuration;
using PRS.Shared;

using Employee = Selnoto.Classes.Employee;
using PRSClasses;

namespace PrivaTor
{
    public class EmployeeQualificationDashboardProperties : IUserConfigurationSettings,IConfigurationSettings, IDashboardProperties
    {
        public Dictionary<Guid, bool> Employees { get; set; }
        public Dictionary<Guid, bool> Qualifications { get; set; }
    }
    
    public class EmployeeQualificationDashboardElement : DashboardElement<EmployeeQualificationDashboard,HumanResources,EmployeeQualificationDashboardProperties>
    {
        
    }
}
