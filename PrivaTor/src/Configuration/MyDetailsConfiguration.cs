/*
 * Holds the Email and Mobile an employee may edit, taking them from an Employee and writing them
 * back. User and Password are kept out of the editor.
 */
using System;

using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;
using ObmeLor.Clients;

using Selnoto.Classes;
using ObmeLor.WPF;

namespace PrivaTor.Configuration
{
    public class MyDetailsConfiguration : BaseObject
    {
        [TextBoxEditor()]
        public string Email { get; set; }
        [TextBoxEditor()]
        public string Mobile { get; set; }
        [NullEditor]
        public Guid User { get; set; }
        [NullEditor]
        public string Password { get; set; }

        public MyDetailsConfiguration()
        {
            Email = "";
            Mobile = "";
            Password = "";
            User = Guid.Empty;
        }

        /// <summary>
        /// A null employee gives empty Email and Mobile.
        /// </summary>
        public MyDetailsConfiguration(Employee? employee)
        {
            Email = employee?.Email ?? "";
            Mobile = employee?.Mobile ?? "";
            Password = "";
            User= Guid.Empty;
        }

        /// <summary>
        /// Only Email and Mobile are copied back. User and Password are never written to the
        /// employee.
        /// </summary>
        public void SaveTo(Employee employee)
        {
            employee.Email = Email;
            employee.Mobile = Mobile;
        }
    }
}
