/*
 * Defines DigitalFormInstance as an entity built by a union generator over eleven form types that
 * share the IBaseDigitalFormInstance shape. The AutoEntity attribute ties the entity to
 * DigitalFormInstanceGenerator. The generator's Configure lists the source tables, Distinct stays
 * false, and the ID column keys each row. The entity exposes the shared fields: the form link, the
 * start, completion, processing and cancellation times, and how long the form was open.
 */
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class DigitalFormInstanceGenerator : AutoEntityUnionGenerator<IBaseDigitalFormInstance>
    {
        /// <summary>
        /// The union spans only the eleven form types named here.
        /// </summary>
        protected override void Configure()
        {
            AddTable<AssignmentForm>();
            AddTable<DeliveryForm>();
            AddTable<EmployeeForm>();
            AddTable<KanbanForm>();
            AddTable<JobForm>();
            AddTable<LeaveRequestForm>();
            AddTable<PurchaseOrderForm>();
            AddTable<PurchaseOrderItemForm>();
            AddTable<StagingSetoutForm>();
            AddTable<TimeSheetForm>();
            AddTable<QuoteCostSheet>();
        }


        /// <summary>
        /// Distinct is false, so the generator is not asked to collapse identical rows from
        /// different tables.
        /// </summary>
        public override bool Distinct => false;

        /// <summary>
        /// Rows are keyed on ID alone. Two tables sharing an ID would give two rows with the same
        /// key.
        /// </summary>
        public override Column<IBaseDigitalFormInstance>[] IDColumns => [new Column<IBaseDigitalFormInstance>(x=>x.ID)];
    }
    [AutoEntity(typeof(DigitalFormInstanceGenerator))]
    public class DigitalFormInstance : Entity, IRemotable, IPersistent, IBaseDigitalFormInstance, IEntity, ILicense<DigitalFormsLicense>
    {
        private DigitalFormLink _form;
        private System.DateTime _formStarted;
        private System.TimeSpan _formOpen;
        private System.DateTime _formCompleted;
        private System.DateTime _formProcessed;
        private System.DateTime _formCancelled;

        public DigitalFormLink Form
        {
            get => GetValue<DigitalFormLink>(typeof(DigitalFormLink), ref _form, "Form");
            set
            {
                if (Equals(_form, value))
                    return;
                var old = Form;
                SetValue<DigitalFormLink>(typeof(DigitalFormLink), ref _form, "Form", value);
                // The getter is read again after SetValue and passed straight to the event, so the
                // event carries what GetValue returns, not necessarily the value passed in.
                OnPropertyChanged("Form", old, Form);
            }
        }

        public System.DateTime FormStarted
        {
            get => GetValue<System.DateTime>(typeof(System.DateTime), ref _formStarted, "FormStarted");
            set
            {
                if (System.DateTime.Equals(_formStarted, value))
                    return;
                var old = FormStarted;
                SetValue<System.DateTime>(typeof(System.DateTime), ref _formStarted, "FormStarted", value);
                OnPropertyChanged("FormStarted", old, FormStarted);
            }
        }

        public System.TimeSpan FormOpen
        {
            get => GetValue<System.TimeSpan>(typeof(System.TimeSpan), ref _formOpen, "FormOpen");
            set
            {
                // TimeSpan.Equals compares ticks, so 90 seconds and 1.5 minutes are the same value
                // and raise no event.
                if (System.TimeSpan.Equals(_formOpen, value))
                    return;
                var old = FormOpen;
                SetValue<System.TimeSpan>(typeof(System.TimeSpan), ref _formOpen, "FormOpen", value);
                OnPropertyChanged("FormOpen", old, FormOpen);
            }
        }

        public System.DateTime FormCompleted
        {
            get => GetValue<System.DateTime>(typeof(System.DateTime), ref _formCompleted, "FormCompleted");
            set
            {
                if (System.DateTime.Equals(_formCompleted, value))
                    return;
                var old = FormCompleted;
                SetValue<System.DateTime>(typeof(System.DateTime), ref _formCompleted, "FormCompleted", value);
                OnPropertyChanged("FormCompleted", old, FormCompleted);
            }
        }

        public System.DateTime FormProcessed
        {
            get => GetValue<System.DateTime>(typeof(System.DateTime), ref _formProcessed, "FormProcessed");
            set
            {
                if (System.DateTime.Equals(_formProcessed, value))
                    return;
                var old = FormProcessed;
                SetValue<System.DateTime>(typeof(System.DateTime), ref _formProcessed, "FormProcessed", value);
                OnPropertyChanged("FormProcessed", old, FormProcessed);
            }
        }

        /// <summary>
        /// Cancellation has its own timestamp beside FormCompleted and FormProcessed. Each is set
        /// independently, and no setter here touches another.
        /// </summary>
        public System.DateTime FormCancelled
        {
            get => GetValue<System.DateTime>(typeof(System.DateTime), ref _formCancelled, "FormCancelled");
            set
            {
                if (System.DateTime.Equals(_formCancelled, value))
                    return;
                var old = FormCancelled;
                SetValue<System.DateTime>(typeof(System.DateTime), ref _formCancelled, "FormCancelled", value);
                OnPropertyChanged("FormCancelled", old, FormCancelled);
            }
        }
    }
}
