/*
 * Declares a movable form entity bound to a StagingSetout, plus the link type that carries the
 * parent's ID, number, job and job scope. Two lookup generators limit selectable DigitalForm
 * records to active ones whose AppliesTo is the literal "StagingSetout". The form exposes its link
 * through Parent, and the form lookup reads Parent.ID as its filter column.
 */
namespace Selnoto.Classes
{
    using System;
    using System.Linq;
    using ObmeLor.Core;
    
    [Caption("Digital Forms")]
    [UserTracking("Digital Forms")]
    [EntitySecurity(CanView = typeof(CanView<StagingSetout>), CanEdit = typeof(CanEdit<StagingSetout>), CanDelete = typeof(CanEdit<StagingSetout>))]
    [Obsolete]
    public class StagingSetoutForm : MovableEntityForm<StagingSetout, StagingSetoutLink, StagingSetoutForm>, IDigitalForm<StagingSetout>
    {
        private StagingSetoutLink _parent;

        /// <summary>
        /// Parent has only a getter here, returning the backing field through GetValue. The cascade
        /// relationship declares that the form is deleted along with the record it links to.
        /// </summary>
        [EditorSequence(998)]
        [EntityRelationship(DeleteAction.Cascade)]
        public override StagingSetoutLink Parent
        {
            get { return this.GetValue(ref _parent); }
        }

        /// <summary>
        /// Returns a constant, so every instance of this form type shares the same auto-increment
        /// prefix.
        /// </summary>
        public override string AutoIncrementPrefix()
        {
            return "SM";
        }
    }

    public class StagingSetoutFormLookups : DigitalFormInstanceLookups<StagingSetout, StagingSetoutLink, StagingSetoutForm>
    {
        
    }

    [Obsolete]
    public class StagingSetoutLink : EntityLink<StagingSetout>
    {
        private Guid _iD;
        private string _number;
        private JobLink _jobLink;
        private JobScopeLink _jobScope;

        /// <summary>
        /// The lookup editor targets StagingSetout, so the ID is chosen from those entities.
        /// </summary>
        [LookupEditor(typeof(StagingSetout))]
        public override Guid ID { get => GetValue(ref _iD); set => SetValue(ref _iD, value); }

        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Number { get => GetValue(ref _number); set => SetValue(ref _number, value); }

        [NullEditor]
        public JobLink JobLink { get => GetValue(ref _jobLink); set => SetValue(ref _jobLink, value); }

        public JobScopeLink JobScope { get => GetValue(ref _jobScope); set => SetValue(ref _jobScope, value); }

    }
    
    public class DigitalFormStagingSetoutLookup : LookupDefinitionGenerator<DigitalForm, StagingSetout>
    {
        /// <summary>
        /// The items array is never read, so every call yields the same filter. It keeps only
        /// active forms whose AppliesTo equals "StagingSetout", the same literal used by the form
        /// lookup.
        /// </summary>
        public override Filter<DigitalForm> DefineFilter(StagingSetout[] items)
        {
            return Filter<DigitalForm>
                .Where(x => x.Active).IsEqualTo(true)
                .And(x => x.AppliesTo).IsEqualTo("StagingSetout");
        }
        
        public override Columns<StagingSetout> DefineFilterColumns()
        {
            // No columns feed the filter, in contrast to the form lookup, which adds Parent.ID.
            return Columns.None<StagingSetout>();
        }
    }
    
    public class DigitalFormStagingSetoutFormLookup : LookupDefinitionGenerator<DigitalForm, StagingSetoutForm>
    {
        public override Filter<DigitalForm> DefineFilter(StagingSetoutForm[] items)
        {
            return Filter<DigitalForm>
                .Where(x => x.Active).IsEqualTo(true)
                .And(x => x.AppliesTo).IsEqualTo("StagingSetout");
        }

        public override Columns<StagingSetoutForm> DefineFilterColumns()
        {
            return Columns.None<StagingSetoutForm>().Add(x => x.Parent.ID);
        }
    }
}
