/*
 * Defines an overtime rule identified by a unique code and a description. It is tracked under
 * TimeSheet and secured by the Overtime view and edit permissions. Code and Description share the
 * early-return setter pattern, followed by SetValue and a change notification.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

using ObmeLor.Core;




namespace Selnoto.Classes
{
    [UserTracking(typeof(TimeSheet))]
    [EntitySecurity(typeof(CanView<Overtime>), typeof(CanEdit<Overtime>), typeof(CanEdit<Overtime>))]
    public class OvertimeRule : Entity, IRemotable, IPersistent, ILicense<TimeManagementLicense>
    {
		private string _Code;
		[UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
		[EditorSequence(0)]
		public string Code { get => GetValue<string>(typeof(string), ref _Code, "Code"); set { OvertimeRule self = this; if (object.Equals(_Code,value)) return; var __OldValue = self.Code; SetValue(typeof(string), ref _Code, "Code", value); var __NewValue = self.Code; this.OnPropertyChanged("Code", __OldValue, __NewValue); } }

		private string _Description;
		[TextBoxEditor()]
		[EditorSequence(1)]
		public string Description { get => GetValue<string>(typeof(string), ref _Description, "Description"); set { OvertimeRule self = this; if (object.Equals(_Description,value)) return; var __OldValue = self.Description; SetValue(typeof(string), ref _Description, "Description", value); var __NewValue = self.Description; this.OnPropertyChanged("Description", __OldValue, __NewValue); } }

	
		/// <summary>
		/// Joins code and description with a colon, so Code "OT1" and Description "Weekend" give
		/// "OT1: Weekend". Interpolation turns a null part into empty text, so a missing code gives
		/// ": Weekend".
		/// </summary>
		public override string ToString()
		{
			return $"{Code}: {Description}";
		}	    
    }
    
}
