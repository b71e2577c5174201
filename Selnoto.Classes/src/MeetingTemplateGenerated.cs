/*
 * Defines the stored records behind a meeting template: attendees that pair a template with an
 * employee, agenda items that each belong to one template, and a link type that points at a
 * template. Every property follows one pattern. The getter reads through GetValue. The setter
 * returns early when the value equals the backing field; otherwise it reads the old value, stores
 * through SetValue, reads the new value and raises OnPropertyChanged with both. Attendees and
 * items take their permissions from MeetingTemplate rather than from their own type.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

using ObmeLor.Core;




namespace Selnoto.Classes
{
    /// <summary>
    /// Join row between a template and an employee; viewing needs view rights on MeetingTemplate,
    /// and the other two security slots both need edit rights on MeetingTemplate.
    /// </summary>
    [EntitySecurity(typeof(CanView<MeetingTemplate>), typeof(CanEdit<MeetingTemplate>), typeof(CanEdit<MeetingTemplate>))]
    public class MeetingTemplateAttendee : Entity, IRemotable, IPersistent, IManyToMany<MeetingTemplate, Employee>, ILicense<MeetingLicence>
    {
		/// <summary>
		/// Template side of the pair; unlike Employee it has no EditorSequence and uses NullEditor.
		/// </summary>
		private MeetingTemplateLink _Meeting;
		[NullEditor]
		[EntityRelationship(DeleteAction.None)]
		public MeetingTemplateLink Meeting { get => GetValue<MeetingTemplateLink>(typeof(MeetingTemplateLink), ref _Meeting, "Meeting"); set { MeetingTemplateAttendee self = this; if (object.Equals(_Meeting,value)) return; var __OldValue = self.Meeting; SetValue(typeof(MeetingTemplateLink), ref _Meeting, "Meeting", value); var __NewValue = self.Meeting; this.OnPropertyChanged("Meeting", __OldValue, __NewValue); } }

		private EmployeeLink _Employee;
		[EditorSequence(1)]
		[EntityRelationship(DeleteAction.None)]
		public EmployeeLink Employee { get => GetValue<EmployeeLink>(typeof(EmployeeLink), ref _Employee, "Employee"); set { MeetingTemplateAttendee self = this; if (object.Equals(_Employee,value)) return; var __OldValue = self.Employee; SetValue(typeof(EmployeeLink), ref _Employee, "Employee", value); var __NewValue = self.Employee; this.OnPropertyChanged("Employee", __OldValue, __NewValue); } }

		/// <summary>
		/// Starts as true, so a new attendee is an admin until set otherwise. Because the setter
		/// compares against this field, assigning true to a fresh row returns early and raises no
		/// change notification.
		/// </summary>
		private bool _IsAdmin = true;
		[EditorSequence(2)]
		public bool IsAdmin { get => GetValue<bool>(typeof(bool), ref _IsAdmin, "IsAdmin"); set { MeetingTemplateAttendee self = this; if (_IsAdmin== value) return; var __OldValue = self.IsAdmin; SetValue(typeof(bool), ref _IsAdmin, "IsAdmin", value); var __NewValue = self.IsAdmin; this.OnPropertyChanged("IsAdmin", __OldValue, __NewValue); } }

		
    }
    
    
    /// <summary>
    /// Agenda entry owned by one template through IOneToMany, with the same template-based
    /// permissions as attendees; it also implements IMeetingItem, so it can be passed wherever that
    /// interface is expected.
    /// </summary>
    [EntitySecurity(typeof(CanView<MeetingTemplate>), typeof(CanEdit<MeetingTemplate>), typeof(CanEdit<MeetingTemplate>))]
    public class MeetingTemplateItem : Entity, IRemotable, IPersistent, IOneToMany<MeetingTemplate>, IMeetingItem, ILicense<MeetingLicence>
    {
		private MeetingTemplateLink _Template;
		[NullEditor]
		[EntityRelationship(DeleteAction.None)]
		public MeetingTemplateLink Template { get => GetValue<MeetingTemplateLink>(typeof(MeetingTemplateLink), ref _Template, "Template"); set { MeetingTemplateItem self = this; if (object.Equals(_Template,value)) return; var __OldValue = self.Template; SetValue(typeof(MeetingTemplateLink), ref _Template, "Template", value); var __NewValue = self.Template; this.OnPropertyChanged("Template", __OldValue, __NewValue); } }

		/// <summary>
		/// object.Equals on two strings compares their text, so assigning identical text returns
		/// early with no change event.
		/// </summary>
		private string _Title;
		[TextBoxEditor]
		[EditorSequence(1)]
		public string Title { get => GetValue<string>(typeof(string), ref _Title, "Title"); set { MeetingTemplateItem self = this; if (object.Equals(_Title,value)) return; var __OldValue = self.Title; SetValue(typeof(string), ref _Title, "Title", value); var __NewValue = self.Title; this.OnPropertyChanged("Title", __OldValue, __NewValue); } }

		private string _Notes;
		[MemoEditor()]
		[EditorSequence(2)]
		public string Notes { get => GetValue<string>(typeof(string), ref _Notes, "Notes"); set { MeetingTemplateItem self = this; if (object.Equals(_Notes,value)) return; var __OldValue = self.Notes; SetValue(typeof(string), ref _Notes, "Notes", value); var __NewValue = self.Notes; this.OnPropertyChanged("Notes", __OldValue, __NewValue); } }

		
    }

    /// <summary>
    /// Reference to a MeetingTemplate that also satisfies IMeeting; next to the ID it holds Title,
    /// Description and Activity.
    /// </summary>
    public class MeetingTemplateLink : EntityLink<MeetingTemplate>, IMeeting 
    {
		/// <summary>
		/// The Guid is compared with ==, so assigning the same ID raises nothing.
		/// </summary>
		private Guid _ID;
		[NullEditor()]
		public override Guid ID { get => GetValue<Guid>(typeof(Guid), ref _ID, "ID"); set { MeetingTemplateLink self = this; if (_ID== value) return; var __OldValue = self.ID; SetValue(typeof(Guid), ref _ID, "ID", value); var __NewValue = self.ID; this.OnPropertyChanged("ID", __OldValue, __NewValue); } }

		private string _Title;
		/// <summary>
		/// Title and Description are read-only in the editor, so they can be shown through the link
		/// but not edited from it.
		/// </summary>
		[TextBoxEditor(Editable= Editable.ReadOnly)]
		[EditorSequence(1)]
		public string Title { get => GetValue<string>(typeof(string), ref _Title, "Title"); set { MeetingTemplateLink self = this; if (object.Equals(_Title,value)) return; var __OldValue = self.Title; SetValue(typeof(string), ref _Title, "Title", value); var __NewValue = self.Title; this.OnPropertyChanged("Title", __OldValue, __NewValue); } }

		private string _Description;
		[MemoEditor(Editable= Editable.ReadOnly)]
		[EditorSequence(2)]
		public string Description { get => GetValue<string>(typeof(string), ref _Description, "Description"); set { MeetingTemplateLink self = this; if (object.Equals(_Description,value)) return; var __OldValue = self.Description; SetValue(typeof(string), ref _Description, "Description", value); var __NewValue = self.Description; this.OnPropertyChanged("Description", __OldValue, __NewValue); } }

		private ActivityLink _Activity;
		[NullEditor()]
		public ActivityLink Activity { get => GetValue<ActivityLink>(typeof(ActivityLink), ref _Activity, "Activity"); set { MeetingTemplateLink self = this; if (object.Equals(_Activity,value)) return; var __OldValue = self.Activity; SetValue(typeof(ActivityLink), ref _Activity, "Activity", value); var __NewValue = self.Activity; this.OnPropertyChanged("Activity", __OldValue, __NewValue); } }

		
    }
}
