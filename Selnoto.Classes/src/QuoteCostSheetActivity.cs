/*
 * Holds one activity line of a quote cost sheet: the activity, its duration and hourly cost, the
 * ex-tax, tax and inc-tax amounts, a kit link, a line type and an ordering sequence. Every
 * property reads and writes its backing field through GetValue and SetValue. The setters of ExTax,
 * TaxRate, Tax, IncTax, Type and Sequence skip equal values and otherwise raise OnPropertyChanged
 * with the old and new value. DoPropertyChanged keeps Duration, HourlyCost and ExTax consistent: a
 * new duration or rate recalculates ExTax, and a typed ExTax back-calculates HourlyCost.
 */
using ObmeLor.Core;
using System;
using System.Linq.Expressions;

namespace Selnoto.Classes
{
    /// <summary>
    /// Viewing uses CanView on QuoteCostSheet, and both editing and deleting use the same CanEdit
    /// rule on it, so a line's rights follow its parent sheet's.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<QuoteCostSheet>), CanEdit = typeof(CanEdit<QuoteCostSheet>), CanDelete = typeof(CanEdit<QuoteCostSheet>))]
    public class QuoteCostSheetActivity : Entity, IRemotable, IPersistent, ITaxable, ISequenceable, IQuoteCostSheetChild
    {
        private QuoteCostSheetLink fCostSheet;

        /// <summary>
        /// The link to the owning sheet is marked Cascade, while Kit and Activity below are marked
        /// Restrict.
        /// </summary>
        [NullEditor, EntityRelationship(DeleteAction.Cascade)]
        public QuoteCostSheetLink CostSheet
        {
            get => GetValue(ref fCostSheet);
            set => SetValue(ref fCostSheet, value);
        }

        private KitLink fKit;
        [NullEditor, EntityRelationship(DeleteAction.Restrict)]
        public KitLink Kit
        {
            get => GetValue(ref fKit);
            set => SetValue(ref fKit, value);
        }

        private string fDescription;

        [TextBoxEditor, EditorSequence(1)]
        public string Description
        {
            get => GetValue(ref fDescription);
            set => SetValue(ref fDescription, value);
        }

        static QuoteCostSheetActivity()
        {
            // Registers the default grid columns in this order; Activity and TaxCode show their
            // linked Code rather than the link itself.
            DefaultColumns.Add<QuoteCostSheetActivity>(x => x.Description);
            DefaultColumns.Add<QuoteCostSheetActivity>(x => x.Activity.Code);
            DefaultColumns.Add<QuoteCostSheetActivity>(x => x.Duration);
            DefaultColumns.Add<QuoteCostSheetActivity>(x => x.HourlyCost);
            DefaultColumns.Add<QuoteCostSheetActivity>(x => x.ExTax);
            DefaultColumns.Add<QuoteCostSheetActivity>(x => x.TaxCode.Code);
            DefaultColumns.Add<QuoteCostSheetActivity>(x => x.IncTax);
        }

        private AssignmentActivityLink fActivity;

        [EditorSequence(2)]
        [EntityRelationship(DeleteAction.Restrict)]
        [RequiredColumn]
        public AssignmentActivityLink Activity
        {
            get => GetValue(ref fActivity);
            set => SetValue(ref fActivity, value);
        }

        private TimeSpan fDuration;

        /// <summary>
        /// TotalHours of this span drives the ExTax calculation, and a zero value is replaced by
        /// one hour when ExTax is entered directly.
        /// </summary>
        [RequiredColumn]
        [EditorSequence(3)]
        [DurationEditor(Summary = Summary.Sum)]
        public TimeSpan Duration
        {
            get => GetValue(ref fDuration);
            set => SetValue(ref fDuration, value);
        }

        private double fHourlyCost;
        [CurrencyEditor]
        [EditorSequence(4)]
        public double HourlyCost
        {
            get => GetValue(ref fHourlyCost);
            set => SetValue(ref fHourlyCost, value);
        }
        
        private double fExTax;

