/*
 * Defines a notification with a sender and a target employee, optionally under a job, plus its
 * document attachments and the link type used to reference it. A notification points at its
 * subject through EntityType and EntityID. The older per-type links are marked obsolete in favour
 * of that pair. DocumentCount comes from a formula that counts NotificationDocument rows whose
 * entity ID matches the notification's ID. Properties share one setter pattern: compare with the
 * backing field, return if unchanged, otherwise store and raise OnPropertyChanged with the old and
 * new values.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

using ObmeLor.Core;




namespace Selnoto.Classes
{
    /// <summary>
    /// Tracked under the name "Notifications", while NotificationDocument tracks under
    /// typeof(Notification); IOneToMany&lt;Job&gt; makes it a child of Job, held in the Job
    /// property.
    /// </summary>
    [UserTracking("Notifications")]
    public class Notification : Entity, IRemotable, IPersistent, IOneToMany<Job>, ILicense<CoreLicense>
    {
		/// <summary>
		/// EditorSequence puts Sender and Employee second and third, after the overridden Created,
		/// which takes slot 1.
		/// </summary>
		private EmployeeLink _Sender;
		[EditorSequence(2)]
		public EmployeeLink Sender { get => GetValue<EmployeeLink>(typeof(EmployeeLink), ref _Sender, "Sender"); set { Notification self = this; if (object.Equals(_Sender,value)) return; var __OldValue = self.Sender; SetValue(typeof(EmployeeLink), ref _Sender, "Sender", value); var __NewValue = self.Sender; this.OnPropertyChanged("Sender", __OldValue, __NewValue); } }

		private EmployeeLink _Employee;
		[EditorSequence(3)]
		public EmployeeLink Employee { get => GetValue<EmployeeLink>(typeof(EmployeeLink), ref _Employee, "Employee"); set { Notification self = this; if (object.Equals(_Employee,value)) return; var __OldValue = self.Employee; SetValue(typeof(EmployeeLink), ref _Employee, "Employee", value); var __NewValue = self.Employee; this.OnPropertyChanged("Employee", __OldValue, __NewValue); } }

		private JobLink _Job;
		[EditorSequence(4)]
		public JobLink Job { get => GetValue<JobLink>(typeof(JobLink), ref _Job, "Job"); set { Notification self = this; if (object.Equals(_Job,value)) return; var __OldValue = self.Job; SetValue(typeof(JobLink), ref _Job, "Job", value); var __NewValue = self.Job; this.OnPropertyChanged("Job", __OldValue, __NewValue); } }

		private string _Title;
		[EditorSequence(5)]
		[TextBoxEditor()]
		public string Title { get => GetValue<string>(typeof(string), ref _Title, "Title"); set { Notification self = this; if (object.Equals(_Title,value)) return; var __OldValue = self.Title; SetValue(typeof(string), ref _Title, "Title", value); var __NewValue = self.Title; this.OnPropertyChanged("Title", __OldValue, __NewValue); } }

		/// <summary>
		/// RichTextEditor, unlike the plain TextBoxEditor on Title, so Description may hold
		/// formatted text.
		/// </summary>
		private string _Description;
		[EditorSequence(6)]
		[RichTextEditor()]
		public string Description { get => GetValue<string>(typeof(string), ref _Description, "Description"); set { Notification self = this; if (object.Equals(_Description,value)) return; var __OldValue = self.Description; SetValue(typeof(string), ref _Description, "Description", value); var __NewValue = self.Description; this.OnPropertyChanged("Description", __OldValue, __NewValue); } }

		/// <summary>
		/// Closed is a plain DateTime, so an unset value is DateTime.MinValue rather than null.
		/// object.Equals boxes both values but still compares them by value.
		/// </summary>
		private DateTime _Closed;
		[EditorSequence(7)]
		[TimestampEditor()]
		public DateTime Closed { get => GetValue<DateTime>(typeof(DateTime), ref _Closed, "Closed"); set { Notification self = this; if (object.Equals(_Closed,value)) return; var __OldValue = self.Closed; SetValue(typeof(DateTime), ref _Closed, "Closed", value); var __NewValue = self.Closed; this.OnPropertyChanged("Closed", __OldValue, __NewValue); } }

		/// <summary>
		/// Obsolete, like the next four links. Any code that reads or writes them gets a compiler
		/// warning, and the attribute message names EntityType plus EntityID as the replacement.
		/// </summary>
		private DeliveryLink _Delivery;
		[NullEditor()]
		[Obsolete("Replaced with Type+EntityID")]
		public DeliveryLink Delivery { get => GetValue<DeliveryLink>(typeof(DeliveryLink), ref _Delivery, "Delivery"); set { Notification self = this; if (object.Equals(_Delivery,value)) return; var __OldValue = self.Delivery; SetValue(typeof(DeliveryLink), ref _Delivery, "Delivery", value); var __NewValue = self.Delivery; this.OnPropertyChanged("Delivery", __OldValue, __NewValue); } }

		private KanbanLink _Kanban;
		[NullEditor()]
		[Obsolete("Replaced with Type+EntityID")]
		public KanbanLink Kanban { get => GetValue<KanbanLink>(typeof(KanbanLink), ref _Kanban, "Kanban"); set { Notification self = this; if (object.Equals(_Kanban,value)) return; var __OldValue = self.Kanban; SetValue(typeof(KanbanLink), ref _Kanban, "Kanban", value); var __NewValue = self.Kanban; this.OnPropertyChanged("Kanban", __OldValue, __NewValue); } }

		private SetoutLink _Setout;
		[NullEditor()]
		[Obsolete("Replaced with Type+EntityID")]
		public SetoutLink Setout { get => GetValue<SetoutLink>(typeof(SetoutLink), ref _Setout, "Setout"); set { Notification self = this; if (object.Equals(_Setout,value)) return; var __OldValue = self.Setout; SetValue(typeof(SetoutLink), ref _Setout, "Setout", value); var __NewValue = self.Setout; this.OnPropertyChanged("Setout", __OldValue, __NewValue); } }

		private RequisitionLink _Requisition;
		[NullEditor()]
		[Obsolete("Replaced with Type+EntityID")]
		public RequisitionLink Requisition { get => GetValue<RequisitionLink>(typeof(RequisitionLink), ref _Requisition, "Requisition"); set { Notification self = this; if (object.Equals(_Requisition,value)) return; var __OldValue = self.Requisition; SetValue(typeof(RequisitionLink), ref _Requisition, "Requisition", value); var __NewValue = self.Requisition; this.OnPropertyChanged("Requisition", __OldValue, __NewValue); } }

		private LeaveRequestLink _LeaveRequestLink;
		[NullEditor()]
		[Obsolete("Replaced with Type+EntityID")]
		public LeaveRequestLink LeaveRequestLink { get => GetValue<LeaveRequestLink>(typeof(LeaveRequestLink), ref _LeaveRequestLink, "LeaveRequestLink"); set { Notification self = this; if (object.Equals(_LeaveRequestLink,value)) return; var __OldValue = self.LeaveRequestLink; SetValue(typeof(LeaveRequestLink), ref _LeaveRequestLink, "LeaveRequestLink", value); var __NewValue = self.LeaveRequestLink; this.OnPropertyChanged("LeaveRequestLink", __OldValue, __NewValue); } }

		/// <summary>
		/// EntityType is a plain string and EntityID a Guid, so this one pair of fields can point
		/// at any kind of record instead of needing a link per type.
		/// </summary>
		private string _EntityType;
		[NullEditor()]
		public string EntityType { get => GetValue<string>(typeof(string), ref _EntityType, "EntityType"); set { Notification self = this; if (object.Equals(_EntityType,value)) return; var __OldValue = self.EntityType; SetValue(typeof(string), ref _EntityType, "EntityType", value); var __NewValue = self.EntityType; this.OnPropertyChanged("EntityType", __OldValue, __NewValue); } }

		/// <summary>
		/// Guid.Empty by default when no subject has been set.
		/// </summary>
		private Guid _EntityID;
		[NullEditor()]
		public Guid EntityID { get => GetValue<Guid>(typeof(Guid), ref _EntityID, "EntityID"); set { Notification self = this; if (_EntityID== value) return; var __OldValue = self.EntityID; SetValue(typeof(Guid), ref _EntityID, "EntityID", value); var __NewValue = self.EntityID; this.OnPropertyChanged("EntityID", __OldValue, __NewValue); } }

		/// <summary>
		/// Builds the expression behind DocumentCount. It counts NotificationDocument IDs, and
		/// WithLink joins each document's Entity.ID to the notification's own ID, so three document
		/// rows linked to a notification give 3.
		/// </summary>
		private class DocumentCountFormula : ComplexFormulaGenerator<Notification, int>
		{
			public override IComplexFormulaNode<Notification, int> GetFormula() =>
				Count<NotificationDocument, Guid>(x => x.Property(doc => doc.ID))
					.WithLink(doc => doc.Entity.ID, notification => notification.ID);
		}

		/// <summary>
		/// Filled through the ComplexFormula attribute from DocumentCountFormula; the setter still
		/// follows the common pattern and compares ints with ==.
		/// </summary>
		private int __DocumentCount;
		[NullEditor()]
		[ComplexFormula(typeof(DocumentCountFormula))]
        public int DocumentCount { get => GetValue<int>(typeof(int), ref __DocumentCount, "DocumentCount"); set { Notification self = this; if (__DocumentCount== value) return; var __OldValue = self.DocumentCount; SetValue(typeof(int), ref __DocumentCount, "DocumentCount", value); var __NewValue = self.DocumentCount; this.OnPropertyChanged("DocumentCount", __OldValue, __NewValue); } }

		/// <summary>
		/// Overrides Created only to attach editor attributes. It returns base.Created unchanged,
		/// shows it read-only and places it first in the editor order.
		/// </summary>
		[EditorSequence(1)]
		[DateTimeEditor(Editable = Editable.ReadOnly)]
		public override DateTime Created => base.Created;
    }
    
    // Notification Document
    [EntitySecurity(typeof(CanView<Notification>), typeof(CanEdit<Notification>), typeof(CanEdit<Notification>))]
    [UserTracking(typeof(Notification))]
    public class NotificationDocument : EntityDocument<NotificationLink>, IManyToMany<Notification, Document>, ILicense<LogisticsLicense>
    {
    }

    /// <summary>
    /// Reference to a Notification, used as the type parameter of NotificationDocument; it carries
    /// the ID plus Created, Sender and Employee.
    /// </summary>
    public class NotificationLink : EntityLink<Notification>
    {
		/// <summary>
		/// Chosen through a lookup over Notification records; this is the ID the document-count
		/// formula matches against.
		/// </summary>
		private Guid _ID;
		[EditorSequence(1)]
		[LookupEditor(typeof(Notification))]
        public override Guid ID { get => GetValue<Guid>(typeof(Guid), ref _ID, "ID"); set { NotificationLink self = this; if (_ID== value) return; var __OldValue = self.ID; SetValue(typeof(Guid), ref _ID, "ID", value); var __NewValue = self.ID; this.OnPropertyChanged("ID", __OldValue, __NewValue); } }

		/// <summary>
		/// Read-only in the editor, and stored on the link with its own backing field rather than
		/// read from Notification.Created.
		/// </summary>
		private DateTime _Created;
		[EditorSequence(2)]
        [DateTimeEditor(Editable = Editable.ReadOnly)]
        public DateTime Created { get => GetValue<DateTime>(typeof(DateTime), ref _Created, "Created"); set { NotificationLink self = this; if (object.Equals(_Created,value)) return; var __OldValue = self.Created; SetValue(typeof(DateTime), ref _Created, "Created", value); var __NewValue = self.Created; this.OnPropertyChanged("Created", __OldValue, __NewValue); } }

		/// <summary>
		/// Sender and Employee repeat the notification's fields as EmployeeLink values on the link
		/// itself.
		/// </summary>
		private EmployeeLink _Sender;
		[EditorSequence(3)]
		public EmployeeLink Sender { get => GetValue<EmployeeLink>(typeof(EmployeeLink), ref _Sender, "Sender"); set { NotificationLink self = this; if (object.Equals(_Sender,value)) return; var __OldValue = self.Sender; SetValue(typeof(EmployeeLink), ref _Sender, "Sender", value); var __NewValue = self.Sender; this.OnPropertyChanged("Sender", __OldValue, __NewValue); } }

		private EmployeeLink _Employee;
		[EditorSequence(4)]
		public EmployeeLink Employee { get => GetValue<EmployeeLink>(typeof(EmployeeLink), ref _Employee, "Employee"); set { NotificationLink self = this; if (object.Equals(_Employee,value)) return; var __OldValue = self.Employee; SetValue(typeof(EmployeeLink), ref _Employee, "Employee", value); var __NewValue = self.Employee; this.OnPropertyChanged("Employee", __OldValue, __NewValue); } }
    }
}