        /// <summary>
        /// Editing takes a double-click; the value is normally HourlyCost times Duration in hours,
        /// and a typed value back-calculates HourlyCost instead.
        /// </summary>
        [DoubleEditor(Editable = Editable.RequireDoubleClick, Summary = Summary.Sum)]
        [EditorSequence(5)]
        public double ExTax
        {
            get => GetValue(ref fExTax);
            set
            {
                // Comparing the raw field means an unchanged value raises no notification, so
                // writing back an identical amount from DoPropertyChanged triggers nothing
                // further.
                if (fExTax == value) return;
                
                // Before and after are read through the getter, so the notification carries the
                // values GetValue reports on either side of SetValue.
                var before = ExTax;
                SetValue(ref fExTax, value);
                var after = ExTax;

                OnPropertyChanged(nameof(ExTax), before, after);
            }
        }

        private TaxCodeLink fTaxCode;
        [EditorSequence(6)]
        public TaxCodeLink TaxCode
        {
            get => GetValue(ref fTaxCode);
            set => SetValue(ref fTaxCode, value);
        }

        private double fTaxRate;

        [NullEditor]
        public double TaxRate
        {
            get => GetValue(ref fTaxRate);
            set
            {
                if(fTaxRate == value) return;
                
                var before = TaxRate;
                SetValue(ref fTaxRate, value);
                var after = TaxRate;
                
                OnPropertyChanged(nameof(TaxRate), before, after);
            }
        }

        private double fTax;

        [DoubleEditor(Editable = Editable.RequireDoubleClick, Summary = Summary.Sum)]
        [EditorSequence(7)]
        public double Tax
        {
            get => GetValue(ref fTax);
            set
            {
                if(fTax == value) return;
                
                var before = Tax;
                SetValue(ref fTax, value);
                var after = Tax;

                OnPropertyChanged(nameof(Tax), before, after);
            }
        }

        private double fIncTax;

        [DoubleEditor(Editable = Editable.RequireDoubleClick, Summary = Summary.Sum)]
        [EditorSequence(8)]
        public double IncTax
        {
            get => GetValue(ref fIncTax);
            set
            {
                if(fIncTax == value) return;
                
                var before = IncTax;
                SetValue(ref fIncTax, value);
                var after = IncTax;

                OnPropertyChanged(nameof(IncTax), before, after);
            }
        }

        private QuoteCostSheetActivityLineType fType;

        [EnumLookupEditor(typeof(QuoteCostSheetActivityLineType))]
        [EditorSequence(9)]
        public QuoteCostSheetActivityLineType Type
        {
            get => GetValue(ref fType);
            set
            {
                if (fType == value) return;

                var before = Type;
                SetValue(ref fType, value);
                var after = Type;

                OnPropertyChanged(nameof(Type), before, after);
            }
        }

        private long fSequence;

        /// <summary>
        /// Ordering key for the ISequenceable contract; it has no editor but still raises a change
        /// notification like the amount fields.
        /// </summary>
        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref fSequence);
            set
            {
                if (fSequence == value)
                    return;
                var before = Sequence;
                SetValue(ref fSequence, value);
                var after = Sequence;

                OnPropertyChanged(nameof(Sequence), before, after);
            }
        }

        /// <summary>
        /// Runs the base handling first, then derives amounts from the changed property; other
        /// property names, or an after value of an unexpected type, fall through untouched.
        /// </summary>
        protected override void DoPropertyChanged(string name, object before, object after)
        {
            base.DoPropertyChanged(name, before, after);
            
            // Each branch takes the changed value from after and the other operand from its
            // current getter; for example, HourlyCost 50 and a new Duration of 1h30 give
            // TotalHours 1.5 and ExTax 75.
            if (name.Equals(nameof(Duration)) && after is TimeSpan duration)
            {
                ExTax = HourlyCost * duration.TotalHours;
            }
            else if (name.Equals(nameof(HourlyCost)) && after is double hourlyCost)
            {
                // Same product as the Duration branch, recalculated when the rate changes; a zero
                // Duration gives ExTax 0.
                ExTax = hourlyCost * Duration.TotalHours;
            }
            else if (name.Equals(nameof(ExTax)) && after is double exTax)
            {
                // NB: We don't set the exTax here, because it's already been set by the user.
                if (Duration == TimeSpan.Zero) Duration = TimeSpan.FromHours(1);
                // The one-hour default keeps this divisor above zero; for example, ExTax 120 with
                // Duration 2h gives HourlyCost 60, and on a zero-duration line it gives Duration
                // 1h and HourlyCost 120.
                HourlyCost = exTax / Duration.TotalHours;
            }
        }
    }

}
